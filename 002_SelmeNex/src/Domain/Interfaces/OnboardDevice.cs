namespace SelmeNex.Domain.Interfaces
{
    /// <summary>
    /// A device built into the main board; strings start empty rather than null.
    /// </summary>
    public class OnboardDevice
    {
        public string Description { get; set; } = string.Empty;
    }
}
