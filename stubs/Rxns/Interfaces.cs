// Replacement for the Rxns library (not served by any registry): written from this project's callers.
namespace Rxns.Interfaces
{
    /// <summary>
    /// Marks a message that can be recorded onto a tape and played back.
    /// </summary>
    public interface IRxn
    {
    }
}
