using SelmeNex.AppForms.Eto;
using SelmeNex.Domain.Interfaces;

namespace SelmeNex.macOS.App
{
    /// <summary>
    /// The Mac app's dialogs. Eto's Mac platform shows message boxes as NSAlert and file dialogs as
    /// NSOpenPanel, so the Eto dialog factory serves them.
    /// </summary>
    public class XamMacReplayDialogFactory : EtoReplayDialogFactory
    {
        public XamMacReplayDialogFactory(IReplayUIThread ui) : base(ui)
        {
        }
    }
}
