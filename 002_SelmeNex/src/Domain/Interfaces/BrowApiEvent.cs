/*
 * BrowApiEvent is a mutable record that names an API, an event and its JSON arguments.
 * ApiHandlerEventArgs carries an event name and optional JSON arguments, which are null when
 * omitted and fixed at construction.
 */
using RenbeNex.Contracts;
using System;

namespace SelmeNex.Domain.Interfaces
{
    public class BrowApiEvent
    {
        public string api { get; set; }
        public string eventName { get; set; }
        public string argsJson { get; set; }
    }


    public class ApiHandlerEventArgs : EventArgs, IValidReplayMessage, IValidServiceMessage
    {
        public ApiHandlerEventArgs(string eventName, string argsJson = null)
        {
            EventName = eventName;
            ArgsJson = argsJson;
        }

        public string EventName { get; }

        public string ArgsJson { get; }
    }
}
