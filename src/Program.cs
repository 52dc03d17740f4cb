/*
 * Runs as the handler for a context-menu entry on shortcuts, or installs or removes that entry
 * with -i and -r. For a .lnk file it reads the shortcut through WshShell and searches
 * RegistryHandler's Uninstall index in turn: by file name, by an Installer-folder GUID, by
 * keywords, and by install folder. If none of these finds an entry, it opens Programs and
 * Features. A match goes to uninstallSoft, which runs the registered uninstall command and hands
 * its process to a cleanup thread. With consent, that thread deletes the install folder and the
 * registry entry.
 */
using IWshRuntimeLibrary;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Security;
using System.Security.Principal;

namespace MenuUninstaller
{
    class Program
    {
        /// <summary>
        /// Set from Application.StartupPath at the start of Main; createMenu builds the command and
        /// icon paths from it, so it must be set before -i is handled.
        /// </summary>
        public static String AppDir = "";

        static void Main(string[] args)
        {
            try
            {
                WindowsPrincipal principal = new WindowsPrincipal(WindowsIdentity.GetCurrent());
                bool hasAdministrativeRight = principal.IsInRole(WindowsBuiltInRole.Administrator);

                // Without administrator rights only a warning is shown, and execution continues.
                if (!hasAdministrativeRight)
                {
                    MessageBox.Show("You need to run the application using the \"run as administrator option\"", "administrator right required", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }

                AppDir = Application.StartupPath;

                if (args.Length > 0)
                {
                    // Only the first argument is checked for the switches; -r removes and -i adds
                    // both context-menu entries, and each returns without reading any shortcut.
                    if (args[0] == "-r")
                    {
                        RegistryHandler.removeMenu(RegistryHandler.RegMenuName, RegistryHandler.RegCommand);
                        RegistryHandler.removeMenu(RegistryHandler.RegMenuNameAppRef, RegistryHandler.RegCommandAppRef);
                        return;
                    }
                    else if (args[0] == "-i")
                    {
                        RegistryHandler.createMenu();
                        return;
                    }

                    // A path containing spaces may arrive split into several arguments. They are
                    // rejoined with single spaces, and the trailing space is trimmed.
                    StringBuilder sb = new StringBuilder();
                    foreach (string arg in args)
                    {
                        // adding parameters
                        sb.Append(arg + " ");
                    }

                    // get path of selected software
                    string shortcutpath = Path.GetFullPath(sb.ToString().Trim());

                    // Finds the last backslash, so the file name starts at index + 1.
                    int index = 0;
                    for (int i = shortcutpath.Length - 1; i >= 0; i--)
                    {
                        if (shortcutpath[i] == '\\')
                        {
                            index = i;
                            break;
                        }
                    }

                    // get shortcut information
                    FileInfo shortcutInfo = new FileInfo(shortcutpath);

                    // get program will uninstall
                    string app = string.Empty;

                    // The switch compares the extension case-sensitively, so a file ending in .LNK
                    // matches no case, app stays empty, and the file is later treated as a
                    // non-.lnk file.
                    string ext = shortcutInfo.Extension;
                    switch (ext)
                    {
                        case ".appref-ms":
                        case ".url":
                        case "":
                            app = "";
                            break;
                        // Drops the four characters of .lnk: for C:\Links\Foo Bar.lnk, index is 8
                        // and the length 20, so Substring(9, 7) gives Foo Bar.
                        case ".lnk":
                            // get application information from shortcut
                            app = shortcutpath.Substring(index + 1, shortcutpath.Length - index - 1 - 4);
                            break;
                    }

                    Console.WriteLine("LightSpeed Uninstaller");
                    Console.WriteLine("----------------------");
                    Console.WriteLine("You have selected software {0} for removal.", app);

                    // load uninstaller list
                    Dictionary<string, List<string>> regKeyList = RegistryHandler.BuildListIndex(RegistryHandler.searchType.SoftwareName);

                    // Only a .lnk file can be read as a shortcut; for the other files the program
                    // is chosen in Programs and Features.
                    if (ext != ".lnk")
                    {
                        Process.Start("appwiz.cpl");
                        return;
                    }

                    // The file is known to be a .lnk here; CreateShortcut on an existing path
                    // loads its TargetPath, WorkingDirectory and IconLocation, which the searches
                    // below use.
                    IWshShortcut shortcut = (IWshShortcut)shell.CreateShortcut(shortcutpath);

                    // prepare uninstaller program string
                    string uninstallString = "";

                    // installation path
                    string installationPath = "";

                    // regkeyname
                    string regkeyname = "";

                    // search by Application name
                    if (regKeyList.ContainsKey(app))
                    {
                        // Each index entry holds three strings: [0] the uninstall command, [1] the
                        // InstallLocation or empty, [2] the full registry key name. The first
                        // search is an exact, case-sensitive match on an Uninstall subkey name or
                        // DisplayName.
                        uninstallString = regKeyList[app][0];
                        installationPath = regKeyList[app][1];
                        regkeyname = regKeyList[app][2];
                        uninstallSoft(app, uninstallString, installationPath, regkeyname, shortcut.WorkingDirectory, shortcut.TargetPath);
                    }
                    else
                    {
                        string InstallerKey = string.Empty;

                        // search using GUID
                        int guidIndex = 0;
                        int guidLength = 0;
                        // IconLocation is consulted only when TargetPath does not mention
                        // Installer.
                        if ((shortcut.TargetPath.Length > 0) && (shortcut.TargetPath.Contains("Installer")))
                        {
                            // Adding 10 skips the nine letters of Installer and the separator
                            // after them. For C:\Windows\Installer\{A1}\app.ico, InstallerKey
                            // becomes {A1}\app.ico, guidLength is 4, and guid is {A1}.
                            guidIndex = shortcut.TargetPath.IndexOf("Installer") + 10;
                            InstallerKey = shortcut.TargetPath.Substring(guidIndex, shortcut.TargetPath.Length - guidIndex);
                            guidLength = InstallerKey.IndexOf("\\");
                        }
                        else if ((shortcut.IconLocation.Length > 0) && (shortcut.IconLocation.Contains("Installer")))
                        {
                            guidIndex = shortcut.IconLocation.IndexOf("Installer") + 10;
                            InstallerKey = shortcut.IconLocation.Substring(guidIndex, shortcut.IconLocation.Length - guidIndex);
                            guidLength = InstallerKey.IndexOf("\\");
                        }

                        // When no backslash follows the GUID, IndexOf gives -1, and guid stays
                        // empty, so the GUID search is skipped.
                        string guid = guidLength > 0 ? InstallerKey.Substring(0, guidLength) : string.Empty;

                        // search using guid
                        if ((guid.Length > 0) && (regKeyList.ContainsKey(guid)))
                        {
                            uninstallString = regKeyList[guid][0];
                            installationPath = regKeyList[guid][1];
                            regkeyname = regKeyList[guid][2];
                            uninstallSoft(app, uninstallString, installationPath, regkeyname, shortcut.WorkingDirectory, shortcut.TargetPath);
                        }
                        else
                        {
                            // search by application name containing all keywords
                            string applicationName = containAllWords(app, regKeyList);
                            // Unlike the other branches, this one passes the matched registry name
                            // to the confirmation dialog, not the shortcut name.
                            if (applicationName != null)
                            {
                                uninstallString = regKeyList[applicationName][0];
                                installationPath = regKeyList[applicationName][1];
                                regkeyname = regKeyList[applicationName][2];
                                uninstallSoft(applicationName, uninstallString, installationPath, regkeyname, shortcut.WorkingDirectory, shortcut.TargetPath);
                            }
                            else
                            {
                                // get application with installation path
                                Dictionary<string, List<string>> regKeyListPath = RegistryHandler.BuildListIndex(RegistryHandler.searchType.InstallationPath);

                                // search list by shortcut working directory
                                string workingPath = shortcut.WorkingDirectory;
                                // The second index is keyed by InstallLocation text, so the
                                // working directory must match it exactly, including letter case
                                // and any trailing backslash.
                                if ((workingPath.Length > 0) && (regKeyListPath.ContainsKey(workingPath)))
                                {
                                    uninstallString = regKeyListPath[workingPath][0];
                                    installationPath = regKeyListPath[workingPath][1];
                                    regkeyname = regKeyListPath[workingPath][2];
                                    uninstallSoft(app, uninstallString, installationPath, regkeyname, shortcut.WorkingDirectory, shortcut.TargetPath);
                                }
                                // search list by shortcut executable path
                                else
                                {
                                    // DirectoryName drops the executable's file name; for example,
                                    // C:\App\run.exe gives C:\App, which is then matched the same
                                    // way.
                                    FileInfo exeInfo = new FileInfo(shortcut.TargetPath);
                                    string exePath = exeInfo.DirectoryName;
                                    if ((exePath.Length > 0) && (regKeyListPath.ContainsKey(exePath)))
                                    {
                                        uninstallString = regKeyListPath[exePath][0];
                                        installationPath = regKeyListPath[exePath][1];
                                        regkeyname = regKeyListPath[exePath][2];
                                        uninstallSoft(app, uninstallString, installationPath, regkeyname, shortcut.WorkingDirectory, shortcut.TargetPath);
                                    }
                                    else
                                    {
                                        // Router (MS-DOS based application has not info in windows registry for uninstall), 
                                        // Open by native uninstaller for Windows add or remove program
                                        Process.Start("appwiz.cpl");
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions from argument handling, shortcut reading, registry access or the
                // lookups end here as a message box with the stack trace; exceptions on the
                // cleanup thread do not reach this handler.
                MessageBox.Show(ex.Message + "\n\n" + ex.StackTrace.ToString());
            }
        }

        /// <summary>
        /// Returns a key of the index whose text contains every space-separated word of appName as
        /// a case-sensitive substring, or null. For Foo Bar, the key Foo Bar Suite qualifies and
        /// Foo Suite does not. When several keys qualify, the result is whichever one the
        /// dictionary enumerates first.
        /// </summary>
        private static string containAllWords(string appName, Dictionary<string, List<string>> list)
        {
            // Splitting on single spaces leaves empty words for doubled spaces; Contains is true
            // for an empty string, so such words never block a match.
            string[] arrString = appName.Split(' ');
            Dictionary<string, int> selectList = new Dictionary<string, int>();
            int count = 0;
            foreach (KeyValuePair<string, List<string>> item in list)
            {
                count = 0;

                foreach (string txtOneWord in arrString)
                {
                    if (item.Key.Contains(txtOneWord))
                        count++;
                }

                if (count == arrString.Length)
                    selectList.Add(item.Key, count);
            }

            if (selectList.Count > 0)
                return selectList.Keys.First();
            else
                return null;
        }

        /// <summary>
        /// Asks the user to confirm; on No nothing is run. On Yes it launches uninstallString
        /// through WshShell.Exec and passes the result to waitToProcessFinish on a new thread.
        /// </summary>
        private static void uninstallSoft(string softname, string uninstallString, string installationPath, string regkeyname, string workingDirectory, string targetPath)
        {
            DialogResult result = MessageBox.Show(string.Format("Are you sure that you want to uninstall:\n {0} ?", softname),
                "LightSpeed Uninstaller",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question);

            // The thread receives one object, so the values travel in this list by position: 0 the
            // exec handle, 1 the name, 2 the uninstall command, 3 the install location, 4 the
            // registry key name, 5 the working directory.
            ArrayList arg = new ArrayList();

            // open the original uninstaller
            Console.WriteLine("Open the original uninstaller program..");
            if (DialogResult.Yes == result)
            {

                // open original uninstaller
                // fire and forget solution (the damn software may run silently..)
                // anyways..
                IWshExec wshExec = shell.Exec(uninstallString);
                // A new Thread is a foreground thread, so the process stays alive after Main
                // returns until the cleanup finishes.
                thrdSpy = new Thread(waitToProcessFinish);
                arg.Add(wshExec);
                arg.Add(softname);
                arg.Add(uninstallString);
                arg.Add(installationPath);
                arg.Add(regkeyname);
                arg.Add(workingDirectory);
                // Position 5 is the working directory and position 3 the install location. The
                // cleanup thread reads position 3 as the folder to delete.
                thrdSpy.Start(arg);

            }
        }

        /// <summary>
        /// Calls SystemRestore.CreateRestorePoint through WMI. Type 1 marks an application uninstall
        /// and event 100 marks the start of a system change.
        /// </summary>
        public static void createRestorePoint(string softwarename)
        {
            try
            {
                // SystemRestore is reached through the local root\default WMI namespace; its input
                // parameters are filled by name before InvokeMethod.
                ManagementScope managementScope = new ManagementScope(@"\\localhost\root\default");
                ManagementPath managementPath = new ManagementPath("SystemRestore");
                ObjectGetOptions getOptions = new ObjectGetOptions();
                ManagementClass systemRestore = new ManagementClass(managementScope, managementPath, getOptions);

                ManagementBaseObject inParams = systemRestore.GetMethodParameters("CreateRestorePoint");

                inParams["Description"] = "Uninstall " + softwarename + " - Restore Point";
                inParams["RestorePointType"] = 1;
                inParams["EventType"] = 100;

                systemRestore.InvokeMethod("CreateRestorePoint", inParams, null);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        private static void waitToProcessFinish(object data)
        {
            ArrayList arg = (ArrayList)data;
            IWshExec wshExec = (IWshExec)arg[0];

            // Polls Status in a loop, calling DoEvents on each pass, until the launched command
            // has finished.
            while (wshExec.Status == WshExecStatus.WshRunning)
            {
                Application.DoEvents();
            }

            // This covers a launched command that hands its work to a child process and exits: WMI
            // finds the children by parent process ID.
            SelectQuery query = new SelectQuery("select * from Win32_Process where ParentProcessID='" + wshExec.ProcessID + "'");
            ManagementObjectSearcher moSearcher = new ManagementObjectSearcher(query);
            //list all child processes
            if (moSearcher != null)
            {
                // The half-second pause comes before the query runs, because Get executes it.
                Thread.Sleep(500);
                foreach (ManagementObject mo in moSearcher.Get())
                {
                    int pid = Convert.ToInt32(mo["ProcessID"]);

                    //get handle for the child process
                    Process procChild = Process.GetProcessById(pid);
                    // Only the first child found is waited for; the loop breaks after it and a
                    // further half-second pause.
                    procChild.WaitForExit();
                    Thread.Sleep(500);
                    break;
                }
            }

            string softwarename = arg[1].ToString();
            string regkeyname = arg[4].ToString();
            // The registry's install location (position 3), not the shortcut's working directory.
            // That folder is what gets deleted recursively.
            string installationPath = arg[3].ToString();

            DialogResult result = MessageBox.Show(string.Format("Would you like to continue to Deeper Uninstall for:\n {0}\n\n It might take a few minutes ?", softwarename),
                "LightSpeed Uninstaller",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question);

            if (DialogResult.Yes == result)
            {
                try
                {
                    // Restore Point feature
                    Console.WriteLine("Creating Restore point...");
                    // The restore point is created before anything is deleted; if creation throws,
                    // the catch below shows the error and nothing is deleted.
                    createRestorePoint(softwarename);

                    // delete directory
                    Console.WriteLine("Deleting Directory :{0}", installationPath);
                    // An empty install location, or a folder that no longer exists, skips this
                    // step; otherwise Directory.Delete with true removes the folder and everything
                    // in it.
                    if (installationPath.Length > 0)
                    {
                        if (Directory.Exists(installationPath))
                        {
                            Directory.Delete(installationPath, true);
                        }
                    }

                    // delete registry
                    Console.WriteLine("Deleting Registry Keys :{0}", regkeyname);
                    // Only keys under HKEY_LOCAL_MACHINE are removed; an entry from the
                    // HKEY_CURRENT_USER Uninstall list is left in place.
                    if ((regkeyname.Length > 0) && (regkeyname.Contains(@"HKEY_LOCAL_MACHINE")))
                    {
                        // RegistryKey.Name begins with the hive name, so stripping it gives a path
                        // relative to Registry.LocalMachine; false means a missing key does not
                        // throw.
                        string reg = regkeyname.Replace(@"HKEY_LOCAL_MACHINE\", "");
                        Registry.LocalMachine.DeleteSubKeyTree(reg, false);
                    }

                    Console.WriteLine("Done.");
                    Console.WriteLine("Thank you for choosing Velrenex.");
                    Console.WriteLine("\nwww.quadetra-soft.com");

                    MessageBox.Show(string.Format("{0} has been uninstalled successfully!", softwarename),
                    "LightSpeed Uninstaller",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message + "\n\n" + ex.StackTrace.ToString());
                }
            }
        }

        /// <summary>
        /// Shared by Main, which reads the shortcut, and uninstallSoft, which launches the
        /// uninstall command.
        /// </summary>
        static WshShell shell = new WshShell();
        static Thread thrdSpy = null;
    }
}
