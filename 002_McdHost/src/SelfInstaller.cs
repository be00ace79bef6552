using System.ComponentModel;
using System.Configuration.Install;
using System.Reflection;
using System.ServiceProcess;

namespace MercatorTunnel
{
    public static class Api
    {
        /// <summary>
        /// The service's name, as Startup.Main names the service it runs.
        /// </summary>
        public static readonly string McdService = MercatorApi.Api.JustStem(Assembly.GetExecutingAssembly().Location);
    }
}

namespace SelfInstallerNS
{
    /// <summary>
    /// Installs and uninstalls McdHost.exe as a Windows service.
    /// </summary>
    public static class SelfInstaller
    {
        static readonly string exePath = Assembly.GetExecutingAssembly().Location;

        /// <summary>
        /// Install.
        /// </summary>
        public static void cd4406075dfe143c7dafa09a33c748e13()
        {
            ManagedInstallerClass.InstallHelper(new string[] { exePath });
        }

        /// <summary>
        /// Uninstall.
        /// </summary>
        public static void cddbfeb35ab545cfc301d13694442e695()
        {
            ManagedInstallerClass.InstallHelper(new string[] { "/u", exePath });
        }
    }

    [RunInstaller(true)]
    public class McdHostInstaller : Installer
    {
        public McdHostInstaller()
        {
            Installers.Add(new ServiceProcessInstaller { Account = ServiceAccount.LocalSystem });
            Installers.Add(new ServiceInstaller { ServiceName = MercatorTunnel.Api.McdService, StartType = ServiceStartMode.Automatic });
        }
    }
}
