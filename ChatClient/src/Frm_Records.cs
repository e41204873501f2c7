using System.Drawing;
using System.Windows.Forms;

namespace ChatClient
{
    /// <summary>
    /// The chat records window that Frm_Chat shows below itself; OleDB fills its grid.
    /// </summary>
    public class Frm_Records : Form
    {
        internal DataGridView dgvRecords;

        public Frm_Records()
        {
            Text = "聊天记录";
            StartPosition = FormStartPosition.Manual;
            ClientSize = new Size(580, 200);
            ShowInTaskbar = false;
            dgvRecords = new DataGridView();
            dgvRecords.Dock = DockStyle.Fill;
            dgvRecords.ReadOnly = true;
            dgvRecords.AllowUserToAddRows = false;
            dgvRecords.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            Controls.Add(dgvRecords);
        }
    }
}
