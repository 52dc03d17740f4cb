using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Xunit;

// One X display answers every dialog, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MenuUninstaller.Tests
{
    /// <summary>
    /// A scratch folder with its own Mono registry store, in which the built exe is started as a
    /// user would start it, and its dialogs are answered with xdotool.
    /// </summary>
    public sealed class Harness : IDisposable
    {
        public const string Caption = "^LightSpeed Uninstaller$";
        private static readonly string BuildDir = AppDomain.CurrentDomain.BaseDirectory;

        public readonly string Dir = Path.Combine(Path.GetTempPath(), "uninstaller-test-" + Guid.NewGuid().ToString("N"));
        public readonly string AppDir;
        public string Registry;
        public Process Process;
        private readonly StringBuilder output = new StringBuilder();

        public Harness()
        {
            Registry = Path.Combine(Dir, "registry");
            Directory.CreateDirectory(Registry);
            // a copy of the program that any user can read, with its own errorlog.txt
            AppDir = Path.Combine(Dir, "app");
            Directory.CreateDirectory(AppDir);
            foreach (string file in new[] { "LightSpeedUninstaller.exe", "IWshRuntimeLibrary.dll", "System.Management.dll", "Lightning.ico" })
                File.Copy(Path.Combine(BuildDir, file), Path.Combine(AppDir, file));
        }

        public string Output
        {
            get { lock (output) return output.ToString(); }
        }

        /// <summary>Writes a key of the store as Mono keeps it: a folder with a values.xml.</summary>
        public static void WriteKey(string registry, string root, string key, params string[] namesAndValues)
        {
            string dir = Path.Combine(registry, root, key.Replace('\\', '/').ToLowerInvariant());
            Directory.CreateDirectory(dir);
            XElement values = new XElement("values");
            for (int i = 0; i < namesAndValues.Length; i += 2)
                values.Add(new XElement("value", new XAttribute("name", namesAndValues[i]), new XAttribute("type", "string"), namesAndValues[i + 1]));
            values.Save(Path.Combine(dir, "values.xml"));
        }

        /// <summary>Reads a value of the store: its type and text, or null when it is not there.</summary>
        public string[] ReadValue(string root, string key, string name)
        {
            string file = Path.Combine(Registry, root, key.Replace('\\', '/').ToLowerInvariant(), "values.xml");
            if (!File.Exists(file))
                return null;
            XElement value = XElement.Load(file).Elements("value").FirstOrDefault(v => (string)v.Attribute("name") == name);
            return value == null ? null : new[] { (string)value.Attribute("type"), value.Value };
        }

        /// <summary>Registers a program under the machine's Uninstall key.</summary>
        public void Register(string key, params string[] namesAndValues)
        {
            WriteKey(Registry, "LocalMachine", RegistryHandler.UninstallDir + "\\" + key, namesAndValues);
        }

        /// <summary>
        /// Writes a shortcut (MS-SHLLINK): the header, LinkInfo with the local base path, and the
        /// working directory and icon location as Unicode StringData.
        /// </summary>
        public string Shortcut(string name, string target, string workingDirectory = "", string iconLocation = "")
        {
            MemoryStream stream = new MemoryStream();
            BinaryWriter w = new BinaryWriter(stream);
            int flags = 0x2 | 0x80 | (workingDirectory.Length > 0 ? 0x10 : 0) | (iconLocation.Length > 0 ? 0x40 : 0);
            w.Write(0x4C);
            w.Write(new Guid("00021401-0000-0000-C000-000000000046").ToByteArray());
            w.Write(flags);
            w.Write(new byte[4 + 3 * 8 + 4 + 4]);
            w.Write(1);
            w.Write(new byte[12]);

            byte[] basePath = Encoding.ASCII.GetBytes(target + "\0");
            const int header = 0x1C, volume = 17;
            w.Write(header + volume + basePath.Length + 1);
            w.Write(header);
            w.Write(1);
            w.Write(header);
            w.Write(header + volume);
            w.Write(0);
            w.Write(header + volume + basePath.Length);
            w.Write(volume);
            w.Write(3);
            w.Write(0);
            w.Write(16);
            w.Write((byte)0);
            w.Write(basePath);
            w.Write((byte)0);

            foreach (string text in new[] { workingDirectory, iconLocation }.Where(t => t.Length > 0))
            {
                w.Write((ushort)text.Length);
                w.Write(Encoding.Unicode.GetBytes(text));
            }
            w.Write(0);

            Directory.CreateDirectory(Path.Combine(Dir, "menu"));
            File.WriteAllBytes(Path.Combine(Dir, "menu", name + ".lnk"), stream.ToArray());
            return "menu\\" + name + ".lnk";
        }

        /// <summary>Starts the exe from the scratch folder, with stubs/ on PATH, as root or with the ids given.</summary>
        public void Start(string argument, string user = null)
        {
            string stubs = Path.GetFullPath(Path.Combine(BuildDir, "..", "..", "..", "..", "stubs"));
            string command = "mono \"" + Path.Combine(AppDir, "LightSpeedUninstaller.exe") + "\" \"" + argument + "\"";
            ProcessStartInfo info = new ProcessStartInfo("setpriv", (user == null ? "" : "--reuid=" + user + " --regid=" + user + " --clear-groups ") + command)
            {
                UseShellExecute = false,
                WorkingDirectory = Dir,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            info.EnvironmentVariables["MONO_REGISTRY_PATH"] = Registry;
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            info.EnvironmentVariables["HOME"] = Dir; // the current user's store
            info.EnvironmentVariables["PATH"] = stubs + ":" + Environment.GetEnvironmentVariable("PATH");
            Process = new Process { StartInfo = info };
            Process.OutputDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
            Process.ErrorDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
            Process.Start();
            Process.BeginOutputReadLine();
            Process.BeginErrorReadLine();
        }

        /// <summary>Starts the exe and waits for it to end, answering no dialog.</summary>
        public int Run(string argument)
        {
            Start(argument);
            return Exit();
        }

        public int Exit()
        {
            Assert.True(Process.WaitForExit(60000), "the program did not end:\n" + Output);
            Process.WaitForExit();
            return Process.ExitCode;
        }

        /// <summary>
        /// Waits for a visible window whose name matches, presses key in it, and waits for it to
        /// close. Return answers Yes or OK, Escape answers No.
        /// </summary>
        public void Answer(string key, string name = Caption)
        {
            Assert.True(Shown(name, 30000), "no dialog came:\n" + Output);
            string window = Xdotool("search --onlyvisible --name \"" + name + "\"").Split('\n')[0];
            for (int tries = 0; tries < 20 && Xdotool("search --onlyvisible --name \"" + name + "\"").Split('\n').Contains(window); tries++)
            {
                Thread.Sleep(300);
                Xdotool("key " + key);
                Thread.Sleep(300);
            }
        }

        /// <summary>Whether a window whose name matches is shown within the time given.</summary>
        public static bool Shown(string name, int milliseconds)
        {
            for (int waited = 0; waited < milliseconds; waited += 200, Thread.Sleep(200))
                if (Xdotool("search --onlyvisible --name \"" + name + "\"").Length > 0)
                    return true;
            return false;
        }

        private static string Xdotool(string arguments)
        {
            Process xdotool = Process.Start(new ProcessStartInfo("xdotool", arguments) { UseShellExecute = false, RedirectStandardOutput = true });
            string text = xdotool.StandardOutput.ReadToEnd().Trim();
            xdotool.WaitForExit();
            return text;
        }

        public void Dispose()
        {
            if (Process != null && !Process.HasExited)
                Process.Kill();
            Directory.Delete(Dir, true);
        }
    }
}
