// Replacement for Caliburn.Micro's window manager (Caliburn.Micro's WPF part is not served here).
using System.Windows;

namespace Caliburn.Micro
{
	public interface IWindowManager
	{
		/// <summary>
		/// Shows the view of rootModel as the application's main window.
		/// </summary>
		void ShowMainWindow(object rootModel);
	}

	public class WindowManager : IWindowManager
	{
		public void ShowMainWindow(object rootModel)
		{
			var window = (Window)View.LocateFor(rootModel);
			Application.Current.MainWindow = window;
			window.Show();
		}
	}
}
