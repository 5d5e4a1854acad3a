namespace SelmeNex.Domain.Interfaces
{
    /// <summary>
    /// A plug and play device; strings start empty rather than null.
    /// </summary>
    public class PnPEntity
    {
        public string Name { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
    }
}
