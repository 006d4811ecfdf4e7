using ALNEVIO.RSProduction.Data.Client.Model;
using ALNEVIO.RSProduction.Framework.Infrastructure.Threading;
using ALNEVIO.RSProduction.Framework.Scripting;
using ALNEVIO.RSProduction.Framework.UI.Services;
using Module.WPFUI.Framework.UI.View;
using Unity;
using Unity.Lifetime;

namespace Module.WPFUI
{
    /// <summary>
    /// The module's start: the client program that loads the module registers with this the
    /// module's views and the services its view models resolve. The client program registers its
    /// own environment, messenger, log, local data store, data store and the IO-metric client
    /// (IIOMetricServiceClient) that PowerCalculator needs.
    /// </summary>
    public static class ModuleRegistration
    {
        public static void Register(IUnityContainer container)
        {
            container.RegisterType<IPowerAnalyzerView, PowerAnalyzerView>();
            container.RegisterType<IIODataAnalyzerView, IODataAnalyzerView>();
            container.RegisterType<IDispatcherHelper, DispatcherHelper>(new ContainerControlledLifetimeManager());
            container.RegisterType<IPythonHost, PythonHost>(new ContainerControlledLifetimeManager());
            container.RegisterType<IBannerService, BannerService>(new ContainerControlledLifetimeManager());
            container.RegisterType<IPowerCalculator, PowerCalculator>();
        }
    }
}
