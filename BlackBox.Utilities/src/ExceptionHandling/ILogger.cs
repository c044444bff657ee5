namespace BlackBox.Utilities.ExceptionHandling
{
    /// <summary>
    /// A destination for the text of an exception that the top-level handler caught.
    /// </summary>
    internal interface ILogger
    {
        void Log(string message);
    }
}
