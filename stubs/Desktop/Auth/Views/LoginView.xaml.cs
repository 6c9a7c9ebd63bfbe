// Stand-in for the login form of the sign-in library MELSALIO.Geospatial.Desktop.Auth.
using System.Windows;
using System.Windows.Controls;
using MELSALIO.Geospatial.Desktop.Auth.ViewModels;

namespace MELSALIO.Geospatial.Desktop.Auth.Views
{
	public partial class LoginView : UserControl
	{
		public LoginView()
		{
			InitializeComponent();
		}

		private async void LoginButton_Click(object sender, RoutedEventArgs e)
		{
			var model = (LoginViewModel)DataContext;

			if (string.IsNullOrWhiteSpace(model.UserName))
			{
				MessageBox.Show("Please provide a user name");
			}
			else
			{
				await model.LoginAsync();
			}
		}
	}
}
