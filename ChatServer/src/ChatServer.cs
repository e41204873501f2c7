/*
 * Hosts the Chat remoting object as a single shared instance and keeps the process alive through a
 * small window. Main first tries to load remoting settings from a config file, and if that throws
 * it registers the service and an HTTP SOAP channel in code. The form only gives the process a
 * message loop, so the service runs until the window is closed.
 */
using System;
using System.Drawing;
using System.Collections;
using System.Windows.Forms;
using System.Runtime.Serialization.Formatters;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Http;
using ChatLibrary;

namespace ChatServer
{
	/// <summary>
	/// Summary description for ChatServer.
	/// </summary>
	public class ChatServer : System.Windows.Forms.Form
	{
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		public ChatServer()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
            
            // A fixed dialog border stops the window from being resized.
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
                    components.Dispose();
                }
			}
			base.Dispose( disposing );
		}
		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.ClientSize = new System.Drawing.Size(184, 0);
            this.MaximizeBox = false;
            this.Name = "ChatServer";
            this.Opacity = 0.5;
            this.Text = "ChatServer";

		}
		#endregion

		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		[STAThread]
		static void Main() 
		{
            try
            {
                try
                {
                    // The relative path is resolved against the current working directory, so
                    // launching from another folder falls through to the catch block.
                    RemotingConfiguration.Configure(@"..\..\ChatServer.exe.config");
                }
                catch (Exception)
                {
                    // Singleton mode means one Chat instance serves every client, so all callers
                    // share its state.
                    RemotingConfiguration.RegisterWellKnownServiceType(typeof(Chat),
                        "DiplomaChat", WellKnownObjectMode.Singleton);
                    SoapServerFormatterSinkProvider serverProvider =
                        new SoapServerFormatterSinkProvider();
                    SoapClientFormatterSinkProvider clientProvider =
                        new SoapClientFormatterSinkProvider();
                    IDictionary props = new Hashtable();
                    // Full filtering lets clients pass object references and delegates, which the
                    // default level refuses to deserialize.
                    serverProvider.TypeFilterLevel = TypeFilterLevel.Full;
                    props["port"] = 1555;
                    HttpChannel channel = new HttpChannel(
                        props, clientProvider, serverProvider);
                    ChannelServices.RegisterChannel(channel);
                }
            }
            finally
            {
                // Because this runs in finally, the window opens even if the fallback registration
                // throws, and that exception surfaces only after the window closes.
                ChatServer ChatSrv = new ChatServer();
                ChatSrv.Text = "Server is Ready";
                System.Windows.Forms.Application.Run(ChatSrv);
            }
		}
	}
}
