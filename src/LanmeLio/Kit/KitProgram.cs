using System;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace LanmeLio.Kit
{
    /// <summary>Starts the window and reads the command line.</summary>
    internal static class KitProgram
    {
        /// <summary>
        /// Runs the window that create makes from the arguments and returns the exit code. An
        /// exception that nothing caught is logged and shown, and the app goes on.
        /// </summary>
        public static int Run(string[] args, Func<string[], Form> create)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            Application.ThreadException += (s, e) => Report(e.Exception);
            AppDomain.CurrentDomain.UnhandledException += (s, e) => LogError(e.ExceptionObject as Exception);
            using (var window = create(args ?? new string[0]))
                Application.Run(window);
            return Environment.ExitCode;
        }

        private static void Report(Exception ex)
        {
            LogError(ex);
            MessageBox.Show("Something went wrong: " + ex.Message + Environment.NewLine + Environment.NewLine +
                "The details were saved to " + LogPath + ".", AppInfo.ProductName,
                MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        /// <summary>Case-insensitive: "--DEMO" counts as "--demo".</summary>
        public static bool HasFlag(string[] args, string flag)
        {
            foreach (var a in args ?? new string[0])
                if (string.Equals(a, flag, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>
        /// The value after the last "name", or null: "--open a.jpg --open b.jpg" gives "b.jpg",
        /// and a name at the very end has no value.
        /// </summary>
        public static string Option(string[] args, string name)
        {
            string value = null;
            if (args == null) return null;
            for (int i = 0; i + 1 < args.Length; i++)
                if (string.Equals(args[i], name, StringComparison.OrdinalIgnoreCase)) value = args[i + 1];
            return value;
        }

        private static string LogPath
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "LanmeLio", AppInfo.ShortName ?? "app", "errors.log");
            }
        }

        /// <summary>Appends the time and the exception to the log; never throws.</summary>
        public static void LogError(Exception ex)
        {
            if (ex == null) return;
            try
            {
                var path = LogPath;
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.AppendAllText(path, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) +
                    " " + ex + Environment.NewLine + Environment.NewLine);
            }
            catch (Exception) { }
        }
    }
}
