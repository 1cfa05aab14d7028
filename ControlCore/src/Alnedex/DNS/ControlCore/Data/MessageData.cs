/*
 * Writes rows to, and clears, the MySQL `messages` table through the inherited ExecNonQuery,
 * building each SQL statement by concatenating text values passed through InjectFieldReplace.
 */
using MySql.Data.MySqlClient;
using Alnedex.Data.SqlClient;
using Alnedex.Runtime;
using System;

namespace Alnedex.DNS.ControlCore.Data
{
	/// <summary>
	/// 消息相关的数据操作封装类
	/// </summary>
	public class MessageData : SmMySqlClient
	{
		/// <summary>
		/// 构造消息数据操作类
		/// </summary>
		public MessageData()
		{ }

		/// <summary>
		/// 添加DNSServer服务器消息
		/// </summary>
		/// <param name="from">发送方</param>
		/// <param name="title">标题</param>
		/// <param name="subtype"></param>
		/// <param name="content">内容</param>
		/// <param name="level">消息等级，1-9级</param>
		public void WriteDNSServerMessage(string from, string title, string subtype, string content, int level)
		{
			// The type column is always the fixed text DNS服务器报告. The date is the local time
			// formatted by Helper.GetMySqlDateTime, and level is written as given, with no range
			// check.
			ExecNonQuery("INSERT INTO `messages` (type, `from`, title, subtype, content, level, date) VALUES ('" + 
				"DNS服务器报告" + "', '" +
				InjectFieldReplace(from) + "', '" +
				InjectFieldReplace(title) + "', '" +
				InjectFieldReplace(subtype) + "', '" +
				InjectFieldReplace(content) + "', '" +
				level + "', '" +
				Helper.GetMySqlDateTime(DateTime.Now) + "')");

		}

		public int ClearMessages()
		{
			// Deletes every row in the table and returns how many were removed.
			return ExecNonQuery("DELETE FROM `messages`");
		}

	}
}
