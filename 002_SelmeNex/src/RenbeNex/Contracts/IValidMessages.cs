namespace RenbeNex.Contracts
{
    /// <summary>
    /// Marks a type that may be sent to and from the page.
    /// </summary>
    public interface IValidReplayMessage
    {
    }

    /// <summary>
    /// Marks a type that may be sent to and from the service; only registered ones deserialise.
    /// </summary>
    public interface IValidServiceMessage
    {
    }
}
