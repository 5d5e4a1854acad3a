namespace SelmeNex.Domain.Interfaces
{
    /// <summary>
    /// Maker and model of the machine; strings start empty rather than null.
    /// </summary>
    public class ComputerSystem
    {
        public string Manufacturer { get; set; } = string.Empty;
        public string Model { get; set; } = string.Empty;
    }
}
