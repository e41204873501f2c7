/*
 * Represents one chat participant, which registers itself with the given Chat when it is built and
 * passes each incoming message to the subscribers of its ReceiveMessage event.
 */
using System;
using System.Runtime.CompilerServices;

namespace ChatLibrary
{
	public delegate void ReceiveMessageHandler(Sms sms);

	[Serializable]
	public class ChatUser: MarshalByRefObject
	{
		private Chat chat;
		private ReceiveMessageHandler receiveMessage;
		public event ReceiveMessageHandler ReceiveMessage
		{
			// Adding and removing handlers are synchronized on the instance, so handlers attached
			// at the same time are not lost.
			[MethodImpl(MethodImplOptions.Synchronized)]
			add
			{
				receiveMessage += value;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove
			{
				receiveMessage -= value;
			}
		}
		public Guid guid;
		public string name;

		public ChatUser(Chat chat, string sName, Guid gGuid)
		{
			this.chat = chat;
			name = sName;
			guid = gGuid;
			chat.RegisterClient(this);
		}

		public void GetMessage(Sms sms)
		{
			// With no subscribers, an incoming message is ignored.
			if (receiveMessage!=null)
				receiveMessage(sms);
		}
		public override string ToString()
		{
			return name;
		}

	}
}
