namespace SelmeNex.Domain.Interfaces
{
    /// <summary>
    /// Why the browser closed; it decides what shutdown does afterwards.
    /// </summary>
    public enum ExitType
    {
        None,
        Normal,
        Restart,
        Reset,
        Save
    }
}
