/*
 * Gives the main window a login view model. MEF builds this class through its importing
 * constructor and passes in the auth manager, settings storage and requirements evaluator that the
 * login view model is created from.
 */
using System.ComponentModel.Composition;
using MELSALIO.Geospatial.Desktop.Auth;
using MELSALIO.Geospatial.Desktop.Auth.ViewModels;

namespace TilePackageUploader.ViewModels
{
    [Export(typeof(MainWindowViewModel))]
    public class MainWindowViewModel
    {
        [ImportingConstructor]
        public MainWindowViewModel(IAuthManager authManager, IAuthenticationSettingsStorage authSettingsStorage, IMinimumRequirementsEvaluator minimumRequirements)
        {
            this.LoginViewModel = new LoginViewModel(authManager, authSettingsStorage, minimumRequirements);
        }

        public LoginViewModel LoginViewModel { get; set; }
    }
}
