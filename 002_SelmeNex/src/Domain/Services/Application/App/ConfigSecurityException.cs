/*
 * A plain Exception subclass whose constructor forwards a message and an optional inner exception,
 * which defaults to null.
 */
using System;
namespace SelmeNex.Domain.Services.Application.App
{
    public class ConfigSecurityException : Exception
    {
        public ConfigSecurityException(string message, Exception inner = null) : base(message, inner) { }
    }
}
