/*
 * Runs the built exe through Harness with -i and -r, or as a user who is not root, or with a store
 * it cannot write, and checks the scratch store's files and the error log.
 */
using System.Diagnostics;
using System.IO;
using Xunit;

namespace MenuUninstaller.Tests
{
    public class MenuTests
    {
        [Fact]
        public void InstallWritesBothVerbsAndRemoveTakesThemAway()
        {
            using (Harness h = new Harness())
            {
                Assert.Equal(0, h.Run("-i"));
                foreach (string verb in new[] { RegistryHandler.RegMenuName, RegistryHandler.RegMenuNameAppRef })
                {
                    // Each verb key gets the default value Uninstall, an expandable Icon path to
                    // the copied Lightning.ico, and a command that hands the clicked file to the
                    // exe in AppDir as %0.
                    Assert.Equal(new[] { "string", "Uninstall" }, h.ReadValue("ClassesRoot", verb, ""));
                    Assert.Equal(new[] { "expand", h.AppDir + "\\Lightning.ico" }, h.ReadValue("ClassesRoot", verb, "Icon"));
                    Assert.Equal(new[] { "string", h.AppDir + "\\LightSpeedUninstaller.exe %0" }, h.ReadValue("ClassesRoot", verb + "\\command", ""));
                }

                Assert.Equal(0, h.Run("-r"));
                // Removal must leave the shell folders of lnkfile and application.reference empty,
                // so both verbs are expected under them.
                Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(h.Registry, "ClassesRoot", "lnkfile", "shell")));
                Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(h.Registry, "ClassesRoot", "application.reference", "shell")));

                // nothing left to remove: no error report, so the program ends by itself
                Assert.Equal(0, h.Run("-r"));
            }
        }

        [Fact]
        public void AUserWhoIsNotAdministratorIsWarnedAndTheProgramGoesOn()
        {
            using (Harness h = new Harness())
            {
                // The store is made world-writable so that nobody (65534) can still use it; the
                // only dialog expected is the administrator warning.
                Process.Start("chmod", "777 " + h.Registry).WaitForExit();
                h.Start("-r", "65534"); // nobody
                h.Answer("Return", "^administrator right required$");
                Assert.Equal(0, h.Exit());
            }
        }

        [Fact]
        public void InstallThatCannotWriteTheStoreIsLoggedAndReported()
        {
            using (Harness h = new Harness())
            {
                // a file where the store's folder should be
                Directory.Delete(h.Registry);
                // A plain file in place of the store's folder makes writing keys fail. The ^OK$
                // dialog is the error report, and errorlog.txt beside the exe must name the
                // failing method.
                File.WriteAllText(h.Registry, "");

                h.Start("-i");
                h.Answer("Return", "^OK$");
                Assert.Equal(0, h.Exit());
                string text = File.ReadAllText(Path.Combine(h.AppDir, "errorlog.txt"));
                Assert.Contains("Name : addCommandToMenu", text);
                Assert.Contains("-----------", text);
            }
        }
    }
}
