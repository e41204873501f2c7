/*
 * Loads .NET Remoting settings from the config file, then blocks on console input so the process
 * keeps serving until Enter.
 */
using System;
using System.Runtime.Remoting;
using ChatLibrary;

namespace ChatServer 
{
	// Clase del servidor
	public class Server
	{
		public Server(){}
		
		[STAThread]
		public static void Main(){
			
			RemotingConfiguration.Configure("ChatServer.exe.config");
			Console.WriteLine("Servidor corriendo. Enter para finalizar ");			
			Console.ReadLine();
		}
	}
}
