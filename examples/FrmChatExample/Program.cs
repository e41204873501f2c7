using System;
using System.Net.Sockets;
using System.Text;
using System.Windows.Forms;
using ChatClient;

// Opens Frm_Chat the way its login would: connect to the chat server, hand the stream to
// Form1.netStream, announce the name, and show the window. The name is the first argument.
class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        string name = args[0];
        TcpClient client = new TcpClient("127.0.0.1", 9002);
        Form1.netStream = client.GetStream();
        byte[] conn = Encoding.Default.GetBytes("CONN|" + name + "|");
        Form1.netStream.Write(conn, 0, conn.Length);
        Application.Run(new Frm_Chat(name));
        // Frm_Chat's Application.Exit ends the program. A Main that returns would make Mono abort
        // the window's reader thread, whose catch shows the abort in a message box.
        Environment.Exit(0);
    }
}
