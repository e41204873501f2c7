/*
 * Carries the message text together with its sender and the recipients that Chat delivers it to.
 */
using System;

namespace ChatLibrary
{
	[Serializable]
	public class Sms:MarshalByRefObject
	{
		public ChatUser userFrom;
		public string message ;
		public ChatUser[] userTo ;

		public Sms(string message, ChatUser userFrom,ChatUser [] userTo)
		{
			this.userFrom = userFrom;
			this.userTo = userTo;
			this.message = message;

		}

	}
}
