// Stand-in for the sign-in library MELSALIO.Geospatial.Desktop.Auth.
using Akavache;

namespace MELSALIO.Geospatial.Desktop.Auth
{
	public interface IAuthenticationSettingsStorage
	{
		string LastUserName { get; set; }
	}

	/// <summary>
	/// Keeps the last signed-in user name in the secure cache.
	/// </summary>
	public class AuthenticationSettingsStorage : IAuthenticationSettingsStorage
	{
		private const string LastUserNameKey = "LastUserName";

		private readonly SecureBlobCache _cache;

		public AuthenticationSettingsStorage(SecureBlobCache cache)
		{
			_cache = cache;
		}

		public string LastUserName
		{
			get { return _cache.Get(LastUserNameKey); }
			set { _cache.Insert(LastUserNameKey, value); }
		}
	}
}
