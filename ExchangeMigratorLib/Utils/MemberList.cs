/*
 * Writes a list of strings to a text file, one per line, creating the target folder first if it is
 * absent, and reads such a file back into a list. Both methods log any failure through the shared
 * static logger and report it through the return value instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;


namespace Zaltavex.ExchangeMigratorLib.Utils
{
	public class MemberList
	{
		/// <summary>
		/// Creates new epoc member list
		/// </summary>
		public static bool CreateMemberList(string folderPath, string filePath, List<string> memberList)
		{
			try
			{
				if (!Directory.Exists(folderPath) && !Directory.CreateDirectory(folderPath).Exists)
				{
					m_log.WriteLog(Zaltavex.ZaltavexUtils.Log.LogLevel.Error, "Failed to create dir " + folderPath);
					return false;
				}
				// File.CreateText replaces any existing file, so the member list is rewritten in
				// full each time.
				using (var sw = File.CreateText(filePath))
				{
					foreach (var member in memberList)
					{
						sw.WriteLine(member);
					}

					return true;
				}
			}
			catch (Exception ex)
			{
				m_log.WriteLog(Zaltavex.ZaltavexUtils.Log.LogLevel.Error, "Unable to save member list " + filePath + " because of error " + ex.Message);
			}
			return false;
		}


		/// <summary>
		/// Reads epoc member list from file
		/// </summary>
		public static List<string> GetMemberList(string filePath)
		{
			try
			{
				using (var sr = File.OpenText(filePath))
				{
					var res = new List<string>();

					while (!sr.EndOfStream)
					{
						res.Add(sr.ReadLine());
					}

					return res;
				}
			}
			catch (Exception ex)
			{
				m_log.WriteLog(Zaltavex.ZaltavexUtils.Log.LogLevel.Error, "Failed to read member list from " + filePath + ". Error: " + ex.Message);
				// Null, not an empty list, means the read failed, so callers must test for it.
				return null;
			}
		}
		private static Zaltavex.ZaltavexUtils.Log.Logger.Helper m_log = new Zaltavex.ZaltavexUtils.Log.Logger.Helper("MemberList");
	}
}
