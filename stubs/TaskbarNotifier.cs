// Stand-in for the outside CustomUIControls.TaskbarNotifier control, which no package registry
// serves. It carries only the members Frm_Chat calls: Show opens a small borderless window near
// the bottom right of the screen with the title and content, which closes itself after the given
// times. Bitmaps are loaded when their file exists; otherwise the window keeps a plain background.
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace CustomUIControls
{
    public class TaskbarNotifier : Form
    {
        private Bitmap backgroundBitmap;
        private Bitmap closeBitmap;
        private Point closeLocation;
        private string titleText = string.Empty;
        private string contentText = string.Empty;
        private readonly Timer closeTimer = new Timer();

        public Rectangle TitleRectangle { get; set; }
        public Rectangle ContentRectangle { get; set; }
        public bool CloseClickable { get; set; }
        public bool TitleClickable { get; set; }
        public bool ContentClickable { get; set; }
        public bool EnableSelectionRectangle { get; set; }
        public bool KeepVisibleOnMousOver { get; set; }
        public bool ReShowOnMouseOver { get; set; }

        public TaskbarNotifier()
        {
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            ShowInTaskbar = false;
            TopMost = true;
            BackColor = SystemColors.Info;
            Size = new Size(330, 130);
            closeTimer.Tick += delegate { closeTimer.Stop(); Hide(); };
            // The handle is made on the creating thread, so Show can be called from any thread.
            CreateHandle();
        }

        private static Bitmap LoadBitmap(string path, Color transparencyColor)
        {
            if (!File.Exists(path))
                return null;
            using (Stream stream = File.OpenRead(path))
            {
                Bitmap bitmap = new Bitmap(stream);
                bitmap.MakeTransparent(transparencyColor);
                return bitmap;
            }
        }

        public void SetBackgroundBitmap(string path, Color transparencyColor)
        {
            backgroundBitmap = LoadBitmap(path, transparencyColor);
            if (backgroundBitmap != null)
                Size = backgroundBitmap.Size;
        }

        public void SetCloseBitmap(string path, Color transparencyColor, Point position)
        {
            closeBitmap = LoadBitmap(path, transparencyColor);
            closeLocation = position;
        }

        /// <summary>
        /// Shows the window for timeToShow + timeToStay + timeToHide milliseconds.
        /// </summary>
        public void Show(string title, string content, int timeToShow, int timeToStay, int timeToHide)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action(() => Show(title, content, timeToShow, timeToStay, timeToHide)));
                return;
            }
            titleText = title;
            contentText = content;
            Rectangle area = Screen.PrimaryScreen.WorkingArea;
            Location = new Point(area.Right - Width, area.Bottom - Height);
            closeTimer.Stop();
            closeTimer.Interval = Math.Max(1, timeToShow + timeToStay + timeToHide);
            closeTimer.Start();
            Show();
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            if (backgroundBitmap != null)
                e.Graphics.DrawImage(backgroundBitmap, 0, 0);
            if (closeBitmap != null)
                e.Graphics.DrawImage(closeBitmap, closeLocation);
            using (Font bold = new Font(Font, FontStyle.Bold))
                TextRenderer.DrawText(e.Graphics, titleText, bold, TitleRectangle, ForeColor, TextFormatFlags.Left);
            TextRenderer.DrawText(e.Graphics, contentText, Font, ContentRectangle, ForeColor, TextFormatFlags.Left | TextFormatFlags.WordBreak);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            Rectangle closeArea = new Rectangle(closeLocation, closeBitmap != null ? closeBitmap.Size : new Size(16, 16));
            if (CloseClickable && closeArea.Contains(e.Location))
            {
                closeTimer.Stop();
                Hide();
            }
        }
    }
}
