// Replacement for the Rssdp SSDP library (not served by any registry): written from this project's callers.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Rssdp
{
    /// <summary>
    /// Sends one SSDP M-SEARCH over UDP and reports each device that answers within the wait time.
    /// The address searched is settable, so a search can go to a single host such as 127.0.0.1
    /// instead of the multicast group.
    /// </summary>
    public class SsdpDeviceLocator
    {
        public const string DefaultAddress = "239.255.255.250";
        public const int DefaultPort = 1900;

        public SsdpDeviceLocator(string address = DefaultAddress, int port = DefaultPort)
        {
            Address = address;
            Port = port;
        }

        public string Address { get; set; }
        public int Port { get; set; }

        /// <summary>
        /// Calls onDevice for each response as it arrives, until the wait time ends or the token is
        /// cancelled.
        /// </summary>
        public async Task SearchAsync(string searchTarget, TimeSpan searchWaitTime, Action<DiscoveredSsdpDevice> onDevice, CancellationToken cancel)
        {
            var target = new IPEndPoint(IPAddress.Parse(Address), Port);
            var mx = Math.Max(1, (int)searchWaitTime.TotalSeconds);
            var request = "M-SEARCH * HTTP/1.1\r\n" +
                          $"HOST: {Address}:{Port}\r\n" +
                          "MAN: \"ssdp:discover\"\r\n" +
                          $"MX: {mx}\r\n" +
                          $"ST: {searchTarget}\r\n\r\n";

            using (var udp = new UdpClient(new IPEndPoint(IPAddress.Any, 0)))
            using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancel))
            {
                timeout.CancelAfter(searchWaitTime);
                var bytes = Encoding.ASCII.GetBytes(request);
                await udp.SendAsync(bytes, bytes.Length, target);

                while (!timeout.IsCancellationRequested)
                {
                    UdpReceiveResult result;
                    try
                    {
                        result = await udp.ReceiveAsync(timeout.Token);
                    }
                    catch (OperationCanceledException)
                    {
                        break;
                    }
                    catch (SocketException)
                    {
                        // e.g. the port is closed on a unicast target; keep waiting out the window
                        continue;
                    }

                    var device = Parse(Encoding.ASCII.GetString(result.Buffer));
                    if (device != null) onDevice(device);
                }
            }
        }

        /// <summary>
        /// Returns null for anything other than a "200 OK" response with a LOCATION header.
        /// </summary>
        public static DiscoveredSsdpDevice Parse(string response)
        {
            var lines = response.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
            if (lines.Length == 0 || !lines[0].StartsWith("HTTP/", StringComparison.OrdinalIgnoreCase) || !lines[0].Contains(" 200"))
                return null;

            var device = new DiscoveredSsdpDevice();
            for (var i = 1; i < lines.Length; i++)
            {
                var colon = lines[i].IndexOf(':');
                if (colon <= 0) continue;
                device.ResponseHeaders[lines[i].Substring(0, colon).Trim()] = lines[i].Substring(colon + 1).Trim();
            }

            if (!device.ResponseHeaders.TryGetValue("LOCATION", out var location)
                || !Uri.TryCreate(location, UriKind.Absolute, out var locationUri))
                return null;

            device.DescriptionLocation = locationUri;
            device.ResponseHeaders.TryGetValue("USN", out var usn);
            device.Usn = usn;
            device.ResponseHeaders.TryGetValue("ST", out var st);
            device.NotificationType = st;
            if (device.ResponseHeaders.TryGetValue("CACHE-CONTROL", out var cache))
            {
                var maxAge = cache.IndexOf("max-age", StringComparison.OrdinalIgnoreCase);
                var eq = maxAge < 0 ? -1 : cache.IndexOf('=', maxAge);
                if (eq >= 0 && int.TryParse(cache.Substring(eq + 1).Trim().Split(',')[0], out var seconds))
                    device.CacheLifetime = TimeSpan.FromSeconds(seconds);
            }
            return device;
        }
    }
}
