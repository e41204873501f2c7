/*
 * Serializable chat message in which a command sets the meaning of the sender's nickname, UID,
 * text, server time and user list; the constructor takes only the UID.
 */
using System;
using System.Collections.Generic;

namespace ChatMsgNs
{
	[Serializable]
	public class ChatMsg
	{
		public eMsgCmd		mCmd;
		public string		mNickName;
		public int			mUID;
		public string		mMessage;
		public DateTime		mServerTime;
		public List<User>	mUsers; // ユーザーの一覧
		
		public enum eMsgCmd
		{
			NOC,		// 異常動作時に使う
			CONNECT,	// 接続
			DISCONNECT,	// 切断
			SHOWUSERS,	// 現在接続中のユーザーを返す
			CHAT,		// チャットメッセージ
		};


		public ChatMsg( int UID)
		{
			// JSONへの変換時に'NULL'になるとSerializableに失敗するので、空文字列で初期化しておく
			mCmd		= eMsgCmd.NOC;
			mNickName	= string.Empty;
			mUID		= UID;
			mMessage	= string.Empty;
			// Local time at construction, not UTC.
			mServerTime = DateTime.Now;
		}
	}
}
