/*
 * Decides whether a folder may serve as an install location. Validate checks the path text, then
 * calls IsProtected, and finally inspects the folder on disk. IsProtected rejects drive roots and
 * exact matches against normalized system and user shell folders. Norm makes these comparisons
 * work by resolving the full path, expanding 8.3 short names, dropping trailing backslashes and
 * lowercasing.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace JalsaNex;

internal static class PathGuard
{
    [DllImport("kernel32.dll", EntryPoint = "GetLongPathNameW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int GetLongPathNameW(string lpszShortPath, System.Text.StringBuilder lpszLongPath, int cchBuffer);

    private static string Expand(string p)
    {
        try
        {
            // Only a path containing a tilde can hold 8.3 short components, so other paths skip
            // the system call.
            if (p.IndexOf('~') < 0) return p;
            var sb = new System.Text.StringBuilder(1024);
            int n = GetLongPathNameW(p, sb, sb.Capacity);
            // The call returns 0 on failure, for example for a path that does not exist, and the
            // required size when the buffer is too small; in both cases the input is kept.
            return n > 0 && n < sb.Capacity ? sb.ToString() : p;
        }
        catch { return p; }
    }

    private static string Norm(string p)
    {
        if (string.IsNullOrEmpty(p)) return "";
        // Trimming makes "C:\Foo\" equal "c:\foo", and turns a root "C:\" into "c:". If
        // GetFullPath throws, the trimmed raw text is still lowercased for comparison.
        try { return Expand(Path.GetFullPath(p)).TrimEnd('\\').ToLowerInvariant(); }
        catch { return p.Trim().TrimEnd('\\').ToLowerInvariant(); }
    }

    private static void AddFolder(System.Collections.Generic.List<string> list, Environment.SpecialFolder sf)
    {
        try
        {
            string v = Environment.GetFolderPath(sf);
            // Folders not defined on this system come back empty and are skipped.
            if (!string.IsNullOrEmpty(v)) list.Add(Norm(v));
        }
        catch { }
    }

    public static bool IsProtected(string dir)
    {
        string full = Norm(dir);
        // An empty path counts as protected, and so does any failure to work out the root.
        if (full.Length == 0) return true;
        try
        {
            string root = Norm(Path.GetPathRoot(Path.GetFullPath(dir)));
            if (full == root) return true;
        }
        catch { return true; }

        var list = new System.Collections.Generic.List<string>();
        AddFolder(list, Environment.SpecialFolder.Windows);
        AddFolder(list, Environment.SpecialFolder.System);
        AddFolder(list, Environment.SpecialFolder.SystemX86);
        AddFolder(list, Environment.SpecialFolder.ProgramFiles);
        AddFolder(list, Environment.SpecialFolder.ProgramFilesX86);
        AddFolder(list, Environment.SpecialFolder.CommonProgramFiles);
        AddFolder(list, Environment.SpecialFolder.CommonProgramFilesX86);
        AddFolder(list, Environment.SpecialFolder.CommonApplicationData);
        AddFolder(list, Environment.SpecialFolder.UserProfile);
        AddFolder(list, Environment.SpecialFolder.ApplicationData);
        AddFolder(list, Environment.SpecialFolder.LocalApplicationData);
        AddFolder(list, Environment.SpecialFolder.Desktop);             // рабочий стол
        AddFolder(list, Environment.SpecialFolder.DesktopDirectory);    // рабочий стол (перенаправленный)
        AddFolder(list, Environment.SpecialFolder.MyDocuments);
        AddFolder(list, Environment.SpecialFolder.MyMusic);
        AddFolder(list, Environment.SpecialFolder.MyPictures);
        AddFolder(list, Environment.SpecialFolder.MyVideos);
        AddFolder(list, Environment.SpecialFolder.CommonDesktopDirectory);
        AddFolder(list, Environment.SpecialFolder.CommonDocuments);
        AddFolder(list, Environment.SpecialFolder.StartMenu);
        AddFolder(list, Environment.SpecialFolder.CommonStartMenu);
        // Downloads has no SpecialFolder value, so it is built under the user profile.
        try { list.Add(Norm(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads"))); }
        catch { }

        foreach (var p in list)
            if (p.Length > 0 && full == p) return true;
        return false;
    }

    public static string Validate(string dir, string exeName)
    {
        if (string.IsNullOrEmpty(dir) || dir.Trim().Length == 0)
            return "Укажите папку установки.";
        var trimmed = dir.Trim();
        // Wildcards, quotes, angle brackets and pipes are rejected before GetFullPath sees the
        // text.
        if (trimmed.IndexOfAny(new[] { '*', '?', '"', '<', '>', '|' }) >= 0)
            return "В пути недопустимые символы.";
        string full;
        try { full = Path.GetFullPath(trimmed); }
        catch { return "Путь указан неверно."; }
        // Relative paths and forms such as C:folder or \folder are rejected, even though
        // GetFullPath resolved them against the current directory.
        if (!Path.IsPathFullyQualified(trimmed))
            return "Укажите полный путь, начиная с буквы диска.";

        if (IsProtected(full))
            return "В эту папку устанавливать нельзя — при удалении программы её содержимое было бы стёрто целиком. Добавьте к пути подпапку, например «\\NORRORIO Privacy».";

        try
        {
            if (Directory.Exists(full))
            {
                // An existing folder passes only when it is empty or already holds the program's
                // executable or uninstall.exe.
                bool ours = File.Exists(Path.Combine(full, exeName)) || File.Exists(Path.Combine(full, "uninstall.exe"));
                bool empty = true;
                // Enumeration stops at the first entry, so a large folder is never listed in full.
                foreach (var _ in Directory.EnumerateFileSystemEntries(full)) { empty = false; break; }
                if (!ours && !empty)
                    return "Папка не пуста и в ней нет прошлой установки NORRORIO Privacy. Выберите пустую или новую папку — при удалении программы её содержимое стирается.";
            }
            else
            {
                // For a folder that does not exist yet, its direct parent must exist.
                string parent = Path.GetDirectoryName(full.TrimEnd('\\'));
                if (string.IsNullOrEmpty(parent) || !Directory.Exists(parent))
                    return "Родительской папки не существует.";
            }
        }
        catch (Exception ex) { return "Папку проверить не удалось: " + ex.Message; }
        // Null means the folder passed every check; any other result is a message for the user.
        return null;
    }
}
