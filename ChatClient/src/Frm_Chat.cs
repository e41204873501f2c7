/*
 * Runs one user's chat window on a connection already held in Form1.netStream. A background thread
 * reads length-prefixed, '|'-separated messages and passes each to the window's thread, which
 * updates the chat box, the user list, a taskbar popup and the file-transfer panel. Button
 * handlers build outgoing messages and write them to the same stream. A file transfer is a
 * handshake: the sender posts an RQ request, the receiver answers AC with its IP or RF, and the
 * Sender and Receiver classes then move the bytes. Chat lines are stored in an OleDB table, and a
 * records window, created on first use, shows them.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;
using System.Net.Sockets;
using System.Net;
using System.Threading;
using FileTransfer;
using System.Drawing.Text;

namespace ChatClient
{
    public partial class Frm_Chat : Form
    {
        /// <summary>
        /// Stays null until the colour button is first clicked; from then on Add paints every new
        /// chat line in this dialog's colour, even if the dialog was cancelled.
        /// </summary>
        private ColorDialog color=null;
        private string username=string.Empty;
        /// <summary>
        /// Loop flag shared by the reader thread and the close handlers; clearing it stops the
        /// reader and suppresses both the disconnect notice and a second QUIT.
        /// </summary>
        private bool IsConnect;
        private CustomUIControls.TaskbarNotifier taskbarNotifier;
        #region 数据库相关
        private OleDB myChatDB;
        /// <summary>
        /// Created only in button2_Click, bound to the records window; ChatDBThread with n == 1
        /// needs it set first.
        /// </summary>
        OleDB dbReader;
        #endregion
        private Frm_Records recordFrm=null;
        #region 文件传输相关
        /// <summary>
        /// Full local path chosen in btnFileTrans_Click, kept until the peer's AC arrives and
        /// AcceptFileTransfer sends it.
        /// </summary>
        private string sendFile;//要传输的文件
        private Receiver receive;
        /// <summary>
        /// Holds the offered file name from the request, then the full save path once the user
        /// accepts.
        /// </summary>
        private string receiveFileName;//要接受的文件
        private string sendName;//发送者
        /// <summary>
        /// Inside the event handlers, the parameter named sender hides this field; only methods
        /// without that parameter reach it.
        /// </summary>
        private Sender sender;
        #endregion
        #region 窗体事件
        /// <summary>
        /// Leaves username empty and the database and notifier null, so only the constructor that
        /// takes a user name gives a working chat window.
        /// </summary>
        public Frm_Chat()
        {
            InitializeComponent();
        }
        public Frm_Chat(string user)
        {
            InitializeComponent();
            panelFile.Visible = false;

            // Lets the reader and transfer threads set control properties directly without Windows
            // Forms raising cross-thread errors.
            Control.CheckForIllegalCrossThreadCalls = false;
            this.username = user;
            myChatDB = new OleDB();
            string path = Application.StartupPath + "\\skin2.bmp";
            string pathClose = Application.StartupPath + "\\close2.bmp";
            taskbarNotifier = new CustomUIControls.TaskbarNotifier();
            // Both bitmaps are loaded from the program folder and take the same colour (255, 0,
            // 255) as their second argument.
            taskbarNotifier.SetBackgroundBitmap(path, Color.FromArgb(255, 0, 255));
            taskbarNotifier.SetCloseBitmap(pathClose, Color.FromArgb(255, 0, 255), new Point(300, 74));
            taskbarNotifier.TitleRectangle = new Rectangle(123, 80, 176, 16);
            taskbarNotifier.ContentRectangle = new Rectangle(116, 97, 197, 22);
            taskbarNotifier.CloseClickable = true;
            taskbarNotifier.TitleClickable = false;
            taskbarNotifier.ContentClickable = false;
            taskbarNotifier.EnableSelectionRectangle = true;
            taskbarNotifier.KeepVisibleOnMousOver = true;
            taskbarNotifier.ReShowOnMouseOver = true;
        }

        /// <summary>
        /// The reader runs as a background thread, so the process does not wait for it once
        /// Application.Exit is called.
        /// </summary>
        private void Frm_Chat_Load(object sender, EventArgs e)
        {
            Thread thread = new Thread(ConThread);
            thread.IsBackground = true;
            thread.Start();
        }

        private void ConThread() 
        {
            // Starts at 255 bytes and grows inside the loop when a message is longer.
            byte[] receives = new byte[255];
            byte[] headerBytes = new byte[4];
            IsConnect = true;
            try
            {
                while (IsConnect)
                {
                    // Read returns 0 once the server closes the stream; headerLength then stays
                    // below 4 and is handled as a disconnect.
                    int headerLength = Form1.netStream.Read(headerBytes, 0, 4);
                    // The four length bytes may come in more than one read
                    while (headerLength > 0 && headerLength < 4)
                    {
                        // Example: if the first read returns 2 bytes, this reads the remaining 2
                        // into offsets 2 and 3.
                        int readLength = Form1.netStream.Read(headerBytes, headerLength, 4 - headerLength);
                        if (readLength < 1)
                        {
                            break;
                        }
                        headerLength += readLength;
                    }
                    if (headerLength < 4)
                    {
                        // The server closed the connection; the user is told unless he is the one leaving
                        if (IsConnect)
                        {
                            rtb_Context.Invoke((MethodInvoker)delegate { Add("与服务器的连接已断开", 0); });
                        }
                        IsConnect = false;
                        // With IsConnect false, the while condition ends the loop.
                        continue;
                    }
                    // The four header bytes are decoded in this machine's byte order.
                    int streamLength = BitConverter.ToInt32(headerBytes, 0);
                    if (streamLength < 0)
                    {
                        throw new InvalidOperationException("消息长度无效: " + streamLength);
                    }
                    int receiveLength = 0;
                    while (receiveLength < streamLength)
                    {
                        if (receiveLength == receives.Length)
                        {
                            // Grows only when full, doubling but never past streamLength; the long
                            // multiply keeps the doubling from overflowing int. Example for 600
                            // bytes: 255 read, grow to 510, read 255 more, grow to 600, read 90.
                            byte[] larger = new byte[(int)Math.Min(streamLength, receives.Length * 2L)];
                            Buffer.BlockCopy(receives, 0, larger, 0, receiveLength);
                            receives = larger;
                        }
                        int count = Math.Min(streamLength, receives.Length) - receiveLength;
                        int readLength = Form1.netStream.Read(receives, receiveLength, count);
                        if (readLength < 1)
                        {
                            // If the stream ends mid-message, the loop stops and the bytes
                            // received so far are still decoded below.
                            break;
                        }
                        receiveLength += readLength;
                    }
                    // Decoded with the system default code page, the same encoding every write in
                    // this form uses.
                    string receiveString = Encoding.Default.GetString(receives, 0, receiveLength);
                    // Each message ends with '|', so the last array element is always an empty
                    // string.
                    string[] dataArray = receiveString.Split('|');
                    // The controls belong to the window's thread, so the message is handled there.
                    // It goes through the chat box: under Mono the window itself does not know its
                    // thread yet while Load, which starts this one, runs.
                    rtb_Context.Invoke((MethodInvoker)delegate
                    {
                    if (dataArray[0] == "OK")
                    {
                        Add(dataArray[1] + "已经加入", 0);
                    }
                    else if (dataArray[0] == "ERR")
                    {
                        Add("有错误发生" + dataArray[1], 0);
                    }
                    else if (dataArray[0] == "LIST")
                    {
                        Add("显示当前用户列表", 0);
                        listBox.Items.Clear();
                        // Stops before the last element, which is the empty string after the
                        // trailing '|'. Example: "LIST|amy|bob|" gives ["LIST","amy","bob",""] and
                        // adds amy and bob.
                        for (int n = 1; n < dataArray.Length - 1; n++)
                        {
                            listBox.Items.Add(dataArray[n].Trim());
                        }
                    }
                    else if (dataArray[0] == "QUIT")
                    {
                        if (listBox.Items.IndexOf(dataArray[1]) > -1)
                        {
                            listBox.Items.Remove(dataArray[1]);
                        }
                        Add("用户" + dataArray[1] + "退出", 0);
                    }
                    else if (dataArray[0] == "JOIN")
                    {
                        listBox.Items.Add(dataArray[1]);
                        Add("欢迎用户" + dataArray[1] + "加入", 0);
                        ShowTaskBar("用户加入", dataArray[1] + "加入");
                    }
                    else if (dataArray[0] == "FILE")
                    {
                        // The tag is second to last because of the empty final element. Example:
                        // "FILE|x|AC|" splits into 4 parts, and index 2 holds "AC".
                        if (dataArray[dataArray.Length - 2] == "OV")
                        {
                            // This code already runs on the window's thread, so Invoke calls the
                            // panel method at once rather than queueing it.
                            this.Invoke(new PanelLog(PanelOV));
                        }
                        else if (dataArray[dataArray.Length - 2] == "AC")
                        {
                            this.Invoke(new PanelLog(PanelAC));
                            // For an AC reply, field 1 carries the IP address that the accepting
                            // peer sent from lbAccept_Click.
                            AcceptFileTransfer(dataArray[1]);
                        }
                        else if (dataArray[dataArray.Length - 2] == "RF")
                        {
                            this.Invoke(new PanelLog(PanelRF));
                        }
                        else 
                        {
                            // An untagged FILE message is an offer: field 1 is the sender's name
                            // and field 2 the file name shown in the panel.
                            receiveFileName = dataArray[2];
                            this.sendName = dataArray[1];                           
                            this.Invoke(new PanelLog(DisplayPanel));                            
                        }
                    }
                    else
                    {
                        // Any other message is shown unparsed and, with type 1, also saved to the
                        // database.
                        Add(receiveString, 1);
                        ShowTaskBar("消息", receiveString);  
                    }
                    });
                }
            }
            catch (Exception ex)
            {
                // Any failure, including a negative length, ends the reader for good after this
                // box is shown; no further messages are received.
                MessageBox.Show(ex.ToString());
            }
        }
        private delegate void PanelLog();
        /// <summary>
        /// Shows the refusal without the accept and refuse labels and hides the panel again through
        /// HidePanelLater.
        /// </summary>
        private void PanelRF() 
        {
            panelFile.Visible = true;
            this.lbAccept.Visible = false;
            this.lbRefuse.Visible = false;
            lbState.Text = "对方拒绝接收文件！";
            HidePanelLater();
        }
        private void PanelOV()
        {
            panelFile.Visible = true;
            lbState.Text = sendFile + "传输完毕！";
            this.lbAccept.Visible = false;
            this.lbRefuse.Visible = false;
            HidePanelLater();
        }
        // Hides the panel after 3 s; the window goes on painting and reading messages meanwhile.
        private void HidePanelLater()
        {
            // A Windows Forms timer ticks on the thread that created it, so this must be called on
            // the window's thread, as the Invoke calls above do.
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
            timer.Interval = 3000;
            // Disposing inside the first tick makes the timer fire only once.
            timer.Tick += delegate { timer.Dispose(); panelFile.Visible = false; };
            timer.Start();
        }
        private void PanelAC() 
        {
            // The panel stays visible until sender_FileTransferEnd hides it.
            panelFile.Visible = true;
            this.lbAccept.Visible = false;
            this.lbRefuse.Visible = false;
            lbState.Text = "对方已经同意接收文件。请稍等……";
        }      
        private void DisplayPanel() 
        {
            panelFile.Visible = true;
            this.lbAccept.Visible = true;
            this.lbRefuse.Visible = true;
            // Re-enables the labels that ReceiveFile disables during an earlier transfer.
            this.lbAccept.Enabled = true;
            this.lbRefuse.Enabled = true;
            lbState.Text = sendName + "  向您传输　" + receiveFileName + " 是否接受？";
        }
        private void AcceptFileTransfer(string ip)
        {
            // Sends the path stored by btnFileTrans_Click to the IP address from the peer's AC
            // message.
            sender = new Sender(sendFile, ip);
            sender.FileTransferEnd += new Sender.ReceiverEventHandler(sender_FileTransferEnd);
            sender.BeginSend();
        }

        private void sender_FileTransferEnd()
        {
            // Runs on whatever thread Sender raises the event on; Thread.Sleep blocks that thread
            // for 3 s before the panel is hidden.
            sender.EndSend();
            lbState.Text = "文件传输完毕";
            Thread.Sleep(3000);
            panelFile.Visible = false;
        }

        private void ShowTaskBar(string title, string content) 
        {
            // Popups appear only while this window is minimized; otherwise the line in the chat
            // box is the only notice.
            if (WindowState == FormWindowState.Minimized) 
            { 
                taskbarNotifier.Show(title, content, 500, 3000, 500); 
            }
        }
        //重写的添加信息方法
        void Add(string str, int type)
        {
            // SelectedText inserts at the current selection, which the previous call moved to the
            // end, so each line is appended in this colour.
            if (color != null)
            {
                rtb_Context.SelectionColor = color.Color;
            }
            rtb_Context.SelectedText = str + "\n";
            rtb_Context.SelectionStart = rtb_Context.TextLength;//Get TextLength just like Length to set only the length of the enter text
            rtb_Context.ScrollToCaret();
            // Type 1 marks a user message to be saved; status lines use type 0 and are only shown.
            if (type == 1)
            {
                ChatDBThread(str, 0);
            }
        }

        private void button1_Click(object sender, EventArgs e)
        {
            // A new dialog each time, so a cancelled choice still replaces the earlier colour used
            // by Add.
            color = new ColorDialog();
            //如果点击确定按钮
            if (color.ShowDialog() == DialogResult.OK)
            {
                rtb_Send.SelectionColor = color.Color;
            }
        }

        private void bt_Send_Click(object sender, EventArgs e)
        {
            string str = string.Empty;

            // Formats sent: private "PRIV|me|text|target|<mood>对|" or "PRIV|me|text|target|对|",
            // broadcast "CHAT|me|<mood or space>|对所有人说:|text|".
            if (checkBox.Checked)
            {
                if (comboBox.SelectedIndex != -1)
                {
                    if (listBox.SelectedIndex != -1)
                    {
                        str = "PRIV|" + username + "|" + rtb_Send.Text + "|" + listBox.SelectedItem.ToString() + "|" + comboBox.SelectedItem.ToString() + "对|";
                    }
                    else
                    {
                        MessageBox.Show("请选择一个用户", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        return;
                    }
                }
                else
                {
                    if (listBox.SelectedIndex != -1)
                    {
                        try
                        {
                            str = "PRIV|" + username + "|" + rtb_Send.Text + "|";
                            str += listBox.SelectedItem.ToString() + "|";
                            str += "对|";
                        }
                        catch (Exception ex)
                        {
                            Log.LogThis("发送消息出错", eloglevel.error);
                            Log.LogThis(ex.ToString(), eloglevel.error);
                            MessageBox.Show("发送消息出错,详情请查看日志文件.");
                        }

                    }
                    else
                    {
                        MessageBox.Show("请选择一个用户", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        return;
                    }
                }
            }
            else
            {
                if (comboBox.SelectedIndex != -1)
                {
                    str = "CHAT|" + username + "|" + comboBox.SelectedItem.ToString() + "|对所有人说:|" + rtb_Send.Text + "|";
                }
                else
                    str = "CHAT|" + username + "| |对所有人说:|" + rtb_Send.Text + "|";
            }
            // Written as plain bytes with no length header, so an empty message box is still sent.
            byte[] send = Encoding.Default.GetBytes(str);
            Form1.netStream.Write(send, 0, send.Length);
            //发送完消息后是否清空
            rtb_Send.Clear();
        }
        /// <summary>
        /// Runs synchronously on the caller's thread; n == 0 saves str, n == 1 loads the history
        /// into the records window, and any other n does nothing.
        /// </summary>
        private void ChatDBThread(string str, int n)
        {
            if(n==0)
            {
                // Doubling each single quote keeps quotes in the text inside the SQL string
                // literal; now() stamps the row.
                string sql = "insert into chat(content,time1) values('" + (str == null ? null : str.Replace("'", "''")) + "',now())";
                myChatDB.WriteContent(sql);
            }
            else if(n==1)
            {
                string sql = "select content,time1 from chat order by time1 DESC";
                dbReader.ReadContent(sql);
            }
        }
        private void bt_Close_Click(object sender, EventArgs e)
        {
            string str = "QUIT|" + username + "|";
            byte[] send = Encoding.Default.GetBytes(str);
            Form1.netStream.Write(send, 0, send.Length);
            // Cleared before Exit so Frm_Chat_FormClosed, which Exit triggers, skips a second QUIT
            // and the reader shows no disconnect notice.
            IsConnect = false;
            Application.Exit();
        }

        //窗体一旦关闭就断开与服务器连接
        private void Frm_Chat_FormClosed(object sender, FormClosedEventArgs e)
        {
            // Not again after the close button or a closed connection
            if (IsConnect)
            {
                string str = "QUIT|" + username + "|";
                byte[] send = Encoding.Default.GetBytes(str);
                Form1.netStream.Write(send, 0, send.Length);
            }
            IsConnect = false;
            Application.Exit();
        }

        #endregion

        /// <summary>
        /// Ctrl+Enter sends; any other modifier combination with Enter is left to the text box.
        /// </summary>
        private void rtb_Send_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Enter && e.Modifiers == Keys.Control)
            {
                // Stops the Enter from also inserting a line break into the message box.
                e.SuppressKeyPress = true;
                this.bt_Send_Click(sender, e);
            }
        }
        private void Frm_Chat_MinimumSizeChanged(object sender, EventArgs e)
        {
            recordFrm.WindowState = FormWindowState.Minimized;
            MessageBox.Show("zui xiao hua");
        }

        /// <summary>
        /// On first use the records window is created under the chat window and loaded, then the
        /// same click loads again and shows it; later clicks toggle it, reloading each time it is
        /// shown.
        /// </summary>
        private void button2_Click(object sender, EventArgs e)
        {
            if (recordFrm == null)
            {
                recordFrm = new Frm_Records();
                recordFrm.Location = new Point(this.Location.X, this.Location.Y + this.Size.Height);
                dbReader = new OleDB(recordFrm);
                ChatDBThread(null, 1);
            }
            if (recordFrm.Visible)
                recordFrm.Hide();
            else
            {
                ChatDBThread(null, 1);
                recordFrm.Show();
            }
            rtb_Send.Focus();
        }

        /// <summary>
        /// Keeps the records window docked directly under the chat window as this one moves.
        /// </summary>
        private void Frm_Chat_LocationChanged(object sender, EventArgs e)
        {
            try
            {
                if (recordFrm != null)
                {
                    recordFrm.Location = new Point(this.Location.X, this.Location.Y + this.Size.Height);
                }
            }
            catch (Exception ex) 
            {
                Log.LogThis("窗体移动出错", eloglevel.error);
                Log.LogThis(ex.ToString(), eloglevel.error);
                MessageBox.Show("窗体移动出错,请查看详细日志文件!");
            }
        }

        private void Frm_Chat_Resize(object sender, EventArgs e)
        {
            if (WindowState == FormWindowState.Minimized && recordFrm != null)
            {
                recordFrm.WindowState = FormWindowState.Minimized;
            }
        }

        private void btnFileTrans_Click(object sender, EventArgs e)
        {
            if (listBox.SelectedIndex != -1)
            {
                OpenFileDialog openFile = new OpenFileDialog();
                openFile.Title = "请选择要传输的文件";
                if (openFile.ShowDialog() == DialogResult.OK)
                {
                    sendFile = openFile.FileName;
                    // Only the file name goes to the peer, as "FILE|target|me|name|RQ|"; the full
                    // path stays in sendFile for the later send.
                    string str = "FILE|" + listBox.SelectedItem.ToString() + "|" + username + "|" + Path.GetFileName(sendFile) + "|RQ|";
                    byte[] fileBytes = Encoding.Default.GetBytes(str);
                    Form1.netStream.Write(fileBytes, 0, fileBytes.Length);
                }
            }
            else 
            {
                MessageBox.Show("请选择用户!");
            }
        }

        private void lbAccept_Click(object sender, EventArgs e)
        {
            SaveFileDialog saveFile = new SaveFileDialog();
            saveFile.FileName = sendFile;
            saveFile.Title = "请选择保存位置";
            saveFile.Filter = "所有文件(*.*)|*.*";
            // Overrides the line above, so the dialog proposes the name the peer offered.
            saveFile.FileName = this.receiveFileName;
            if (saveFile.ShowDialog() == DialogResult.OK)
            {
                receiveFileName = saveFile.FileName;
            }
            else
            {
                return;
            }
            IPAddress ipAddress = GetIP();
            // Replies "FILE|sender|myIP|AC|"; the peer reads the IP from field 1 to open its
            // Sender.
            string str = "FILE|" + this.sendName + "|" + ipAddress.ToString() + "|AC|";
            byte[] strBytes = Encoding.Default.GetBytes(str);
            Form1.netStream.Write(strBytes, 0, strBytes.Length);
            // Runs on a background thread so the window keeps handling messages while the receiver
            // is set up.
            Thread receiveThread = new Thread(ReceiveFile);
            receiveThread.IsBackground = true;
            receiveThread.Start();
        }

        /// <summary>
        /// Touches the labels from the background thread, relying on the cross-thread setting in
        /// the constructor.
        /// </summary>
        private void ReceiveFile()
        {
            //panel显示接受文件
            lbAccept.Enabled = false;
            lbRefuse.Enabled = false;
            lbState.Text = "开始接收文件，请稍后……";
            receive = new Receiver();
            receive.SetFileName(receiveFileName);
            receive.FileTransferEnd += new Receiver.ReceiverEventHandler(receive_FileTransferEnd);
            receive.ReceiveInit();
            receive.BeginReceive();
        }
        private void receive_FileTransferEnd()
        {
            // Like sender_FileTransferEnd, it blocks the raising thread for 3 s before hiding the
            // panel.
            receive.EndReceive();
            lbState.Text = "文件传输完毕";
            lbAccept.Visible = false;
            lbRefuse.Visible = false;
            Thread.Sleep(3000);
            panelFile.Visible = false;
        }

        private void lbRefuse_Click(object sender, EventArgs e)
        {
            panelFile.Visible = false;
            // Sends "FILE|sender|RF|", which the offering side shows through PanelRF.
            string str = "FILE|"+sendName+"|RF|";
            byte[] strBytes=Encoding.Default.GetBytes(str);
            Form1.netStream.Write(strBytes, 0, strBytes.Length);
        }

        private IPAddress GetIP() 
        {
            IPAddress[] ips = Dns.GetHostAddresses(Dns.GetHostName());
            // The Receiver listens on IPv4
            return Array.Find(ips, ip => ip.AddressFamily == AddressFamily.InterNetwork) ?? ips[0];
        }

        /// <summary>
        /// The hand cursor over the accept and refuse labels marks them as clickable; the leave
        /// handlers restore the arrow.
        /// </summary>
        private void lbAccept_MouseEnter(object sender, EventArgs e)
        {
            this.Cursor = Cursors.Hand;
        }

        private void lbAccept_MouseLeave(object sender, EventArgs e)
        {
            this.Cursor = Cursors.Arrow;
        }

        private void lbRefuse_MouseLeave(object sender, EventArgs e)
        {
            this.Cursor = Cursors.Arrow;
        }

        private void lbRefuse_MouseEnter(object sender, EventArgs e)
        {
            this.Cursor = Cursors.Hand;
        }
    }
        
}
