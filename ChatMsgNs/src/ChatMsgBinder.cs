using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace ChatMsgNs
{
	/// <summary>
	/// Lets a BinaryFormatter that reads from the network build the message types and nothing else.
	/// </summary>
	public class ChatMsgBinder : SerializationBinder
	{
		private static readonly Type[] mTypes = { typeof(ChatMsg), typeof(ChatMsg.eMsgCmd), typeof(User), typeof(User[]), typeof(List<User>) };

		public override Type BindToType(string assemblyName, string typeName)
		{
			foreach (Type type in mTypes)
				if (type.FullName == typeName)
					return type;
			throw new SerializationException("Not a chat message type: " + typeName);
		}
	}
}
