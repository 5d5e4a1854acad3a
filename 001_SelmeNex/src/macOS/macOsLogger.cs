/*
 * Exposes a static Attach method whose body is empty, so calling it does nothing.
 */
using SelmeNex.Domain.Interfaces.Common;
using SelmeNex.Domain.Services.Application;
using AppKit;
using Foundation;
using SelmeNex.Domain.Services.Application.Remote;
using ObjCRuntime;

namespace SelmeNex.macOS
{
	public class macOsLogger
	{
		public static void Attach()
		{
			
		}
	}
}
