/*
 * Lists target platforms. Desktop has the same value as MacOS, so the two compare equal.
 */
namespace SelmeNex.Domain.Interfaces.Remote
{
    public enum ReplayPlatform
    {
        Windows,
        MacOS,
        Linux,
        Android,
        iOS,
        iPadOS,
        ChromeOS,
        PWA,
        Desktop = MacOS
    }
}
