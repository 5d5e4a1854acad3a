/*
 * Pairs an IP address string with a subnet string.
 */
namespace SelmeNex.Domain.Interfaces.Remote
{
    public class IPInfo
    {
        public string IPAddress { get; set; }
        public string Subnet { get; set;  }
    }
}
