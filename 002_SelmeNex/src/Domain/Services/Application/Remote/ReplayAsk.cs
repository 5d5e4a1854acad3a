/*
 * A recorded request: a string and an object array, both settable.
 */
using Rxns.Interfaces;

namespace SelmeNex.Domain.Services.Application.Remote
{
	public class ReplayAsk : IRxn
	{
		public string e { get; set; }
		public object[] d { get; set; }
    }
}
