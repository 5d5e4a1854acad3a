/*
 * Holds the address string of a remote device.
 */
namespace SelmeNex.Domain.Interfaces.Remote
{
    public class RemoteDeviceInfo
    {
        public string Address { get; set; }
    }
}
