using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace JalsaNex
{
    /// Diagnostic log (%ProgramData%\NORRORIO Privacy\norrorio-privacy.log). The user is asked to
    /// attach it to a bug report, so it must say the truth: what was tried, what
    /// came back — and what was NOT applied.
    internal static class Diag
    {
        /// <summary>
        /// Once the log reaches this size it is renamed to .log.1 and a new log starts, so at most
        /// about twice this size stays on disk.
        /// </summary>
        private const long MaxBytes = 1048576; // 1 MB, rotated in two
        private static readonly object Gate = new object();
        private static string Dir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "NORRORIO Privacy");
        public static string FilePath => Path.Combine(Dir, "norrorio-privacy.log");

        /// A real multi-step action: what was attempted and whether it succeeded.
        public static void Action(string what, bool ok, string? detail = null)
        { Write((ok ? "OK   " : "FAIL ") + what + (string.IsNullOrEmpty(detail) ? "" : " — " + detail)); }

        /// A benign observation (possible cause, no harm done).
        public static void Info(string what) { Write("     " + what); }

        /// An exception — name + message + a compact stack (one record per line).
        public static void Error(string where, Exception? ex)
        {
            if (ex == null) { Write("ERR  " + where); return; }
            Write("ERR  " + where + " — " + ex.GetType().Name + ": " + ex.Message);
            Write("     " + (ex.StackTrace ?? "").Replace("\r\n", " | ").Replace("\n", " | "));
        }

        /// <summary>
        /// Every record passes through here. The lock orders writers within this process only. Any
        /// IO failure is swallowed, so a line may be lost but the caller never gets an exception.
        /// </summary>
        private static void Write(string line)
        {
            try
            {
                lock (Gate)
                {
                    Directory.CreateDirectory(Dir);
                    // Rotation is checked before the append, so the current file can pass MaxBytes
                    // by one line.
                    Rotate();
                    string stamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                    File.AppendAllText(FilePath, stamp + "  " + line + Environment.NewLine, Encoding.UTF8);
                }
            }
            catch { /* logging must never break the program */ }
        }

        private static void Rotate()
        {
            try
            {
                var fi = new FileInfo(FilePath);
                if (!fi.Exists || fi.Length < MaxBytes) return;
                string old = FilePath + ".1";
                // File.Move does not overwrite, so the old .1 has to go first. Only one older
                // generation survives.
                if (File.Exists(old)) File.Delete(old);
                File.Move(FilePath, old);
            }
            catch { }
        }

        /// Subscribe to unhandled CRASHES (the program must not die without a trace).
        public static void Install()
        {
            try
            {
                // ExceptionObject need not be an Exception. In that case the cast gives null and
                // Error logs only the place.
                AppDomain.CurrentDomain.UnhandledException += (s, e) => Error("необработанное исключение", e.ExceptionObject as Exception);
                // SetObserved marks the task's exception as observed once it has been logged.
                TaskScheduler.UnobservedTaskException += (s, e) => { Error("необработанное исключение в задаче", e.Exception); e.SetObserved(); };
            }
            catch { }
        }
    }
}
