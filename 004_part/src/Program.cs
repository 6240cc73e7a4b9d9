/*
 * Chooses between console and service startup. With an interactive session, arguments, or a Mono
 * run launched as this assembly, it either runs HttpServer directly or handles one command switch.
 * Otherwise it hands an HttpService to the service control manager. The switches install or
 * uninstall the service, check a configuration database path, or encrypt files in a folder and
 * save the config.
 */
using System;
using System.Configuration.Install;
using System.Linq;
using System.ServiceProcess;

internal static class ServiceHost
{
    /// <summary>
    /// 응용 프로그램의 주 진입점입니다.
    /// </summary>
    private static void Main(string[] args)
    {
        // The type "Mono.Runtime" exists only under Mono, and there the first command-line
        // argument is compared with this assembly's path.
        if (Environment.UserInteractive || args.Length > 0 || (Type.GetType("Mono.Runtime") != null && Environment.GetCommandLineArgs()[0] == System.Reflection.Assembly.GetExecutingAssembly().Location))
        {
            var parameter = string.Empty;
            if (args.Length == 0)
            {
                // With no arguments, the server runs in the foreground of this process.
                new HttpServer().Run();
                return;
            }

            parameter = args[0];
            // Matching is exact and case-sensitive; an unknown switch matches no case, and the
            // program exits without output.
            switch (parameter)
            {
                case "/i":
                    {
                        //INSTALL
                        Console.WriteLine("License Service Install...");
                        try
                        {
                            // The service is installed only when none with this name exists;
                            // otherwise its current status is printed.
                            var svr = ServiceController.GetServices().FirstOrDefault(item => (item.ServiceName == AppConfig.SERVICE_NAME));
                            if (svr == null)
                            {
                                ManagedInstallerClass.InstallHelper(new string[] { System.Reflection.Assembly.GetExecutingAssembly().Location });
                            }
                            else
                            {
                                Console.WriteLine("License Service Is Already Servics On Computer");
                                Console.WriteLine(@"Service Status : " + svr.Status.ToString());
                            }
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine(@"Service Install Failed." + ex.Message);
                        }

                        break;
                    }
                case "/u":
                    {
                        //UNINSTALL
                        Console.WriteLine("License Service UnInstall...");
                        try
                        {
                            var svr = ServiceController.GetServices().FirstOrDefault(item => (item.ServiceName == AppConfig.SERVICE_NAME));
                            if (svr == null)
                            {
                                Console.WriteLine("License Service Is Not Setting On Computer");
                            }
                            else
                            {
                                Console.WriteLine("License Service UnInstall...");
                                Console.WriteLine(@"Service Status : " + svr.Status.ToString());

                                // Putting "/u" before the path makes InstallHelper uninstall
                                // rather than install.
                                ManagedInstallerClass.InstallHelper(new string[] { "/u", System.Reflection.Assembly.GetExecutingAssembly().Location });
                            }
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine(@"Service Uninstall Failed." + ex.Message);
                        }

                        break;
                    }
                case "/db":
                    // A missing path exits silently, unlike /c.
                    if (args.Length <= 1)
                    {
                        return;
                    }

                    var dbpath = args[1];

                    var system = new ConfigLoader();
                    system.CheckSystemConfig(dbpath.Trim());
                    break;
                case "/c":
                    // This needs both a target path and an extension, three arguments in all.
                    if (args.Length <= 2)
                    {
                        Console.WriteLine(@"Encrypt Path Is Null !!");
                        return;
                    }

                    var targetPath = args[1];
                    var extension = args[2];

                    var returnMsg = string.Empty;
                    var ci = new ServiceSetup();
                    if (ci.InitConfigInfo(out returnMsg) != 0)
                    {
                        Console.WriteLine(@"Config Initialize Failed. " + returnMsg);
                        return;
                    }

                    if (ci.EncryPath(targetPath, extension, out returnMsg) == false)
                    {
                        Console.WriteLine(@"Config Initialize Failed. " + returnMsg);
                        return;
                    }

                    Console.WriteLine(@"Encrypt Target Direcotory All File Encryption Success.");
                    // The config is saved only after initialization and encryption have both
                    // succeeded.
                    ci.SaveConfigIni();

                    break;
            }
        }
        else
        {
            // Without a session or arguments, the process runs as a service whose path and port
            // come from AppConfig.
            ServiceBase.Run(new ServiceBase[]
            {
                new HttpService(AppConfig.GetDbDirectoryPath(), AppConfig.ZALVATEC_LICENSE_SERIVCE_HTTP_PORT)
            });
        }
    }
}
