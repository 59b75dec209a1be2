/*
 * Entry point of the process. It first makes sure the per-user data folder exists. With exactly
 * one argument it installs or uninstalls the service; otherwise it runs the process as a Windows
 * service. Failures while creating the folder or during install or uninstall are logged and
 * swallowed, not rethrown.
 */
using System;
using System.IO;

namespace Gurock.SmartInspect.Router
{
    public static class Program
    {
        #region Private

        private static void Main(string[] args)
        {
            string appdata = ApplicationData.Path;
            if (!Directory.Exists(appdata))
            {
                try
                {
                    Directory.CreateDirectory(appdata);
                }
                catch (Exception error)
                {
                    Logging.Config.LogException(error);
                }
            }

            // Any other argument count, including none, runs the service. A single argument other
            // than /install or /uninstall, compared after lowercasing, does nothing and the
            // process exits.
            if ((args != null) && args.Length == 1)
            {
                string path = Application.Path;
                ServiceInfo info = new ServiceInfo()
                {
                    ShortName = Application.Name,
                    DisplayName = Application.Caption,
                    ServicePath = path,
                    ServiceUser = null,
                };
                try
                {
                    switch (args[0].ToLower())
                    {
                        case "/install":
                            ServiceManager.InstallService(info);
                            break;
                        case "/uninstall":
                            ServiceManager.UninstallService(info);
                            break;
                    }
                }
                catch (Exception error)
                {
                    Logging.Service.LogException(error);
                }
            }
            else
            {
                System.ServiceProcess.ServiceBase.Run(new Service());
            }
        }

        #endregion
    }
}
