/*
 * Runs a Windows Forms chat client. The Connect button starts a BackgroundWorker, which opens a
 * nonblocking TCP socket to the configured server on port 9001 and a loopback socket pair whose
 * only job is to wake the worker's Socket.Select. Received bytes are filtered, decoded as UTF-8
 * and cut into length-prefixed frames. Each frame is dispatched by its numeric type to update the
 * chat log, the status area, the user and room lists, input masking or the username. UI code
 * queues outgoing lines under sendLock and writes one byte to the control socket; the worker sends
 * them in order when the server socket is writable. Typed lines pass two rate limits, and the last
 * five usernames are kept in a text file.
 */
using System;
using System.Collections;
using System.Text;
using System.Windows.Forms;
using System.Net;
using System.Net.Sockets;
using System.ComponentModel;
using System.Drawing;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Threading.Tasks;
using System.Linq;
using System.Diagnostics;
using System.Configuration;

namespace ChatClient
{
    /// <summary>
    /// Main window. The background worker and the UI thread share the send queue, sendLock, the
    /// connected flag and the control sockets, so code that touches these from either side must
    /// keep to the locking shown here.
    /// </summary>
    public class Form1 : Form
    {
        #region Data membrs
        /// <summary>
        /// Relative path, so File.Exists and the reads and writes resolve it against the process's
        /// current working directory.
        /// </summary>
        private const string HistoryFileName = "username_history.txt";
        /// <summary>
        /// AddUsernameToHistory trims the combo box list, and so the file, to this many names, most
        /// recent first.
        /// </summary>
        private const int MaxHistorySize = 5;
        /// <summary>
        /// Gates DebugLog output and the "[Debug] " title prefix; nothing in this class assigns it
        /// after construction.
        /// </summary>
        private bool debugEnabled = false;
        /// <summary>
        /// Write end of the wake-up pair. Each enqueue on sendQueue is followed by a one-byte Send
        /// here, under sendLock, so the worker's Select returns and sees the new data.
        /// </summary>
        private Socket controlSendSocket;
        /// <summary>
        /// Read end of the wake-up pair; it is in every Select read list, and the worker drains one
        /// byte per readable pass.
        /// </summary>
        private Socket controlReceiveSocket;
        /// <summary>
        /// 1 from the Connect click until the worker ends the session, then 0. While it is 0,
        /// SendTextToServer drops text, and while it is 1 further Connect clicks are ignored.
        /// </summary>
        private volatile int connected = 0;       //0=socket connection closed, 1=socket connection open
        /// <summary>
        /// A new worker is made for each Connect click and runs Bw_DoWork once.
        /// </summary>
        private BackgroundWorker bw;
        /// <summary>
        /// Nonblocking server socket; it is created, read, written and closed only by Bw_DoWork.
        /// </summary>
        private Socket sock;
        /// <summary>
        /// The chat server stream that Frm_Chat reads and writes, set by whoever opens Frm_Chat.
        /// </summary>
        public static NetworkStream netStream;
        /// <summary>
        /// UTF-8 encoded lines waiting to go out, oldest first. After a partial send the head holds
        /// only the unsent tail of a line. Every access is under sendLock.
        /// </summary>
        private readonly Queue<byte[]> sendQueue = new Queue<byte[]>();
        private readonly object sendLock = new object();
        /// <summary>
        /// Set by frame type 9 and reset on Connect; while true, locally echoed lines start with
        /// ":".
        /// </summary>
        private bool showPrompt;
        /// <summary>
        /// Set on the Enter KeyDown and cleared on its KeyUp, so key auto-repeat sends only one
        /// line per press.
        /// </summary>
        private bool enterPressed;
        /// <summary>
        /// Backing list of every user the server announced; userListBox shows it while checkBox1 is
        /// unchecked.
        /// </summary>
        private List<string> serverUsers = new List<string>();
        /// <summary>
        /// Backing list of users in the current room; userListBox shows it while checkBox1 is
        /// checked.
        /// </summary>
        private List<string> roomUsers = new List<string>();
        /// <summary>
        /// At most 5 lines per 5 seconds: the sixth Enter within 5 s is blocked.
        /// </summary>
        private AutoModeration floodMod = new AutoModeration(5, 5);
        /// <summary>
        /// At most 30 lines per 60 seconds: the 31st Enter within a minute is blocked.
        /// </summary>
        private AutoModeration spamMod = new AutoModeration(30, 60);
        /// <summary>
        /// Last item selected in userListBox. The double-click whisper uses it, and the selection
        /// handler uses it to clear a repeated selection.
        /// </summary>
        private object _selectedUserItem;
        private object _selectedRoomItem;
        #endregion

        #region form stuff

        /// <summary>
        /// Designer container; Dispose releases it and the context menu registered in it.
        /// </summary>
        private System.ComponentModel.IContainer components;
        // Non-Generated
        private TextBox textBox1;
        private RichTextBox richTextBox1;
        /// <summary>
        /// Lower status area for frame type 1, "Connection closed." notices and debug lines; its
        /// context menu clears it.
        /// </summary>
        private RichTextBox richTextBox2;
        private Button button1;
        private Label label1;
        private TabControl tabControl1;
        private TabPage tabPage1;
        private TabPage tabPage2;
        private ListBox userListBox;
        private ListBox roomListBox;
        private Panel panel1;
        private ContextMenuStrip contextMenuStrip1;
        private ToolStripMenuItem toolStripMenuItem1;
        private ComboBox usernameComboBox;
        /// <summary>
        /// Chooses which backing list userListBox shows; CheckedChanged rebuilds the box from
        /// roomUsers or serverUsers.
        /// </summary>
        private CheckBox checkBox1;
        #endregion

        #region startup

        public Form1()
        {
            // Builds every control and wires the event handlers; the fields it sets must exist
            // before anything below touches them.
            InitializeComponent();

            // flag for debugging
            if (debugEnabled)
            {
                // InitializeComponent has already set the window title, so the prefix goes in
                // front of it.
                this.Text = "[Debug] " + this.Text;
            }

            // Subscribe to the Load event
            this.Load += Form1_Load;
        }

        private void Form1_Load(object sender, EventArgs e)
        {
            // Runs on Load, once the controls exist, so a read error can be shown in a message box
            // over the window.
            LoadUsernameHistory(); // Call the LoadUsernameHistory method
        }
        #endregion

