/*
 * Installs or removes the pair of driver packages labelled Extension and APO by handing each
 * folder to SetupComponent. With "/uninstall" as the first argument it removes the APO drivers and
 * then the Extension drivers. Otherwise it installs the Extension drivers and then the APO drivers
 * from subfolders next to the executable.
 */
using System;
using System.IO;
using System.Threading;
using System.Diagnostics;

// Apo Install Process
namespace EasyApoInstall
{
    class Program
    {
        private static void DebugMessageWriteLine(string message)
        {
            Console.WriteLine(message);
            Trace.WriteLine("[CM][EasyApoInstall] " + message);
        }
        static void Main(string[] args)
        {
            // Only an exact, case-sensitive "/uninstall" in the first position selects removal,
            // and any other argument falls through to install; removal runs in the reverse of
            // install order.
            if (args.Length > 0 && args[0] == "/uninstall")
            {
                CmApoDriverSetup.SetupComponent setup = new CmApoDriverSetup.SetupComponent();
                setup.UninstallComponent("APO", "02_APO");
                setup.UninstallComponent("Extension", "01_EXTENSION");
                return;
            }
            InstallApo();
        }

        static void InstallApo()
        {
            string baseFolder = AppDomain.CurrentDomain.BaseDirectory;
            // An executable folder with no subdirectories at all is rejected early, before the
            // named folders are checked.
            if (Directory.GetDirectories(baseFolder).Length == 0)
            {
                DebugMessageWriteLine("No Extension and APO folder Found! baseFolder: " + baseFolder);
                return;
            }

            // Plain concatenation relies on BaseDirectory ending with a path separator, and both
            // folders must exist or nothing is installed.
            if (Directory.Exists(baseFolder + "01_EXTENSION") && Directory.Exists(baseFolder + "02_APO"))
            {
                CmApoDriverSetup.SetupComponent setup = new CmApoDriverSetup.SetupComponent();
                setup.InstallComponent("Extension", baseFolder + "01_EXTENSION");
                setup.InstallComponent("APO", baseFolder + "02_APO");
            }
            else
            {
                DebugMessageWriteLine("No Extension and APO folder Found! baseFolder: " + baseFolder);
                return;
            }

            //Pause 3000ms
            DebugMessageWriteLine("Sleeping 3000ms...");
            // This pause runs only after a successful call to both installs, and the process ends
            // when this method returns.
            Thread.Sleep(3000);

            DebugMessageWriteLine("Program exits");
        }
    }
}
