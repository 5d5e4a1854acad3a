/*
 * Event-name strings for remote messaging. Most are fixed literals. TestPlayerPrepare is built on
 * each read as "testplayer.prepare", and LockDownBrowser is a static field set once at type
 * initialization to "replay.control.lockdown".
 */
namespace SelmeNex.Domain.Interfaces.Remote
{
    public static class RemoteApiEvents
    {
        public static string AdvertiseForPairing => "replay.advertise";
        public static string Prepared => "prepared";
        public static string SecondaryRemoteInfo => "secondary.remote.info";
        public static string Prepare => "replay.preparation.payload";

        public static string Unpair => "replay.pairing.unpair";

        public static string PairingRejected => "replay.pairing.rejected";

        public static string PairingAccepted => "replay.pairing.accepted";

        public static string Testplayer => "testplayer";
        public static string TestPlayerPrepare => $"{Testplayer}.prepare";

        public static string ReplayControl => "replay.control";
       

        public static string LockDownBrowser = $"{ReplayControl}.lockdown";
    }
}
