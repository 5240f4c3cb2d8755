// Stand-in of the Brimerel MIP platform (host program): its container and facade factory.
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition.Hosting;
using System.Threading.Tasks;
using Brimerel.MIP.Platform.Domain;

namespace Brimerel.MIP.Platform.Container
{
    public class ContainerCreator : IDisposable
    {
        private static ContainerCreator _defaultInstance;

        public ContainerCreator()
        {
            PlatformContainer = new CompositionContainer(new TypeCatalog(typeof(Authorization)));
        }

        public static bool RunningAsService { get; set; }

        /// <summary>
        /// The shared creator; a fresh one after the last was disposed.
        /// </summary>
        public static ContainerCreator DefaultInstance => _defaultInstance ?? (_defaultInstance = new ContainerCreator());

        public ApplicationVersion ApplicationVersion { get; set; } = ApplicationVersion.NoAuthorization;

        public IEnumerable<string> SupportedProductIds => SimulatedReader.SupportedProductIds;

        public CompositionContainer PlatformContainer { get; }

        /// <summary>
        /// Resolves the platform's parts once the application has loaded.
        /// </summary>
        public void ApplicationLoaded()
        {
            PlatformContainer.GetExportedValue<IAuthorization>();
        }

        public void Dispose()
        {
            PlatformContainer.Dispose();
            if (_defaultInstance == this)
            {
                _defaultInstance = null;
            }
        }
    }

    public class FacadeFactory
    {
        private readonly TaskScheduler _scheduler;
        private InstrumentFacade _instrumentFacade;

        public FacadeFactory(TaskScheduler scheduler)
        {
            _scheduler = scheduler;
        }

        public IInstrumentFacade GetInstrumentFacade() => _instrumentFacade ?? (_instrumentFacade = new InstrumentFacade());

        public ILoginFacade GetLoginFacade() => new LoginFacade();

        public ISessionFacade GetSessionFacade() => new SessionFacade();

        public ISessionFacade GetSessionFacade(Product product) => new SessionFacade();

        public IExecutionFacade GetExecutionFacade(Product product) => new ExecutionFacade(_scheduler);

        public ISessionBrowserFacade GetSessionBrowserFacade() => new SessionBrowserFacade();

        public ISettingsFacade GetSettingsFacade(string name) => new SettingsFacade();

        public void DisposeFacade(IFacade facade)
        {
            (facade as IExecutionFacade)?.ReleaseEngine();
        }
    }
}
