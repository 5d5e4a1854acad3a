namespace SelmeNex.Domain.Interfaces
{
    /// <summary>
    /// A physical disk; strings start empty rather than null.
    /// </summary>
    public class DiskDrive
    {
        public string Caption { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string Model { get; set; } = string.Empty;
    }
}
