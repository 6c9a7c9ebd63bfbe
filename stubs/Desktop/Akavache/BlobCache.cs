// Replacement for Akavache (not served here): only the secure cache that the sign-in stand-in's
// settings storage uses.
using System;
using System.IO;

namespace Akavache
{
	public static class BlobCache
	{
		private static SecureBlobCache _secure;

		/// <summary>
		/// Names the folder of the cache files; set it before Secure is first used.
		/// </summary>
		public static string ApplicationName { get; set; }

		public static SecureBlobCache Secure
		{
			get
			{
				return _secure ?? (_secure = new SecureBlobCache(Path.Combine(
					Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), ApplicationName)));
			}
		}
	}

	/// <summary>
	/// Keeps each key's value in a file of its own in one folder.
	/// </summary>
	public class SecureBlobCache
	{
		private readonly string _folder;

		public SecureBlobCache(string folder)
		{
			_folder = folder;
		}

		public void Insert(string key, string value)
		{
			Directory.CreateDirectory(_folder);
			File.WriteAllText(Path.Combine(_folder, key), value);
		}

		/// <summary>
		/// Returns null when nothing is kept under the key.
		/// </summary>
		public string Get(string key)
		{
			var path = Path.Combine(_folder, key);
			return File.Exists(path) ? File.ReadAllText(path) : null;
		}
	}
}
