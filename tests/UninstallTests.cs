using System.Diagnostics;
using System.IO;
using Xunit;

namespace MenuUninstaller.Tests
{
    public class UninstallTests
    {
        [Fact]
        public void UninstallsTheProgramBehindAShortcutAndCleansUp()
        {
            using (Harness h = new Harness())
            {
                string folder = Path.Combine(h.Dir, "Foo Bar"), documents = Path.Combine(h.Dir, "Documents");
                string ranWith = Path.Combine(h.Dir, "ran-with");
                string uninstaller = Path.Combine(h.Dir, "uninstall.sh");
                Directory.CreateDirectory(folder);
                Directory.CreateDirectory(documents);
                // The script sleeps a second before writing its arguments, so the file exists at
                // the next dialog only if the exe waited for the uninstaller to end.
                File.WriteAllText(uninstaller, "sleep 1\necho \"$@\" > '" + ranWith + "'\n");
                // The script records only $@, so the program part /bin/sh and the script path must
                // be split off, leaving /S --keep in the file.
                h.Register("{AB12-CD34}", "DisplayName", "Foo Bar", "UninstallString", "/bin/sh " + uninstaller + " /S --keep", "InstallLocation", folder);
                h.Register("Other", "DisplayName", "Other", "UninstallString", "/bin/true");

                h.Start(h.Shortcut("Foo Bar", folder + "/foo.exe", documents));
                // Return confirms removing Foo Bar; by the time the next dialog shows, the script
                // must already have written its file.
                h.Answer("Return");
                Assert.True(Harness.Shown(Harness.Caption, 30000));
                Assert.True(File.Exists(ranWith), "the Deeper Uninstall dialog came before the uninstaller ended");
                // Yes to the second dialog, then the ^OK$ box ends the run.
                h.Answer("Return");
                h.Answer("Return", "^OK$");
                Assert.Equal(0, h.Exit());

                Assert.Contains("You have selected software Foo Bar for removal.", h.Output);
                Assert.Equal("/S --keep", File.ReadAllText(ranWith).Trim());
                Assert.False(Directory.Exists(folder));
                // The install folder is deleted but the shortcut's working directory is kept, and
                // only the matched registry key goes.
                Assert.True(Directory.Exists(documents), "the shortcut's working directory was deleted");
                string keys = Path.Combine(h.Registry, "LocalMachine", RegistryHandler.UninstallDir.Replace('\\', '/').ToLowerInvariant());
                Assert.False(Directory.Exists(Path.Combine(keys, "{ab12-cd34}")));
                Assert.True(Directory.Exists(Path.Combine(keys, "other")));
            }
        }

        /// <summary>
        /// Each row names the rule that should pick an entry: a {guid} in the target path, a {guid}
        /// in the icon location, the shortcut's words in another order within a DisplayName, a
        /// working directory equal to an InstallLocation, or the target's folder equal to one. Iota
        /// matches none.
        /// </summary>
        [Theory]
        [InlineData("Lambda", @"C:\Windows\Installer\{a1}\lambda.exe", "", "", "guid-target")]
        [InlineData("Mu", "/opt/mu/mu.exe", "", @"C:\Windows\Installer\{b2}\mu.ico", "guid-icon")]
        [InlineData("Delta Gamma", "/opt/dg/dg.exe", "", "", "words")]
        [InlineData("Zeta", "/opt/zeta/zeta.exe", "/opt/wd", "", "working-directory")]
        [InlineData("Theta", "/opt/tf/theta.exe", "", "", "target-folder")]
        [InlineData("Iota", "/opt/iota/iota.exe", "", "", null)]
        public void FindsTheProgramBehindTheShortcut(string name, string target, string workingDirectory, string icon, string expected)
        {
            using (Harness h = new Harness())
            {
                h.Register("{a1}", "DisplayName", "Alpha", "UninstallString", "/usr/bin/touch " + h.Dir + "/ran-guid-target");
                h.Register("{b2}", "DisplayName", "Beta", "UninstallString", "/usr/bin/touch " + h.Dir + "/ran-guid-icon");
                h.Register("words", "DisplayName", "Gamma Delta Suite", "UninstallString", "/usr/bin/touch " + h.Dir + "/ran-words");
                h.Register("wd", "DisplayName", "Epsilon", "UninstallString", "/usr/bin/touch " + h.Dir + "/ran-working-directory", "InstallLocation", "/opt/wd");
                h.Register("tf", "DisplayName", "Kappa", "UninstallString", "/usr/bin/touch " + h.Dir + "/ran-target-folder", "InstallLocation", "/opt/tf");

                h.Start(h.Shortcut(name, target, workingDirectory, icon));
                if (expected != null)
                {
                    h.Answer("Return");
                    // Return confirms the uninstall and Escape answers No to the second dialog.
                    h.Answer("Escape");
                }
                Assert.Equal(0, h.Exit());

                if (expected == null)
                    Assert.Contains("appwiz.cpl stand-in", h.Output);
                else
                    Assert.Equal(new[] { Path.Combine(h.Dir, "ran-" + expected) }, Directory.GetFiles(h.Dir, "ran-*"));
            }
        }

        [Fact]
        public void ACleanupThatFailsIsReported()
        {
            using (Harness h = new Harness())
            {
                string folder = Path.Combine(h.Dir, "foo");
                Directory.CreateDirectory(folder);
                File.WriteAllText(Path.Combine(folder, "foo.exe"), "");
                h.Register("foo", "DisplayName", "Foo Bar", "UninstallString", "/bin/true", "InstallLocation", folder);
                string shortcut = h.Shortcut("Foo Bar", folder + "/foo.exe");
                // chmod is not recursive: nobody can enter the scratch folder, but foo keeps the
                // mode it was made with.
                Process.Start("chmod", "777 " + h.Dir).WaitForExit();

                h.Start(shortcut, "65534"); // nobody, who may not delete the folder
                h.Answer("Return", "^administrator right required$");
                h.Answer("Return");
                h.Answer("Return");
                h.Answer("Return", "^OK$");
                Assert.Equal(0, h.Exit());
                // The ^OK$ box reports the failed cleanup, and Done. must not be printed.
                Assert.DoesNotContain("Done.", h.Output);
            }
        }

        [Fact]
        public void AnInternetShortcutOpensProgramsAndFeatures()
        {
            using (Harness h = new Harness())
            {
                h.Register("foo", "DisplayName", "Foo Bar", "UninstallString", "/bin/true");
                Directory.CreateDirectory(Path.Combine(h.Dir, "menu"));
                File.WriteAllText(Path.Combine(h.Dir, "menu", "Foo Bar.url"), "[InternetShortcut]\r\nURL=http://localhost/\r\n");

                // No dialog is answered, so the exe must end by itself even though Foo Bar matches
                // the .url file's name.
                Assert.Equal(0, h.Run("menu\\Foo Bar.url"));
                Assert.Contains("appwiz.cpl stand-in", h.Output);
            }
        }

        [Fact]
        public void NoToTheFirstDialogRunsNothing()
        {
            using (Harness h = new Harness())
            {
                h.Register("foo", "DisplayName", "Foo Bar", "UninstallString", "/usr/bin/touch " + h.Dir + "/ran");

                h.Start(h.Shortcut("Foo Bar", "/opt/foo/foo.exe"));
                // Escape declines the first dialog, so the touch in the UninstallString never
                // runs.
                h.Answer("Escape");
                Assert.Equal(0, h.Exit());
                Assert.False(File.Exists(Path.Combine(h.Dir, "ran")));
            }
        }
    }
}
