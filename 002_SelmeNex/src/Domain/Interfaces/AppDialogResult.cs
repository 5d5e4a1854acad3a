namespace SelmeNex.Domain.Interfaces
{
    /// <summary>
    /// The button a dialog was closed with.
    /// </summary>
    public enum AppDialogResult
    {
        OK,
        Cancel,
        Yes
    }
}
