// Stand-in for the login form of the sign-in library MELSALIO.Geospatial.Desktop.Auth.
using System.Threading.Tasks;

namespace MELSALIO.Geospatial.Desktop.Auth.ViewModels
{
	public class LoginViewModel
	{
		private readonly IAuthManager _authManager;

		public LoginViewModel(IAuthManager authManager, IAuthenticationSettingsStorage authSettingsStorage, IMinimumRequirementsEvaluator minimumRequirements)
		{
			_authManager = authManager;
			UserName = authSettingsStorage.LastUserName;
		}

		public string UserName { get; set; }

		public Task LoginAsync()
		{
			return _authManager.LoginAsync(UserName.Trim());
		}
	}
}
