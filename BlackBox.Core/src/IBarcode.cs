namespace BlackBox.Core
{
    /// <summary>
    /// Converts between device serial numbers and printed barcodes.
    /// </summary>
    public interface IBarcode
    {
        event EventOnLogging OnLogging;
    }
}
