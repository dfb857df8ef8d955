/*
 * Turns bytes, a stream, a file path or an ASCII string into an uppercase hex digest with SHA-1 or
 * MD5. Each method hashes, formats the result with BitConverter and strips the dashes, so a SHA-1
 * result is 40 characters long and an MD5 one is 32. Failures come back as text instead of being
 * thrown: the SHA-1 methods return "ERROR: " plus the message, and MD5Hash returns "File Locked".
 * Callers must check for these before using the value as a digest.
 */
namespace PluginBase
{
	using System;
	using System.IO;
	using System.Security.Cryptography;
	using System.Text;

	public class CheckSum
	{
		public static string SHA1Hash(byte[] bytes)
		{
			var sha = new SHA1CryptoServiceProvider();
			try
			{
				byte[] hash = sha.ComputeHash(bytes);
				var hashString = BitConverter.ToString(hash);
				// BitConverter gives pairs like "0A-FF", and removing the dashes yields "0AFF".
				hashString = hashString.Replace("-", "");
				return hashString;
			}
			catch (Exception ex)
			{
				return "ERROR: " + ex.Message;
			}
		}

		public static string SHA1Hash(Stream str)
		{
			var sha = new SHA1CryptoServiceProvider();
			try
			{
				// Hashes from the stream's current position to its end, and the stream is left
				// open.
				byte[] hash = sha.ComputeHash(str);
				var hashString = BitConverter.ToString(hash);
				hashString = hashString.Replace("-", "");
				return hashString;
			}
			catch (Exception ex)
			{
				return "ERROR: " + ex.Message;
			}
		}

		public static string SHA1Hash(string pathName)
		{
			string strResult;
			var sha = new SHA1CryptoServiceProvider();
			try
			{
				byte[] hash;
				// FileShare.ReadWrite lets a file that is still open for writing elsewhere be
				// read; the last argument is the buffer size in bytes.
				using (var fileCheck = new FileStream(pathName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 524288))
				{
					hash = sha.ComputeHash(fileCheck);
				}
				var hashString = BitConverter.ToString(hash);
				hashString = hashString.Replace("-", "");
				strResult = hashString;
			}
			catch (Exception ex)
			{
				return "ERROR: " + ex.Message;
			}
			return strResult;
		}

		public static string MD5Hash(string pathName)
		{
			string strResult;
			var md5 = new MD5CryptoServiceProvider();
			try
			{
				byte[] hash;
				using (var fileCheck = new FileStream(pathName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 524288))
				{
					hash = md5.ComputeHash(fileCheck);
				}
				var hashString = BitConverter.ToString(hash);
				hashString = hashString.Replace("-", "");
				strResult = hashString;
			}
			catch (Exception)
			{
				// Any exception, not only a lock, ends up as this text.
				strResult = "File Locked";
			}
			return strResult;
		}

		public static string MD5StringHash(string checkString)
		{
			var oAscCi = new ASCIIEncoding();
			// Characters outside ASCII are encoded as '?', so different non-ASCII strings can hash
			// alike; unlike the other methods, this one has no catch.
			byte[] arrbytAscii = oAscCi.GetBytes(checkString);
			var md5 = new MD5CryptoServiceProvider();
			byte[] hash = md5.ComputeHash(arrbytAscii);
			var hashString = BitConverter.ToString(hash);
			hashString = hashString.Replace("-", "");
			return hashString;
		}
	}
}
