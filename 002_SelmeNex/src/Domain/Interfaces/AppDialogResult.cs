namespace SelmeNex.Domain.Interfaces
{
    /// <summary>
    /// The button a dialog was closed with. The values are Eto's DialogResult values, which the Eto
    /// dialog factory casts to this enum.
    /// </summary>
    public enum AppDialogResult
    {
        OK = 1,
        Cancel = 2
    }
}
