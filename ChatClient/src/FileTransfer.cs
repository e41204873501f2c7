/*
 * Moves one file over a single TCP connection on Receiver.Port. The receiving side calls
 * SetFileName and ReceiveInit, which starts listening, then BeginReceive. The sending side's
 * BeginSend connects, retrying until ConnectTimeoutMs runs out, and copies the file. Sender shuts
 * down its send direction after the copy, which is what ends the receiver's CopyTo. Each side then
 * raises FileTransferEnd on its own worker thread. Failures on either side are logged, not thrown,
 * so a failed transfer raises no event.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using ChatClient;

namespace FileTransfer
{
    /// <summary>
    /// Sends one file to a Receiver: connects to ip on Receiver.Port and writes the file's bytes.
    /// </summary>
    public class Sender
    {
        public delegate void ReceiverEventHandler();
        public event ReceiverEventHandler FileTransferEnd;

        /// <summary>
        /// The receiver starts listening only after its AC answer is on the way, so the connect
        /// is tried again for this long.
        /// </summary>
        private const int ConnectTimeoutMs = 10000;

        private readonly string fileName;
        private readonly string ip;
        private TcpClient client;

        public Sender(string file, string ip)
        {
            fileName = file;
            this.ip = ip;
        }

        public void BeginSend()
        {
            Thread thread = new Thread(Send);
            thread.IsBackground = true;
            thread.Start();
        }

        private void Send()
        {
            try
            {
                // The deadline is fixed before the first attempt, with 200 ms pauses between
                // tries. If each refusal comes back at once, a refused connect is retried about
                // fifty times, and the failure after the 10 s mark is rethrown to the outer catch.
                DateTime giveUp = DateTime.Now.AddMilliseconds(ConnectTimeoutMs);
                while (true)
                {
                    client = new TcpClient();
                    try
                    {
                        // IPAddress.Parse takes only a literal address. Its FormatException is not
                        // a SocketException, so it skips the retries and is logged at once.
                        client.Connect(IPAddress.Parse(ip), Receiver.Port);
                        break;
                    }
                    catch (SocketException)
                    {
                        client.Close();
                        if (DateTime.Now > giveUp)
                            throw;
                        Thread.Sleep(200);
                    }
                }
                using (FileStream file = File.OpenRead(fileName))
                {
                    file.CopyTo(client.GetStream());
                }
                // No length is sent, so shutting down the send direction is the receiver's only
                // end-of-file signal. The socket itself stays open until EndSend.
                client.Client.Shutdown(SocketShutdown.Send);
                if (FileTransferEnd != null)
                    FileTransferEnd();
            }
            catch (Exception ex)
            {
                Log.LogThis("文件发送出错: " + ex, eloglevel.error);
            }
        }

        public void EndSend()
        {
            if (client != null)
                client.Close();
        }
    }

    /// <summary>
    /// Receives one file from a Sender and writes it to the file set by SetFileName.
    /// </summary>
    public class Receiver
    {
        public const int Port = 9003;

        public delegate void ReceiverEventHandler();
        public event ReceiverEventHandler FileTransferEnd;

        private string fileName;
        private TcpListener listener;

        public void SetFileName(string path)
        {
            fileName = path;
        }

        public void ReceiveInit()
        {
            listener = new TcpListener(IPAddress.Any, Port);
            listener.Start();
        }

        public void BeginReceive()
        {
            Thread thread = new Thread(Receive);
            thread.IsBackground = true;
            thread.Start();
        }

        private void Receive()
        {
            try
            {
                // Only one connection is accepted. The target file is created or truncated only
                // after a sender has connected, and both are closed before FileTransferEnd, so
                // handlers see the finished file.
                using (TcpClient client = listener.AcceptTcpClient())
                using (FileStream file = File.Create(fileName))
                {
                    client.GetStream().CopyTo(file);
                }
                if (FileTransferEnd != null)
                    FileTransferEnd();
            }
            catch (Exception ex)
            {
                Log.LogThis("文件接收出错: " + ex, eloglevel.error);
            }
        }

        public void EndReceive()
        {
            listener.Stop();
        }
    }
}
