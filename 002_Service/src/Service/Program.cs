/*
 * Registers the program as a Windows service, removes that registration, or runs it as a hosted
 * service. A single "/Install" or "/Uninstall" argument on Windows drives sc.exe through
 * runForResult, wrapped as an F# function value. On other platforms those two paths report success
 * without acting. Any other arguments build a generic host running FileQuickieService, after
 * ServiceHelper.unmountFQ on Linux.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using FileQuickie;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.FSharp.Core;
using Shared;

namespace Service {
    public static partial class Program {
        /// <summary>
        /// Built once and handed out by runSC, this binds runForResult to sc.exe so callers pass
        /// only the argument string.
        /// </summary>
        private static readonly FSharpFunc<string, bool> ScRunner =
            FSharpFunc<string, bool>.FromConverter(args => runForResult("sc.exe", args));

        /// <summary>
        /// Echoes the command line, runs it with no shell or window, and blocks until it exits.
        /// Exit code 0 is the only success, and the output is not captured.
        /// </summary>
        public static bool runForResult(string command, string args) {
            Console.WriteLine("{0} {1}", command, args);

            var psi = new ProcessStartInfo(command, args);
            psi.CreateNoWindow = true;
            psi.UseShellExecute = false;
            var p = Process.Start(psi);
            p.WaitForExit();
            return p.ExitCode == 0;
        }

        public static FSharpFunc<string, bool> runSC {
            get { return ScRunner; }
        }

        public static int Main(string[] args) {
            try {
                bool res;
                if (args.Length == 1 && string.Equals(args[0], "/Install")) {
                    if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) {
                        var dir = Environment.GetFolderPath(Environment.SpecialFolder.System);

                        // Ensures a folder under the system profile's local app data exists before
                        // the service is created.
                        dir = Path.Combine(dir, "config\\systemprofile\\AppData\\Local", "albevex");
                        if (!Directory.Exists(dir)) {
                            Directory.CreateDirectory(dir);
                        }

                        Console.WriteLine("Directory: {0}", dir);

                        var runSc = runSC;
                        // Swaps the .dll path of the entry assembly for the .exe host beside it,
                        // since sc.exe needs an executable as the binary path; quoted within it,
                        // so that a folder with spaces is not read as a shorter path.
                        var execPath = Assembly.GetExecutingAssembly().Location.Replace(".dll", ".exe");

                        // The && chain skips the failure and start steps once an earlier sc.exe
                        // call fails. The failure actions restart the service after 1000 ms, three
                        // times.
                        res = runSc.Invoke(string.Format("create \"{0}\" binpath=\"\\\"{1}\\\"\" start=auto", "AlbeVex Service", execPath))
                            && runSC.Invoke(string.Format("failure \"{0}\" reset=0 actions=restart/1000/restart/1000/restart/1000", "AlbeVex Service"))
                            && runSC.Invoke(string.Format("start  \"{0}\"", "AlbeVex Service"));
                    } else {
                        res = true;
                    }
                } else if (args.Length == 1 && string.Equals(args[0], "/Uninstall")) {
                    if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) {
                        // The stop result is ignored, so delete still runs when the service is
                        // already stopped.
                        runSC.Invoke(string.Format("stop  \"{0}\"", "AlbeVex Service"));
                        res = runSC.Invoke(string.Format("delete \"{0}\"", "AlbeVex Service"));
                    } else {
                        res = true;
                    }
                } else {
                    if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux)) {
                        ServiceHelper.unmountFQ();
                    }

                    var host = createHostBuilder(args).Build();

                    // Blocks until the host shuts down, so res is set only afterwards.
                    host.Run();
                    res = true;
                }

                Console.WriteLine("Res: {0}", res ? "true" : "false");
                // Every path that returns normally waits two seconds here first.
                Thread.Sleep(2000);
                // A failed sc.exe step exits with 1, as does an exception caught below.
                return res ? 0 : 1;
            } catch (Exception e) {
                // Errors go to the shared event log as well as the console, and the method then
                // returns 1.
                CoreState.logEvent.Invoke(EventType.NewError(e.Message, e.StackTrace));
                Console.WriteLine("Error: {0}\n{1}", e.Message, e.StackTrace);
            }
            return 1;
        }

        /// <summary>
        /// UseWindowsService takes effect only when the process is started by the service manager.
        /// </summary>
        public static IHostBuilder createHostBuilder(string[] args) =>
            Host.CreateDefaultBuilder(args).UseWindowsService(WindowsServiceConfigurator.Invoke).ConfigureServices(HostedServiceRegistrar.Invoke);

        internal static class WindowsServiceConfigurator {
            internal static void Invoke(WindowsServiceLifetimeOptions options) {
                // Must match the name passed to sc.exe in Main.
                options.ServiceName = "AlbeVex Service";
            }
        }

        internal static class HostedServiceRegistrar {
            internal static void Invoke(HostBuilderContext hostContext, IServiceCollection services) {
                services.AddHostedService<FileQuickieService>();
            }
        }
    }
}
