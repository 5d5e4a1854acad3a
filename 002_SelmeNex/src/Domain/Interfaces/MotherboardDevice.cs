namespace SelmeNex.Domain.Interfaces
{
    /// <summary>
    /// The main board; strings start empty rather than null.
    /// </summary>
    public class MotherboardDevice
    {
        public string Manufacturer { get; set; } = string.Empty;
        public string Product { get; set; } = string.Empty;
    }
}
