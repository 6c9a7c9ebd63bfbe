/*
 * Starts the Caliburn.Micro WPF application with a MEF container as its service locator. The
 * constructor builds the authentication settings storage on Akavache's secure cache and an
 * AuthManager, then calls Initialize, which leads Caliburn.Micro to run Configure. Configure
 * registers those objects along with a window manager and an "Admin" group privilege evaluator,
 * and the container also serves parts exported from the entry assembly. Caliburn.Micro resolves
 * services through GetInstance, GetAllInstances and BuildUp, and at startup shows
 * MainWindowViewModel as the root view.
 */
namespace TilePackageUploader
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.Composition;
    using System.ComponentModel.Composition.Hosting;
    using System.ComponentModel.Composition.Primitives;
    using System.Linq;
    using System.Reflection;
    using Caliburn.Micro;
    using Akavache;
    using System.Windows;
    using System.Windows.Threading;
    using Common.Logging;
    using MELSALIO.Geospatial.Desktop.Auth;
    using MELSALIO.Geospatial.Desktop.Auth.ViewModels;
    using MELSALIO.Orbit.Desktop.Common.ViewModels;
    using ViewModels;
    using Views;
    using System.Net.Http;

    public class Bootstrapper : BootstrapperBase
    {
        #region Fields
        private static readonly Common.Logging.ILog Log = Common.Logging.LogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);
        private AuthManager _authManager;
        private CompositionContainer _container;
        private AuthenticationSettingsStorage _settingsStorage;
        private readonly Dispatcher _dispatcher;
        #endregion

        /// <summary>
        /// Passing true makes Caliburn.Micro attach to the WPF Application, so OnStartup gets
        /// called.
        /// </summary>
        public Bootstrapper(Dispatcher dispatcher)
            : base(true)
        {
            _dispatcher = dispatcher;

            try
            {
                // The application name has to be set before BlobCache.Secure is first used,
                // because it decides where Akavache keeps its cache.
                BlobCache.ApplicationName = "SE.TilePackageUploader";
                _settingsStorage = new AuthenticationSettingsStorage(BlobCache.Secure);
                _authManager = new AuthManager(_settingsStorage);
                _authManager.MainAppName = "TaskServices";

                Log.Debug("Creating sso authenticator");
            }
            catch (Exception ex)
            {
                // A failure is only logged, and startup continues with Initialize.
                Log.Fatal("Failed to create sso authenticator " + ex);
            }
            Initialize();
        }        
        
        protected override void Configure()
        {
            var catalog = new CatalogExportProvider(new AssemblyCatalog(Assembly.GetEntryAssembly()));
            _container = new CompositionContainer(catalog);
            // Setting SourceProvider to the container lets catalog parts import the values added
            // in the batch below.
            catalog.SourceProvider = _container;

            var batch = new CompositionBatch();

            BindServices(batch);

            // The catalog provider is itself exported, so parts can import it.
            AttributedModelServices.AddExportedValue(batch, catalog);

            _container.Compose(batch);

            base.Configure();
        }

        void BindServices(CompositionBatch batch)
        {
            AttributedModelServices.AddExportedValue<IWindowManager>(batch, new WindowManager());
            AttributedModelServices.AddExportedValue<IMinimumRequirementsEvaluator>(batch, new GroupPrivilegeEvaluator(new List<string> { "Admin" }));
            AttributedModelServices.AddExportedValue<IAuthenticationSettingsStorage>(batch, _settingsStorage);
            AttributedModelServices.AddExportedValue<IAuthManager>(batch, _authManager);
        }

        /// <summary>
        /// Returns null when neither a key nor a type is given. Otherwise an explicit key takes
        /// priority over the type's contract name, the first matching export is returned, and no
        /// match throws.
        /// </summary>
        protected override object GetInstance(System.Type serviceType, string key)
        {
            if (string.IsNullOrEmpty(key) && serviceType == null)
                return null;

            string contract = string.IsNullOrEmpty(key) ? AttributedModelServices.GetContractName(serviceType) : key;
            var exports = _container.GetExportedValues<object>(contract);

            if (exports.Any())
                return exports.First();

            throw new Exception(string.Format("Could not locate any instances of contract {0}.", contract));
        }

        protected override IEnumerable<object> GetAllInstances(Type serviceType)
        {
            return _container.GetExportedValues<object>(AttributedModelServices.GetContractName(serviceType));
        }

        protected override void BuildUp(object instance)
        {
            _container.SatisfyImportsOnce(instance);
        }

        protected override void OnStartup(object sender, StartupEventArgs e)
        {
            // Resolves MainWindowViewModel from the container before DisplayRootViewFor shows its
            // view as the main window.
            IoC.GetInstance(typeof(MainWindowViewModel), null);
            DisplayRootViewFor<MainWindowViewModel>();
        }

        protected override IEnumerable<Assembly> SelectAssemblies()
        {
            // Caliburn.Micro looks for views and view models in these assemblies; Distinct drops
            // repeats when several of the listed types share an assembly.
            return new List<Assembly>
            {
                Assembly.GetExecutingAssembly(),
                typeof(LoginViewModel).Assembly,
                typeof(AuthManager).Assembly,
                typeof(AuthenticationSettingsStorage).Assembly,
                typeof(GroupPrivilegeEvaluator).Assembly,
            }.Distinct();
        }


    }
}
