/*
 * Tests Form1 against a FakeServer on port 9001 that speaks the talker framing, with Send writing
 * all given frames as UTF-8 in one write. Open creates the form and looks its controls up by
 * designer name. Connect opens the form if needed, clicks button1 and accepts the connection, so
 * every test calls it before sending. xUnit builds a new instance per test, so each test gets its
 * own listener on 9001, and Dispose closes the form before the listener.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using ChatClient;
using Xunit;

namespace ChatTests
{
    /// <summary>
    /// Form1 as ChatClient runs it, connected to a test that plays the talker server on port 9001.
    /// </summary>
    public sealed class Form1Tests : IDisposable
    {
        private readonly FakeServer server = new FakeServer(9001);
        private Form1 form;
        private TextBox input;
        private RichTextBox chat, info;
        private ListBox users, rooms;
        private CheckBox inRoom;
        private ComboBox names;

        /// <summary>
        /// The length counts characters, not bytes: Frame(0, "one\n") gives "0014 0000 one\n",
        /// which is 10 header characters plus 4.
        /// </summary>
        private static string Frame(int type, string payload)
        {
            return string.Format("{0:0000} {1:0000} {2}", 10 + payload.Length, type, payload);
        }

        private void Send(params string[] frames)
        {
            server.Send(Encoding.UTF8.GetBytes(string.Concat(frames)));
        }

        private void Open()
        {
            form = Ui.Run(() => new Form1());
            input = Ui.Find<TextBox>(form, "textBox1");
            chat = Ui.Find<RichTextBox>(form, "richTextBox1");
            info = Ui.Find<RichTextBox>(form, "richTextBox2");
            users = Ui.Find<ListBox>(form, "userListBox");
            rooms = Ui.Find<ListBox>(form, "roomListBox");
            inRoom = Ui.Find<CheckBox>(form, "checkBox1");
            names = Ui.Find<ComboBox>(form, "usernameComboBox");
        }

        private void Connect()
        {
            if (form == null)
                Open();
            // Accept has no timeout, so it waits here until the click has made the form connect.
            Ui.Do(form, () => Ui.Find<Button>(form, "button1").PerformClick());
            server.Accept();
        }

        private void Enter(string text)
        {
            Ui.Do(form, () => input.Text = text);
            Ui.Raise(input, "OnKeyDown", new KeyEventArgs(Keys.Return));
            Ui.Raise(input, "OnKeyUp", new KeyEventArgs(Keys.Return));
        }

        private bool Shows(RichTextBox box, string text)
        {
            return Ui.WaitFor(() => Ui.Get(box, () => box.Text).Contains(text));
        }

        private string[] Items(ListBox box)
        {
            return Ui.Get(box, () => box.Items.Cast<object>().Select(o => o.ToString()).ToArray());
        }

        public void Dispose()
        {
            if (form != null)
                Ui.Close(form);
            server.Dispose();
        }

        [Fact]
        public void ConnectShowsChatAndInfoFramesInColourAndTheClose()
        {
            Connect();
            // Type 0 text goes to the chat box and type 1 text to the info box. The escape
            // sequence is dropped from the text and colours the word after it, which is checked
            // against Color.FromArgb(0, 187, 0).
            Send(Frame(0, "plain \u001b[22;32mgreen\n"), Frame(1, "tip\n"));
            Assert.True(Shows(chat, "plain green"));
            Assert.True(Shows(info, "tip"));
            Color green = Ui.Get(chat, () => { chat.Select(chat.Text.IndexOf("green"), 5); return chat.SelectionColor; });
            Assert.Equal(Color.FromArgb(0, 187, 0).ToArgb(), green.ToArgb());

            // Closing the connection from the server end must be reported in the info box.
            server.Client.Close();
            Assert.True(Shows(info, "Connection closed."));
        }

        [Fact]
        public void FramesSplitOrJoinedAcrossReadsAndTelnetBytesDropped()
        {
            Connect();
            byte[] first = Encoding.UTF8.GetBytes(Frame(0, "one\n"));
            // The first 7 bytes, "0014 00", end inside the type field, so the client has to keep a
            // partial header across reads.
            server.Send(first.Take(7).ToArray());
            System.Threading.Thread.Sleep(200);
            byte[] iac = { 255, 251, 1 };
            // rest is the three bytes starting with 255, then the other 7 bytes of frame one, then
            // the frames "two" and "три". The last frame is 17 bytes though its header says 14,
            // since "три" is three characters in six bytes.
            byte[] rest = iac.Concat(first.Skip(7)).Concat(Encoding.UTF8.GetBytes(Frame(0, "two\n") + Frame(0, "три\n"))).ToArray();
            // The second read ends inside the two bytes of "и".
            server.Send(rest.Take(rest.Length - 2).ToArray());
            System.Threading.Thread.Sleep(200);
            server.Send(rest.Skip(rest.Length - 2).ToArray());
            Assert.True(Shows(chat, "one\ntwo\nтри\n"));
        }

        [Fact]
        public void UnreadableFrameClosesTheConnectionAndConnectWorksAgain()
        {
            Connect();
            // A length field that is not digits must end the connection. Connect then clicks again
            // and accepts a second connection on the same listener.
            Send("abcd efgh what");
            Assert.True(Shows(info, "Connection closed."));
            Connect();
            Send(Frame(0, "again\n"));
            Assert.True(Shows(chat, "again"));
        }

        [Fact]
        public void EnterSendsTheLineAndEchoesIt()
        {
            Connect();
            Enter("  hello there ");
            // Leading and trailing spaces are trimmed and "\n" is added before the line is sent;
            // the echo and the emptied input follow.
            Assert.Equal("hello there\n", server.ReadUntil("\n"));
            Assert.True(Shows(chat, "hello there\n"));
            Assert.Equal("", Ui.Get(input, () => input.Text));
        }

        [Fact]
        public void FloodAndSpamLimitsHoldLinesBack()
        {
            Connect();
            for (int i = 1; i <= 5; i++)
                Enter("line " + i);
            Enter("line 6");
            Assert.True(Shows(chat, "[Chat Flood Detected; Message not sent."));
            Assert.DoesNotContain("line 6", server.ReadUntil("line 5\n"));

            // A new session starts with empty counters; 30 lines spread over the last minute fill
            // the spam window without a flood.
            Ui.Do(form, () => Ui.Find<Button>(form, "button1").PerformClick());
            object spamMod = Ui.Field<object>(form, "spamMod");
            Queue<DateTime> sent = Ui.Field<Queue<DateTime>>(spamMod, "_msgs");
            Ui.Do(form, () =>
            {
                Ui.Field<Queue<DateTime>>(Ui.Field<object>(form, "floodMod"), "_msgs").Clear();
                sent.Clear();
                // i from 0 to 29 gives sends from 50 down to 21 seconds ago, all inside the last
                // minute, while the flood queue cleared above holds none.
                for (int i = 0; i < 30; i++)
                    sent.Enqueue(DateTime.UtcNow.AddSeconds(-50 + i));
            });
            Enter("line 31");
            Assert.True(Shows(chat, "[Chat Spam Detected; Message not sent."));
        }

        [Fact]
        public void PasswordFrameMasksOneLineAndPromptFrameAddsColon()
        {
            Connect();
            // Frame 6 masks the next line only. The line is sent as typed but echoed as one
            // asterisk per character, six for "secret", and the mask is then removed.
            Send(Frame(6, ""));
            Assert.True(Ui.WaitFor(() => Ui.Get(input, () => input.PasswordChar) == '*'));
            Enter("secret");
            Assert.Equal("secret\n", server.ReadUntil("\n"));
            Assert.True(Shows(chat, "******\n"));
            Assert.DoesNotContain("secret", Ui.Get(chat, () => chat.Text));
            Assert.True(Ui.WaitFor(() => Ui.Get(input, () => input.PasswordChar) == '\0'));

            // Frame 9 makes the next echo start with ":", and the pause lets the form take the
            // frame before the line is typed.
            Send(Frame(9, ""));
            System.Threading.Thread.Sleep(300);
            Enter("look");
            Assert.Equal("look\n", server.ReadUntil("\n"));
            Assert.True(Shows(chat, ":look\n"));
        }

        [Fact]
        public void NameFrameSendsTheNameAndKeepsFiveRecentNamesInHistory()
        {
            // The form keeps username_history.txt in the current directory. The test therefore
            // works in a new temporary folder and puts the old current directory back in finally.
            string folder = Path.Combine(Path.GetTempPath(), "history-" + Guid.NewGuid());
            Directory.CreateDirectory(folder);
            string saved = Environment.CurrentDirectory;
            Environment.CurrentDirectory = folder;
            try
            {
                File.WriteAllLines("username_history.txt", new[] { "e", "", "d", "c", "e", "b", "a" });
                Open();
                // Loading drops the blank line and the later "e", keeps the file's order and shows
                // the first name.
                Assert.Equal(new[] { "e", "d", "c", "b", "a" }, Ui.Get(names, () => names.Items.Cast<string>().ToArray()));
                Assert.Equal("e", Ui.Get(names, () => names.Text));

                Connect();
                Ui.Do(names, () => names.Text = " c ");
                Send(Frame(7, ""));
                // The name is trimmed to "c" before sending and moved to the front of the saved
                // history: c, e, d, b, a.
                Assert.Equal("c\n", server.ReadUntil("\n"));
                Assert.True(Ui.WaitFor(() => File.ReadAllLines("username_history.txt").SequenceEqual(new[] { "c", "e", "d", "b", "a" })));

                Ui.Do(names, () => names.Text = "newname");
                Send(Frame(7, ""));
                Assert.Equal("newname\n", server.ReadUntil("\n"));
                // A new name goes first and the history stays at five entries, so the last one,
                // "a", falls off.
                Assert.True(Ui.WaitFor(() => File.ReadAllLines("username_history.txt").SequenceEqual(new[] { "newname", "c", "e", "d", "b" })));

                Ui.Do(names, () => names.Text = "   ");
                Send(Frame(7, ""), Frame(1, "after blank\n"));
                Assert.True(Shows(info, "after blank"));
                // A blank name sends nothing. The type 1 frame behind it shows the name request
                // was handled, and no bytes are waiting at the server.
                Assert.Equal(0, server.Client.Available);
            }
            finally
            {
                Environment.CurrentDirectory = saved;
            }
        }

        [Fact]
        public void UserRoomAndRoomUserFramesFillTheLists()
        {
            Connect();
            Send(Frame(4, "ann"), Frame(4, "bob"), Frame(4, "ann"), Frame(2, "Lobby"), Frame(2, "Attic"),
                 Frame(10, ""), Frame(11, "ann"), Frame(11, "cat"));
            // The repeated "ann" is listed once, and rooms come out sorted, Attic before Lobby.
            Assert.True(Ui.WaitFor(() => Items(users).SequenceEqual(new[] { "ann", "bob" })));
            Assert.True(Ui.WaitFor(() => Items(rooms).SequenceEqual(new[] { "Attic", "Lobby" })));

            // Checking the box shows the room members from frames 10 and 11, ann and cat, instead
            // of everyone online.
            Ui.Do(inRoom, () => inRoom.Checked = true);
            Assert.Equal(new[] { "ann", "cat" }, Items(users));
            Send(Frame(12, "cat"), Frame(5, "bob"), Frame(3, "Attic"), Frame(11, "dan"));
            // Frame 12 takes cat out of the room, 5 takes bob offline, 3 removes Attic and 11 adds
            // dan to the room.
            Assert.True(Ui.WaitFor(() => Items(users).SequenceEqual(new[] { "ann", "dan" })));
            Assert.True(Ui.WaitFor(() => Items(rooms).SequenceEqual(new[] { "Lobby" })));

            Ui.Do(inRoom, () => inRoom.Checked = false);
            // Unchecked, the list is back to everyone online, which is now only ann.
            Assert.Equal(new[] { "ann" }, Items(users));
            Send(Frame(10, ""));
            Send(Frame(4, "eve"));
            Assert.True(Ui.WaitFor(() => Items(users).SequenceEqual(new[] { "ann", "eve" })));
            Ui.Do(inRoom, () => inRoom.Checked = true);
            // The earlier frame 10 emptied the room list, so after eve comes online the room view
            // is still empty.
            Assert.Empty(Items(users));
        }

        [Fact]
        public void DoubleClickWhispersAndRightClickLooksUpOrJoins()
        {
            Connect();
            Send(Frame(4, "ann"), Frame(2, "Attic"));
            Assert.True(Ui.WaitFor(() => Items(users).Length == 1 && Items(rooms).Length == 1));

            Ui.Do(users, () => users.SelectedIndex = 0);
            Ui.Raise(users, "OnMouseDoubleClick", new MouseEventArgs(MouseButtons.Left, 2, 5, 5, 0));
            Assert.Equal("whisper ann ", Ui.Get(input, () => input.Text));

            Rectangle item = Ui.Get(users, () => users.GetItemRectangle(0));
            // A right click inside the first item's rectangle sends a lookup for that user; on the
            // rooms page the same click sends a join for the room.
            Ui.Raise(users, "OnMouseDown", new MouseEventArgs(MouseButtons.Right, 1, item.X + 2, item.Y + 2, 0));
            Assert.Equal("lookup ann\n", server.ReadUntil("\n"));

            Ui.Do(form, () => Ui.Find<TabControl>(form, "tabControl1").SelectedIndex = 1);
            item = Ui.Get(rooms, () => rooms.GetItemRectangle(0));
            Ui.Raise(rooms, "OnMouseDown", new MouseEventArgs(MouseButtons.Right, 1, item.X + 2, item.Y + 2, 0));
            Assert.Equal("join Attic\n", server.ReadUntil("\n"));
        }

        [Fact]
        public void QuitFrameAnswersWithEscapeLineAndClearOutputEmptiesInfo()
        {
            Connect();
            Send(Frame(1, "bye soon\n"), Frame(8, ""));
            // Frame 8 makes the client answer with two escape characters and a newline, the line
            // that the talker server treats as leaving.
            Assert.Equal("\u001b\u001b\n", server.ReadUntil("\n"));
            Assert.True(Shows(info, "bye soon"));
            // The first item of the info box's context menu empties it.
            Ui.Do(info, () => info.ContextMenuStrip.Items[0].PerformClick());
            Assert.Equal("", Ui.Get(info, () => info.Text));
        }
    }
}
