/*
 * Keeps a registry of chat users keyed by guid and delivers each Sms to the recipients it lists.
 * Every access to the table happens under a lock on it, so registering, delivering, listing and
 * renaming never interleave. A user must be registered before it can receive anything, and
 * delivery runs after SendMessage has already returned.
 */
using System;
using System.Collections;
using System.Runtime.Remoting.Messaging;

namespace ChatLibrary
{
	[Serializable]
	public class Chat:MarshalByRefObject
	{
		/// <summary>
		/// Maps each user's guid to its ChatUser object, and is filled by RegisterClient.
		/// </summary>
		private Hashtable hst;
		protected delegate void SendMessageDelegate(Sms sms);

		public Chat()
		{
			hst = new Hashtable();
		}

		public void RegisterClient(ChatUser user)
		{
			lock(hst)
			{			
				// Hashtable.Add throws if the guid is already present, so registering the same
				// guid twice fails.
				hst.Add (user.guid,user);
			}
		}

		public void SendMessage(Sms sms)
		{
			SendMessageDelegate dlg = new SendMessageDelegate(RealSendMessage);
			// Runs delivery on a thread-pool thread with no callback, so the sender never waits
			// for the recipients.
			dlg.BeginInvoke(sms,null,null );
		}

		[ OneWay() ]
		public void RealSendMessage(Sms sms)
		{
			lock(hst)
			{
				for (int i = 0; i < sms.userTo.Length; i++)
				{
					try
					{
						if (hst.Contains(sms.userTo[i].guid))
						{
							foreach (DictionaryEntry d in hst)
							{
								ChatUser CUser = (ChatUser) d.Value;
								if((Guid)d.Key == sms.userTo [i].guid)
								{
									CUser.GetMessage(sms);
								}
							}
						}
					}
					catch
					{
						// A recipient whose delivery throws is dropped from the registry, and the
						// loop moves on to the next one.
						hst.Remove (sms.userTo[i].guid);						
					}
				}
			}
		}

		public ChatUser[] GetAllUsers()
		{
			lock(hst)
			{
				// The array is sized while the lock is held, so it matches the table's count at
				// that moment.
				ChatUser [] list = new ChatUser[hst.Count];
				int i=0;
				foreach (DictionaryEntry d in hst)
				{
					try
					{
						list [i] = (ChatUser)d.Value;
						i++;
					}
					catch
					{
						hst.Remove(d.Key);						
					}
				}
				return list;
			}
		}

		[ OneWay() ]
		public void ChangeUserName(ChatUser user)
		{
			lock(hst)
			{
				if (hst.Contains(user.guid))
				{
					foreach (DictionaryEntry d in hst)
					{
						try
						{
							if(((ChatUser) d.Value).guid == user.guid)
							{
								((ChatUser)d.Value).name = user.name;
							}
						}
						catch
						{
							hst.Remove(d.Key);
							return;
						}
					}
				}
			}
		}

	}
}
