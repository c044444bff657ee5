namespace BlackBox.Core.Cyclops
{
    /// <summary>
    /// The stages of a Cyclops run: placed on the panel, finding itself on the dot pattern, reporting where it is,
    /// and measuring.
    /// </summary>
    public enum CyclopsMode
    {
        CYCLOPS_INIT,
        CYCLOPS_CALIB,
        CYCLOPS_LOCATION,
        CYCLOPS_MEASURE
    }
}
