using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace JalsaNex
{
    /// <summary>
    /// Protection against installing INTO a system/critical folder. The uninstaller deletes
    /// the install folder RECURSIVELY — into such a folder that would wipe everything,
    /// including the UNINSTALLER itself (so the uninstallation could not even finish).
    ///
    /// Paths are compared NORMALIZED (GetFullPath + expanding '~' via GetLongPath),
    /// so an 8.3 short name and ".." match too.
    /// </summary>
    internal static class PathGuard
    {
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int GetLongPathNameW(string lpszShortPath, StringBuilder lpszLongPath, int cchBuffer);

        /// <summary>
        /// Only paths containing '~' are passed to GetLongPathNameW. If the call returns 0, or a
        /// length that does not fit the buffer, the input comes back unchanged.
        /// </summary>
        private static string Expand(string p)
        {
            try
            {
                if (p.IndexOf('~') < 0) return p;   // nothing to expand — don't touch it
                var buf = new StringBuilder(1024);
                int r = GetLongPathNameW(p, buf, buf.Capacity);
                return r > 0 && r < buf.Capacity ? buf.ToString() : p;
            }
            catch { return p; }
        }

        /// Comparison path: absolute, with 8.3 expanded, without trailing separator,
        /// in lower case (NTFS case-INSENSITIVE — otherwise "c:\WINDOWS" would slip past).
        private static string Norm(string p)
        {
            // Empty maps to empty, and IsProtected refuses that.
            if (string.IsNullOrEmpty(p)) return "";
            // If GetFullPath throws, the trimmed raw text is used instead, still lower-cased, so
            // the comparison stays case-insensitive.
            try
            {
                string full = Path.GetFullPath(p);
                full = Expand(full);
                return full.TrimEnd('\\').ToLowerInvariant();
            }
            catch { return p.Trim().TrimEnd('\\').ToLowerInvariant(); }
        }

        private static void AddFolder(List<string> list, Environment.SpecialFolder sf)
        {
            try
            {
                string s = Environment.GetFolderPath(sf);
                // Folders that do not exist on this system come back empty and are skipped.
                if (!string.IsNullOrEmpty(s)) list.Add(Norm(s));
            }
            catch { }
        }

        /// True if installing/uninstalling into such a folder is FORBIDDEN.
        public static bool IsProtected(string dir)
        {
            string d = Norm(dir);
            // Norm trims the separator, so "C:\" becomes "c:" on both sides of the root
            // comparison. An exception while finding the root also counts as protected.
            if (d.Length == 0) return true;
            // drive root (C:\, D:\ ...)
            try { string root = Norm(Path.GetPathRoot(Path.GetFullPath(dir))); if (d == root) return true; } catch { return true; }

            // Each listed folder matches only exactly after Norm. For example, "C:\Program Files\"
            // and "c:\program files" both become "c:\program files".
            var folders = new List<string>();
            AddFolder(folders, Environment.SpecialFolder.Windows);
            AddFolder(folders, Environment.SpecialFolder.System);
            AddFolder(folders, Environment.SpecialFolder.SystemX86);
            AddFolder(folders, Environment.SpecialFolder.ProgramFiles);
            AddFolder(folders, Environment.SpecialFolder.ProgramFilesX86);
            AddFolder(folders, Environment.SpecialFolder.CommonProgramFiles);
            AddFolder(folders, Environment.SpecialFolder.CommonProgramFilesX86);
            AddFolder(folders, Environment.SpecialFolder.CommonApplicationData);
            // Profile root and EVERY user folder under it (Desktop included): over-
            // blocking is recoverable, but an accepted delete tree is not.
            AddFolder(folders, Environment.SpecialFolder.UserProfile);
            AddFolder(folders, Environment.SpecialFolder.ApplicationData);         // %APPDATA%
            AddFolder(folders, Environment.SpecialFolder.LocalApplicationData);    // %LOCALAPPDATA%
            AddFolder(folders, Environment.SpecialFolder.Desktop);
            AddFolder(folders, Environment.SpecialFolder.DesktopDirectory);
            AddFolder(folders, Environment.SpecialFolder.Personal);                 // Documents
            AddFolder(folders, Environment.SpecialFolder.MyMusic);
            AddFolder(folders, Environment.SpecialFolder.MyPictures);
            AddFolder(folders, Environment.SpecialFolder.MyVideos);
            AddFolder(folders, Environment.SpecialFolder.CommonDesktopDirectory);
            AddFolder(folders, Environment.SpecialFolder.CommonDocuments);
            AddFolder(folders, Environment.SpecialFolder.StartMenu);
            AddFolder(folders, Environment.SpecialFolder.CommonStartMenu);
            // Downloads (no SpecialFolder value of its own).
            try { folders.Add(Norm(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads"))); } catch { }

            foreach (var f in folders)
                if (f.Length > 0 && d == f) return true;   // ONLY EXACTLY this folder — subfolders such as "Windows\NORRORIO Privacy" are allowed.
            return false;
        }

        /// Checks the folder intended for installation. null — OK, otherwise
        /// a human-readable reason. Rules:
        ///  - valid characters;
        ///  - an absolute path that can be resolved;
        ///  - not a system/critical folder (IsProtected);
        ///  - does not exist (and its parent does), or exists AND is empty / a previous
        ///    NORRORIO install (recognized by the program's exe or uninstall.exe).
        public static string Validate(string dir, string exeName)
        {
            if (string.IsNullOrEmpty(dir) || dir.Trim().Length == 0) return "Укажите папку установки.";
            string trimmed = dir.Trim();
            // These characters are checked on the trimmed text before GetFullPath, so they get
            // their own message.
            if (trimmed.IndexOfAny(new[] { '*', '?', '"', '<', '>', '|' }) >= 0) return "В пути недопустимые символы.";
            string full;
            try { full = Path.GetFullPath(trimmed); } catch { return "Путь указан неверно."; }
            // GetFullPath accepts drive-relative or rooted-relative forms such as "C:foo" or
            // "\foo" and resolves them against the current directory. This check rejects them.
            if (!Path.IsPathFullyQualified(trimmed)) return "Укажите полный путь, начиная с буквы диска.";
            // IsProtected gets the resolved path, so ".." and 8.3 forms cannot reach a listed
            // folder.
            if (IsProtected(full)) return "В эту папку устанавливать нельзя — при удалении программы её содержимое было бы стёрто целиком. Добавьте к пути подпапку, например «\\NORRORIO Privacy».";
            try
            {
                if (Directory.Exists(full))
                {
                    // An existing folder passes only if it holds exeName or uninstall.exe, or is
                    // empty. Anything else in it would be erased by the recursive uninstall.
                    bool ours = File.Exists(Path.Combine(full, exeName)) || File.Exists(Path.Combine(full, "uninstall.exe"));
                    bool empty = true;
                    // This stops at the first entry instead of listing the whole folder.
                    foreach (var _ in Directory.EnumerateFileSystemEntries(full)) { empty = false; break; }
                    if (!ours && !empty)
                        return "Папка не пуста и в ней нет прошлой установки NORRORIO Privacy. Выберите пустую или новую папку — при удалении программы её содержимое стирается.";
                }
                else
                {
                    // The trailing separator is trimmed so that GetDirectoryName gives the real
                    // parent. For example, "D:\Apps\New\" gives "D:\Apps", not the folder itself.
                    string parent = Path.GetDirectoryName(full.TrimEnd('\\'));
                    if (string.IsNullOrEmpty(parent) || !Directory.Exists(parent))
                        return "Родительской папки не существует.";
                }
            }
            catch (Exception e) { return "Папку проверить не удалось: " + e.Message; }
            return null;
        }
    }
}
