// Stand-in for the sign-in library MELSALIO.Geospatial.Desktop.Auth: no password and no group checks.
using System;
using System.Configuration;
using System.Threading;
using System.Threading.Tasks;

namespace MELSALIO.Geospatial.Desktop.Auth
{
	/// <summary>
	/// Signs a user in to the service named MainAppName, whose address is the appSettings key
	/// TaskServicesUrl, with a fresh token that a timer replaces while the user stays signed in.
	/// </summary>
	public class AuthManager : IAuthManager
	{
		private static readonly TimeSpan TokenRefreshInterval = TimeSpan.FromMinutes(30);

		private readonly IAuthenticationSettingsStorage _settingsStorage;
		private Timer _refreshTimer;
		private User _user;

		public AuthManager(IAuthenticationSettingsStorage settingsStorage)
		{
			_settingsStorage = settingsStorage;
		}

		public string MainAppName { get; set; }

		public event Action<User> LoggedIn;

		public event Action LoggedOut;

		public event Action<User> TokenRefreshed;

		public Task LoginAsync(string userName)
		{
			_settingsStorage.LastUserName = userName;
			_user = new User
			{
				TenantInfo = new TenantInfo
				{
					Services = new[] { new ServiceInfo { Name = MainAppName, Url = new Uri(ConfigurationManager.AppSettings["TaskServicesUrl"]) } }
				}
			};
			_user.TokenCache[MainAppName] = Guid.NewGuid().ToString();
			_refreshTimer = new Timer(RefreshToken, null, TokenRefreshInterval, TokenRefreshInterval);

			LoggedIn?.Invoke(_user);
			return Task.CompletedTask;
		}

		public Task LogoutAsync()
		{
			_refreshTimer?.Dispose();
			_refreshTimer = null;

			LoggedOut?.Invoke();
			return Task.CompletedTask;
		}

		private void RefreshToken(object state)
		{
			_user.TokenCache[MainAppName] = Guid.NewGuid().ToString();
			TokenRefreshed?.Invoke(_user);
		}
	}
}
