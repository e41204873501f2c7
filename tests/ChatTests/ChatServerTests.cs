/*
 * Tests the ChatLibrary chat in two ways. The first starts ChatServer.exe under mono, waits for
 * port 1555 and runs ChatLibraryExample.exe, so the server already lists users whose process has
 * ended. It then reaches the server's Chat through a remoting HTTP proxy and checks that an Sms
 * reaches only its recipient and keeps arriving. The second test calls an in-process Chat
 * directly.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Http;
using System.Runtime.Serialization.Formatters;
using System.Threading;
using ChatLibrary;
using Xunit;

namespace ChatTests
{
    public class ChatServerTests
    {
        private static readonly object channelLock = new object();
        /// <summary>
        /// Read and set only under channelLock, so tests running in parallel register the client
        /// channel only once.
        /// </summary>
        private static bool channelRegistered;

        /// <summary>The client's own channel, on loopback, for the server's calls back.</summary>
        private static void RegisterClientChannel()
        {
            lock (channelLock)
            {
                if (channelRegistered)
                    return;
                IDictionary props = new Hashtable();
                // Port 0 lets the system pick a free port; bindTo and machineName keep the
                // callback address on loopback, where the server can reach it.
                props["port"] = 0;
                props["bindTo"] = "127.0.0.1";
                props["machineName"] = "127.0.0.1";
                SoapServerFormatterSinkProvider serverProvider = new SoapServerFormatterSinkProvider();
                // Full filtering lets calls coming back from the server carry object references
                // such as the ChatUser callbacks, which the default Low level refuses.
                serverProvider.TypeFilterLevel = TypeFilterLevel.Full;
                ChannelServices.RegisterChannel(new HttpChannel(props, new SoapClientFormatterSinkProvider(), serverProvider), false);
                channelRegistered = true;
            }
        }

        private static bool PortOpen(int port)
        {
            try { using (new TcpClient("127.0.0.1", port)) return true; }
            catch (SocketException) { return false; }
        }

        [Fact]
        public void ServedChatDeliversAnSmsToTheListedUserOnly()
        {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ChatServer.exe");
            Process server = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\"") { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(exe) });
            try
            {
                Assert.True(Ui.WaitFor(() => PortOpen(1555), 20000), "ChatServer.exe does not listen on 1555");
                // A client program registers its users and ends; they stay listed but can no longer be called.
                string example = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ChatLibraryExample.exe");
                using (Process client = Process.Start(new ProcessStartInfo("mono", "\"" + example + "\"") { UseShellExecute = false, RedirectStandardOutput = true }))
                {
                    // Reading the output to its end before WaitForExit keeps a full output pipe
                    // from blocking the example. The expected line shows it ran its exchange.
                    Assert.Contains("boris got from anna: Hello, boris!", client.StandardOutput.ReadToEnd());
                    client.WaitForExit();
                }
                RegisterClientChannel();
                Chat chat = (Chat)Activator.GetObject(typeof(Chat), "http://127.0.0.1:1555/DiplomaChat");
                ChatUser alice = new ChatUser(chat, "alice", Guid.NewGuid());
                ChatUser bob = new ChatUser(chat, "bob", Guid.NewGuid());
                string bobGot = null, aliceGot = null;
                alice.ReceiveMessage += sms => aliceGot = sms.message;
                bob.ReceiveMessage += sms => bobGot = sms.userFrom.name + ": " + sms.message;

                chat.SendMessage(new Sms("hi bob", alice, new[] { bob }));

                Assert.True(Ui.WaitFor(() => bobGot != null), "bob got nothing");
                Assert.Equal("alice: hi bob", bobGot);
                chat.SendMessage(new Sms("still there?", alice, new[] { bob }));
                Assert.True(Ui.WaitFor(() => bobGot == "alice: still there?"), "bob was dropped after the first message");
                // aliceGot is checked only after a pause, so a copy sent back to the sender would
                // have had time to arrive.
                Thread.Sleep(300);
                Assert.Null(aliceGot);
                // The list also holds the example's users, whose name call may fail now that their
                // process is gone. Those become null, and only alice and bob are looked for.
                string[] names = chat.GetAllUsers().Select(u => { try { return u.name; } catch (Exception) { return null; } }).ToArray();
                Assert.Contains("alice", names);
                Assert.Contains("bob", names);
            }
            finally
            {
                if (!server.HasExited)
                    server.Kill();
                server.WaitForExit();
            }
        }

        [Fact]
        public void ChatRenamesAUserAndDropsOneWhoseDeliveryThrows()
        {
            Chat chat = new Chat();
            ChatUser good = new ChatUser(chat, "good", Guid.NewGuid());
            ChatUser bad = new ChatUser(chat, "bad", Guid.NewGuid());
            int goodGot = 0;
            good.ReceiveMessage += sms => goodGot++;
            bad.ReceiveMessage += sms => { throw new InvalidOperationException("gone"); };

            // bad comes first, so the test also shows that its throwing handler neither stops
            // delivery to good nor keeps bad in the user list.
            chat.RealSendMessage(new Sms("hello", good, new[] { bad, good }));

            Assert.Equal(1, goodGot);
            Assert.Equal(new[] { "good" }, chat.GetAllUsers().Select(u => u.name).ToArray());

            // renamed is a separate ChatUser on another Chat carrying good's guid, so the rename
            // finds the listed user by guid rather than by object or name.
            ChatUser renamed = new ChatUser(new Chat(), "better", good.guid);
            chat.ChangeUserName(renamed);
            Assert.Equal("better", chat.GetAllUsers().Single().name);
        }
    }
}
