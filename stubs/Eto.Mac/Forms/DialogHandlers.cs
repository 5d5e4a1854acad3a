// Stand-in Eto platform (no Eto platform is served for Linux here): message boxes and file/folder dialogs open a PendingPrompt for a caller to answer.
using System;
using System.Collections.Generic;
using Eto.Forms;

namespace Eto.Mac.Forms
{
    public class MessageBoxHandler : MessageBox.IHandler
    {
        public string Text { get; set; }

        public string Caption { get; set; }

        public MessageBoxType Type { get; set; }

        public MessageBoxButtons Buttons { get; set; }

        public MessageBoxDefaultButton DefaultButton { get; set; }

        public DialogResult ShowDialog(Control parent)
        {
            return new PendingPrompt(null, Text, Caption, Buttons, Type, DefaultButton).Show();
        }
    }

    /// <summary>
    /// Keeps the filters, file name and directory; ShowDialog waits for a caller's answer.
    /// </summary>
    public class OpenFileDialogHandler : WidgetHandler, OpenFileDialog.IHandler
    {
        public List<FileFilter> Filters { get; } = new List<FileFilter>();

        public bool MultiSelect { get; set; }

        public IEnumerable<string> Filenames
        {
            // This gives at most the single FileName, even when MultiSelect is true. The real
            // dialog returns every selected file.
            get { return string.IsNullOrEmpty(FileName) ? new string[0] : new[] { FileName }; }
        }

        public string FileName { get; set; }

        public int CurrentFilterIndex { get; set; }

        public bool CheckFileExists { get; set; }

        public string Title { get; set; }

        public Uri Directory { get; set; }

        public void InsertFilter(int index, FileFilter filter)
        {
            Filters.Insert(index, filter);
        }

        public void RemoveFilter(int index)
        {
            Filters.RemoveAt(index);
        }

        public void ClearFilters()
        {
            Filters.Clear();
        }

        public DialogResult ShowDialog(Window parent)
        {
            // No file panel is shown, and Title is used as both the text and the caption of the
            // prompt.
            return new PendingPrompt((CommonDialog)Widget, Title, Title, MessageBoxButtons.OKCancel, MessageBoxType.Question, MessageBoxDefaultButton.OK).Show();
        }
    }

    public class SelectFolderDialogHandler : WidgetHandler, SelectFolderDialog.IHandler
    {
        public string Title { get; set; }

        public string Directory { get; set; }

        public DialogResult ShowDialog(Window parent)
        {
            return new PendingPrompt((CommonDialog)Widget, Title, Title, MessageBoxButtons.OKCancel, MessageBoxType.Question, MessageBoxDefaultButton.OK).Show();
        }
    }
}
