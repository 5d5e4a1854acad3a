/*
 * Builds a borderless, black, topmost window that maximizes itself as soon as it is constructed,
 * so it covers the screen.
 */
using Eto.Drawing;
using Eto.Forms;
using SelmeNex.AppForms;

namespace SelmeNex.AppForms.Eto
{
    public class BlackoutForm :global::Eto.Forms.Form 
    {
        public BlackoutForm()
        {
            this.BackgroundColor = Colors.Black;
            this.WindowStyle = WindowStyle.None;
            this.AllowDrop = false;
            this.Topmost = true;
            this.Maximize();
        }
    }
}