        #region username functions
        private void LoadUsernameHistory()
        {
            // A missing file is not an error: the combo box just starts empty.
            if (File.Exists(HistoryFileName))
            {
                try
                {
                    // Read and deduplicate the usernames from the file
                    var uniqueUsernames = File.ReadAllLines(HistoryFileName)
                                              .Where(name => !string.IsNullOrWhiteSpace(name))
                                              .Distinct()
                                              .ToList();

                    // Add the deduplicated usernames to the ComboBox
                    usernameComboBox.Items.AddRange(uniqueUsernames.ToArray());

                    // The file is written most recent first, so its first distinct non-blank line
                    // is the last name used.
                    if (uniqueUsernames.Any())
                    {
                        // Set the first username as the default entry
                        usernameComboBox.Text = uniqueUsernames.First();
                    }
                }
                catch (Exception ex)
                {
                    // Any read failure leaves the combo box as far as it got and reports the
                    // message; the form still opens.
                    MessageBox.Show("Could not load username history: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        /// <summary>
        /// Moves a name to the front of the history list, keeps at most MaxHistorySize names and
        /// saves them. It runs on the UI thread (from frame type 7). Example: items [a,b,c,d,e]
        /// plus "f" gives [f,a,b,c,d,e], and the loop drops e; "c" instead gives [c,a,b,d,e] with
        /// no trimming.
        /// </summary>
        private void AddUsernameToHistory(string username)
        {
            // Start with the names in the combo box
            var currentHistory = usernameComboBox.Items.Cast<string>().ToList();
            // Removing the name first keeps it from appearing twice when it is already in the
            // list.
            currentHistory.Remove(username);
            currentHistory.Insert(0, username); // Most recent username first

            // Maintain only a certain number of usernames
            while (currentHistory.Count > MaxHistorySize)
            {
                currentHistory.RemoveAt(currentHistory.Count - 1);
            }

            // Update the ComboBox items
            usernameComboBox.Items.Clear();
            // The combo box is rebuilt from the list, so its order matches the file.
            usernameComboBox.Items.AddRange(currentHistory.ToArray());

            // The file is written on a thread pool thread so the UI doesn't wait on disk; the
            // lambda captures the finished list, which nothing changes afterwards.
            Task.Run(() =>
            {
                try
                {
                    File.WriteAllLines(HistoryFileName, currentHistory);
                }
                catch (Exception ex)
                {
                    // The error is raised off the UI thread, so the message box is routed through
                    // the combo box's InvokeIfRequired.
                    usernameComboBox.InvokeIfRequired(() => MessageBox.Show("Could not save username history: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error));
                }
            });
        }
        #endregion

        #region main connection functions
        // send string to server
        private void button1_Click(object sender, EventArgs e)
        {
            // Ignores the click while a session is open; otherwise it resets all per-session state
            // and starts a fresh worker.
            if (connected == 1) //already connected
                return;

            // Lists from the previous session are cleared; the new server sends its own add
            // frames.
            roomListBox.Items.Clear();
            userListBox.Items.Clear();
            textBox1.InvokeIfRequired(() => textBox1.Focus());

            // The previous session's worker has ended, so its control socket pair is no longer used.
            controlSendSocket?.Close();
            // Bw_DoWork replaces both fields with a new pair before it enters its loop.
            controlReceiveSocket?.Close();

            bw = new BackgroundWorker();
            bw.DoWork += new DoWorkEventHandler(Bw_DoWork);

            // Set before the worker starts, so a second click made while the connect is still
            // pending returns early.
            connected = 1;  //*should* be atomic

            // Lines left unsent from the last session would otherwise go to the new connection
            // first.
            sendQueue.Clear();

            showPrompt = false;

            serverUsers.Clear();
            roomUsers.Clear();

            // Rate windows start empty for each session.
            floodMod.ClearMessages();
            spamMod.ClearMessages();

            // From here on, Bw_DoWork runs on a thread pool thread and talks to the UI only
            // through the marshalling helpers.
            bw.RunWorkerAsync();
        }

        // this runs in a thread
        private void Bw_DoWork(object sender, DoWorkEventArgs e)
        {
            // Port 0 lets the OS pick a free loopback port for the wake-up listener.
            IPEndPoint controlEP = new IPEndPoint(IPAddress.Loopback, 0);

            // create a socket pair and a listener
            Socket listenSock = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            // Backlog 1 is enough: exactly one connection, the control send socket, is made to
            // this listener.
            listenSock.Bind(controlEP);
            listenSock.Listen(1);
            controlSendSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            // A blocking Connect completes against the listening socket's backlog, so the Accept
            // on the next line returns the other end of the pair.
            controlSendSocket.Connect(listenSock.LocalEndPoint);
            controlReceiveSocket = listenSock.Accept();
            // Only the connected pair is needed, so the listener is closed at once.
            listenSock.Close();

            // ServerAddress must be a literal IP address; IPAddress.Parse does no name lookup.
            IPEndPoint ep = new IPEndPoint(IPAddress.Parse(ConfigurationManager.AppSettings["ServerAddress"]), 9001);
            sock = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            // Nonblocking, so Connect returns at once with WouldBlock. The result shows up later
            // as readability, writability or an entry in the Select error list.
            sock.Blocking = false;
            try
            {
                sock.Connect(ep);
            }
            catch (SocketException ex)
            {
                // WouldBlock only means the connect is in progress; any other socket error ends
                // the session before the loop starts.
                if (ex.SocketErrorCode != SocketError.WouldBlock)
                {
                    connected = 0;
                    DebugLog($"[Debug]: [Connect] Socket exception: {ex.Message}");
                    return;
                }
            }
            catch (Exception ex)
            {
                DebugLog("[Debug]: Excpection: " + ex.Message);
                return;
            }

            List<Socket> readSockets = new List<Socket>();

            // One buffer is reused for every read; at most 8192 bytes are taken per readable pass.
            byte[] readBuffer = new byte[8192];

            // The parser and the decoder live for the whole session because a frame, or a UTF-8
            // character, can be split across reads.
            ChatMessageParser parser = new ChatMessageParser();
            // Keeps the bytes of a character that a read cut off until the next read completes it.
            Decoder utf8 = Encoding.UTF8.GetDecoder();

            // Each pass waits for readiness, drains the wake-up socket, reads and dispatches
            // complete frames, then sends at most one queued chunk.
            while (true)
            {
                try
                {
                    // Select removes the sockets that are not ready from the lists it is given, so
                    // they are rebuilt on every pass.
                    readSockets.Clear();
                    readSockets.Add(sock);
                    readSockets.Add(controlReceiveSocket);

                    List<Socket> writeSockets = new List<Socket>();

                    // check if there is data to send, add the socket to the list
                    lock (sendLock)
                    {
                        // Write interest is asked for only when data is waiting. A connected
                        // socket is almost always writable, so asking every time would make Select
                        // return at once on each pass.
                        if (sendQueue.Count > 0)
                        {
                            writeSockets.Add(sock);
                        }
                    }

                    // select will wait until something is ready. A failed connect may be reported in
                    // the error list only; it then ends the session as any socket error does.
                    List<Socket> errorSockets = new List<Socket> { sock };
                    // A timeout of -1 waits with no limit; the wake-up byte is what breaks the
                    // wait when new data is queued.
                    Socket.Select(readSockets, writeSockets, errorSockets, -1);
                    if (errorSockets.Count > 0)
                        throw new SocketException((int)sock.GetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Error));

                    // deal with the control socket
                    if (readSockets.Contains(controlReceiveSocket))
                    {
                        // Reads one wake-up byte. If several are pending, the next Select returns
                        // at once, and each pass checks the queue again anyway.
                        byte[] b = new byte[1];
                        controlReceiveSocket.Receive(b);
                    }

                    // deal with the main socket
                    if (readSockets.Contains(sock))
                    {
                        // This Receive overload reports errors through the out value instead of
                        // throwing, so they are handled in the branches below.
                        int readLength = sock.Receive(readBuffer, 0, readBuffer.Length, SocketFlags.None, out SocketError error);
                        if (error == SocketError.Success || error == SocketError.WouldBlock)
                        {
                            // A zero-length successful read is the server's orderly shutdown.
                            if (readLength == 0)
                            {
                                connected = 0;
                                sock?.Close();
                                DebugLog($"[Debug] Server closed connection (readlen == 0).");
                                WriteRichTextBox(richTextBox2, "Connection closed.\n");
                                break; // Exit the receive loop
                            }

                            // Filter non-Telnet characters
                            byte[] filteredBuffer = new byte[readLength];
                            int filteredLength = 0;

                            for (int i = 0; i < readLength; i++)
                            {
                                byte currentByte = readBuffer[i];
                                // Keeps bytes 2 to 250. Valid UTF-8 never contains bytes 251 to
                                // 255, so text survives; bytes 0 and 1 are dropped as well.
                                // Example: 255, 251, 1, 72, 105 keeps only 72, 105, "Hi". Option
                                // bytes above 1 that follow a Telnet command are kept.
                                if (currentByte > 1 && currentByte < 251) // Exclude IAC and its commands
                                {
                                    filteredBuffer[filteredLength++] = currentByte;
                                }
                            }

                            // GetCharCount does not advance the decoder; GetChars then consumes
                            // the bytes and holds back a trailing partial character for the next
                            // read.
                            char[] receivedChars = new char[utf8.GetCharCount(filteredBuffer, 0, filteredLength)];
                            utf8.GetChars(filteredBuffer, 0, filteredLength, receivedChars, 0);
                            string receivedData = new string(receivedChars);
                            parser.AppendData(receivedData);

                            // One read can complete several frames, so all complete ones are
                            // dispatched before the next Select.
                            while (parser.TryGetNextMessage(out ChatMessage message))
                            {
                                ProcessMessage(message);
                            }
                        }
                        else
                        {
                            connected = 0;
                            sock?.Close();
                            DebugLog($"[Debug] Socket error: {error}");
                            WriteRichTextBox(richTextBox2, "Connection closed.\n");
                            break;
                        }
                    }

                    // deal with the send socket
                    if (writeSockets.Contains(sock))
                    {
                        // Holding sendLock while sending keeps the UI from enqueueing in the
                        // middle of a head rewrite.
                        lock (sendLock)
                        {
                            if (sendQueue.Count == 0)
                                continue; // Queue is empty; skip sending

                            // Peek rather than Dequeue, so a line stays queued until all of its
                            // bytes have gone out.
                            byte[] dataToSend = sendQueue.Peek();
                            int sent = sock.Send(dataToSend);
                            if (sent <= 0)
                                continue;

                            // Entire message sent fully; remove from queue
                            if (sent == dataToSend.Length)
                            {
                                sendQueue.Dequeue();
                            }
                            // Partial send occurred; update the message in the queue so we resend the remaining data later
                            else
                            {
                                // Create a remainder buffer with the unsent portion
                                byte[] remainder = new byte[dataToSend.Length - sent];

                                // Copy the unsent portion into remainder
                                Array.Copy(dataToSend, sent, remainder, 0, remainder.Length);

                                // Dequeue the original message
                                sendQueue.Dequeue();

                                // Enqueue the remainder, then move the lines that were queued behind the
                                // original to the back again, so the remainder is sent first
                                sendQueue.Enqueue(remainder);
                                // Rotates every entry except the last to the back so the remainder
                                // becomes the head again. Example: [A,B,C], with 4 of A's 10 bytes
                                // sent, becomes [B,C,R] and then [R,B,C], where R is A's last 6
                                // bytes.
                                for (int n = sendQueue.Count - 1; n > 0; n--)
                                    sendQueue.Enqueue(sendQueue.Dequeue());
                            }
                        }
                    }

                }
                catch (SocketException ex)
                {
                    // Any socket error, including one taken from the Select error list, clears
                    // connected, closes the socket and ends the worker, so Connect works again.
                    connected = 0;
                    DebugLog($"[Debug] Socket exception in receive loop: {ex.Message}");
                    sock?.Close();
                    WriteRichTextBox(richTextBox2, "Connection closed.\n");
                    break;
                }
                catch (Exception ex)
                {
                    // An unreadable frame ends the session too, so Connect works again.
                    connected = 0;
                    DebugLog($"[Debug] Unexpected exception: {ex.Message}");
                    sock?.Close();
                    WriteRichTextBox(richTextBox2, "Connection closed.\n");
                    break;
                }
            }
        }

        /// <summary>
        /// Runs on the worker thread for each complete frame. UI changes go through helpers that
        /// marshal to the control's thread. Type codes: 0 log, 1 status, 2/3 add/remove room, 4/5
        /// add/remove server user, 6 mask input, 7 send username, 8 quit, 9 reset limits and show
        /// prompt, 10 clear room users, 11/12 add/remove room user. Other codes are ignored.
        /// </summary>
        void ProcessMessage(ChatMessage chatMessage)
        {
            switch (chatMessage.Type)
            {
                case 0:
                    // This is the large text area with chat messages displayed (like a chat log)
                    WriteRichTextBox(richTextBox1, chatMessage.Payload); // main textbox normal text
                    break;

                case 1:
                    // This is the small text area below the large one, to display debugging stuff and 'helpful' tips
                    WriteRichTextBox(richTextBox2, chatMessage.Payload); // lower textbox normal text color
                    break;

                case 2:
                    ModifyRooms(chatMessage.Payload, true);
                    break;

                case 3:
                    ModifyRooms(chatMessage.Payload, false);
                    break;

                // Add a user to the server user listbox
                case 4:
                    ModifyUsers(chatMessage.Payload, true);
                    break;

                case 5:
                    ModifyUsers(chatMessage.Payload, false);
                    break;

                // Turn on password masking for the input textbox
                case 6:
                    // Masking stays on until ClearTextBox1 runs after the next line is sent, so it
                    // covers one entry.
                    TextboxPasswordToggle(textBox1, true);
                    break;

                case 7:
                    // The combo box is read on the UI thread, and SendTextToServer is called with
                    // noInputClear so the chat input is left untouched.
                    usernameComboBox.InvokeIfRequired(() =>
                    {
                        string username = usernameComboBox.Text.Trim();

                        // Send the username to the server and add to the history if it's valid
                        if (!string.IsNullOrWhiteSpace(username))
                        {
                            SendTextToServer(username, true);
                            AddUsernameToHistory(username);
                        }
                    });
                    break;

                case 8:
                    // Send the quit sequence to the server
                    String quitCmd = "\u001b\u001b";
                    // Two ESC characters and a newline, encoded as UTF-8.
                    byte[] quitMsg = Encoding.UTF8.GetBytes(quitCmd + "\n");

                    lock (sendLock)
                    {
                        // Queued directly, not through SendTextToServer, so it is neither echoed
                        // nor checked against connected; the wake-up byte makes the worker send it
                        // on its next pass.
                        sendQueue.Enqueue(quitMsg);
                        controlSendSocket.Send(new byte[] { 1 });
                    }
                    break;

                case 9:
                    // This clears both automoderator lists and sets the prompt
                    spamMod.ClearMessages();
                    floodMod.ClearMessages();
                    // The limits restart from zero, and later echoed lines get the ":" prefix.
                    showPrompt = true;
                    break;

                case 10:
                    // This clears the user listbox in the room
                    ClearInRoomUserList();
                    break;

                case 11:
                    // Add a user to the room listbox
                    ModifyInRoomUsers(chatMessage.Payload, true);
                    break;

                case 12:
                    // Remove a user from the room listbox
                    ModifyInRoomUsers(chatMessage.Payload, false);
                    break;
            }
        }

        /// <summary>
        /// roomUsers is always updated; userListBox changes only when it is showing room users. A
        /// duplicate add and the removal of an absent name do nothing.
        /// </summary>
        private void ModifyInRoomUsers(string name, bool added)
        {
            checkBox1.InvokeIfRequired(() =>
            {
                if (added)
                {
                    // Add the name if not already present
                    if (roomUsers.IndexOf(name) >= 0)
                    {
                        return;
                    }
                    roomUsers.Add(name);
                    if (checkBox1.Checked)
                    {
                        userListBox.Items.Add(name);
                    }
                }
                else
                {
                    roomUsers.Remove(name);
                    if (checkBox1.Checked)
                    {
                        userListBox.Items.Remove(name);
                    }
                }
            });
        }

        /// <summary>
        /// Clears the room backing list, and also the visible box when it is showing room users.
        /// </summary>
        private void ClearInRoomUserList()
        {
            checkBox1.InvokeIfRequired(() =>
            {
                roomUsers.Clear();
                if (checkBox1.Checked)
                {
                    userListBox.Items.Clear();
                }
            });
        }

        public void TextboxPasswordToggle(TextBox box, bool secret)
        {
            box.InvokeIfRequired(() =>
            {
                // '\0' turns masking off.
                box.PasswordChar = secret ? '*' : '\0';
            });            // No password character
        }

        public void WriteRichTextBox(RichTextBox box, string text)
        {
            // ANSI Colour Codes Map
            var ansiSequences = new string[] { "\u001b[22;30m", "\u001b[22;31m", "\u001b[22;32m", "\u001b[22;33m", "\u001b[22;34m", "\u001b[22;35m", "\u001b[22;36m", "\u001b[22;37m", "\u001b[1;30m", "\u001b[1;31m", "\u001b[1;32m", "\u001b[1;33m", "\u001b[1;34m", "\u001b[1;35m", "\u001b[1;36m", "\u001b[1;37m" };
                                                                                        //BlackR, SFO_Red, Green, Brown, Blue, Magenta, Cyan, Grey, 05_BlackR?, SFO_Red2, Green2, Yellow, DukeBlue, Magenta2, Cyan2, White. These match computer colours
            var ansiColors = new Color[] { Color.FromArgb(85, 85, 85),
                                           Color.FromArgb(204, 51, 51),
                                           Color.FromArgb(0, 187, 0),
                                           Color.FromArgb(204, 204, 102),
                                           Color.FromArgb(112, 127, 255),
                                           Color.FromArgb(187, 0, 187),
                                           Color.FromArgb(51, 187, 187),
                                           Color.FromArgb(187, 187, 187),
                                           Color.FromArgb(107, 107, 107),
                                           Color.FromArgb(255, 119, 119),
                                           Color.FromArgb(136, 221, 136),
                                           Color.FromArgb(217, 217, 102),
                                           Color.FromArgb(107, 178, 242),
                                           Color.FromArgb(255, 85, 255),
                                           Color.FromArgb(102, 221, 221),
                                           Color.FromArgb(242, 242, 242) };

            StringBuilder coloredText = new StringBuilder();
            // Normal ANSI colour example: "\u001b[22;31m", "ANSI Console Colours";

            // Default color and text buffer
            Color currentColor = Color.LightGray;
            Color parsedColor = Color.LightGray;    // for initialization

            // Parse the input text
            for (int i = 0; i < text.Length; i++)
            {
                if (text[i] == '\u001b') // Escape character
                {
                    bool ansiMatched = false;

                    // Check for any known ANSI sequence
                    for (int j = 0; j < ansiSequences.Length; j++)
                    {
                        // Compares the sequence's length of characters starting at i; a sequence
                        // cut off at the end of text doesn't match.
                        if (string.Compare(text, i, ansiSequences[j], 0, ansiSequences[j].Length) == 0)
                        {
                            // Leaves i on the sequence's last character so the loop's i++ moves
                            // past it.
                            i += ansiSequences[j].Length - 1; // Skip over this ANSI sequence
                            ansiMatched = true;
                            parsedColor = ansiColors[j];
                            break;
                        }
                    }

                    if (ansiMatched)
                    {
                        // Flush any accumulated text before applying a new color
                        if (coloredText.Length > 0)
                        {
                            // Text collected so far keeps the colour that was in force before this
                            // sequence.
                            AppendColoredText(box, coloredText.ToString(), currentColor);
                            coloredText.Clear();
                        }

                        // Apply new default color
                        currentColor = parsedColor;
                    }
                }
                else
                {
                    coloredText.Append(text[i]);
                }
            }

            // Append any remaining text
            if (coloredText.Length > 0)
            {
                AppendColoredText(box, coloredText.ToString(), currentColor);
            }
        }

        /// <summary>
        /// serverUsers is always updated; userListBox only while it shows server users. For an
        /// absent name IndexOf gives -1 and ~(-1) is 0, so new names go to the front of
        /// serverUsers; the box sorts what it shows.
        /// </summary>
        public void ModifyUsers(string name, bool add)
        {
            userListBox.InvokeIfRequired(() =>
            {
                if (add)
                {
                    // Add the name if not already present
                    int index = serverUsers.IndexOf(name);
                    if (index < 0)
                        serverUsers.Insert(~index, name);

                    if (checkBox1.Checked == false)
                    {
                        // The Contains check keeps a repeated add frame from listing a name twice.
                        if (userListBox.Items.Contains(name))
                            return;

                        userListBox.Items.Add(name);
                    }
                }
                else
                {
                    if (checkBox1.Checked == false)
                    {
                        userListBox.Items.Remove(name);
                    }
                    serverUsers.Remove(name);
                }
            });
        }

        /// <summary>
        /// Adds or removes a room name; a repeated add is ignored, and the sorted list box orders
        /// the names.
        /// </summary>
        public void ModifyRooms(string name, bool add)
        {
            roomListBox.InvokeIfRequired(() =>
            {
                if (add)
                {
                    if (roomListBox.Items.Contains(name))
                        return;

                    roomListBox.Items.Add(name);
                }
                else
                {
                    roomListBox.Items.Remove(name);
                }
            });
        }


        public void ClearTextBox1()
        {
            textBox1.InvokeIfRequired(() =>
            {
                textBox1.Text = "";

                // Clearing the input also ends password masking, so masking set by frame type 6
                // covers one submitted line.
                if (textBox1.PasswordChar == '*')
                {
                    TextboxPasswordToggle(textBox1, false);
                }
            });
        }
        #endregion

        #region textbox events

        private void textBox1_KeyDown(object sender, KeyEventArgs e)
        {
            // KeyData equal to Keys.Return means Enter with no modifiers; other keys fall through
            // to the textbox.
            if (e.KeyData == Keys.Return)
            {
                // ignore repeated messages this can happen when holding the key etc.
                if (enterPressed)
                {
                    e.Handled = true;
                    e.SuppressKeyPress = true;
                    return;
                }

                enterPressed = true;

                // update the flood mitigation each line we see includes commands and tells
                DateTime now = DateTime.UtcNow;
                // The timestamp is recorded before the checks, so blocked attempts count toward
                // both windows too. Example: a sixth Enter within 5 seconds makes floodMod hold 6
                // entries, which is more than 5, so the line is not sent; the flood check wins
                // when both windows are over their limits.
                floodMod.AddMessage(now);
                spamMod.AddMessage(now);
                if (floodMod.OverLimit(now))
                {
                    AppendColoredText(richTextBox1, "[Chat Flood Detected; Message not sent.\n", Color.FromArgb(102, 221, 221));
                }
                else
                if (spamMod.OverLimit(now))
                {
                    AppendColoredText(richTextBox1, "[Chat Spam Detected; Message not sent.\n", Color.FromArgb(102, 221, 221));
                }
                else
                {
                    SendTextToServer(textBox1.Text);
                }

                // The Enter key is consumed here, so the textbox never receives it, even when the
                // line was blocked.
                e.Handled = true;
                e.SuppressKeyPress = true;
            }
        }
        #endregion

        #region server connection functions

        // Utility function for debug logging
        private void DebugLog(string message)
        {
            if (debugEnabled)
            {
                AppendColoredText(richTextBox2, "[DEBUG] " + message + "\n", Color.Red);
            }
        }

        /// <summary>
        /// Queues one line for the worker and echoes it in the main log. Nothing is done while
        /// connected is 0, and the input is then left as it is. Example, masked: "secret" becomes
        /// "secret\n", 7 characters, echoed as six '*' and a newline.
        /// </summary>
        private void SendTextToServer(string text, bool noInputClear = false) // noInputClear set to true to prevent clearing of the input textbox
        {
            if (connected == 0)
            {
                DebugLog("[DEBUG] Not connected. Message not sent.");
                return;
            }

            // Trims surrounding whitespace and ends the line with a single newline before UTF-8
            // encoding.
            string output = text.Trim() + "\n";
            byte[] msg = Encoding.UTF8.GetBytes(output);

            // The enqueue and the wake-up byte are written under one lock, so the worker never
            // sees the byte before the data it stands for.
            lock (sendLock)
            {
                sendQueue.Enqueue(msg);
                controlSendSocket.Send(new byte[] { 1 });
            }

            if (textBox1.PasswordChar != 0)  // Assuming '*' is how you distinguish password mode
            {
                output = new string('*', output.Length - 1) + "\n"; // A '*' for each character of the message; the newline stays
            }

            // Echoes the sent text in the send colour, with ":" in front while showPrompt is set.
            AppendColoredText(richTextBox1, (showPrompt ? ":" : "") + output, Color.FromArgb(102, 221, 221)); //display text being sent in top RTB

            if (noInputClear)
            {
                return;
            }

            // Clearing also turns off masking; see ClearTextBox1.
            ClearTextBox1();
        }

        /// <summary>
        /// Puts the caret at the end, sets the selection colour so the appended text takes it, then
        /// restores ForeColor so later typing or appends don't inherit it.
        /// </summary>
        private void AppendColoredText(RichTextBox box, string text, Color color)
        {
            box.InvokeIfRequired(() =>
            {
                box.SuspendLayout(); // Temporarily disable GUI updates for this control
                box.HideSelection = false; // Ensure the text highlight color is correct

                box.SelectionStart = box.TextLength;
                box.SelectionLength = text.Length;
                box.SelectionColor = color;
                box.AppendText(text);

                // Reset formatting after appending the text
                box.SelectionColor = box.ForeColor;

                RichTextBoxUtils.ScrollToBottom(box);

                box.ResumeLayout(); // Resume GUI updates
            });
        }
        #endregion

        #region generated code
        /// <summary>
        /// Designer dispose: releases the components container, then the form's controls via the
        /// base class.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        /// <summary>
        /// Designer layout. Note that tabControl1.SelectedIndexChanged is wired to
        /// roomListBox_SelectedIndexChanged, so switching tabs also runs the room selection
        /// handler.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            ComponentResourceManager resources = new ComponentResourceManager(typeof(Form1));
            textBox1 = new TextBox();
            richTextBox1 = new RichTextBox();
            richTextBox2 = new RichTextBox();
            contextMenuStrip1 = new ContextMenuStrip(components);
            toolStripMenuItem1 = new ToolStripMenuItem();
            button1 = new Button();
            label1 = new Label();
            tabControl1 = new TabControl();
            tabPage1 = new TabPage();
            userListBox = new ListBox();
            tabPage2 = new TabPage();
            roomListBox = new ListBox();
            panel1 = new Panel();
            checkBox1 = new CheckBox();
            usernameComboBox = new ComboBox();
            contextMenuStrip1.SuspendLayout();
            tabControl1.SuspendLayout();
            tabPage1.SuspendLayout();
            tabPage2.SuspendLayout();
            panel1.SuspendLayout();
            SuspendLayout();
            // 
            // textBox1
            // 
            textBox1.AcceptsReturn = true;
            textBox1.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            textBox1.BackColor = Color.FromArgb(242, 242, 242);
            textBox1.Font = new Font("Cascadia Mono", 12F, FontStyle.Regular, GraphicsUnit.Point, 0);
            textBox1.Location = new Point(7, 499);
            textBox1.Margin = new Padding(2);
            textBox1.Name = "textBox1";
            textBox1.Size = new Size(907, 26);
            textBox1.TabIndex = 0;
            textBox1.KeyDown += textBox1_KeyDown;
            textBox1.KeyUp += textBox1_KeyUp;
            // 
            // richTextBox1
            // 
            richTextBox1.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            richTextBox1.BackColor = Color.Black;
            richTextBox1.DetectUrls = false;
            richTextBox1.Font = new Font("Cascadia Mono", 12F, FontStyle.Regular, GraphicsUnit.Point, 0);
            richTextBox1.ForeColor = Color.FromArgb(224, 224, 224);
            richTextBox1.Location = new Point(7, 9);
            richTextBox1.Margin = new Padding(15, 18, 15, 18);
            richTextBox1.Name = "richTextBox1";
            richTextBox1.ReadOnly = true;
            richTextBox1.ScrollBars = RichTextBoxScrollBars.Vertical;
            richTextBox1.Size = new Size(907, 486);
            richTextBox1.TabIndex = 1;
            richTextBox1.Text = "";
            // 
            // richTextBox2
            // 
            richTextBox2.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            richTextBox2.BackColor = Color.Black;
            richTextBox2.ContextMenuStrip = contextMenuStrip1;
            richTextBox2.Font = new Font("Cascadia Mono", 12F, FontStyle.Regular, GraphicsUnit.Point, 0);
            richTextBox2.ForeColor = Color.FromArgb(224, 224, 224);
            richTextBox2.Location = new Point(7, 532);
            richTextBox2.Margin = new Padding(8, 9, 8, 9);
            richTextBox2.Name = "richTextBox2";
            richTextBox2.ReadOnly = true;
            richTextBox2.Size = new Size(907, 253);
            richTextBox2.TabIndex = 2;
            richTextBox2.Text = "";
            // 
            // contextMenuStrip1
            // 
            contextMenuStrip1.Items.AddRange(new ToolStripItem[] { toolStripMenuItem1 });
            contextMenuStrip1.Name = "contextMenuStrip1";
            contextMenuStrip1.RenderMode = ToolStripRenderMode.Professional;
            contextMenuStrip1.Size = new Size(139, 26);
            // 
            // toolStripMenuItem1
            // 
            toolStripMenuItem1.Name = "toolStripMenuItem1";
            toolStripMenuItem1.Size = new Size(138, 22);
            toolStripMenuItem1.Text = "clear output";
            toolStripMenuItem1.ToolTipText = "clear the lower text output area";
            toolStripMenuItem1.Click += toolStripMenuItem1_Click;
            // 
            // button1
            // 
            button1.AccessibleDescription = "Click to connect";
            button1.AccessibleName = "Connect Button";
            button1.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            button1.BackColor = Color.DarkKhaki;
            button1.FlatAppearance.BorderColor = Color.Silver;
            button1.FlatAppearance.MouseDownBackColor = Color.PaleGoldenrod;
            button1.FlatAppearance.MouseOverBackColor = Color.PaleGoldenrod;
            button1.Font = new Font("Cascadia Mono", 9.75F, FontStyle.Regular, GraphicsUnit.Point, 0);
            button1.ForeColor = Color.FromArgb(64, 64, 64);
            button1.Location = new Point(12, 607);
            button1.Margin = new Padding(2);
            button1.Name = "button1";
            button1.Size = new Size(139, 37);
            button1.TabIndex = 3;
            button1.Text = "Connect";
            button1.UseVisualStyleBackColor = false;
            button1.Click += button1_Click;
            // 
            // label1
            // 
            label1.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            label1.Font = new Font("Cascadia Mono", 8.25F, FontStyle.Regular, GraphicsUnit.Point, 0);
            label1.ForeColor = Color.FromArgb(0, 0, 64);
            label1.Location = new Point(9, 745);
            label1.Margin = new Padding(2, 0, 2, 0);
            label1.Name = "label1";
            label1.Size = new Size(141, 40);
            label1.TabIndex = 5;
            label1.Text = "The Place to Meet! \r\nwww.chatplace.example";
            // 
            // tabControl1
            // 
            tabControl1.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Right;
            tabControl1.Controls.Add(tabPage1);
            tabControl1.Controls.Add(tabPage2);
            tabControl1.Font = new Font("Cascadia Mono", 8.25F, FontStyle.Regular, GraphicsUnit.Point, 0);
            tabControl1.Location = new Point(12, 11);
            tabControl1.Margin = new Padding(2);
            tabControl1.Name = "tabControl1";
            tabControl1.SelectedIndex = 0;
            tabControl1.Size = new Size(139, 484);
            tabControl1.TabIndex = 6;
            tabControl1.SelectedIndexChanged += roomListBox_SelectedIndexChanged;
            // 
            // tabPage1
            // 
            tabPage1.Controls.Add(userListBox);
            tabPage1.Location = new Point(4, 24);
            tabPage1.Margin = new Padding(2);
            tabPage1.Name = "tabPage1";
            tabPage1.Padding = new Padding(2);
            tabPage1.Size = new Size(131, 456);
            tabPage1.TabIndex = 0;
            tabPage1.Text = "Users";
            tabPage1.UseVisualStyleBackColor = true;
            // 
            // userListBox
            // 
            userListBox.BackColor = Color.FromArgb(242, 242, 242);
            userListBox.BorderStyle = BorderStyle.FixedSingle;
            userListBox.Dock = DockStyle.Fill;
            userListBox.Font = new Font("Cascadia Mono", 8.25F, FontStyle.Regular, GraphicsUnit.Point, 0);
            userListBox.ForeColor = SystemColors.WindowText;
            userListBox.FormattingEnabled = true;
            userListBox.ItemHeight = 15;
            userListBox.Location = new Point(2, 2);
            userListBox.Margin = new Padding(2);
            userListBox.Name = "userListBox";
            userListBox.Size = new Size(127, 452);
            userListBox.Sorted = true;
            userListBox.TabIndex = 0;
            userListBox.SelectedIndexChanged += userListBox_SelectedIndexChanged;
            userListBox.MouseDoubleClick += userListBox_MouseDoubleClick;
            userListBox.MouseDown += userListBox_MouseDown;
            // 
            // tabPage2
            // 
            tabPage2.Controls.Add(roomListBox);
            tabPage2.Location = new Point(4, 24);
            tabPage2.Margin = new Padding(2);
            tabPage2.Name = "tabPage2";
            tabPage2.Padding = new Padding(2);
            tabPage2.Size = new Size(131, 456);
            tabPage2.TabIndex = 1;
            tabPage2.Text = "Rooms";
            tabPage2.UseVisualStyleBackColor = true;
            // 
            // roomListBox
            // 
            roomListBox.BackColor = Color.FromArgb(242, 242, 242);
            roomListBox.Dock = DockStyle.Fill;
            roomListBox.Font = new Font("Cascadia Mono", 10.2F, FontStyle.Regular, GraphicsUnit.Point, 0);
            roomListBox.ForeColor = SystemColors.WindowText;
            roomListBox.FormattingEnabled = true;
            roomListBox.ItemHeight = 18;
            roomListBox.Location = new Point(2, 2);
            roomListBox.Margin = new Padding(2);
            roomListBox.Name = "roomListBox";
            roomListBox.Size = new Size(127, 452);
            roomListBox.Sorted = true;
            roomListBox.TabIndex = 0;
            roomListBox.SelectedIndexChanged += roomListBox_SelectedIndexChanged;
            roomListBox.MouseDown += roomListBox_MouseDown;
            // 
            // panel1
            // 
            panel1.Controls.Add(checkBox1);
            panel1.Controls.Add(usernameComboBox);
            panel1.Controls.Add(button1);
            panel1.Controls.Add(tabControl1);
            panel1.Controls.Add(label1);
            panel1.Dock = DockStyle.Right;
            panel1.Location = new Point(920, 0);
            panel1.Name = "panel1";
            panel1.Size = new Size(163, 797);
            panel1.TabIndex = 7;
            // 
            // checkBox1
            // 
            checkBox1.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            checkBox1.AutoSize = true;
            checkBox1.Location = new Point(12, 507);
            checkBox1.Name = "checkBox1";
            checkBox1.Size = new Size(104, 19);
            checkBox1.TabIndex = 9;
            checkBox1.Text = "Users in room";
            checkBox1.UseVisualStyleBackColor = true;
            checkBox1.CheckedChanged += checkBox1_CheckedChanged;
            // 
            // usernameComboBox
            // 
            usernameComboBox.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            usernameComboBox.BackColor = Color.FromArgb(242, 242, 242);
            usernameComboBox.Font = new Font("Cascadia Mono", 9.75F, FontStyle.Regular, GraphicsUnit.Point, 0);
            usernameComboBox.FormattingEnabled = true;
            usernameComboBox.Location = new Point(12, 554);
            usernameComboBox.Name = "usernameComboBox";
            usernameComboBox.Size = new Size(139, 25);
            usernameComboBox.TabIndex = 8;
            // 
            // Form1
            // 
            AutoScaleDimensions = new SizeF(6F, 15F);
            AutoScaleMode = AutoScaleMode.Font;
            BackColor = Color.LightSlateGray;
            ClientSize = new Size(1083, 797);
            Controls.Add(panel1);
            Controls.Add(richTextBox2);
            Controls.Add(richTextBox1);
            Controls.Add(textBox1);
            DoubleBuffered = true;
            Font = new Font("Cascadia Mono", 8.25F, FontStyle.Regular, GraphicsUnit.Point, 0);
            ForeColor = Color.FromArgb(242, 242, 242);
            Icon = (Icon)resources.GetObject("$this.Icon");
            Margin = new Padding(2);
            MinimumSize = new Size(724, 744);
            Name = "Form1";
            Text = "The Internet Jalvinex";
            contextMenuStrip1.ResumeLayout(false);
            tabControl1.ResumeLayout(false);
            tabPage1.ResumeLayout(false);
            tabPage2.ResumeLayout(false);
            panel1.ResumeLayout(false);
            panel1.PerformLayout();
            ResumeLayout(false);
            PerformLayout();
        }
        /// <summary>
        /// Clears the selection when the newly selected item is the one remembered. ClearSelected
        /// raises this event again with SelectedItem null, and the else branch then stores null, so
        /// the next selection of that item sticks.
        /// </summary>
        private void userListBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Check if the currently selected item is the same as the last selected one
            if (_selectedUserItem != null && userListBox.SelectedItem == _selectedUserItem)
            {
                // Clear the selection if it's the same item clicked again
                userListBox.ClearSelected();
            }
            else
            {
                // Update the stored selected item
                _selectedUserItem = userListBox.SelectedItem;
            }
        }
        /// <summary>
        /// Same toggle as the user list, for rooms; it also runs on tab changes, where
        /// roomListBox.SelectedItem is unchanged.
        /// </summary>
        private void roomListBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Check if the currently selected item is the same as the last selected one
            if (_selectedRoomItem != null && roomListBox.SelectedItem == _selectedRoomItem)
            {
                // Clear the selection if it's the same item clicked again
                roomListBox.ClearSelected();
            }
            else
            {
                // Update the stored selected item
                _selectedRoomItem = roomListBox.SelectedItem;
            }
        }
        private void toolStripMenuItem1_Click(object sender, EventArgs e)
        {
            // Clears the lower status area only; the main log is untouched.
            richTextBox2.InvokeIfRequired(() => richTextBox2.Clear());
        }
        /// <summary>
        /// Uses the remembered selection, not the item under the pointer, and only fills the input
        /// as "whisper name " with the caret at the end; nothing is sent.
        /// </summary>
        void userListBox_MouseDoubleClick(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            // Check if any user is currently selected
            if (_selectedUserItem != null)
            {
                // Focus set on textBox1
                textBox1.Focus();

                // Prepare the text to set
                string whisperText = "whisper " + _selectedUserItem.ToString() + " ";

                // Set the text and place the cursor at the end of the text
                textBox1.Text = whisperText;
                textBox1.SelectionStart = whisperText.Length;
                textBox1.SelectionLength = 0;
            }
        }

        // Lookup action when right clicking on a name in either panel
        private void userListBox_MouseDown(object sender, MouseEventArgs e)
        {
            // Check if the right mouse button was clicked
            if (e.Button == MouseButtons.Right)
            {
                // Determine which item was clicked
                int index = userListBox.IndexFromPoint(e.Location);
                // IndexFromPoint returns -1 when the click is on empty space below the items.
                if (index != -1) // Make sure an item was actually clicked
                {
                    // Optionally, select the item that was right-clicked (useful for context menus or other actions)
                    userListBox.SelectedIndex = index;

                    // Now, we can add the clicked item's text to textBox1
                    string itemText = userListBox.Items[index].ToString();

                    textBox1.Text = "lookup " + itemText;
                    textBox1.Focus();

                    // Sent at once, outside the Enter handler's rate limits; SendTextToServer then
                    // clears the input again.
                    SendTextToServer(textBox1.Text);
                }
            }
        }

        private void roomListBox_MouseDown(object sender, MouseEventArgs e)
        {
            // Check if the right mouse button was clicked
            if (e.Button == MouseButtons.Right)
            {
                // Determine which item was clicked
                int index = roomListBox.IndexFromPoint(e.Location);
                if (index != -1) // Make sure an item was actually clicked
                {
                    // Optionally, select the item that was right-clicked (useful for context menus or other actions)
                    roomListBox.SelectedIndex = index;

                    // Now, we can add the clicked item's text to textBox1
                    string itemText = roomListBox.Items[index].ToString();

                    textBox1.Text = "join " + itemText;
                    textBox1.Focus();

                    // Right-clicking a room sends "join room" straight away, just as the user list
                    // sends lookup.
                    SendTextToServer(textBox1.Text);
                }
            }
        }

        /// <summary>
        /// Pairs with the KeyDown guard: releasing Enter allows the next press to send.
        /// </summary>
        private void textBox1_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.KeyData == Keys.Return)
            {
                // allow next keydown to send again
                enterPressed = false;
            }
        }

