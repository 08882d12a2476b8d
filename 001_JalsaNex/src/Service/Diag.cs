/*
 * Appends timestamped single-line entries to one log file under the common application data
 * folder, with a single lock serialising every write. Action, Info and Error build a line prefix
 * and pass it to Write. Write creates the folder, rotates the file if it is full, then appends.
 * Install sends unhandled and unobserved task exceptions to Error. Every failure inside logging is
 * swallowed.
 */
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace JalsaNex;

// Отладочный журнал: что и когда делал сервис, и с каким результатом.
internal static class Diag
{
    private static readonly object Gate = new();
    /// <summary>
    /// 1 &lt;&lt; 20 is 1,048,576 bytes. Rotate checks the size before each append, so the file can
    /// pass this limit by one line before it is moved aside.
    /// </summary>
    private const long MaxBytes = 1 << 20;  // журнал не растёт вечно

    private static string Dir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "NORRORIO Privacy");

    public static string FilePath => Path.Combine(Dir, "norrorio-privacy.log");

    /// <summary>Действие с исходом.</summary>
    public static void Action(string what, bool ok, string detail = null)
        => Write((ok ? "OK   " : "FAIL ") + what + (string.IsNullOrEmpty(detail) ? "" : " — " + detail));

    /// <summary>Служебное наблюдение без действия.</summary>
    public static void Info(string what)
        => Write("     " + what);

    /// <summary>
    /// Writes two lines: first the exception type and message, then the stack trace with CRLF and
    /// LF breaks replaced by " | ", so each logged line stays one line. A null exception writes
    /// only the location line.
    /// </summary>
    public static void Error(string where, Exception ex)
    {
        if (ex == null) { Write("ERR  " + where); return; }
        Write("ERR  " + where + " — " + ex.GetType().Name + ": " + ex.Message);
        Write("     " + (ex.StackTrace ?? "").Replace("\r\n", " | ").Replace("\n", " | "));
    }

    private static void Write(string line)
    {
        try
        {
            // Holding the lock across Rotate and the append means two threads in this process
            // cannot both move the file, or interleave their lines.
            lock (Gate)
            {
                Directory.CreateDirectory(Dir);
                Rotate();
                // The stamp uses local time, not UTC.
                var stamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                File.AppendAllText(FilePath, stamp + "  " + line + Environment.NewLine, Encoding.UTF8);
            }
        }
        catch { /* журнал не должен ронять работу службы */ }
    }

    /// <summary>
    /// Keeps at most one older generation. A full log replaces norrorio-privacy.log.1, deleting
    /// whatever was there. If the move fails, appending continues on the current file.
    /// </summary>
    private static void Rotate()
    {
        try
        {
            var fi = new FileInfo(FilePath);
            if (!fi.Exists || fi.Length < MaxBytes) return;
            var old = FilePath + ".1";
            if (File.Exists(old)) File.Delete(old);
            File.Move(FilePath, old);
        }
        catch { }
    }

    /// <summary>Любое непойманное исключение в процессе сервиса уходит в журнал,
    /// а не теряется.</summary>
    public static void Install()
    {
        try
        {
            AppDomain.CurrentDomain.UnhandledException += (_, e) =>
                Error("необработанное исключение", e.ExceptionObject as Exception);
            TaskScheduler.UnobservedTaskException += (_, e) =>
            {
                Error("необработанное исключение в задаче", e.Exception);
                // Logging first and then calling SetObserved marks the task exception as handled.
                e.SetObserved();
            };
        }
        catch { }
    }
}
