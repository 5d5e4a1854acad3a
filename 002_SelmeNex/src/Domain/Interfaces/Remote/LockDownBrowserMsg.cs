/*
 * Message with an Unlock flag and an Ack callback the receiver can invoke with a reply object.
 */
using System;
using RenbeNex.Contracts;

namespace SelmeNex.Domain.Interfaces.Remote
{
    public class LockDownBrowserMsg : IValidReplayMessage, IValidServiceMessage
    {
        public bool Unlock { get; set; }
        
        public Action<object> Ack { get; set; }
    }
}
