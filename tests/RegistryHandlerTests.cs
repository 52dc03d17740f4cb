/*
 * Calls RegistryHandler.BuildListIndex inside the test process against a store built with
 * Harness.WriteKey, covering entries with missing values and a program listed under both Uninstall
 * keys.
 */
using System;
using System.IO;
using Xunit;

namespace MenuUninstaller.Tests
{
    public class RegistryHandlerTests
    {
        [Fact]
        public void BuildListIndexSkipsIncompleteEntriesAndTheFirstRootWins()
        {
            // this process's own store, set before its first registry call
            string store = Path.Combine(Path.GetTempPath(), "uninstaller-test-" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", store);
            string uninstall = RegistryHandler.UninstallDir + "\\", wow = RegistryHandler.UninstallDir64 + "\\";
            Harness.WriteKey(store, "LocalMachine", uninstall + "{C3}", "DisplayName", "Foo", "UninstallString", "lm", "InstallLocation", "/opt/foo");
            Harness.WriteKey(store, "LocalMachine", uninstall + "noname", "UninstallString", "noname");
            Harness.WriteKey(store, "LocalMachine", uninstall + "nostring", "DisplayName", "Bar");
            Harness.WriteKey(store, "LocalMachine", wow + "{C3}", "DisplayName", "Foo", "UninstallString", "wow");
            Harness.WriteKey(store, "LocalMachine", wow + "baz", "DisplayName", "Baz", "UninstallString", "baz", "InstallLocation", "/opt/foo");
            try
            {
                var names = RegistryHandler.BuildListIndex(RegistryHandler.searchType.SoftwareName);
                // Each entry maps to its UninstallString, InstallLocation and full key path. Foo
                // is in both roots, and the value lm shows that the UninstallDir copy wins over
                // the UninstallDir64 one.
                Assert.Equal(new[] { "lm", "/opt/foo", "HKEY_LOCAL_MACHINE\\" + uninstall.ToLowerInvariant() + "{c3}" }, names["Foo"]);
                // The same entry is also indexed by its key name, lowercased as the store's folder
                // names are.
                Assert.Equal(names["Foo"], names["{c3}"]);
                Assert.Equal("baz", names["Baz"][0]);
                // A key that lacks a DisplayName or an UninstallString is left out under both its
                // key name and its display name.
                Assert.False(names.ContainsKey("noname"));
                Assert.False(names.ContainsKey("nostring") || names.ContainsKey("Bar"));

                var paths = RegistryHandler.BuildListIndex(RegistryHandler.searchType.InstallationPath);
                // Only entries with an InstallLocation are indexed by path, so no empty key
                // appears. /opt/foo is shared by {C3} and baz, and the first root's entry is kept.
                Assert.Equal(new[] { "/opt/foo" }, paths.Keys);
                Assert.Equal("lm", paths["/opt/foo"][0]);
            }
            finally
            {
                Directory.Delete(store, true);
            }
        }
    }
}
