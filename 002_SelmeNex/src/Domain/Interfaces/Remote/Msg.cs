/*
 * Generic message pairing an action name with dynamically typed data.
 */
using RenbeNex.Contracts;
namespace SelmeNex.Domain.Interfaces.Remote
{
    public class Msg : IValidReplayMessage, IValidServiceMessage
    {
        public string action { get; set; }

        public dynamic data { get; set; }
    }
}
