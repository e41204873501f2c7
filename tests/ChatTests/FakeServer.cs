/*
 * Plays the server end of one client connection on a loopback port. Accept must run before Send or
 * ReadUntil, since only Accept sets Client and Stream; reads on that stream time out after 10 s.
 * Dispose closes the accepted client and stops the listener.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace ChatTests
{
    /// <summary>
    /// The server end of a client's connection, played by a test on loopback.
    /// </summary>
    sealed class FakeServer : IDisposable
    {
        private readonly TcpListener listener;
        public TcpClient Client;
        public NetworkStream Stream;

        public FakeServer(int port)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            // ReuseAddress lets a new FakeServer bind the same port while a previous test's
            // connection still lingers.
            listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            listener.Start();
        }

        public void Accept()
        {
            Client = listener.AcceptTcpClient();
            Stream = Client.GetStream();
            Stream.ReadTimeout = 10000;
        }

        public void Send(byte[] bytes)
        {
            Stream.Write(bytes, 0, bytes.Length);
            Stream.Flush();
        }

        /// <summary>Reads what arrives until the given text has come, or the read times out.</summary>
        public string ReadUntil(string end)
        {
            StringBuilder text = new StringBuilder();
            byte[] buffer = new byte[4096];
            while (!text.ToString().Contains(end))
            {
                // A timed-out Read throws out of this method; only a closed connection, read as 0
                // bytes, ends the loop early.
                int length = Stream.Read(buffer, 0, buffer.Length);
                if (length == 0)
                    break;
                text.Append(Encoding.UTF8.GetString(buffer, 0, length));
            }
            return text.ToString();
        }

        public void Dispose()
        {
            if (Client != null)
                Client.Close();
            listener.Stop();
        }
    }
}
