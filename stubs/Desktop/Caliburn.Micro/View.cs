// Replacement for Caliburn.Micro's View.Model and its view lookup (Caliburn.Micro's WPF part is not
// served here).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://www.caliburnproject.org", "Caliburn.Micro")]

namespace Caliburn.Micro
{
	/// <summary>
	/// View.Model on a content control shows the view of the model in it. A view is found by name:
	/// the model's full name with "ViewModel" turned into "View".
	/// </summary>
	public static class View
	{
		public static readonly DependencyProperty ModelProperty = DependencyProperty.RegisterAttached(
			"Model", typeof(object), typeof(View), new PropertyMetadata(null, OnModelChanged));

		/// <summary>
		/// Where views are looked up; set by the bootstrapper from its SelectAssemblies.
		/// </summary>
		internal static List<Assembly> Assemblies = new List<Assembly>();

		public static object GetModel(DependencyObject host)
		{
			return host.GetValue(ModelProperty);
		}

		public static void SetModel(DependencyObject host, object model)
		{
			host.SetValue(ModelProperty, model);
		}

		/// <summary>
		/// Creates the view of the model, with the model as its DataContext.
		/// </summary>
		public static FrameworkElement LocateFor(object model)
		{
			var viewName = model.GetType().FullName.Replace("ViewModel", "View");
			var viewType = Assemblies.Select(a => a.GetType(viewName)).FirstOrDefault(t => t != null);

			if (viewType == null)
			{
				throw new InvalidOperationException("Could not find the view " + viewName + ".");
			}

			var view = (FrameworkElement)Activator.CreateInstance(viewType);
			view.DataContext = model;
			return view;
		}

		private static void OnModelChanged(DependencyObject host, DependencyPropertyChangedEventArgs e)
		{
			((ContentControl)host).Content = e.NewValue == null ? null : LocateFor(e.NewValue);
		}
	}
}
