/*
 * Runs a chat client on its own thread: it connects over TCP, turns incoming ChatMsg objects into
 * text for a console callback, and sends messages that other threads have queued. The constructor
 * stores the address, port, callbacks and sync object, then starts Run right away. Callers add
 * messages with AddMessage, and Run takes them off the shared queue under mMsgMutex. Each pass of
 * Run reads at most one incoming message, sends at most one queued message and then sleeps 100 ms.
 * Callbacks go through ISynchronizeInvoke, so they run on the sync object's thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using System.ComponentModel;

using ChatMsgNs;

using System.Net.Sockets;
using System.Runtime.Serialization.Formatters.Binary;
using System.Runtime.Serialization.Formatters;

namespace ChatClient
{
    class ClientThread
    {
        public delegate void ServerDisconnectedDelegate();
        public delegate void AddStringToConsoleDelegate(string str);
        

        protected delegate void PrintConsoleDelegate(string str);
        protected delegate void CloseConnectionDelegate();

        
        //binary formatter to read/write objects in TcpClient's stream; it builds only the message types
        private BinaryFormatter mFormatter = new BinaryFormatter { Binder = new ChatMsgBinder() };

        //queue with messages sent to server
        private Queue<ChatMsg> mMsgs = new Queue<ChatMsg>();
        //mutex to exclusively access mMsgs queue
        private Mutex mMsgMutex = new Mutex();
        //how long to wait for mMsgs mutex?
        private int mTimeOut = 1000; //1000ms=1s


        private TcpClient mClient;

        private int mPort;
        private string mAddress = "";

        /// <summary>
        /// Set this to true to ask Run to finish. The loop keeps going until the queue is empty or
        /// the connection is gone, and Run reads this field without holding any lock.
        /// </summary>
        public bool mStop;
        /// <summary>
        /// True while the loop is making passes. It is set to false only after Run has closed the
        /// client.
        /// </summary>
        public bool mRunning;

        //function to call if server connection closed
        private ServerDisconnectedDelegate mServerDisconnected;

        //function to call when string should be printed
        private AddStringToConsoleDelegate mPrintConsole;


        //object to call mPrintConsole and mServerDisconnected
        ISynchronizeInvoke mSyncObject;   
        
        /// <summary>
        /// Every field is assigned before thread.Start, so Run sees the full configuration. The
        /// connection is opened on the new thread, which means the constructor returns before it is
        /// established.
        /// </summary>
        public ClientThread(string address, int port, ServerDisconnectedDelegate serverDisconnected, AddStringToConsoleDelegate printConsole, ISynchronizeInvoke syncObject)
        {
            mAddress = address;
            mPort = port;
            mServerDisconnected = serverDisconnected;
            mPrintConsole = printConsole;
            mSyncObject = syncObject;

            mStop = false;

            //create and start main thread in constructor        
            Thread thread = new Thread(new ThreadStart(Run));
            thread.Start();
        }

        //the thread will not be instantiated without parameters
        private ClientThread()
        {
        }


        /// <summary>
        /// Can be called from any thread. It returns false if the mutex is not acquired within
        /// mTimeOut (1 s) or if an exception is thrown, and in both cases the message is not
        /// queued.
        /// </summary>
        public bool AddMessage(ChatMsg msg)
        {
            //access the message queue
            try
            {
                if (!mMsgMutex.WaitOne(mTimeOut))
                    return false;
                mMsgs.Enqueue(msg);
                mMsgMutex.ReleaseMutex();

                return true;
            }
            catch (Exception e)
            {
                return false;
            }
        }

        /// <summary>
        /// When called from the network thread, it queues a call to itself through BeginInvoke.
        /// That second call sees InvokeRequired as false and runs mPrintConsole. BeginInvoke does
        /// not wait, so printing never blocks the network loop.
        /// </summary>
        private void PrintConsole(string str)
        {
            //call mPrintConsole using this thread's current context if needed.
            //if called from another thread, use invoking so that the function
            //is evaluated in this thread's context (NOT the caller thread's)
            if (mSyncObject.InvokeRequired)
            {
                //call this method using BeginInvoke function and the calling context,
                //the BeginInvoke will redirect the call to this thread's context
                mSyncObject.BeginInvoke(new ClientThread.PrintConsoleDelegate(PrintConsole), new object[] { str });
            }
            else
            {
                //call your console printinging function
                mPrintConsole(str);
            }   
        }

        /// <summary>
        /// Uses the same BeginInvoke pattern as PrintConsole, so mServerDisconnected always runs on
        /// the sync object's thread.
        /// </summary>
        private void CloseConnection()
        {
            if (mSyncObject.InvokeRequired)
            {
                mSyncObject.BeginInvoke(new ClientThread.CloseConnectionDelegate(CloseConnection), new object[] { });
            }
            else
            {
                mServerDisconnected();
            }
        }


        /// <summary>
        /// A mutex timeout also returns false. So while stopping, the loop can exit with messages
        /// still queued if another thread holds the mutex for more than 1 s.
        /// </summary>
        private bool msgAvailable()
        {
            try
            { 
                if (!mMsgMutex.WaitOne(mTimeOut))
                    return false;
                if(mMsgs.Count > 0)
                {
                    mMsgMutex.ReleaseMutex();
                    return true;
                }
                    
                mMsgMutex.ReleaseMutex();

            }
            catch (Exception e) {}

            return false;
        }


        //infinite loop to read and write messages to server
        public void Run()
        {

            //try to start client, if succeded

            try
            {

                mClient = new TcpClient(mAddress, mPort);
                
                // For example, if mStop is true and two messages are queued, the loop makes two
                // more passes, sending one message each time, and then exits.
                while((!mStop || msgAvailable()) && mClient.Connected)
                {
                    //set variable to true, if the thread is still doing stuff
                    mRunning = true;

                    //chek if some info is avalible from server
                    if(mClient.Available > 0)
                    {
                        // Deserialize reads from the stream until it has a complete object.
                        // Because the formatter has a ChatMsgBinder, the only types it can build
                        // come from that binder.
                        ChatMsg tmp = (ChatMsg)mFormatter.Deserialize(mClient.GetStream());

                        switch(tmp.mCmd){
                            case ChatMsg.eMsgCmd.CONNECT:
                                PrintConsole("MEMBER ENTERED CHAT:\t" + tmp.mNickName + "\n\n");
                                break;
                            case ChatMsg.eMsgCmd.DISCONNECT:
                                PrintConsole("MEMBER LEAVED CHAT:\t" + tmp.mNickName + "\n\n");
                                // A DISCONNECT whose mUID is 0 means the server is leaving.
                                // Setting mStop ends the loop once the queue is empty.
                                if(tmp.mUID == 0) //server disconnected, close client
                                {
                                    CloseConnection();
                                    mStop = true;
                                }
                                break;

                            case ChatMsg.eMsgCmd.CHAT:
                                PrintConsole(tmp.mNickName + ":\t" + tmp.mMessage + "\n\n");
                                break;
                            case ChatMsg.eMsgCmd.SHOWUSERS:
                                PrintConsole("CONNECTED USERS: " + "\n");

                                foreach(User user in tmp.mUsers)
                                    PrintConsole("\t" + user.mNickName + " (" + user.mID + ")" + "\n");

                                PrintConsole("\n");
                                break;
                        
                        }

                    }
                    else if (mClient.Client.Poll(0, SelectMode.SelectRead) && mClient.Available == 0)
                    {
                        //readable with nothing to read: the server closed the connection
                        CloseConnection();
                        // Leaves the loop right away, skipping the send step and the sleep, and
                        // goes on to the cleanup after the try block.
                        break;
                    }

                    //chek if there is someting to send
                    {
                        ChatMsg tmp;

                        try
                        {

                        if (mMsgMutex.WaitOne(mTimeOut))
                        {
                            try
                            {
                                if(mMsgs.Count > 0)
                                {
                                    //the message leaves the queue only once it is written
                                    tmp = mMsgs.Peek();

                                    // If Serialize throws, Dequeue is skipped and the message
                                    // stays at the head of the queue, so the next pass tries it
                                    // again. The exception is swallowed by the catch around this
                                    // block.
                                    mFormatter.Serialize(mClient.GetStream(), tmp);
                                    mMsgs.Dequeue();
                                }
                            }
                            finally
                            {
                                // The finally releases the mutex even when Serialize throws, so
                                // AddMessage callers are not kept waiting until they time out.
                                mMsgMutex.ReleaseMutex();
                            }
                        }

                        }
                        catch (Exception e){}

                        //sleep for some time, so thread doesn't eat too many unnecessary resources
                        Thread.Sleep(100);
                    }
                }




            }
            catch(Exception e)
            {
                // Failures to connect and errors while reading from the stream both end up here.
                // This path does not call CloseConnection, so mServerDisconnected is not notified.
                Console.WriteLine("Run()-ERROR: "+e.Message);
            }


            //close stream if needed
            if (mClient != null)
                mClient.Close();         
            // Clearing mClient after closing it means the next Run pass cannot use the stale
            // client.
            mClient = null;

            //set variable to false, if thread interrupted
            mRunning = false;
        
        }








    }
}
