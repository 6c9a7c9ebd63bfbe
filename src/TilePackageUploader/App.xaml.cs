using System.Windows;

namespace TilePackageUploader
{
	/// <summary>
	/// The bootstrapper shows the main window once the application starts.
	/// </summary>
	public partial class App : Application
	{
		public App()
		{
			new Bootstrapper(Dispatcher);
		}
	}
}
