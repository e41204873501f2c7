using System.Windows.Forms;

namespace ChatClient
{
    public static class RichTextBoxUtils
    {
        /// <summary>
        /// Moves the caret to the end of the text and scrolls it into view.
        /// </summary>
        public static void ScrollToBottom(RichTextBox box)
        {
            box.SelectionStart = box.TextLength;
            box.SelectionLength = 0;
            box.ScrollToCaret();
        }
    }
}
