// Stand-in for the chat servers that ChatClient talks to, which are not part of this project:
// the talker server of Form1 (loopback port 9001) and the pipe chat server of Frm_Chat
// (loopback port 9002). Both run until Enter is pressed or the process is ended.
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace ChatStubs
{
    static class Program
    {
        static void Main()
        {
            Listen(9001, client => new TalkerServer.Session(client).Run());
            Listen(9002, client => PipeServer.Serve(client));
            Console.WriteLine("Talker server on 127.0.0.1:9001, pipe chat server on 127.0.0.1:9002. Enter ends.");
            Console.ReadLine();
        }

        private static void Listen(int port, Action<TcpClient> serve)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Thread accept = new Thread(() =>
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    Thread session = new Thread(() => serve(client));
                    session.IsBackground = true;
                    session.Start();
                }
            });
            accept.IsBackground = true;
            accept.Start();
        }
    }
}
