namespace SelmeNex.Domain.Interfaces
{
    /// <summary>
    /// A mounted volume; strings start empty rather than null.
    /// </summary>
    public class LogicalDisk
    {
        public string VolumeName { get; set; } = string.Empty;
    }
}
