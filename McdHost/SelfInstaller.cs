/*
 * Registers the running executable as a Windows service. Install and Uninstall hand the assembly
 * path to ManagedInstallerClass, which finds McdHostInstaller through its RunInstaller attribute.
 * The installer names the service after Api.McdService and runs it under LocalSystem with
 * automatic start.
 */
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

        public static void Install()
        {
            ManagedInstallerClass.InstallHelper(new string[] { exePath });
        }

        public static void Uninstall()
        {
            // The /u switch makes InstallHelper run the uninstall steps of the same installers
            // rather than install again.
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
