/*
 * Reply holding a message text and an exception text, both strings; PairResult extends it.
 */
using System;

namespace SelmeNex.Domain.Interfaces.Remote
{
    public class AckResponse
    {
        public AckResponse()
        {
        }

        public string Message { get; set; }
        public string Exception { get; set;}
    }
}
