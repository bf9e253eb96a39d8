/*
 * Reads and writes string and integer values in one INI file through the Windows private-profile
 * API, with the file path fixed at construction. Reset deletes the file so a caller can rewrite it
 * from scratch, and each later write creates the file and its section again as needed.
 */
using System;
using System.IO;
using System.Text;
using System.Runtime.InteropServices;

namespace AlphaTrayPan
{
	public class IniFile
	{
		private string m_filePath;
		public IniFile(string path)
		{
			m_filePath = path;
		}

		public void Reset()
		{
			if (File.Exists(m_filePath))
			{
				File.Delete(m_filePath);
			}
		}

		[DllImport("kernel32")]
		private static extern long WritePrivateProfileString(string section, string key, string val, string filePath);
		[DllImport("kernel32")]
		private static extern long GetPrivateProfileString(string section, string key, string def, StringBuilder retVal, int size, string filePath);

		public void IniWriteValue(string section, string key, string value)
		{
			WritePrivateProfileString(section, key, value, this.m_filePath);
		}
		public string IniReadValue(string section, string key, string def)
		{
			// The buffer holds 255 characters including the terminating null, so longer values
			// come back cut to 254 characters; a missing key yields def.
			StringBuilder temp = new StringBuilder(255);
			GetPrivateProfileString(section, key, def, temp, 255, this.m_filePath);
			return temp.ToString();
		}

		public void IniWriteValue(string section, string key, int value)
		{
			WritePrivateProfileString(section, key, value.ToString(), this.m_filePath);
		}
		public int IniReadValue(string section, string key, int def)
		{
			int value = def;
			StringBuilder temp = new StringBuilder(255);
			GetPrivateProfileString(section, key, def.ToString(), temp, 255, this.m_filePath);
			try
			{
				// Text that is not a whole integer, for example "12a" or an empty value, leaves
				// value at def.
				value = int.Parse(temp.ToString());
			}
			catch (System.Exception e)
			{
				string message = string.Format("Failed to parse string: {0})", e.ToString());
			}
			return value;
		}
	}
}
