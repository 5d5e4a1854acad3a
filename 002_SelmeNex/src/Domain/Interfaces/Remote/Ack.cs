/*
 * Message type holding an id and an argument string.
 */
using RenbeNex.Contracts;
namespace SelmeNex.Domain.Interfaces.Remote
{
    public class Ack : IValidReplayMessage, IValidServiceMessage
    {
        public string id { get; set; }

        public string args { get; set; }
    }
}
