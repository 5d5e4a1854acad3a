/*
 * Message naming a device id and the test package id it concerns.
 */
using RenbeNex.Contracts;
namespace SelmeNex.Domain.Interfaces.Remote
{
    public class PrepareResult : IValidReplayMessage, IValidServiceMessage
    {
        public string deviceId { get; set; }
        public string testPackageId { get; set; }
    }
}
