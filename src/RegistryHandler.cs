/*
 * Builds lookup indexes from the registry's Uninstall lists, and adds or removes an Uninstall verb
 * in the shell context menu for shortcut files. BuildListIndex reads three Uninstall keys in turn
 * and passes each to fillDictionary. That method maps a name or an install folder to a
 * three-string entry: uninstall command, install location and full key name. addCommandToMenu and
 * removeMenu write and delete the verb keys under HKEY_CLASSES_ROOT. createMenu writes both verbs
 * after a permission demand and logs any failure through Model.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Permissions;
using System.Security.Principal;

namespace MenuUninstaller
{
    class RegistryHandler
    {
        public  static string os_platform = Environment.OSVersion.Platform.ToString();

        /// <summary>
        /// A shell verb under lnkfile: the key's default value is the menu text, and the default
        /// value of its command subkey is the command line the shell runs for a .lnk file.
        /// </summary>
        public const string RegMenuName = @"lnkfile\shell\NewMenuOption";
        public const string RegCommand = @"lnkfile\shell\NewMenuOption\command";

        /// <summary>
        /// The same verb for the Application.Reference file class; it is registered and removed
        /// alongside the lnkfile one.
        /// </summary>
        public const string RegMenuNameAppRef   = @"Application.Reference\shell\NewMenuOption";
        public const string RegCommandAppRef    = @"Application.Reference\shell\NewMenuOption\command";

        // (search by display name in the first place. run installshield to remove program)
        public const string UninstallDir = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
        /// <summary>
        /// On 64-bit Windows, Uninstall entries of 32-bit programs are kept under Wow6432Node, so
        /// this list is read as well.
        /// </summary>
        public const string UninstallDir64 = @"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall";
        // (adding to index by GUID key and hold the Display name and 
        // WindowsInstaller parameter (should be equal to 1))
        public const string softkeyProperties = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\UserData\S-1-5-18\Products";
        // (add custom index for installation path)
        public const string softKeyIcon = @"Installer\Products";
        // app management YU Cache
        public const string slowInfoCache = @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Management\YUCache";

        /// <summary>
        /// SoftwareName keys the index by Uninstall subkey name and by DisplayName;
        /// InstallationPath keys it by InstallLocation.
        /// </summary>
        public enum searchType { SoftwareName, InstallationPath };

        /// <summary>
        /// Reads HKLM, then HKCU, then the HKLM Wow6432Node list into one dictionary.
        /// fillDictionary never overwrites a key, so the first list holding a given name wins. A
        /// list that does not exist opens as null and adds nothing.
        /// </summary>
        public static Dictionary<string, List<string>> BuildListIndex(searchType type)
        {
            RegistryKey regKey = null;
            Dictionary<string, List<string>> list = new Dictionary<string, List<string>>();

            regKey = Registry.LocalMachine.OpenSubKey(UninstallDir, false);
            fillDictionary(regKey, type, ref list);
            if (regKey != null)
                regKey.Close();

            regKey = Registry.CurrentUser.OpenSubKey(UninstallDir, false);
            fillDictionary(regKey, type, ref list);
            if (regKey != null)
                regKey.Close();

            regKey = Registry.LocalMachine.OpenSubKey(UninstallDir64, false);
            fillDictionary(regKey, type, ref list);
            if (regKey != null)
                regKey.Close();

            return list;
        }

        /// <summary>
        /// Adds the qualifying subkeys of regKey to list, and rethrows any exception to the caller.
        /// A subkey qualifies only when it has both UninstallString and DisplayName. In
        /// SoftwareName mode one product gets two entries: subkey {A1} with DisplayName Foo gives
        /// keys {A1} and Foo with the same three strings. The subkey-name entry is what Main's GUID
        /// search finds.
        /// </summary>
        private static void fillDictionary(RegistryKey regKey, searchType type,
            ref Dictionary<string, List<string>> list)
        {
            string[] keys = new string[0];

            try
            {
                // With a null key the array stays empty, and the loop does nothing.
                if (null != regKey)
                {
                    keys = regKey.GetSubKeyNames();
                }

                List<string> values = null;
                string installationPath = "";
                RegistryKey currentKey;
                string softwarename;
                string value;

                foreach (string keyname in keys)
                {
                    if ((regKey.OpenSubKey(keyname) != null) &&
                        (regKey.OpenSubKey(keyname).GetValue("UninstallString") != null) &&
                        (regKey.OpenSubKey(keyname).GetValue("DisplayName") != null))
                    {
                        currentKey = regKey.OpenSubKey(keyname);

                        switch (type)
                        {
                            case searchType.SoftwareName:
                                if (!list.ContainsKey(keyname))
                                {
                                    installationPath = "";
                                    // InstallLocation may be absent; the entry then stores an
                                    // empty path, which the deletion step later skips.
                                    if (regKey.OpenSubKey(keyname).GetValueNames().Contains("InstallLocation"))
                                        installationPath = regKey.OpenSubKey(keyname).GetValue("InstallLocation").ToString();

                                    // add uninstall string & installation path
                                    values = new List<string>();
                                    
                                    // uninstall string
                                    values.Add(regKey.OpenSubKey(keyname).GetValue("UninstallString").ToString());

                                    // installation path
                                    values.Add(installationPath);

                                    // regkey name
                                    values.Add(currentKey.Name);

                                    list.Add(keyname, values);
                                }

                                // key by product name
                                softwarename = regKey.OpenSubKey(keyname).GetValue("DisplayName").ToString();
                                // A DisplayName equal to a key already present, from this list or
                                // an earlier one, is skipped.
                                if (!list.ContainsKey(softwarename))
                                {
                                    installationPath = "";
                                    if (regKey.OpenSubKey(keyname).GetValueNames().Contains("InstallLocation"))
                                        installationPath = regKey.OpenSubKey(keyname).GetValue("InstallLocation").ToString();

                                    // add uninstall string & installation path
                                    values = new List<string>();

                                    // uninstall string
                                    values.Add(regKey.OpenSubKey(keyname).GetValue("UninstallString").ToString());

                                    // installation path
                                    values.Add(installationPath);

                                    // regkey name
                                    values.Add(currentKey.Name);

                                    list.Add(softwarename, values);
                                }
                                break;

                            case searchType.InstallationPath:
                                if (currentKey.GetValueNames().Contains("InstallLocation"))
                                {
                                    value = currentKey.GetValue("InstallLocation").ToString();
                                    // Entries with an empty InstallLocation are not indexed.
                                    if (value != null && value.Length > 0)
                                    {
                                        if (!list.ContainsKey(value))
                                        {
                                            // add uninstall string, installation path & regkey name
                                            values = new List<string>();
                                            values.Add(regKey.OpenSubKey(keyname).GetValue("UninstallString").ToString());
                                            values.Add(regKey.OpenSubKey(keyname).GetValue("InstallLocation").ToString());
                                            values.Add(currentKey.Name);

                                            list.Add(value, values);
                                        }
                                    }
                                }
                                break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Creates or opens the verb key and its command subkey under HKEY_CLASSES_ROOT, and sets
        /// the menu text and the command line as their default values. It adds an Icon value of
        /// kind ExpandString, so environment variables in the path are expanded. Every opened key
        /// is closed in finally, even on failure.
        /// </summary>
        public static void addCommandToMenu(string MenuName, string command, string IconPath,
            string RegMenuName, string RegCommand)
        {
            RegistryKey rk = null, cmd = null, icon = null;

            try
            {
                //create new menu and set new value for this menu
                rk = Registry.ClassesRoot.CreateSubKey(RegMenuName);
                if (rk != null)
                    rk.SetValue("", MenuName);

                //create new sub menu and set new value for this sub menu
                cmd = Registry.ClassesRoot.CreateSubKey(RegCommand);
                if (cmd != null)
                    cmd.SetValue("", command);

                //set the icon of the menu
                icon = Registry.ClassesRoot.CreateSubKey(RegMenuName);
                // The verb key is opened a second time here only to set Icon.
                if (icon != null)
                    icon.SetValue("Icon", IconPath, RegistryValueKind.ExpandString);
               
            }
            catch(Exception ex)
            {
                throw ex;
            }
            finally
            {
                if (rk != null)
                    rk.Close();
                if (cmd != null)
                    cmd.Close();
                if (icon != null)
                    icon.Close();
            }
        }

        /// <summary>
        /// The command subkey goes first, because DeleteSubKey throws on a key that still has
        /// subkeys. Each OpenSubKey check avoids the exception DeleteSubKey raises for a missing
        /// key, so removing an absent menu does nothing.
        /// </summary>
        public static void removeMenu(string RegMenuName, string RegCommand)
        {
            try
            {
                //delete the sub menu
                RegistryKey cmd = Registry.ClassesRoot.OpenSubKey(RegCommand);
                if (cmd != null)
                {
                    cmd.Close();
                    Registry.ClassesRoot.DeleteSubKey(RegCommand);
                }

                //delete the menu
                cmd = Registry.ClassesRoot.OpenSubKey(RegMenuName);
                if (cmd != null)
                {
                    cmd.Close();
                    Registry.ClassesRoot.DeleteSubKey(RegMenuName);
                }
            }
            catch(Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Demands write permission only for the lnkfile verb keys, not the Application.Reference
        /// ones; under code access security, Demand throws SecurityException when a caller lacks
        /// it.
        /// </summary>
        public static void CheckSecurity()
        {
            RegistryPermission registryPermission = new RegistryPermission(
                RegistryPermissionAccess.Write, @"HKEY_CLASSES_ROOT\lnkfile\shell\NewMenuOption");
            registryPermission.AddPathList(RegistryPermissionAccess.Write, @"HKEY_CLASSES_ROOT\lnkfile\shell\NewMenuOption\command");

            registryPermission.Demand();
        }

        /// <summary>
        /// Registers the same Uninstall verb for both file classes. The command runs this program
        /// from Program.AppDir with %0, which the shell replaces with the clicked file's path; %0
        /// is not quoted, so a path with spaces arrives in several arguments.
        /// </summary>
        public static void createMenu()
        {
            try
            {
                CheckSecurity();
                //add context menu uninstaller for shortcut lnk
                addCommandToMenu("Uninstall", Program.AppDir + @"\LightSpeedUninstaller.exe %0", Program.AppDir + @"\Lightning.ico", RegMenuName, RegCommand);
                addCommandToMenu("Uninstall", Program.AppDir + @"\LightSpeedUninstaller.exe %0", Program.AppDir + @"\Lightning.ico", RegMenuNameAppRef, RegCommandAppRef);
            }
            catch(Exception ex)
            {
                // Failures are written to errorlog.txt and then rethrown, so Main also shows them
                // in a message box.
                Model.WriteToErrorLog(ex);
                throw ex;
            }
        }
    }
}
