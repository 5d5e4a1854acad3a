/*
 * Message with an IP address, a promoted flag and an Ack callback the receiver can invoke with a
 * reply object.
 */
using System;
using RenbeNex.Contracts;

namespace SelmeNex.Domain.Interfaces.Remote
{
    public class SecondaryRemoteInfoMsg : IValidReplayMessage, IValidServiceMessage
    {
        public string IpAddress { get; set; }
        
        public bool IsPromoted { get; set; }
        
        public Action<object> Ack { get; set; }
    }
}
