/*
 * Restart-registration service messages: two empty markers and event arguments reporting whether
 * registration happened.
 */
using System;
using SelmeNex;

namespace RenbeNex.Contracts
{
    public class HasRegisteredForRestart : IValidServiceMessage
    {
    }

    public class RegisterForRestart : IValidServiceMessage
    {
    }

    public class HasRegisteredArgs : EventArgs, IValidServiceMessage
    {
        public bool HasRegistered { get; set; }
    }
}
