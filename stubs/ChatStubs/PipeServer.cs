// Stand-in for Frm_Chat's pipe chat server (see Program.cs). To the client: a 4-byte
// little-endian length, then the text (UTF-8). From the client: the text as Frm_Chat writes it,
// one message per read.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;

namespace ChatStubs
{
    static class PipeServer
    {
        private static readonly object sync = new object();
        private static readonly Dictionary<string, Stream> users = new Dictionary<string, Stream>();

        private static void Send(Stream stream, string text)
        {
            byte[] body = Encoding.UTF8.GetBytes(text);
            try
            {
                lock (stream)
                {
                    stream.Write(BitConverter.GetBytes(body.Length), 0, 4);
                    stream.Write(body, 0, body.Length);
                }
            }
            catch (IOException) { }
            catch (ObjectDisposedException) { }
        }

        private static void SendTo(string name, string text)
        {
            Stream stream;
            if (users.TryGetValue(name, out stream))
                Send(stream, text);
        }

        private static void SendToAll(string text, string except = null)
        {
            foreach (KeyValuePair<string, Stream> user in users)
                if (user.Key != except)
                    Send(user.Value, text);
        }

        public static void Serve(TcpClient client)
        {
            Stream stream = client.GetStream();
            byte[] buffer = new byte[65536];
            string name = null;
            try
            {
                int length;
                while ((length = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    string[] fields = Encoding.UTF8.GetString(buffer, 0, length).Split('|');
                    lock (sync)
                    {
                        switch (fields[0])
                        {
                            case "CONN":
                                name = fields[1];
                                users[name] = stream;
                                Send(stream, "OK|" + name + "|");
                                Send(stream, "LIST|" + string.Concat(users.Keys.Select(user => user + "|")));
                                SendToAll("JOIN|" + name + "|", name);
                                break;
                            case "CHAT":
                                SendToAll(fields[1] + " " + fields[2] + fields[3] + " " + fields[4]);
                                break;
                            case "PRIV":
                                if (!users.ContainsKey(fields[3]))
                                {
                                    Send(stream, "ERR|no such user|");
                                    break;
                                }
                                string line = fields[1] + " " + fields[4] + " " + fields[3] + " 说: " + fields[2];
                                SendTo(fields[3], line);
                                if (fields[3] != fields[1])
                                    SendTo(fields[1], line);
                                break;
                            case "QUIT":
                                return;
                            case "FILE":
                                SendTo(fields[1], "FILE|" + string.Join("|", fields.Skip(2)));
                                break;
                        }
                    }
                }
            }
            catch (IOException) { }
            finally
            {
                lock (sync)
                {
                    if (name != null && users.Remove(name))
                        SendToAll("QUIT|" + name + "|");
                }
                client.Close();
            }
        }
    }
}
