/*
 * Exception type carrying a message and an optional inner cause.
 */
using System;

namespace SelmeNex.Domain.Services.Application.Remote
{
    public class ConfigSecurityException : Exception
    {
        /// <summary>
        /// Inner defaults to null, so the cause may be omitted.
        /// </summary>
        public ConfigSecurityException(string message, Exception inner = null) : base(message, inner) { }
    }

}
