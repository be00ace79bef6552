/*
 * Entry point that either runs a one-off command-line action or hands control to the Windows
 * service runtime. A single argument starting with '-' or '/' is lowercased and matched. Install
 * and uninstall call the self-installer and print a confirmation. Help prints the options, then
 * runs the host in the console until Escape is pressed. Any other input, including no arguments or
 * several, falls through to ServiceBase.Run.
 */
using McdServerService;
using MercatorTunnel;
using System;
using System.ServiceProcess;

namespace McdHost
{
    static class Startup
    {
        /// <summary>
        /// Service Program
        /// </summary>
        private static void Main(string[] args)
        {
            // Runs before any argument is examined, so a failed signature check throws out of Main
            // and nothing is installed, uninstalled or started.
            StrongNameVerifier.VerifyStrongNameSignature();
            bool runAsService = true;
            if (args != null && args.Length == 1)
            {
                // Requires at least two characters, so a lone '-' or '/' is not treated as an
                // option and the program runs as a service.
                if (args[0].Length > 1)
                {
                    if (args[0][0] == '-' || args[0][0] == '/')
                    {
                        // Matching is case-insensitive, so "-Install", "/I" and "-i" all select
                        // the install branch.
                        String option = args[0].Substring(1).ToLower();
                        if (option == "install" || option == "i")
                        {
                            runAsService = false;
                            SelfInstallerNS.SelfInstaller.Install();
                            Console.WriteLine(args[0] + ": " + MercatorTunnel.Api.McdService + " installed.");
                        }
                        else if (option == "uninstall" || option == "u")
                        {
                            runAsService = false;
                            SelfInstallerNS.SelfInstaller.Uninstall();
                            Console.WriteLine(args[0] + ": " + MercatorTunnel.Api.McdService + " uninstalled");
                        }
                        else if (option == "help" || option == "h")
                        {
                            Console.WriteLine("Command Line Options:");
                            Console.WriteLine("-Install or -I = Installs the Windows Service");
                            Console.WriteLine("-Uninstall or -U = Uninstall the Windows Service");
                            Console.WriteLine("");
                            runAsService = false;
                            McdServerHost application = new McdServerHost();
                            // Console mode clears stopOnError before Initialize, so the host is
                            // configured differently here than when it runs as a service.
                            application.stopOnError = false;
                            application.Initialize();
                            Char key;
                            // Blocks until Escape (character 27) is read; other keys are read
                            // without echo and discarded, and ShutdownLog runs only after Escape.
                            do
                            {
                                key = Console.ReadKey(true).KeyChar;
                            }
                            while (key != 27);
                            application.ShutdownLog();
                        }
                    }
                }
            }


            if (runAsService)
            {//normal operation, run in background
                McdServerHost service = new McdServerHost();
                // The service name is derived from the executing assembly's file location rather
                // than a fixed constant.
                service.ServiceName = MercatorApi.Api.JustStem(System.Reflection.Assembly.GetExecutingAssembly().Location);
                ServiceBase.Run(new ServiceBase[] { service });
            }
        }
    }
}
