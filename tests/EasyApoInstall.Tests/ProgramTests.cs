/*
 * Drives the built installer end to end, the way a user would run it. Each test gets a fresh temp
 * folder holding the program and a private driver store. WriteInf lays out the 01_EXTENSION and
 * 02_APO trees. RunProgram then starts the program, and EnumDrivers asks the stub pnputil.exe what
 * that store now holds. Dispose deletes the folder and its store afterwards.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace EasyApoInstall.Tests
{
    // Runs the program as a user does: EasyApoInstall.dll copied beside its driver folders,
    // started with the project's stubs/pnputil.exe first on PATH and a driver store of the test's own.
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// Resolved once when the class is first used, and shared by every test.
        /// </summary>
        private static readonly string stubs = StubsFolder();
        /// <summary>
        /// xUnit builds a new instance per test, so each test gets its own GUID-named folder and
        /// store.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "EasyApoInstall.Tests", Guid.NewGuid().ToString("N"));

        public ProgramTests()
        {
            Directory.CreateDirectory(folder);
            // The runtimeconfig file must sit beside the dll, or `dotnet EasyApoInstall.dll`
            // cannot start it.
            foreach (string file in new[] { "EasyApoInstall.dll", "EasyApoInstall.runtimeconfig.json" })
            {
                File.Copy(Path.Combine(AppContext.BaseDirectory, file), Path.Combine(folder, file));
            }
        }

        public void Dispose()
        {
            // A recursive delete also removes the INF trees and the stub's store kept under this
            // folder.
            Directory.Delete(folder, true);
        }

        private void WriteInf(string path, string provider)
        {
            // Creates any nested folders first, for example 01_EXTENSION/Speakers for
            // speakers.inf.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(folder, path)));
            // The provider string goes into [Strings], which is what the uninstall tests use to
            // tell packages apart.
            File.WriteAllText(Path.Combine(folder, path),
                "[Version]\r\nClass=MEDIA\r\nClassGuid={4d36e96c-e325-11ce-bfc1-08002be10318}\r\n" +
                "Provider=%ProviderName%\r\nDriverVer=06/21/2024,1.0.0.1\r\n\r\n[Strings]\r\nProviderName=\"" + provider + "\"\r\n");
        }

        private static string StubsFolder()
        {
            string project = AppContext.BaseDirectory;
            // Walks up from the test output directory until an ancestor holds "stubs"; such a
            // folder must exist.
            while (!Directory.Exists(Path.Combine(project, "stubs")))
            {
                // TrimEnd is needed because BaseDirectory ends in a separator.
                // GetDirectoryName("a/b/") gives "a/b", so without the trim the first step would
                // not move up.
                project = Path.GetDirectoryName(project.TrimEnd(Path.DirectorySeparatorChar));
            }
            return Path.Combine(project, "stubs");
        }

        private string Run(string fileName, string arguments)
        {
            ProcessStartInfo start = new ProcessStartInfo(fileName, arguments)
            {
                WorkingDirectory = folder,
                RedirectStandardOutput = true,
                UseShellExecute = false
            };
            // Putting the stubs first makes the program resolve the stub pnputil.exe before any
            // real one.
            start.Environment["PATH"] = stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH");
            start.Environment["PNPUTIL_STORE"] = Path.Combine(folder, "store");
            using (Process process = Process.Start(start))
            {
                // Reading to the end before WaitForExit keeps a full output pipe from blocking the
                // child.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        private string RunProgram(string arguments = "")
        {
            return Run("dotnet", "EasyApoInstall.dll " + arguments);
        }

        private string EnumDrivers()
        {
            return Run(Path.Combine(stubs, "pnputil.exe"), "/enum-drivers");
        }

        [Fact]
        public void InstallAddsExtensionThenApoPackages()
        {
            WriteInf("01_EXTENSION/extension.inf", "ZalreRel");
            WriteInf("01_EXTENSION/Speakers/speakers.inf", "ZalreRel");
            WriteInf("02_APO/apo.inf", "ZalreRel");

            string output = RunProgram();

            Assert.Contains("Extension installation is complete.", output);
            Assert.Contains("APO installation is complete.", output);
            // The extension completion message must appear before any mention of apo.inf, so APO
            // work only starts afterwards.
            Assert.True(output.IndexOf("Extension installation") < output.IndexOf("apo.inf"));
            string drivers = EnumDrivers();
            foreach (string name in new[] { "extension.inf", "speakers.inf", "apo.inf" })
            {
                // Matches the stub's padded labels and \n line endings, including the INF in the
                // nested Speakers folder.
                Assert.Contains("Original Name:      " + name + "\nProvider Name:      ZalreRel\n", drivers);
            }
        }

        [Fact]
        public void InstallReportsMissingFoldersAndInfFiles()
        {
            Assert.Contains("No Extension and APO folder Found!", RunProgram());

            WriteInf("01_EXTENSION/extension.inf", "ZalreRel");
            // An extension folder alone still gets the message, and the empty store shows nothing
            // was installed.
            Assert.Contains("No Extension and APO folder Found!", RunProgram());
            Assert.Equal("", EnumDrivers());

            Directory.CreateDirectory(Path.Combine(folder, "02_APO"));
            string output = RunProgram();
            Assert.Contains("No inf file found. Folder: " + Path.Combine(folder, "02_APO"), output);
            Assert.DoesNotContain("APO installation is complete.", output);
            string drivers = EnumDrivers();
            Assert.Contains("Original Name:      extension.inf", drivers);
            // With an empty 02_APO, only the extension package (oem0.inf) is published.
            Assert.DoesNotContain("oem1.inf", drivers);
        }

        [Fact]
        public void UninstallDeletesApoThenExtensionPackages()
        {
            WriteInf("01_EXTENSION/extension.inf", "ZalreRel");
            WriteInf("02_APO/apo.inf", "ZalreRel");
            RunProgram();

            string output = RunProgram("/uninstall");

            // Install published the extension first as oem0.inf and the APO as oem1.inf.
            Assert.Contains("Arguments for pnputil.exe: /delete-driver \"oem1.inf\" /uninstall", output);
            Assert.Contains("Arguments for pnputil.exe: /delete-driver \"oem0.inf\" /uninstall", output);
            // Removal runs in reverse of install order.
            Assert.True(output.IndexOf("APO uninstallation is complete.") < output.IndexOf("Extension uninstallation is complete."));
            Assert.Equal("", EnumDrivers());
        }

        [Fact]
        public void UninstallKeepsOtherProvidersPackages()
        {
            WriteInf("01_EXTENSION/other.inf", "Other Audio");
            WriteInf("02_APO/apo.inf", "ZalreRel");
            RunProgram();

            string output = RunProgram("/uninstall");

            Assert.Contains("APO uninstallation is complete.", output);
            // A package from another provider is reported and left in the store.
            Assert.Contains("Error: Unable to find Published name. Orginal Name: " + Path.Combine(folder, "01_EXTENSION", "other.inf"), output);
            string drivers = EnumDrivers();
            Assert.Contains("Original Name:      other.inf", drivers);
            Assert.DoesNotContain("apo.inf", drivers);
        }
    }
}
