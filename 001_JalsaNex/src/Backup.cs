/*
 * Stores the original values of settings the program changes, as escaped key/tab/value lines in
 * original.txt inside a folder under CommonApplicationData whose permissions are tightened on
 * first use. Remember keeps only the first value seen for a key. The restore methods apply that
 * record or a fallback and forget the record only when applying succeeded. Keys carry a kind
 * prefix: "reg:", "task:" or "raw:". All file access runs under Gate. Save refuses to write until
 * the folder is secured, and Load returns null for an unreadable file or a reparse-point folder,
 * which makes Remember fail instead of overwriting.
 */
using System.IO;

namespace JalsaNex;

/// <summary>
/// Исходные значения настроек, которые программа меняет, — чтобы их можно было вернуть.
/// Хранятся в каталоге данных программы, закрытом от записи обычным пользователям.
/// </summary>
internal static class Backup
{
    static readonly object Gate = new();
    /// <summary>
    /// Cached for the process once Harden succeeds; while it is false, each EnsureDir call tries
    /// again.
    /// </summary>
    static bool _secured;

    static string Dir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "NORRORIO Privacy");

    static string FilePath => Path.Combine(Dir, "original.txt");

    /// <summary>
    /// The first value recorded for a key wins, and an existing key returns true unchanged. This
    /// returns false when the file cannot be read or saved.
    /// </summary>
    public static bool Remember(string key, string value)
    {
        lock (Gate)
        {
            var map = Load();
            if (map == null)
                return false;
            if (map.ContainsKey(key))
                return true;
            map[key] = value;
            return Save(map);
        }
    }

    /// <summary>
    /// Returns the path even when creating or hardening the folder failed; callers that need
    /// protection use SecuredDirOrNull or SecuredSubdirOrNull.
    /// </summary>
    public static string DataDir()
    {
        lock (Gate)
        {
            try
            {
                EnsureDir();
            }
            catch
            {
            }
        }

        return Dir;
    }

    /// <summary>
    /// Tests real write access by creating and deleting a probe file.
    /// </summary>
    public static bool Writable()
    {
        lock (Gate)
        {
            try
            {
                EnsureDir();
                var probe = Path.Combine(Dir, "write_probe.tmp");
                File.WriteAllText(probe, "ok");
                File.Delete(probe);
                return true;
            }
            catch
            {
                return false;
            }
        }
    }

    public static bool TryGet(string key, out string? value)
    {
        // An unreadable file is treated as empty, so the lookup simply fails.
        lock (Gate)
            return (Load() ?? new()).TryGetValue(key, out value);
    }

    public static void Forget(string key)
    {
        lock (Gate)
        {
            var map = Load();
            if (map != null && map.Remove(key))
                Save(map);
        }
    }

    /// <summary>
    /// Example: ("HKLM", "SOFTWARE\\X", "Y") gives "reg:HKLM\SOFTWARE\X\Y".
    /// </summary>
    static string RegKey(string root, string sub, string name) => "reg:" + root + "\\" + sub + "\\" + name;

    public static bool RememberDword(string root, string sub, string name)
    {
        var current = Ops.GetDword(root, sub, name);
        // Records "dword:<value>", or "absent" when the value does not exist, so that restoring
        // can delete it again.
        return Remember(RegKey(root, sub, name), current.HasValue ? "dword:" + current.Value.ToString() : "absent");
    }

    /// <summary>
    /// With no record the fallback is written; the record is forgotten only on success, so a failed
    /// restore can be retried.
    /// </summary>
    public static bool RestoreDword(string root, string sub, string name, int fallback)
    {
        var ok = TryGet(RegKey(root, sub, name), out var rec) ? ApplyDwordRec(root, sub, name, rec!) : Ops.SetDword(root, sub, name, fallback);
        if (ok)
            Forget(RegKey(root, sub, name));
        return ok;
    }

    public static bool RestoreDwordOrDelete(string root, string sub, string name)
    {
        var ok = TryGet(RegKey(root, sub, name), out var rec) ? ApplyDwordRec(root, sub, name, rec!) : Ops.DeleteValue(root, sub, name);
        if (ok)
            Forget(RegKey(root, sub, name));
        return ok;
    }

    static bool ApplyDwordRec(string root, string sub, string name, string rec)
    {
        if (rec == "absent")
            return Ops.DeleteValue(root, sub, name);
        // "absent" deletes the value and "dword:<int>" sets it; any other record returns false and
        // stays stored.
        return rec.StartsWith("dword:") && int.TryParse(rec.Substring(6), out var value) && Ops.SetDword(root, sub, name, value);
    }

    public static bool RememberString(string root, string sub, string name)
    {
        var current = Ops.GetString(root, sub, name);
        // The string is escaped after "str:"; Save escapes the whole record again, and Load and
        // TryRestoreString undo both steps.
        return Remember(RegKey(root, sub, name), current == null ? "absent" : "str:" + Uri.EscapeDataString(current));
    }

    /// <summary>
    /// Unlike RestoreDword, a missing record returns false and changes nothing.
    /// </summary>
    public static bool TryRestoreString(string root, string sub, string name)
    {
        if (!TryGet(RegKey(root, sub, name), out var rec))
            return false;
        var ok = rec == "absent"
            ? Ops.DeleteValue(root, sub, name)
            : rec!.StartsWith("str:") && Ops.SetStringValue(root, sub, name, Uri.UnescapeDataString(rec.Substring(4)));
        if (ok)
            Forget(RegKey(root, sub, name));
        return ok;
    }

    static string SvcSub(string name) => "SYSTEM\\CurrentControlSet\\Services\\" + name;

    public static bool RememberServiceStart(string name) => RememberDword("HKLM", SvcSub(name), "Start");

    public static int ServiceStartOrDefault(string name, int fallback)
    {
        // A recorded value is used only if it parses and lies between 2 and 4 inclusive; anything
        // else gives the fallback.
        if (TryGet(RegKey("HKLM", SvcSub(name), "Start"), out var rec) && rec!.StartsWith("dword:") && int.TryParse(rec.Substring(6), out var start) && start >= 2 && start <= 4)
            return start;
        return fallback;
    }

    public static void ForgetServiceStart(string name) => Forget(RegKey("HKLM", SvcSub(name), "Start"));

    static string TaskKey(string path) => "task:" + path;

    public static bool RememberTask(string path)
    {
        var enabled = Ops.TaskEnabled(path);
        // If the task's state cannot be read, nothing is recorded and the call still counts as
        // success.
        if (!enabled.HasValue)
            return true;
        return Remember(TaskKey(path), enabled.Value ? "on" : "off");
    }

    public static bool RestoreTask(string path, bool fallbackOn)
    {
        // Only a record of exactly "on" enables the task; with no record, fallbackOn decides.
        var on = TryGet(TaskKey(path), out var rec) ? rec == "on" : fallbackOn;
        var ok = Ops.SetTaskEnabled(path, on);
        if (ok)
            Forget(TaskKey(path));
        return ok;
    }

    public static bool RememberRaw(string key, string value) => Remember("raw:" + key, value);

    public static string RawOrDefault(string key, string fallback)
    {
        if (!TryGet("raw:" + key, out var value))
            return fallback;
        return value!;
    }

    public static void ForgetRaw(string key) => Forget("raw:" + key);

    // Null, если файл есть, но прочитать его не вышло или папка данных подменена ссылкой: такое не перезаписывается.
    static Dictionary<string, string>? Load()
    {
        // Keys are case-insensitive, so keys differing only in case share one record.
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            // A missing file gives an empty map, not null, so the first Remember can create the
            // file.
            if (!File.Exists(FilePath))
                return map;
            if ((new DirectoryInfo(Dir).Attributes & FileAttributes.ReparsePoint) != 0)
                return null;
            foreach (var line in File.ReadAllLines(FilePath))
            {
                // Each line is split at its first tab; lines with no tab or a leading tab are
                // skipped, and a later duplicate key wins.
                var tab = line.IndexOf('\t');
                if (tab > 0)
                    map[Uri.UnescapeDataString(line.Substring(0, tab))] = Uri.UnescapeDataString(line.Substring(tab + 1));
            }
        }
        catch
        {
            return null;
        }

        return map;
    }

    static bool Save(Dictionary<string, string> map)
    {
        try
        {
            EnsureDir();
            // Nothing is written until the folder's permissions were set, so the record cannot end
            // up in a folder others can change.
            if (!_secured)
                return false;
            var lines = new List<string>();
            foreach (var kv in map)
                lines.Add(Uri.EscapeDataString(kv.Key) + "\t" + Uri.EscapeDataString(kv.Value));
            var tmp = FilePath + ".tmp";
            File.WriteAllLines(tmp, lines);
            // File.Replace needs an existing target, so the first save moves the temp file
            // instead.
            if (File.Exists(FilePath))
                File.Replace(tmp, FilePath, null);
            else
                File.Move(tmp, FilePath);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Creates the folder and hardens it once per process; a folder that is a reparse point is
    /// never marked secured.
    /// </summary>
    static void EnsureDir()
    {
        Directory.CreateDirectory(Dir);
        if (_secured)
            return;
        try
        {
            if ((new DirectoryInfo(Dir).Attributes & FileAttributes.ReparsePoint) != 0)
            {
                _secured = false;
                return;
            }
        }
        catch
        {
            _secured = false;
            return;
        }

        _secured = Harden(Dir);
    }

    /// <summary>
    /// The first icacls call gives ownership to the Administrators group, and its result is
    /// ignored. The second removes inherited entries, grants full control to Administrators and
    /// SYSTEM and read/execute to Users, inherited by files and subfolders; only its result counts.
    /// Each call has a 30-second limit.
    /// </summary>
    static bool Harden(string path)
    {
        try
        {
            if ((new DirectoryInfo(path).Attributes & FileAttributes.ReparsePoint) != 0)
                return false;
        }
        catch
        {
            return false;
        }

        Ops.Run("icacls.exe", "\"" + path + "\" /setowner *S-1-5-32-544 /C", 30000);
        return Ops.Run("icacls.exe", "\"" + path + "\" /inheritance:r /grant:r *S-1-5-32-544:(OI)(CI)F /grant:r *S-1-5-18:(OI)(CI)F /grant:r *S-1-5-32-545:(OI)(CI)RX", 30000).Ok;
    }

    /// <summary>
    /// Returns the folder only when its permissions were set, otherwise null.
    /// </summary>
    public static string? SecuredDirOrNull()
    {
        lock (Gate)
        {
            try
            {
                EnsureDir();
            }
            catch
            {
                return null;
            }

            return _secured ? Dir : null;
        }
    }

    /// <summary>
    /// Creates and hardens each part in turn. For ("updates", "auto") that means the data folder's
    /// "updates", then "updates\auto". Any failure gives null. Harden runs again on every call
    /// because subfolder results are not cached.
    /// </summary>
    public static string? SecuredSubdirOrNull(params string[] parts)
    {
        lock (Gate)
        {
            try
            {
                EnsureDir();
                if (!_secured)
                    return null;
                var dir = Dir;
                foreach (var part in parts)
                {
                    dir = Path.Combine(dir, part);
                    Directory.CreateDirectory(dir);
                    if (!Harden(dir))
                        return null;
                }

                return dir;
            }
            catch
            {
                return null;
            }
        }
    }
}
