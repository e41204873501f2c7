/*
 * Each accepted TCP connection gets a worker thread that polls the socket every 100 ms,
 * deserializes incoming ChatMsg objects and acts on their command, and also drains a mutex-guarded
 * queue that other threads fill through AddOtherClientMessage. Incoming CONNECT, DISCONNECT and
 * CHAT messages are stamped with server time and this client's UID, then passed to the spread
 * delegate, which pushes them into every client's queue. SHOWUSERS is answered at once on this
 * stream with the list from the users delegate. The thread starts inside the constructor. Setting
 * mStop ends the loop only once the queue is empty, after which the socket is closed and mRunning
 * drops to false.
 */
using System;
using System.Net.Sockets;
using System.Threading;
using System.Collections.Generic;

using ChatMsgNs;
using System.Runtime.Serialization.Formatters.Binary;

namespace ChatServer
{

    //This class is the place where server handles the reception of messages from the connected clients
    class ConnectedClientThread
    {
        /// <summary>
        /// Written by this thread and by the server thread during shutdown, and read by the loop on
        /// every pass without any lock.
        /// </summary>
        public bool mStop = false;                              //Flag that stops the thread (default to False)
        /// <summary>
        /// False until Run starts and false again after the socket closes; the server's GetUsers
        /// and CleanClientNotConnected decide liveness from this flag alone.
        /// </summary>
        public bool mRunning;                                   //Flag that signals the connected client state (running/not running)
        private TcpClient mClient;                              //Internal reference to the connected client
        /// <summary>
        /// These three delegates are this object's only way back to the server; all of them are
        /// invoked on this client's own thread.
        /// </summary>
        private ServerThread.GetUsersDelegate mGetUserDelegate; //Internal delegate to retrieve the list of connected clients
        private ServerThread.SpreadClientMessageDelegate mMsgDelegate; //Internal delegate to spread a client message
        private ServerThread.AddStringToConsoleDelegate mPrintConsole; //Internal delegate for signalling that the server has to be printed on the console

        /// <summary>
        /// Stays empty until a CONNECT arrives, so a running client that has not yet sent one is
        /// listed by GetUsers with an empty name.
        /// </summary>
        public string mNickName = "";                           //Connected client nickname (default empty)
        public bool mConnected;                                 //Client connection status (default to False)
        public DateTime mConnTime = DateTime.Now;               //Client connection time (default to now)
        /// <summary>
        /// The same instance both reads and writes on the client stream, and it is only ever used
        /// from the Run thread.
        /// </summary>
        private BinaryFormatter mFormatter = new BinaryFormatter { Binder = new ChatMsgBinder() }; //Builds only the message types
        /// <summary>
        /// Assigned by the server; messages built by the server itself use UID 0, so no client UID
        /// collides with it.
        /// </summary>
        public int mUID;                                        //Client unique identification (default to 0)
        private Mutex mOtherMsgMutex = new Mutex();             //Mutext to syncronize the access to the message queue
        /// <summary>
        /// Milliseconds; a caller that cannot get the mutex within this time gives up and reports
        /// false.
        /// </summary>
        private int mTimeOut = 1000;                            //Default timeout for the Mutex
        private Queue<ChatMsg> mOtherMsgs = new Queue<ChatMsg>(); //Queue of messages received from this client that have to be sent to all other clients



        //Constructor used for the new client connection
        public ConnectedClientThread(TcpClient client, int UID, ServerThread.GetUsersDelegate getUserDelegate, ServerThread.SpreadClientMessageDelegate msgDelegate, ServerThread.AddStringToConsoleDelegate printConsole)
        {
            mClient = client;
            mUID = UID;
            mGetUserDelegate = getUserDelegate;
            mMsgDelegate = msgDelegate;
            mPrintConsole = printConsole;
            // Cleared before the thread starts so the loop condition is already true when Run
            // first checks it.
            mStop = false;//Default start running

            //Start the thread main function
            Thread t = new Thread(Run);
            // Run may begin before the server has added this object to its client list.
            t.Start();
        }

        //Private default constructor
        private ConnectedClientThread()
        {
        }

