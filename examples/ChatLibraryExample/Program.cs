using System;
using System.Collections;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Http;
using System.Runtime.Serialization.Formatters;
using System.Threading;
using ChatLibrary;

// A console client of the running ChatServer.exe: two users, one Sms from one to the other,
// the user list, and a rename.
class Program
{
    static void Main()
    {
        // The server calls the users back on this channel, so it takes a free port on loopback.
        IDictionary props = new Hashtable();
        props["port"] = 0;
        props["bindTo"] = "127.0.0.1";
        props["machineName"] = "127.0.0.1";
        SoapServerFormatterSinkProvider serverProvider = new SoapServerFormatterSinkProvider();
        serverProvider.TypeFilterLevel = TypeFilterLevel.Full;
        ChannelServices.RegisterChannel(new HttpChannel(props, new SoapClientFormatterSinkProvider(), serverProvider), false);

        Chat chat = (Chat)Activator.GetObject(typeof(Chat), "http://127.0.0.1:1555/DiplomaChat");
        ChatUser anna = new ChatUser(chat, "anna", Guid.NewGuid());
        ChatUser boris = new ChatUser(chat, "boris", Guid.NewGuid());
        ManualResetEvent received = new ManualResetEvent(false);
        boris.ReceiveMessage += sms =>
        {
            Console.WriteLine("boris got from " + sms.userFrom.name + ": " + sms.message);
            received.Set();
        };

        chat.SendMessage(new Sms("Hello, boris!", anna, new[] { boris }));
        if (!received.WaitOne(10000))
            Console.WriteLine("no message arrived");

        foreach (ChatUser user in chat.GetAllUsers())
            Console.WriteLine("online: " + NameOf(user));

        anna.name = "anna2";
        chat.ChangeUserName(anna);
        foreach (ChatUser user in chat.GetAllUsers())
            Console.WriteLine("after rename: " + NameOf(user));
    }

    // A user left on the server by a client program that has ended can no longer be asked its name.
    static string NameOf(ChatUser user)
    {
        try { return user.name; }
        catch (Exception) { return "(a user whose program has ended)"; }
    }
}
