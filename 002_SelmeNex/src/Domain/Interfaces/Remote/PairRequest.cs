/*
 * Request describing a device to pair: its id, name and address, the test package id and format,
 * and a debug flag. SetDebug sets the flag and returns the same instance so the call can be
 * chained.
 */
using RenbeNex.Contracts;
namespace SelmeNex.Domain.Interfaces.Remote
{
    public class PairRequest : IValidReplayMessage, IValidServiceMessage
    {
        public string deviceId { get; set; }

        public string deviceName { get; set; }
        public string address { get; set; }

        public string testPackageId { get; set; }
        public bool isDebug { get; set; }

        public string testPackageFormat { get; set; }

        public PairRequest SetDebug(bool debug)
        {
            isDebug = debug;
            return this;
        }
    }
}
