namespace SelmeNex.App.Interfaces
{
    /// <summary>
    /// Reads and writes the OS sticky keys flags.
    /// </summary>
    public interface IStickyKeyAdapter
    {
        uint TurnOff { get; }
        uint GetStickKey();
        void SetStickKey(uint flags);
    }
}
