// Replacement for Caliburn.Micro's BootstrapperBase (Caliburn.Micro's WPF part is not served here);
// IoC comes from the served Caliburn.Micro.Core.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows;

namespace Caliburn.Micro
{
	/// <summary>
	/// Points IoC at the program's container and, for an application, shows the first window on
	/// start-up.
	/// </summary>
	public abstract class BootstrapperBase
	{
		private readonly bool _useApplication;

		protected BootstrapperBase(bool useApplication)
		{
			_useApplication = useApplication;
		}

		public void Initialize()
		{
			View.Assemblies = SelectAssemblies().ToList();
			IoC.GetInstance = GetInstance;
			IoC.GetAllInstances = GetAllInstances;
			IoC.BuildUp = BuildUp;

			Configure();

			if (_useApplication)
			{
				Application.Current.Startup += OnStartup;
			}
		}

		protected virtual void Configure()
		{
		}

		protected abstract object GetInstance(Type service, string key);

		protected abstract IEnumerable<object> GetAllInstances(Type service);

		protected abstract void BuildUp(object instance);

		protected virtual void OnStartup(object sender, StartupEventArgs e)
		{
		}

		/// <summary>
		/// The assemblies in which views are looked up.
		/// </summary>
		protected abstract IEnumerable<Assembly> SelectAssemblies();

		protected void DisplayRootViewFor<TViewModel>()
		{
			IoC.Get<IWindowManager>().ShowMainWindow(IoC.GetInstance(typeof(TViewModel), null));
		}
	}
}
