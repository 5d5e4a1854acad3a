namespace SelmeNex.Domain.Interfaces
{
    /// <summary>
    /// Features a BIOS reports; no detector reads them yet.
    /// </summary>
    public enum BiosCharacteristics
    {
    }
}
