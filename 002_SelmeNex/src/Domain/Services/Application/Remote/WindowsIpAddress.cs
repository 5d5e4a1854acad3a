/*
 * Lists the machine's IPv4 addresses with their subnet masks across all network interfaces,
 * logging each once at construction.
 */
using System.Linq;
using System.Net.Sockets;
using SelmeNex.Domain.Interfaces.Remote;
using System.Net.NetworkInformation;
using System.Collections.Generic;

namespace SelmeNex.Domain.Services.Application.Remote
{
    public class WindowsIpAddress : IIPAddressProvider
    {
        public WindowsIpAddress()
        {
            foreach (var info in CurrentIpV4) Logger.LogInfo("NIC Found: " + info.IPAddress + " / " + info.Subnet);
        }

        public IEnumerable<IPInfo> CurrentIpV4 =>
            NetworkInterface.GetAllNetworkInterfaces().SelectMany(n =>
                    n.GetIPProperties().UnicastAddresses)
                .Where(w => w.Address.AddressFamily == AddressFamily.InterNetwork)
                .Select(n => new IPInfo {IPAddress = n.Address.ToString(), Subnet = n.IPv4Mask.ToString()});
    }
}
