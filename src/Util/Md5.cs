/*
 * Hashes a text's UTF-8 bytes with MD5 and returns the 16-byte digest as 32 lowercase hex
 * characters; a null text hashes like an empty one.
 */
using System.Security.Cryptography;
using System.Text;

namespace Bellanor
{
	// MD5 of a text (UTF-8), as lowercase hex.
	public static class Md5
	{
		public static string Hash(string text)
		{
			using (var md5 = MD5.Create())
			{
				var bytes = md5.ComputeHash(Encoding.UTF8.GetBytes(text ?? string.Empty));
				var sb = new StringBuilder(bytes.Length * 2);
				// "x2" writes each byte as two lowercase hex digits, keeping the leading zero, so
				// byte 10 becomes "0a".
				foreach (var b in bytes)
					sb.Append(b.ToString("x2"));
				return sb.ToString();
			}
		}
	}
}
