// Stand-in for the Windows Script Host object model (IWshRuntimeLibrary, a COM library), with only
// the members that the program calls. Shortcut files are read by liblnk (Debian's liblnk1), and
// commands are started as processes.
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace IWshRuntimeLibrary
{
    /// <summary>
    /// The COM enum also has WshFailed (2). This stub has no such value, so a start that fails
    /// comes out as an exception from Process.Start rather than as a status.
    /// </summary>
    public enum WshExecStatus { WshRunning = 0, WshFinished = 1 }

    public interface IWshShortcut
    {
        string TargetPath { get; }
        string WorkingDirectory { get; }
        string IconLocation { get; }
    }

    public interface IWshExec
    {
        WshExecStatus Status { get; }
        int ProcessID { get; }
    }

    public class WshShell
    {
        /// <summary>
        /// Reads the shortcut at path. A path that holds no file gives an empty shortcut.
        /// </summary>
        public object CreateShortcut(string path)
        {
            Shortcut shortcut = new Shortcut();
            string file = Path.GetFullPath(path);
            if (!File.Exists(file))
                return shortcut;

            IntPtr lnk = IntPtr.Zero, error = IntPtr.Zero;
            if (liblnk_file_initialize(ref lnk, ref error) != 1)
                throw new IOException("liblnk could not be initialized");
            try
            {
                // A path ending in .url fails here and throws IOException. The COM CreateShortcut
                // instead returns a URL shortcut object for such a path.
                if (liblnk_file_open(lnk, file, LIBLNK_OPEN_READ, ref error) != 1)
                    throw new IOException("Not a shortcut file: " + path);
                shortcut.TargetPath = Read(lnk, liblnk_file_get_utf8_local_path_size, liblnk_file_get_utf8_local_path);
                shortcut.WorkingDirectory = Read(lnk, liblnk_file_get_utf8_working_directory_size, liblnk_file_get_utf8_working_directory);
                shortcut.IconLocation = Read(lnk, liblnk_file_get_utf8_icon_location_size, liblnk_file_get_utf8_icon_location);
                liblnk_file_close(lnk, ref error);
            }
            finally
            {
                liblnk_file_free(ref lnk, ref error);
            }
            return shortcut;
        }

        /// <summary>
        /// Starts a command line: the quoted first part, or else the first word, is the program and
        /// the rest are its arguments.
        /// </summary>
        public IWshExec Exec(string command)
        {
            command = command.Trim();
            int end = command.StartsWith("\"") ? command.IndexOf('"', 1) : command.IndexOf(' ');
            if (end < 0)
                end = command.Length;
            string program = command.Substring(0, end).Trim('"');
            string arguments = end < command.Length ? command.Substring(end + 1).Trim() : "";
            return new Exec(Process.Start(new ProcessStartInfo(program, arguments) { UseShellExecute = false }));
        }

        private delegate int SizeGetter(IntPtr file, out UIntPtr size, ref IntPtr error);
        private delegate int StringGetter(IntPtr file, byte[] text, UIntPtr size, ref IntPtr error);

        // A value that the file does not hold (liblnk answers 0) reads as empty.
        private static string Read(IntPtr lnk, SizeGetter getSize, StringGetter getString)
        {
            IntPtr error = IntPtr.Zero;
            UIntPtr size;
            if (getSize(lnk, out size, ref error) != 1 || size == UIntPtr.Zero)
                return "";
            byte[] text = new byte[(int)size];
            if (getString(lnk, text, size, ref error) != 1)
                return "";
            return Encoding.UTF8.GetString(text, 0, text.Length - 1);
        }

        private class Shortcut : IWshShortcut
        {
            public string TargetPath { get; set; } = "";
            public string WorkingDirectory { get; set; } = "";
            public string IconLocation { get; set; } = "";
        }

        private const int LIBLNK_OPEN_READ = 1;
        private const string Lib = "liblnk.so.1";

        [DllImport(Lib)] private static extern int liblnk_file_initialize(ref IntPtr file, ref IntPtr error);
        [DllImport(Lib)] private static extern int liblnk_file_open(IntPtr file, string filename, int flags, ref IntPtr error);
        [DllImport(Lib)] private static extern int liblnk_file_close(IntPtr file, ref IntPtr error);
        [DllImport(Lib)] private static extern int liblnk_file_free(ref IntPtr file, ref IntPtr error);
        [DllImport(Lib)] private static extern int liblnk_file_get_utf8_local_path_size(IntPtr file, out UIntPtr size, ref IntPtr error);
        [DllImport(Lib)] private static extern int liblnk_file_get_utf8_local_path(IntPtr file, byte[] text, UIntPtr size, ref IntPtr error);
        [DllImport(Lib)] private static extern int liblnk_file_get_utf8_working_directory_size(IntPtr file, out UIntPtr size, ref IntPtr error);
        [DllImport(Lib)] private static extern int liblnk_file_get_utf8_working_directory(IntPtr file, byte[] text, UIntPtr size, ref IntPtr error);
        [DllImport(Lib)] private static extern int liblnk_file_get_utf8_icon_location_size(IntPtr file, out UIntPtr size, ref IntPtr error);
        [DllImport(Lib)] private static extern int liblnk_file_get_utf8_icon_location(IntPtr file, byte[] text, UIntPtr size, ref IntPtr error);
    }

    internal class Exec : IWshExec
    {
        private readonly Process process;

        public Exec(Process process)
        {
            this.process = process;
        }

        public WshExecStatus Status
        {
            get { return process.HasExited ? WshExecStatus.WshFinished : WshExecStatus.WshRunning; }
        }

        public int ProcessID
        {
            get { return process.Id; }
        }
    }
}