        /// <summary>
        /// Rebuilds userListBox from whichever backing list now applies; the box's Sorted setting
        /// orders the new items.
        /// </summary>
        private void checkBox1_CheckedChanged(object sender, EventArgs e)
        {
            checkBox1.InvokeIfRequired(() =>
            {
                userListBox.SuspendLayout();
                userListBox.Items.Clear();
                if (checkBox1.Checked)
                    userListBox.Items.AddRange(roomUsers.ToArray());
                else
                    userListBox.Items.AddRange(serverUsers.ToArray());
                userListBox.ResumeLayout();
            });
        }
        #endregion

        #region Utility Classes

        /// <summary>
        /// One decoded frame: Type selects the ProcessMessage branch, and Payload is the text after
        /// the header.
        /// </summary>
        public class ChatMessage
        {
            public int Type { get; set; } // Message type as integer
            public string Payload { get; set; }
        }

        /// <summary>
        /// Cuts decoded text into frames. A frame's first 4 characters give its total length in
        /// characters, header included; characters 5 to 8 hold the type, and the payload starts at
        /// index 10. Example: "0015 0001 hello" is 15 characters long, with type 1 and payload
        /// "hello". Lengths count UTF-16 characters after decoding, not bytes, and int.Parse throws
        /// on non-digits.
        /// </summary>
        public class ChatMessageParser
        {
            private string buffer = "";
            /// <summary>
            /// -1 means no header has been read yet; once read, the length is kept across calls
            /// until its frame is complete.
            /// </summary>
            private int expectedLength = -1;

