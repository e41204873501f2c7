/*
 * The listening thread accepts TCP connections, creates a ConnectedClientThread for each and keeps
 * them in a list that is locked on every access. Client threads call back into SpreadMsg, GetUsers
 * and PrintConsole through delegates given at creation, so these methods run on client threads.
 * StartServer launches Run, and StopServer clears mStarted and waits for mRunning to drop. Run
 * then broadcasts a server DISCONNECT, stops each client, waits for each to finish and clears the
 * list. Console output from any thread is handed to the UI thread through the ISynchronizeInvoke
 * object.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Collections.Generic;
using System.Windows.Forms;
using System.ComponentModel;
using System.Linq;

using ChatMsgNs;

namespace ChatServer
{
    class ServerThread
    {
        //Server defined variables
        private bool mStarted;      //Flag to signal that my server thread has to start accepting connnections (default to False)
        /// <summary>
        /// True from the start of Run to its very end; StopServer spins on it.
        /// </summary>
        private bool mRunning;      //Flag to signal that the server is running (default to False)
        private int mPort;          //Server listening port
        private AddStringToConsoleDelegate mPrintConsole;   //AddStringToConsoleDelegate instance to print on the server console
        /// <summary>
        /// Its InvokeRequired and BeginInvoke decide whether printing must be sent to its owning
        /// thread.
        /// </summary>
        private ISynchronizeInvoke mSyncObject;             //Used to let the server thread print on the mPrintConsole
        /// <summary>
        /// Only set while Run is executing, and reset to null when it returns.
        /// </summary>
        private TcpListener mServer;                        //This is the internal instance of the TcpListener used for the server

        //List of the client threads; the client threads reach it too, so every access locks it
        private List<ConnectedClientThread> mClients = new List<ConnectedClientThread>();              //Server list of connected clients




        //Used to identify the method that has to be passed as input parameter
        public delegate void AddStringToConsoleDelegate(string str);
        /// <summary>
        /// Bound to GetUsers and given to each client so SHOWUSERS can be answered from the
        /// client's thread.
        /// </summary>
        public delegate List<User> GetUsersDelegate();   
        /// <summary>
        /// Exists only to wrap PrintConsole for BeginInvoke.
        /// </summary>
        protected delegate void PrintConsoleDelegate(string str);
        /// <summary>
        /// Bound to SpreadMsg; clients call it for every CONNECT, DISCONNECT and CHAT they receive.
        /// </summary>
        public delegate void SpreadClientMessageDelegate(ChatMsg msg);
     
        //Server Thread constructor
        public ServerThread(AddStringToConsoleDelegate printConsole, ISynchronizeInvoke syncObject)
        {
            //Delegate used to print on the Console
            mPrintConsole = printConsole;
            //Synchronization object used to print on the console from another thread
            mSyncObject = syncObject;
        }

        /// <summary>
        /// mStarted is set before the thread is created, so a second call while started returns
        /// false. After Run ends with an error, mStarted is already false and the server can be
        /// started again.
        /// </summary>
        public bool StartServer(int port)
        {
            //Start only if the server is not already started
            if (!mStarted)
            {
                //Set the local server port used inside the thread function
                mPort = port;

                //Set the flag so when my thread function starts it will serve connections
                mStarted = true;

                //Create a thread with my main function
                Thread t = new Thread(Run);

                //Start the new thread
                t.Start();

                //Signal the server started
                return true;
            }
            // Already started: no new thread is created.
            return false;
        }

        //Stop the server (nothing bad will happen if server is already stopped)
        public void StopServer()
        {
            //Reset the server flag to stop the main loop...the thread will close itself
            mStarted = false;

            //Wait for the server thread to stop
            while(mRunning)
            {//Server running
                //Give time to the server to close
                Thread.Sleep(100); //0.1s

                //Still running, loop ...main while restart
            }
        }

        //This function dispatch (spreads) a new incoming message from a client to all the other connect clients
        //This function is called from each connected client thread and it's used to write the passed message into
        // all clients message queue so that the main thread for each client will dequeue the message and send it.  
        public void SpreadMsg(ChatMsg msg)
        {
            // The lock is held for the whole broadcast, and each AddOtherClientMessage can wait up
            // to its timeout on that client's mutex. Meanwhile the accept loop and every other
            // spreading client are blocked.
            lock (mClients)
            {
                //Before to make the broadcast remove from the list of connected clients
                //all the clients that are no more running
                CleanClientNotConnected();

                //Loop on all the clients
                for (int i = 0; i < mClients.Count; i++)
                {//Access current client, write the new message, work is done then the client can send it
                    // The return value is ignored, so a client whose mutex timed out simply misses
                    // this message.
                    mClients[i].AddOtherClientMessage(msg);
                }
            }
        }


        //Returns a list of the connected users
        public List<User> GetUsers()
        {
            // Built as a new list, so callers can keep it after the lock is released.
            var list = new List<User>();

            //Loop on all the clients
            lock (mClients)
            {
                for (int i = 0; i < mClients.Count; i++)
                {//Access current client, add it to the list if it is running
                    // The filter is mRunning rather than mConnected, so clients that have not sent
                    // CONNECT yet are included.
                    if (mClients[i].mRunning) {
                        list.Add(new User(mClients[i].mNickName, mClients[i].mUID));
                    }
                }
            }
            //Return result list
            return list;
        }


        //This function clean the client list by removing the clients that are closed and terminated
        //For each client sets a flag mRunning that if true signals that the client is operative, 
        //if false signals that either the conenction is no more valid or the client thread it's terminated
        private void CleanClientNotConnected()
        {
            //Looping on all the clients
            int i = 0;
            // The caller must hold the lock on mClients. Example: [A running, B stopped, C
            // stopped, D running] keeps A at index 0, removes B at index 1, then C moves to index
            // 1 and is removed, then D is kept, which leaves [A, D].
            while (i < mClients.Count)
            {//Removes all not running clients (avoid memory waste in closed clients threads)
                if (!mClients[i].mRunning)
                {
                    //Stay on the same index since the list has shrunk
                    mClients.RemoveAt(i);
                }
                else
                {//Valid connection, go to the next one
                    ++i;
                }

            }
        }


        /// <summary>
        /// Off the UI thread, BeginInvoke queues this same method on the sync object's thread and
        /// returns without waiting. There InvokeRequired is false, so the delegate is called
        /// directly.
        /// </summary>
        private void PrintConsole(string str)
        {
            //Use sync object to wait the access to the object form another thread
            if (mSyncObject.InvokeRequired)
            {//Call the method in the remote thread and return
                mSyncObject.BeginInvoke(new PrintConsoleDelegate(PrintConsole), new object[] { str });
                return;
            }
            //This will be executed in the main thread context
            mPrintConsole(str);
        }



        /// <summary>
        /// Pending is polled every 100 ms instead of blocking in AcceptTcpClient, so a cleared
        /// mStarted is noticed within about one sleep.
        /// </summary>
        public void Run()
        {
            //Set the flag to signal that the thread is running
            mRunning = true;

            //Create the listener object to listen for active network connections
            try
            {
                //mPort local server port
                IPAddress localAddr = IPAddress.Any;

                //Create the server instance
                mServer = new TcpListener(localAddr, mPort);

                //Start my TCP server
                mServer.Start();

                //Run until not stopped
                while (mStarted)
                {
                    //Se if there are clients waiting for connection
                    if (mServer.Pending())
                    {
                        //Accept the new client
                        TcpClient client = mServer.AcceptTcpClient();

                        // The new UID is the last entry's UID plus one after cleanup, or 1 for an
                        // empty list. For example, with UIDs [1, 2, 3], if client 3 stops and is
                        // removed, the next client gets 3 again.
                        lock (mClients)
                        {
                            //Before to add the new client thread remove from the list of connected clients
                            //all the clients that have been disconnected (so we avoid to keep a list too big).
                            CleanClientNotConnected();

                            //Calculate the new client UID as the last client UID + 1
                            int UID = (mClients.Count > 0 ? mClients[mClients.Count - 1].mUID + 1 : 1);

                            //Launch the client thread that deals with this client requests
                            //This makes us able to serve multiple clients concurrently using a thread for each one
                            mClients.Add(new ConnectedClientThread(client, UID, GetUsers, SpreadMsg, PrintConsole));
                        }
                    }

                    //Rest a little bit: wait 100 MS then continue
                    Thread.Sleep(100);
                }

                //Cleanup the connected user not connected
                lock (mClients)
                    CleanClientNotConnected();

                //On server stop send a message  to all clients to signal the disconnection
                ChatMsg msg = new ChatMsg(0); //Server id = 0 (clients id is > 0)
                // No client has UID 0, so this DISCONNECT passes every client's queue filter.
                msg.mCmd = ChatMsg.eMsgCmd.DISCONNECT; //Command signalling me disconnect 
                msg.mNickName = "SERVER";
                // Every other field is filled in the same way a client message would be, so
                // clients display it like any other disconnect.
                msg.mServerTime = DateTime.Now;               //Set the current time so even on the client called we have a time signal
                // Clients that are not running were just removed, so only live threads receive the
                // message.
                SpreadMsg(msg);

                //Short wait...give time for the message to spread (100 mS)
                Thread.Sleep(100);

                //Wait all the client list is empty; the wait is on a copy, so that the clients can still spread messages
                ConnectedClientThread[] clients;
                // The wait below runs on a copy, without the lock, so client threads can still
                // call SpreadMsg and GetUsers while they finish.
                lock (mClients)
                    clients = mClients.ToArray();
                foreach(ConnectedClientThread client in clients)
                {//Signal the stop in the client thread
                    // A stopped client keeps looping until its queue is empty, so the server
                    // DISCONNECT is written before the client closes its socket.
                    client.mStop = true;

                    //Wait the thread close close (otherwise i don't know anything about the closure of the parallel thread)
                    while(client.mRunning)
                    {//Give time to the client thread to close
                        // There is no timeout, so a client thread that never finishes blocks
                        // shutdown here.
                        Thread.Sleep(100);
                    }
                }

                //Client list can be cleared
                lock (mClients)
                    mClients.Clear();
            }
            catch (Exception ex)
            {//Something has gone wrong!
                // Failures include an error from Start, such as the port already being in use.
                Console.WriteLine("ServerThread-Run()-ERROR: " + ex.Message);

                //The server no longer runs, so it can be started again
                mStarted = false;
            }
            finally
            {//In any case security insurance...

                //Stop listening for new clients (there is no listener if creating it failed)
                mServer?.Stop();
            }

            //Clear server client instance
            mServer = null;

            //Set the flag that signal the thread has terminated
            mRunning = false;
        }

    }
}
