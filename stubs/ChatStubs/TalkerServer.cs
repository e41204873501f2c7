// Stand-in for Form1's talker server (see Program.cs). Frames to the client: a 4-digit total
// length in characters (header included), a space, a 4-digit type, a space, the payload; UTF-8.
// Lines from the client end in "\n".
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;

namespace ChatStubs
{
    static class TalkerServer
    {
        private const string Lobby = "Lobby";
        private const string Green = "\u001b[1;32m", Cyan = "\u001b[1;36m", Yellow = "\u001b[1;33m", Magenta = "\u001b[1;35m";
        private static readonly object sync = new object();
        private static readonly List<Session> online = new List<Session>();
        private static readonly List<string> rooms = new List<string> { Lobby };

        public class Session
        {
            private readonly TcpClient client;
            private readonly Stream stream;
            public string Name;
            public string Room;

            public Session(TcpClient client)
            {
                this.client = client;
                stream = client.GetStream();
            }

            public void Send(int type, string payload)
            {
                string frame = string.Format("{0:0000} {1:0000} {2}", 10 + payload.Length, type, payload);
                byte[] bytes = Encoding.UTF8.GetBytes(frame);
                try { lock (this) stream.Write(bytes, 0, bytes.Length); }
                catch (IOException) { }
                catch (ObjectDisposedException) { }
            }

            public void Run()
            {
                StreamReader reader = new StreamReader(stream, Encoding.UTF8);
                try
                {
                    Send(1, "Welcome to the talker.\n");
                    Send(7, "");
                    string name = reader.ReadLine();
                    if (name == null || name.StartsWith("\u001b\u001b"))
                        return;
                    Send(6, "");
                    Send(1, "Password:\n");
                    string password = reader.ReadLine();
                    if (password == null || password.StartsWith("\u001b\u001b"))
                        return;
                    SignIn(name.Trim());
                    string line;
                    while ((line = reader.ReadLine()) != null && !line.StartsWith("\u001b\u001b"))
                    {
                        if (line.Trim() == "quit")
                            Send(8, "");
                        else
                            Command(line.Trim());
                    }
                }
                catch (IOException) { }
                finally
                {
                    SignOut();
                    client.Close();
                }
            }

            private void SignIn(string name)
            {
                lock (sync)
                {
                    Name = name;
                    online.Add(this);
                    Send(9, "");
                    foreach (Session user in online)
                    {
                        Send(4, user.Name);
                        if (user != this)
                            user.Send(4, Name);
                    }
                    foreach (string room in rooms)
                        Send(2, room);
                    Join(Lobby);
                }
            }

            private void SignOut()
            {
                lock (sync)
                {
                    if (!online.Remove(this))
                        return;
                    foreach (Session user in online)
                        user.Send(5, Name);
                    Leave();
                }
            }

            private static IEnumerable<Session> In(string room)
            {
                return online.Where(user => user.Room == room);
            }

            private void Join(string room)
            {
                Room = room;
                Send(10, "");
                foreach (Session member in In(room))
                {
                    Send(11, member.Name);
                    if (member != this)
                        member.Send(11, Name);
                }
                foreach (Session member in In(room))
                    member.Send(0, Yellow + Name + " has entered " + room + ".\n");
            }

            private void Leave()
            {
                string room = Room;
                Room = null;
                foreach (Session member in In(room))
                    member.Send(12, Name);
                if (room != Lobby && !In(room).Any())
                {
                    rooms.Remove(room);
                    foreach (Session user in online)
                        user.Send(3, room);
                }
            }

            private void Command(string line)
            {
                string[] words = line.Split(new[] { ' ' }, 3);
                lock (sync)
                {
                    Session target = words.Length > 1 ? online.FirstOrDefault(user => user.Name == words[1]) : null;
                    if ((words[0] == "whisper" && words.Length == 3) || (words[0] == "lookup" && words.Length == 2))
                    {
                        if (target == null)
                            Send(1, "No such user: " + words[1] + "\n");
                        else if (words[0] == "whisper")
                            target.Send(0, Magenta + Name + " whispers: " + words[2] + "\n");
                        else
                            Send(1, target.Name + " is in " + target.Room + ".\n");
                    }
                    else if (words[0] == "join" && words.Length == 2)
                    {
                        string room = words[1];
                        Leave();
                        if (!rooms.Contains(room))
                        {
                            rooms.Add(room);
                            foreach (Session user in online)
                                user.Send(2, room);
                        }
                        Join(room);
                    }
                    else
                    {
                        foreach (Session member in In(Room))
                            member.Send(0, Green + Name + ": " + Cyan + line + "\n");
                    }
                }
            }
        }
    }
}
