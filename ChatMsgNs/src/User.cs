/*
 * Serializable nickname and numeric ID, the entry type of ChatMsg.mUsers.
 */
using System;

namespace ChatMsgNs
{
	[Serializable]
	public class User
	{
		public string   mNickName;
		public int		mID;
		
		public User( string nickName, int ID)
		{
			mNickName = nickName;
			mID		= ID;
		}
	}
}
