// Stand-in for macOS CoreAnimation (no macOS here): only the CALayer members this project sets.
using CoreGraphics;
using Foundation;

namespace CoreAnimation
{
    public class CALayer : NSObject
    {
        public CGColor BackgroundColor { get; set; }
    }
}
