/*
 * Drives pnputil.exe to add or delete each .inf driver found under a folder, echoing the tool's
 * output to the console and to the trace. Installing passes each .inf path straight to
 * /add-driver. Uninstalling must first map each .inf file name to the published name Windows
 * assigned it. That mapping comes from parsing /enum-drivers output once and caching the matching
 * entries in EnumDriverItems for the life of the instance.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace CmApoDriverSetup
{
    internal class SetupComponent
    {
        /// <summary>
        /// Holds one parsed block of /enum-drivers output, and each field keeps only the text after
        /// the first colon on its line.
        /// </summary>
        private struct EnumDriverItem
        {
            public string PublishedName;
            public string OriginalName;
            public string ProviderName;
            public string DriverVersion;
        }

        /// <summary>
        /// Stays null until the first uninstall lookup, and is then filled once and never refreshed
        /// by this instance.
        /// </summary>
        private List<EnumDriverItem> EnumDriverItems;


        private void DebugMessageWriteLine(string message)
        {
            Console.WriteLine(message);
            Trace.WriteLine("[CM][SetupComponent] " + message);
        }

        // Install the component
        public void InstallComponent(string installName, string installFolder)
        {
            if (!Directory.Exists(installFolder))
            {
                DebugMessageWriteLine(installName + " Folder Not Found: " + installFolder);
                return;
            }
            else
            {
                DebugMessageWriteLine(installName + " Folder Found: " + installFolder);
            }

            // get all file paths with .inf extension
            string[] infFileList = null;

            try
            {
                // AllDirectories means .inf files in nested subfolders are processed too, and any
                // enumeration exception is reported as a missing folder.
                infFileList = Directory.GetFiles(installFolder, "*.inf", SearchOption.AllDirectories);
            }
            catch (Exception)
            {
                DebugMessageWriteLine(installName + " Folder Not Exist: " + installFolder);
                return;
            }

            if ((infFileList == null) || (infFileList.Length == 0))
            {
                DebugMessageWriteLine("No inf file found. Folder: " + installFolder);
                return;
            }

            // pnputil's exit status is not checked, so a failed add still moves on to the next
            // file and ends with the completion message.
            foreach (string infFilePath in infFileList)
            {
                // Invoke pnputil.exe to install the component
                string pnputilArgument = "/add-driver \"" + infFilePath + "\" /install";
                DebugMessageWriteLine("Arguments for pnputil.exe: " + pnputilArgument);
                StreamReader result = GetOutputFromPnputil(pnputilArgument);

                DebugMessageWriteLine("Output: ");
                string text;
                // DebugMessageWriteLine also writes to the console, so each output line appears
                // there twice.
                while ((text = result.ReadLine()) != null)
                {
                    Console.WriteLine(text);
                    DebugMessageWriteLine(text);
                }
            }
            DebugMessageWriteLine(installName + " installation is complete.");
        }

        // Uninstall the component
        public void UninstallComponent(string uninsName, string subFolder)
        {
            // The folder is resolved against the executable's directory, unlike InstallComponent,
            // which takes a full path from its caller.
            string uninsFolder = AppDomain.CurrentDomain.BaseDirectory + subFolder;
            if (!Directory.Exists(uninsFolder))
            {
                DebugMessageWriteLine(uninsName + " Folder Not Found: " + uninsFolder);
                return;
            }
            else
            {
                DebugMessageWriteLine(uninsName + " Folder Found: " + uninsFolder);
            }

            // get all file paths with .inf extension
            string[] infFileList = null;

            try
            {
                infFileList = Directory.GetFiles(uninsFolder, "*.inf", SearchOption.AllDirectories);
            }
            catch (Exception)
            {
                DebugMessageWriteLine(uninsName + " Folder Not Exist: " + uninsFolder);
                return;
            }

            if ((infFileList == null) || (infFileList.Length == 0))
            {
                DebugMessageWriteLine("No inf file found. Folder: " + uninsFolder);
                return;
            }

            foreach (string infFilePath in infFileList)
            {
                // Only the file name is matched, so "sub\\MyApo.inf" is looked up as "MyApo.inf".
                string publishedName = GetPublishedNameByOriginalName(Path.GetFileName(infFilePath));
                // On a miss the whole method returns, leaving later .inf files unprocessed and
                // skipping the completion message.
                if (publishedName == "")
                {
                    DebugMessageWriteLine("Error: Unable to find Published name. Orginal Name: " + infFilePath);
                    return;
                }

                // Invoke pnputil.exe to uninstall the component
                string pnputilArgument = "/delete-driver \"" + publishedName + "\" /uninstall";
                DebugMessageWriteLine("Arguments for pnputil.exe: " + pnputilArgument);
                StreamReader result = GetOutputFromPnputil(pnputilArgument);

                DebugMessageWriteLine("Output: ");
                string text;
                while ((text = result.ReadLine()) != null)
                {
                    Console.WriteLine(text);
                    DebugMessageWriteLine(text);
                }
            }
            DebugMessageWriteLine(uninsName + " uninstallation is complete.");
        }

        // Sub function for invoking pnputil.exe
        private StreamReader GetOutputFromPnputil(string arguments)
        {
            // The tool runs from the system directory with no window, and UseShellExecute must be
            // false for RedirectStandardOutput to work.
            Process process = new Process
            {
                StartInfo =
                {
                    CreateNoWindow = true,
                    WorkingDirectory = Environment.SystemDirectory,
                    FileName = "pnputil.exe",
                    Arguments = arguments,

                    RedirectStandardOutput = true,
                    UseShellExecute = false
                }
            };

            process.Start();
            StreamReader result = process.StandardOutput;
            process.Close();

            // Callers read the returned stream line by line until ReadLine yields null.
            return result;
        }

        // Sub function for searching the vendor's drivers (parse the pnputil driver list)
        private List<EnumDriverItem> GetZalrerelDrivers()
        {
            // One struct is reused for every block, and because it is a value type, Add stores a
            // copy, so later assignments do not change entries already added.
            EnumDriverItem item = new EnumDriverItem();
            List<EnumDriverItem> enumDriverItems = new List<EnumDriverItem>();

            StreamReader outputFromPnputil = GetOutputFromPnputil("/enum-drivers");

            string text;
            while ((text = outputFromPnputil.ReadLine()) != null)
            {
                // A line containing ".inf" starts a block; for example, "Published Name:
                // oem12.inf" splits on ':' into " oem12.inf", which trims to "oem12.inf". The
                // Original Name line also contains ".inf", but the reads below consume it, so it
                // never starts a new block.
                if (text.Contains(".inf"))
                {
                    string[] array = text.Split(':');
                    if (array.Length > 1)
                    {
                        item.PublishedName = array[1].TrimStart();
                    }

                    text = outputFromPnputil.ReadLine();
                    array = text.Split(':');
                    if (array.Length > 1)
                    {
                        item.OriginalName = array[1].TrimStart();
                    }

                    text = outputFromPnputil.ReadLine();
                    array = text.Split(':');
                    if (array.Length > 1)
                    {
                        item.ProviderName = array[1].TrimStart();
                    }

                    // The two lines after the provider are skipped, so the version is taken from
                    // the sixth line of the block.
                    text = outputFromPnputil.ReadLine();
                    text = outputFromPnputil.ReadLine();
                    text = outputFromPnputil.ReadLine();

                    array = text.Split(':');
                    if (array.Length > 1)
                    {
                        item.DriverVersion = array[1].TrimStart();
                    }

                    // The match is case-sensitive and substring-based, so only providers whose
                    // name contains "ZalreRel" are kept.
                    if (item.ProviderName.Contains("ZalreRel"))
                    {
                        enumDriverItems.Add(item);
                    }
                }
            }

            return enumDriverItems;
        }


        private string GetPublishedNameByOriginalName(string originalName)
        {
            // The driver list is built lazily on the first lookup and reused for every later .inf
            // file.
            if (EnumDriverItems == null)
            {
                EnumDriverItems = GetZalrerelDrivers();
            }

            foreach (EnumDriverItem item in EnumDriverItems)
            {
                // The comparison ignores case, so "MYAPO.INF" matches "myapo.inf", and the first
                // matching entry wins.
                if (item.OriginalName.ToUpper() == originalName.ToUpper())
                {
                    return item.PublishedName;
                }
            }

            // The empty string is the not-found sentinel that UninstallComponent checks.
            return "";
        }

    }
}