            /// <summary>
            /// Data piles up here until TryGetNextMessage has cut full frames off the front.
            /// </summary>
            public void AppendData(string data)
            {
                buffer += data;
            }

            /// <summary>
            /// Returns true and one frame only when a whole frame is buffered; otherwise it returns
            /// false and keeps the partial data for the next AppendData.
            /// </summary>
            public bool TryGetNextMessage(out ChatMessage message)
            {
                message = null;

                // If we don't have at least 4 characters for the length, we can't proceed
                if (buffer.Length < 4)
                    return false;

                // If expectedLength == -1, parse it from the first 4 characters
                if (expectedLength == -1)
                    expectedLength = int.Parse(buffer.Substring(0, 4));

                // If we don't have the full message yet, wait for more data
                if (buffer.Length < expectedLength)
                    return false;

                // Extract the full message
                string fullMessage = buffer.Substring(0, expectedLength);

                // Remove the processed message
                buffer = buffer.Substring(expectedLength);
                // Reset so the next call reads the following frame's header.
                expectedLength = -1;

                // Frames must declare at least 10 characters; a shorter length makes these
                // Substring calls throw.
                int type = int.Parse(fullMessage.Substring(5, 4));
                string payload = fullMessage.Substring(10);

                message = new ChatMessage
                {
                    Type = type,
                    Payload = payload
                };

                return true;
            }
        }

