/*
 * Keeps a small persistent map of original settings so that later changes can be undone. Keys and
 * values are URI-escaped and written as tab-separated lines to original.txt in a ProgramData
 * folder. Typed helpers build keys with reg:, task: or raw: prefixes and encode values as dword:,
 * str:, absent, on or off. Restore methods apply a record and then forget it only if applying
 * worked. Every file operation runs under Gate. Writing is allowed only after EnsureDir has
 * hardened the folder. A folder that is a link, or a file that can't be read, is never
 * overwritten.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace JalsaNex
{
    internal static class Backup
    {
        /// <summary>
        /// Becomes true once the state folder has been hardened and then stays true for the rest of
        /// the process, letting EnsureDir skip further checks. Save refuses to write while it is
        /// false.
        /// </summary>
        private static bool _secured;

        private static string Dir
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "NORRORIO Privacy"); }
        }

        private static string FilePath
        {
            get { return Path.Combine(Dir, "original.txt"); }
        }

        // Возвращает false, если записать не удалось.
        public static bool Remember(string key, string value)
        {
            // An existing key is never overwritten, so the first recorded value, the one from
            // before any change, survives repeated calls. An unreadable file (Load returns null)
            // gives false instead of being replaced.
            lock (Gate)
            {
                Dictionary<string, string> map = Load();
                if (map == null) return false;
                if (map.ContainsKey(key)) return true;
                map[key] = value;
                return Save(map);
            }
        }

        /// <summary>
        /// Returns the folder path even when creating or hardening the folder failed. Callers that
        /// need the hardened folder use SecuredDirOrNull.
        /// </summary>
        public static string DataDir()
        {
            lock (Gate)
            {
                try { EnsureDir(); } catch { }
            }
            return Dir;
        }

        /// <summary>
        /// Only checks that a file can be created and deleted in the folder. It doesn't look at
        /// _secured, so true here doesn't mean that Save will succeed.
        /// </summary>
        public static bool Writable()
        {
            lock (Gate)
            {
                try
                {
                    EnsureDir();
                    string probe = Path.Combine(Dir, "write_probe.tmp");
                    File.WriteAllText(probe, "ok");
                    File.Delete(probe);
                    return true;
                }
                catch { return false; }
            }
        }


        public static bool TryGet(string key, out string value)
        {
            lock (Gate)
            {
                // An unreadable file is treated like an empty one, which gives false and a null
                // value.
                return (Load() ?? new Dictionary<string, string>()).TryGetValue(key, out value);
            }
        }

        public static void Forget(string key)
        {
            lock (Gate)
            {
                Dictionary<string, string> map = Load();
                // Rewrites the file only when the key was actually present.
                if (map != null && map.Remove(key)) Save(map);
            }
        }

        private static string RegKey(string root, string sub, string name)
        {
            // For root HKLM, sub SOFTWARE\X and name Y, the key is reg:HKLM\SOFTWARE\X\Y. Lookups
            // ignore case because Load's dictionary uses OrdinalIgnoreCase.
            return "reg:" + root + "\\" + sub + "\\" + name;
        }

        // Запоминает старое значение REG_DWORD. Если его не было совсем, фиксирует это,
        // чтобы при убирании можно было удалить значение, а не оставить чужое.
        public static bool RememberDword(string root, string sub, string name)
        {
            int? cur = Ops.GetDword(root, sub, name);
            // A value of 1 is stored as "dword:1" and a missing value as "absent". ApplyDwordRec
            // and ServiceStartOrDefault parse exactly these forms.
            return Remember(RegKey(root, sub, name), cur.HasValue ? "dword:" + cur.Value : "absent");
        }

        public static bool RestoreDword(string root, string sub, string name, int fallback)
        {
            string rec;
            // With a record, the original state is put back; with none, the fallback is written.
            // The record is forgotten only on success, so a failed restore can be tried again.
            bool ok = TryGet(RegKey(root, sub, name), out rec)
                ? ApplyDwordRec(root, sub, name, rec)
                : Ops.SetDword(root, sub, name, fallback);
            if (ok) Forget(RegKey(root, sub, name));
            return ok;
        }

        public static bool RestoreDwordOrDelete(string root, string sub, string name)
        {
            string rec;
            // Works like RestoreDword, except that with no record the value is deleted instead of
            // set.
            bool ok = TryGet(RegKey(root, sub, name), out rec)
                ? ApplyDwordRec(root, sub, name, rec)
                : Ops.DeleteValue(root, sub, name);
            if (ok) Forget(RegKey(root, sub, name));
            return ok;
        }

        private static bool ApplyDwordRec(string root, string sub, string name, string rec)
        {
            if (rec == "absent") return Ops.DeleteValue(root, sub, name);
            int v;
            // A record that isn't "absent" and doesn't parse as dword: followed by an integer
            // yields false, and the record stays.
            return rec.StartsWith("dword:") && int.TryParse(rec.Substring(6), out v) && Ops.SetDword(root, sub, name, v);
        }

        // То же для строкового значения.
        public static bool RememberString(string root, string sub, string name)
        {
            string cur = Ops.GetString(root, sub, name);
            // The value is escaped here and escaped again by Save, and Load and TryRestoreString
            // undo both layers. For example, "a b" is recorded as str:a%20b.
            return Remember(RegKey(root, sub, name), cur == null ? "absent" : "str:" + Uri.EscapeDataString(cur));
        }

        public static bool TryRestoreString(string root, string sub, string name)
        {
            string rec;
            // Without a record nothing is changed and false is returned, unlike the DWORD
            // restores, which fall back.
            if (!TryGet(RegKey(root, sub, name), out rec)) return false;
            bool ok = rec == "absent" ? Ops.DeleteValue(root, sub, name)
                : rec.StartsWith("str:") && Ops.SetStringValue(root, sub, name, Uri.UnescapeDataString(rec.Substring(4)));
            if (ok) Forget(RegKey(root, sub, name));
            return ok;
        }

        private static string SvcSub(string name)
        {
            return @"SYSTEM\CurrentControlSet\Services\" + name;
        }

        // Запоминает Start сервиса.
        public static bool RememberServiceStart(string name)
        {
            return RememberDword("HKLM", SvcSub(name), "Start");
        }

        public static int ServiceStartOrDefault(string name, int fallback)
        {
            string rec;
            int v;
            // Only recorded values from 2 to 4 (automatic, manual, disabled) are returned. Absent,
            // 0, 1, out-of-range or unparsable records give the fallback.
            return TryGet(RegKey("HKLM", SvcSub(name), "Start"), out rec)
                && rec.StartsWith("dword:") && int.TryParse(rec.Substring(6), out v)
                && v >= 2 && v <= 4 ? v : fallback;
        }

        public static void ForgetServiceStart(string name)
        {
            Forget(RegKey("HKLM", SvcSub(name), "Start"));
        }

        private static string TaskKey(string path)
        {
            return "task:" + path;
        }

        public static bool RememberTask(string path)
        {
            bool? cur = Ops.TaskEnabled(path);
            // When the task's state can't be read, nothing is recorded and true is returned.
            // RestoreTask then uses its fallback.
            if (!cur.HasValue) return true;
            return Remember(TaskKey(path), cur.Value ? "on" : "off");
        }

        public static bool RestoreTask(string path, bool fallbackOn)
        {
            string rec;
            // Any recorded value other than "on" restores the task as disabled.
            bool want = TryGet(TaskKey(path), out rec) ? rec == "on" : fallbackOn;
            bool ok = Ops.SetTaskEnabled(path, want);
            if (ok) Forget(TaskKey(path));
            return ok;
        }

        // Произвольная строка под нашим ключом.
        public static bool RememberRaw(string key, string value)
        {
            // The raw: prefix keeps these keys apart from the reg: and task: records in the same
            // file.
            return Remember("raw:" + key, value);
        }

        public static string RawOrDefault(string key, string fallback)
        {
            string v;
            return TryGet("raw:" + key, out v) ? v : fallback;
        }

        public static void ForgetRaw(string key)
        {
            Forget("raw:" + key);
        }

        // Null, если файл есть, но прочитать его не вышло или папка подменена ссылкой: такое не перезаписывается.
        private static Dictionary<string, string> Load()
        {
            // A missing file gives an empty map, while a reparse-point folder or any read error
            // gives null. Keys compare without regard to case.
            var m = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                if (!File.Exists(FilePath)) return m;
                if ((new DirectoryInfo(Dir).Attributes & FileAttributes.ReparsePoint) != 0) return null;
                foreach (string line in File.ReadAllLines(FilePath))
                {
                    int tab = line.IndexOf('\t');
                    // Lines without a tab, or starting with one, are dropped. If a key appears
                    // twice, the later line wins.
                    if (tab > 0) m[Uri.UnescapeDataString(line.Substring(0, tab))] = Uri.UnescapeDataString(line.Substring(tab + 1));
                }
            }
            catch { return null; }
            return m;
        }

        private static bool Save(Dictionary<string, string> map)
        {
            try
            {
                EnsureDir();
                // Nothing is written unless the folder has been hardened, so in that case Remember
                // returns false.
                if (!_secured) return false;
                List<string> lines = new List<string>();
                foreach (KeyValuePair<string, string> kv in map)
                    lines.Add(Uri.EscapeDataString(kv.Key) + "\t" + Uri.EscapeDataString(kv.Value));
                // The new content goes to a temporary file first, which then replaces the real
                // file or becomes it. An interrupted write therefore leaves the previous file
                // intact.
                string tmp = FilePath + ".tmp";
                File.WriteAllLines(tmp, lines);
                if (File.Exists(FilePath)) File.Replace(tmp, FilePath, null);
                else File.Move(tmp, FilePath);
                return true;
            }
            catch { return false; }
        }

        private static void EnsureDir()
        {
            Directory.CreateDirectory(Dir);
            // Hardening runs once per process. A failed attempt leaves _secured false, so the next
            // call tries again.
            if (_secured) return;
            try
            {
                DirectoryInfo di = new DirectoryInfo(Dir);
                // A folder that is a reparse point is never hardened or written to.
                if ((di.Attributes & FileAttributes.ReparsePoint) != 0) { _secured = false; return; }
            }
            catch { _secured = false; return; }
            _secured = Harden(Dir);
        }

        // Только для папок, которые создаем сами. Хозяином папки делается Administrators,
        // наследование снимается: полный доступ у Administrators и SYSTEM, чтение у Users.
        private static bool Harden(string path)
        {
            try
            {
                DirectoryInfo di = new DirectoryInfo(path);
                if ((di.Attributes & FileAttributes.ReparsePoint) != 0) return false;
            }
            catch { return false; }
            // The result of the owner change is ignored. Only the second icacls call, which
            // removes inherited entries and replaces the three grants, decides the return value.
            // (OI)(CI) carry the grants down to files and subfolders.
            Ops.Run("icacls.exe", "\"" + path + "\" /setowner *S-1-5-32-544 /C", 30000);
            return Ops.Run("icacls.exe", "\"" + path + "\" /inheritance:r"
                + " /grant:r *S-1-5-32-544:(OI)(CI)F"
                + " /grant:r *S-1-5-18:(OI)(CI)F"
                + " /grant:r *S-1-5-32-545:(OI)(CI)RX", 30000).Ok;
        }

        // Отдает папку состояния, только если EnsureDir смог закрыть ее правами. Null, если не вышло.
        public static string SecuredDirOrNull()
        {
            lock (Gate)
            {
                try { EnsureDir(); }
                catch { return null; }
                // Null means the folder could not be hardened, or creating it threw.
                return _secured ? Dir : null;
            }
        }

        // Создает вложенные папки под папкой состояния и закрывает каждую правами. Null, если прав не вышло.
        public static string SecuredSubdirOrNull(params string[] parts)
        {
            lock (Gate)
            {
                try
                {
                    EnsureDir();
                    if (!_secured) return null;
                    string path = Dir;
                    // Each level is created and hardened in turn: parts "a" and "b" harden Dir\a
                    // and then Dir\a\b. If one level fails, null is returned and the folders
                    // already made remain.
                    foreach (string p in parts)
                    {
                        path = Path.Combine(path, p);
                        Directory.CreateDirectory(path);
                        if (!Harden(path)) return null;
                    }
                    return path;
                }
                catch { return null; }
            }
        }

        /// <summary>
        /// Serializes all file access within this process. It doesn't coordinate with other
        /// processes that write the same file.
        /// </summary>
        private static readonly object Gate = new object();
    }
}
