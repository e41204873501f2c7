/*
 * Drives Frm_Chat from end to end over a loopback socket: the constructor connects a TcpClient to
 * a FakeServer on port 9002, gives the client's stream to the form through the static
 * Form1.netStream, and builds the form on the UI thread through Ui. Messages to the form are
 * framed as a 4-byte length from BitConverter followed by the UTF-8 body. What the form writes
 * back is read with server.ReadUntil up to a known ending. Controls are touched only inside Ui.Do
 * or Ui.Get, and results produced by the form's reader thread are polled with Ui.WaitFor. Chat
 * lines also reach the MySQL table chat named by the ChatDB connection string, and files move
 * through Sender and Receiver on 127.0.0.1.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Windows.Forms;
using ChatClient;
using FileTransfer;
using MySqlConnector;
using Xunit;

namespace ChatTests
{
    /// <summary>
    /// Frm_Chat opened the way its login would, with a test playing the pipe chat server at the
    /// other end of Form1.netStream.
    /// </summary>
    public sealed class FrmChatTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test binds port 9002 again, and
        /// Dispose must let go of it first.
        /// </summary>
        private readonly FakeServer server = new FakeServer(9002);
        private readonly TcpClient client;
        private readonly Frm_Chat form;
        private readonly RichTextBox context, input;
        private readonly ListBox users;

        public FrmChatTests()
        {
            // MySqlConnector is first loaded here, not at once on Frm_Chat's reader thread and
            // this one: Mono can fail a type initialiser that two threads reach together.
            Stored(string.Empty);
            // Connecting before Accept works on one thread because the TCP handshake completes
            // against the listener's backlog.
            client = new TcpClient("127.0.0.1", 9002);
            server.Accept();
            // Frm_Chat's constructor takes only the user name, so this static field is how the
            // form gets its stream, and it must be set before the form is built.
            Form1.netStream = client.GetStream();
            form = Ui.Run(() => new Frm_Chat("alice"));
            context = Ui.Find<RichTextBox>(form, "rtb_Context");
            input = Ui.Find<RichTextBox>(form, "rtb_Send");
            users = Ui.Find<ListBox>(form, "listBox");
        }

        public void Dispose()
        {
            // The form is closed first, while the server end is still open to take whatever it
            // writes on closing.
            Ui.Close(form);
            server.Dispose();
            // Frm_Chat's reader thread sees the end of the stream and, its window closed, ends
            // before the stream goes away.
            System.Threading.Thread.Sleep(300);
            client.Close();
        }

        private void Send(string text)
        {
            // The length counts UTF-8 bytes, not characters: "OK|alice|" is 9 bytes, so on a
            // little-endian machine the frame is 9,0,0,0 and then the body.
            byte[] body = Encoding.UTF8.GetBytes(text);
            server.Send(BitConverter.GetBytes(body.Length).Concat(body).ToArray());
        }

        private bool Shows(string text)
        {
            // Contains rather than equality, because the box keeps every line written so far.
            return Ui.WaitFor(() => Ui.Get(context, () => context.Text).Contains(text));
        }

        private string[] Users()
        {
            // The items are copied to strings on the UI thread, so the comparison can run off it.
            return Ui.Get(users, () => users.Items.Cast<object>().Select(o => o.ToString()).ToArray());
        }

        /// <summary>
        /// Counts the rows whose content equals the argument exactly; ExecuteScalar returns
        /// count(*) as a long.
        /// </summary>
        private static long Stored(string content)
        {
            using (MySqlConnection db = new MySqlConnection(System.Configuration.ConfigurationManager.ConnectionStrings["ChatDB"].ConnectionString))
            using (MySqlCommand count = new MySqlCommand("select count(*) from chat where content = @content", db))
            {
                db.Open();
                count.Parameters.AddWithValue("@content", content);
                return (long)count.ExecuteScalar();
            }
        }

        [Fact]
        public void ServerMessagesAreShownAndTheUserListKept()
        {
            Send("OK|alice|");
            Assert.True(Shows("alice已经加入"));
            Send("LIST|alice|bob|carl|");
            Assert.True(Ui.WaitFor(() => Users().SequenceEqual(new[] { "alice", "bob", "carl" })));
            Send("JOIN|dora|");
            Assert.True(Shows("欢迎用户dora加入"));
            Send("QUIT|bob|");
            Assert.True(Shows("用户bob退出"));
            Send("ERR|no such user|");
            Assert.True(Shows("有错误发生no such user"));
            // LIST replaced the list, JOIN added dora at the end, QUIT removed bob and ERR changed
            // nothing, which leaves alice, carl, dora in that order.
            Assert.Equal(new[] { "alice", "carl", "dora" }, Users());
            // LIST also writes a heading line into the chat box.
            Assert.Contains("显示当前用户列表", Ui.Get(context, () => context.Text));
        }

        [Fact]
        public void HeaderSplitAcrossReadsIsReadWholeAndAClosedConnectionIsShown()
        {
            byte[] body = Encoding.UTF8.GetBytes("OK|alice|");
            byte[] message = BitConverter.GetBytes(body.Length).Concat(body).ToArray();
            // Only 2 of the 4 length bytes go out first, and the pause lets the form's read return
            // with just those, so the form must keep reading until the header is whole.
            server.Send(message.Take(2).ToArray());
            System.Threading.Thread.Sleep(200);
            server.Send(message.Skip(2).ToArray());
            Assert.True(Shows("alice已经加入"));

            // Closing the server's socket gives the form's reader the end of the stream.
            server.Client.Close();
            Assert.True(Shows("与服务器的连接已断开"));
        }

        [Fact]
        public void ChatTextIsShownAndStored()
        {
            // The Guid makes the line unique, so exactly one stored row means this run stored it.
            string line = "bob 微笑的对所有人说: " + Guid.NewGuid();
            Send(line);
            Assert.True(Shows(line));
            // The form's reader thread stores the line, so the count is polled.
            Assert.True(Ui.WaitFor(() => Stored(line) == 1));
        }

        [Fact]
        public void PublicAndPrivateMessagesAreWrittenWithMood()
        {
            ComboBox mood = Ui.Find<ComboBox>(form, "comboBox");
            Button send = Ui.Find<Button>(form, "bt_Send");
            Ui.Do(form, () => { input.Text = "hi all"; send.PerformClick(); });
            // With no mood chosen, the mood field is a single space.
            Assert.Equal("CHAT|alice| |对所有人说:|hi all|", server.ReadUntil("hi all|"));
            Assert.Equal("", Ui.Get(input, () => input.Text));

            // Ctrl+Enter in the focused input box sends too; mood index 1 supplies the mood text.
            Ui.Do(form, () => { mood.SelectedIndex = 1; input.Text = "smile"; input.Focus(); SendKeys.SendWait("^{ENTER}"); });
            Assert.Equal("CHAT|alice|微笑的|对所有人说:|smile|", server.ReadUntil("smile|"));
            // Pending messages are pumped so the box is cleared before it is read.
            Ui.Do(form, Application.DoEvents);
            Assert.Equal("", Ui.Get(input, () => input.Text));

            Send("LIST|alice|bob|");
            Assert.True(Ui.WaitFor(() => Users().Length == 2));
            Ui.Do(form, () =>
            {
                // The check box switches to private mode: the fields become sender, text, chosen
                // user, and the mood joined to 对.
                Ui.Find<CheckBox>(form, "checkBox").Checked = true;
                users.SelectedItem = "bob";
                input.Text = "psst";
                send.PerformClick();
            });
            Assert.Equal("PRIV|alice|psst|bob|微笑的对|", server.ReadUntil("对|"));
            Ui.Do(form, () => { mood.SelectedIndex = -1; input.Text = "plain"; send.PerformClick(); });
            // With no mood selected, only 对 remains in the last field.
            Assert.Equal("PRIV|alice|plain|bob|对|", server.ReadUntil("对|"));
        }

        [Fact]
        public void RecordsWindowShowsTheStoredChat()
        {
            string line = "carl 对所有人说: " + Guid.NewGuid();
            Send(line);
            Assert.True(Ui.WaitFor(() => Stored(line) == 1));

            // button2 toggles the records window, which the form keeps in its private recordFrm
            // field.
            Ui.Do(form, () => Ui.Find<Button>(form, "button2").PerformClick());
            Frm_Records records = Ui.Field<Frm_Records>(form, "recordFrm");
            Assert.True(Ui.Get(form, () => records.Visible));
            DataGridView grid = Ui.Get(form, () => records.Controls.OfType<DataGridView>().Single());
            DataGridViewRow row = Ui.Get(form, () => grid.Rows.Cast<DataGridViewRow>().Single(r => line.Equals(r.Cells["content"].Value)));
            // time1 must hold the time the line was stored, within a minute of now.
            Assert.True(DateTime.Now - (DateTime)Ui.Get(form, () => row.Cells["time1"].Value) < TimeSpan.FromMinutes(1));

            Ui.Do(form, () => Ui.Find<Button>(form, "button2").PerformClick());
            Assert.False(Ui.Get(form, () => records.Visible));
        }

        [Fact]
        public void SenderDeliversAFileToReceiverByteForByte()
        {
            string source = Path.GetTempFileName(), target = Path.GetTempFileName();
            // A changing byte pattern, so misplaced or lost bytes show in the final comparison.
            byte[] data = Enumerable.Range(0, 300000).Select(i => (byte)(i * 7)).ToArray();
            File.WriteAllBytes(source, data);
            bool sent = false, received = false;

            Sender sender = new Sender(source, "127.0.0.1");
            sender.FileTransferEnd += () => sent = true;
            sender.BeginSend();
            // The Sender starts first, and the pause gives BeginSend time to get going before the
            // Receiver is set up.
            System.Threading.Thread.Sleep(500);
            Receiver receiver = new Receiver();
            receiver.SetFileName(target);
            receiver.FileTransferEnd += () => received = true;
            receiver.ReceiveInit();
            receiver.BeginReceive();

            Assert.True(Ui.WaitFor(() => sent && received));
            // Both ends are stopped only after both have raised FileTransferEnd.
            sender.EndSend();
            receiver.EndReceive();
            Assert.Equal(data, File.ReadAllBytes(target));
        }

        [Fact]
        public void FileOfferIsShownAndRefused()
        {
            Panel panel = form.panelFile;
            Label state = Ui.Find<Label>(form, "lbState");
            Send("FILE|bob|notes.txt|RQ|");
            // The offer shows the file panel with the sender and file name.
            Assert.True(Ui.WaitFor(() => Ui.Get(form, () => panel.Visible && state.Text.Contains("bob  向您传输　notes.txt 是否接受？"))));
            Ui.Raise(Ui.Find<Label>(form, "lbRefuse"), "OnClick", EventArgs.Empty);
            // Refusing answers the offering user with RF and hides the panel.
            Assert.Equal("FILE|bob|RF|", server.ReadUntil("RF|"));
            Assert.False(Ui.Get(form, () => panel.Visible));

            Send("FILE|RF|");
            Assert.True(Ui.WaitFor(() => Ui.Get(form, () => panel.Visible && state.Text == "对方拒绝接收文件！")));
            // A refusal from the other side shows the panel with its message, then the form hides
            // it again by itself.
            Assert.True(Ui.WaitFor(() => !Ui.Get(form, () => panel.Visible)));
        }

        [Fact]
        public void AcceptedOfferSendsTheFileToTheAnsweringAddress()
        {
            string source = Path.GetTempFileName(), target = Path.GetTempFileName();
            File.WriteAllText(source, "file body");
            // Fills the form's private sendFile path, which an accepted offer sends, without going
            // through the file dialog.
            form.GetType().GetField("sendFile", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(form, source);
            bool received = false;
            Receiver receiver = new Receiver();
            receiver.SetFileName(target);
            receiver.FileTransferEnd += () => received = true;

            // The middle field is the address the form sends the file to once AC arrives.
            Send("FILE|127.0.0.1|AC|");
            Assert.True(Ui.WaitFor(() => Ui.Get(form, () => Ui.Find<Label>(form, "lbState").Text) == "对方已经同意接收文件。请稍等……"));
            // The Receiver starts only after the form reports the acceptance.
            receiver.ReceiveInit();
            receiver.BeginReceive();
            Assert.True(Ui.WaitFor(() => received));
            receiver.EndReceive();
            Assert.Equal("file body", File.ReadAllText(target));
        }

        [Fact]
        public void FontColourComesFromTheColourDialog()
        {
            Ui.AnswerDialog(form, () => Ui.Find<Button>(form, "button1").PerformClick(), "Color", dialog =>
            {
                // The chosen colour is set on the form's own ColorDialog before OK closes it.
                Ui.Field<ColorDialog>(form, "color").Color = System.Drawing.Color.Red;
                dialog.Controls.OfType<Button>().Single(b => b.Text == "OK").PerformClick();
            });
            // The colour is applied to the input box's selection.
            Assert.True(Ui.WaitFor(() => Ui.Get(form, () => input.SelectionColor.ToArgb()) == System.Drawing.Color.Red.ToArgb()));
        }

        [Fact]
        public void FileOfferIsWrittenForTheSelectedUser()
        {
            // A fixed file name, so the offer carries a known name.
            string file = Path.Combine(Path.GetTempPath(), "notes.txt");
            File.WriteAllText(file, "notes");
            Send("LIST|alice|bob|");
            Assert.True(Ui.WaitFor(() => Users().Length == 2));
            Ui.Do(form, () => users.SelectedItem = "bob");
            Ui.AnswerDialog(form, () => Ui.Find<Button>(form, "btnFileTrans").PerformClick(), "请选择要传输的文件", dialog => Ui.ChooseFile(dialog, file));
            string offer = server.ReadUntil("RQ|");
            // The offer fields are receiver, sender, file name, then RQ.
            Assert.Equal("FILE|bob|alice|notes.txt|RQ|", offer);
        }

        [Fact]
        public void AcceptedOfferAnswersAcAndReceivesTheFile()
        {
            string source = Path.GetTempFileName(), target = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".txt");
            File.WriteAllText(source, "incoming");
            Send("FILE|bob|notes.txt|RQ|");
            Assert.True(Ui.WaitFor(() => Ui.Get(form, () => form.panelFile.Visible)));
            // Cancel in the save dialog accepts nothing yet.
            Ui.AnswerDialog(form, () => Ui.Raise(Ui.Find<Label>(form, "lbAccept"), "OnClick", EventArgs.Empty), "请选择保存位置", dialog => dialog.Controls.OfType<Button>().Single(b => b.Text == "Cancel").PerformClick());
            System.Threading.Thread.Sleep(500);
            // Nothing available to read shows that cancelling wrote no answer.
            Assert.Equal(0, server.Client.Available);
            Ui.AnswerDialog(form, () => Ui.Raise(Ui.Find<Label>(form, "lbAccept"), "OnClick", EventArgs.Empty), "请选择保存位置", dialog => Ui.ChooseFile(dialog, target));
            string answer = server.ReadUntil("AC|");
            // The middle field is this side's address, which is not fixed, so only the ends are
            // checked.
            Assert.StartsWith("FILE|bob|", answer);
            Assert.EndsWith("|AC|", answer);

            // The file goes to the accepting form, which writes it to the path chosen in the save
            // dialog.
            new Sender(source, "127.0.0.1").BeginSend();
            Assert.True(Ui.WaitFor(() => Ui.Get(form, () => Ui.Find<Label>(form, "lbState").Text) == "文件传输完毕"));
            Assert.Equal("incoming", File.ReadAllText(target));
        }

        [Fact]
        public void NotifierShowsWhileMinimisedAndCloseWritesQuit()
        {
            // The form keeps the notifier in its private taskbarNotifier field; it shows only
            // while the form is minimised.
            Form notifier = Ui.Field<Form>(form, "taskbarNotifier");
            Send("JOIN|erin|");
            Assert.True(Shows("欢迎用户erin加入"));
            Assert.False(Ui.Get(form, () => notifier.Visible));

            Ui.Do(form, () => form.WindowState = FormWindowState.Minimized);
            Assert.True(Ui.WaitFor(() => Ui.Get(form, () => form.WindowState) == FormWindowState.Minimized));
            Send("JOIN|fred|");
            Assert.True(Ui.WaitFor(() => Ui.Get(form, () => notifier.Visible)));

            Ui.Close(form);
            // Closing the window writes QUIT with the user's name.
            Assert.Equal("QUIT|alice|", server.ReadUntil("QUIT|alice|"));
        }
    }
}