        /// <summary>
        /// Sliding-window counter: timestamps go in with AddMessage, and OverLimit first drops
        /// those older than the window and then compares the count.
        /// </summary>
        private class AutoModeration
        {
            /// <summary>
            /// Timestamps in arrival order, oldest at the head, which is what lets trimming stop at
            /// the first entry still inside the window.
            /// </summary>
            public Queue<DateTime> _msgs = new Queue<DateTime>();
            private readonly int maxMessages;
            private readonly TimeSpan timeFrame;

            /// <summary>
            /// time is in seconds.
            /// </summary>
            public AutoModeration(int maxmsg, int time)
            {
                maxMessages = maxmsg;
                timeFrame = TimeSpan.FromSeconds(time);
            }

            public void TrimOldMessages(DateTime now, TimeSpan timeFrame)
            {
                // An entry exactly one window old is kept; only strictly older ones are dropped.
                while (_msgs.Count > 0 && now - _msgs.Peek() > timeFrame)
                    _msgs.Dequeue();
            }

            public bool OverLimit(DateTime now)
            {
                TrimOldMessages(now, timeFrame);
                // Strictly greater: with maxMessages 5, five entries in the window pass and a
                // sixth fails.
                return _msgs.Count > maxMessages;
            }

            public void AddMessage(DateTime now)
            {
                // No trimming here; old entries leave only when OverLimit runs.
                _msgs.Enqueue(now);
            }

            public void ClearMessages()
            {
                // Used on Connect and on frame type 9 to restart both windows.
                _msgs.Clear();
            }
        }
        #endregion
    }
}