        //This function enque a new received message so that it could be sent to the other clients
        //It has to be called from the main server thread
        public bool AddOtherClientMessage(ChatMsg msg)
        {
            // Runs on whichever thread calls SpreadMsg. A CHAT from this client's own UID is
            // queued and echoed back, while its own CONNECT or DISCONNECT is skipped; for example,
            // with mUID 3, a CONNECT carrying UID 3 is not queued but a CHAT carrying UID 3 is. A
            // timeout returns false without queueing.
            try
            {
                //Reserve the Mutex
                if (!mOtherMsgMutex.WaitOne(mTimeOut))
                    return false;

                //Signal it only of messages that have to be sent to other clients (not back to the originator)
                //Public messages are delivered even to the sender
                if (msg.mUID != mUID || msg.mCmd == ChatMsg.eMsgCmd.CHAT)
                {
                    //Enque the new message in the queue
                    mOtherMsgs.Enqueue(msg);
                }

                //Release the mutex
                mOtherMsgMutex.ReleaseMutex();

                //Signal message flagged
                return true;
            }
            catch (Exception)
            {//Flag error
                // Any exception is reported the same way as a timeout, with the message not
                // queued.
                return false;
            }
        }

        //local function that checks if there are messages to deliver to the client
        private bool msgAvailable()
        {
            // Used only by the loop condition, so it decides whether a thread already told to stop
            // keeps running to flush its queue; a timeout counts as an empty queue.
            try
            {
                //Reserve the Mutex
                if (!mOtherMsgMutex.WaitOne(mTimeOut))
                    return false;

                //Signal it only of messages that have to be sent to other clients (not back to the originator)
                if (mOtherMsgs.Count > 0)
                {
                    // The mutex is released on every path before returning so the other threads
                    // waiting on it are not kept out.
                    mOtherMsgMutex.ReleaseMutex();
                    return true;
                }

                //Release the mutex
                mOtherMsgMutex.ReleaseMutex();
            }
            catch (Exception)
            {//Do nothing
            }
            // Reached on timeout, on exception, or when the queue is empty.
            return false;
        }




