// Stand-in Eto platform (no Eto platform is served for Linux here): handlers keep control state in memory.
using Eto.Drawing;
using Eto.Forms;
using Eto.Mac.Drawing;
using Eto.Mac.Forms;

namespace Eto.Mac
{
    /// <summary>
    /// The platform the program starts with Platform.Initialize(new Eto.Mac.Platform()). It
    /// registers a handler for each control the app's dialogs use; see Forms/ and Drawing/.
    /// </summary>
    public class Platform : Eto.Platform
    {
        public Platform()
        {
            Add<Application.IHandler>(() => new ApplicationHandler());
            Add<Form.IHandler>(() => new FormHandler());
            Add<Dialog.IHandler>(() => new DialogHandler());
            Add<Panel.IHandler>(() => new PanelHandler());
            Add<PixelLayout.IHandler>(() => new PixelLayoutHandler());
            Add<TableLayout.IHandler>(() => new TableLayoutHandler());
            Add<Button.IHandler>(() => new ButtonHandler());
            Add<Label.IHandler>(() => new LabelHandler());
            Add<TextBox.IHandler>(() => new TextBoxHandler());
            Add<PasswordBox.IHandler>(() => new PasswordBoxHandler());
            Add<CheckBox.IHandler>(() => new CheckBoxHandler());
            Add<ProgressBar.IHandler>(() => new ProgressBarHandler());
            Add<ImageView.IHandler>(() => new ImageViewHandler());
            Add<MessageBox.IHandler>(() => new MessageBoxHandler());
            Add<OpenFileDialog.IHandler>(() => new OpenFileDialogHandler());
            Add<SelectFolderDialog.IHandler>(() => new SelectFolderDialogHandler());
            Add<Bitmap.IHandler>(() => new BitmapHandler());
            Add<Font.IHandler>(() => new FontHandler());
            Add<FontFamily.IHandler>(() => new FontFamilyHandler());
        }

        public override string ID
        {
            get { return "macOS"; }
        }

        public override bool IsMac
        {
            get { return true; }
        }

        public override bool IsDesktop
        {
            get { return true; }
        }
    }
}
