// Stand-in for the sign-in library MELSALIO.Geospatial.Desktop.Auth: no password and no group checks.
using System;
using System.Threading.Tasks;

namespace MELSALIO.Geospatial.Desktop.Auth
{
	public interface IAuthManager
	{
		event Action<User> LoggedIn;

		event Action LoggedOut;

		event Action<User> TokenRefreshed;

		Task LoginAsync(string userName);

		Task LogoutAsync();
	}
}