        /// <summary>
        /// Each pass reads at most one incoming message, then sends at most one queued message,
        /// then sleeps 100 ms, so a client receives roughly ten queued messages per second at most.
        /// The loop keeps turning after mStop is set for as long as messages remain queued.
        /// </summary>
        public void Run()
        {
            //Signal the thread running
            mRunning = true;

            //While the client is connected
            while ((!mStop) || msgAvailable())
            {//Until the signal to stop or there are messages to dispatch
                // A failure while reading or handling an incoming message lands in the outer catch
                // and stops the client.
                try
                {
                    //See if it's available to read
                    if (mClient.Available > 0)
                    {//Yes, there is some data in the TCP stream

                        //Read incoming message
                        ChatMsg msgIn = (ChatMsg)mFormatter.Deserialize(mClient.GetStream());

                        //Select the right action on the base of the command
                        switch (msgIn.mCmd)
                        {
                            // The UID the client sent is replaced with the server-assigned one
                            // before spreading, so every receiver learns the new client's UID.
                            case ChatMsg.eMsgCmd.CONNECT:
                                //Signal the NickName
                                mNickName = msgIn.mNickName;

                                //Add reception time (server time)
                                msgIn.mServerTime = DateTime.Now;

                                //Set the new client UID and signal it
                                msgIn.mUID = mUID;

                                //Signal the connection time
                                mConnTime = msgIn.mServerTime;

                                //Signal the client is connected 
                                mConnected = true;

                                //Print what received on the main server console
                                mPrintConsole(msgIn.mServerTime + " " + msgIn.mNickName + "(" + mUID + ") connected.\n");
                                // Endpoints are printed from the socket, not taken from the
                                // message.
                                mPrintConsole("\tlocal endpoint:  " + mClient.Client.LocalEndPoint + "\n");
                                // Together these three calls print one multi-line entry on the
                                // server console.
                                mPrintConsole("\tremote endpoint: " + mClient.Client.RemoteEndPoint + "\n\n");

                                //Spread the message to all clients
                                mMsgDelegate(msgIn);
                                break;

                            // The printed name comes from the message rather than mNickName. mStop
                            // is set here, but the loop still runs until this client's queue is
                            // drained.
                            case ChatMsg.eMsgCmd.DISCONNECT:
                                //Add reception time (server time)
                                msgIn.mServerTime = DateTime.Now;

                                //Set the new client UID and signal it
                                msgIn.mUID = mUID;

                                //Signal the client is disconnected 
                                mConnected = false;

                                //Mark that this client has to close
                                mStop = true;

                                //Print what received on the main server console
                                mPrintConsole(msgIn.mServerTime + " " + msgIn.mNickName + " disconnected.\n\n");

                                //Spread the message to all clients
                                mMsgDelegate(msgIn);
                                break;

                            // Because the CHAT filter in AddOtherClientMessage lets the sender's
                            // own chat through, the sender also receives its message back from the
                            // server.
                            case ChatMsg.eMsgCmd.CHAT:
                                //Add reception time (server time)
                                msgIn.mServerTime = DateTime.Now;

                                //Set the new client UID and signal it
                                msgIn.mUID = mUID;

                                //Spread the message to all clients
                                mMsgDelegate(msgIn);
                                break;

                            // The reply is written straight to the stream, bypassing the queue and
                            // mutex; the user list includes this client because it is running.
                            case ChatMsg.eMsgCmd.SHOWUSERS:
                                //Add reception time (server time)
                                msgIn.mServerTime = DateTime.Now;

                                //Set the server UID so the client knows the server sent it
                                msgIn.mUID = 0;
                                
                                //Retrieve the users connect (with the delegate) and form the client message
                                msgIn.mUsers = mGetUserDelegate();

                                //Send the list of clients
                                mFormatter.Serialize(mClient.GetStream(), msgIn);
                                break;
                            // Any other command is read and then ignored.
                            default:
                                break;
                        }
                    }//No, no data
                    else if (mClient.Client.Poll(0, SelectMode.SelectRead) && mClient.Available == 0)
                    {//Readable with nothing to read: the client closed the connection
                        // A socket that reports readable with zero bytes available has been closed
                        // by the peer, so the loop is told to stop.
                        mStop = true;
                    }


                    //Check for other messages to send
                    try
                    {
                        //Reserve the Mutex
                        if (mOtherMsgMutex.WaitOne(mTimeOut))
                        {
                            // The write happens while the mutex is held, so other threads trying
                            // to queue for this client wait up to mTimeOut for it to finish; the
                            // finally block releases the mutex even if Serialize throws.
                            try
                            {
                                //There are other clients messages?
                                if (mOtherMsgs.Count > 0)
                                {
                                    //Extract the message from the queue
                                    ChatMsg msg = mOtherMsgs.Dequeue();

                                    //Select the right action on the base of the command
                                    switch (msg.mCmd)
                                    {
                                        // A fresh object is sent instead of the dequeued one, so
                                        // the instance shared by every client's queue is never
                                        // changed; only command, nickname, server time and message
                                        // text are copied across, with the UID passed to the
                                        // constructor.
                                        case ChatMsg.eMsgCmd.CONNECT:
                                        case ChatMsg.eMsgCmd.DISCONNECT:
                                        case ChatMsg.eMsgCmd.CHAT:

                                            //SERVER TO CLIENT 
                                            //Copy the original command using the original UID
                                            ChatMsg msgServ = new ChatMsg(msg.mUID);
                                            msgServ.mCmd = msg.mCmd;
                                            msgServ.mNickName = msg.mNickName;
                                            msgServ.mServerTime = msg.mServerTime;
                                    
                                            //Set time and message, if present.
                                            msgServ.mMessage = msg.mMessage;

                                            //Send to the client
                                            mFormatter.Serialize(mClient.GetStream(), msgServ);
                                            break;
                                    }
                                }
                            }
                            finally
                            {
                                //Release the mutex
                                mOtherMsgMutex.ReleaseMutex();
                            }
                        }
                    }
                    catch (Exception) //If the serialization fails the client is gone: stop it
                    {
                        // After a failed write, each later pass dequeues one more message and
                        // fails again until the queue is empty and the loop can end.
                        mStop = true;
                    }
                }
                catch (Exception ex)//If something goes wrong close the connection
                {
                    // This goes to the process console, not through the server console delegate.
                    Console.WriteLine("ConnectedClientThread-Run()-ERROR: " + ex.Message);
                    //Set Stop flag to True so the main client receiver loop make the function stop
                    mStop = true;
                }


                //Rest a little bit: wait 100 MS then continue
                Thread.Sleep(100);

            } //While connected

            //Close connection
            mClient.Close();

            //Signal the thread closed
            mRunning = false;
        }

    }
}
