/*
 * Wraps the Windows administration steps the rest of the program relies on: running system console
 * tools and decoding their output, reading and writing registry values, querying and changing
 * services, scheduled tasks and firewall rules, and editing per-application sensor consent for the
 * signed-in desktop user. Most public methods go through Run (for sc.exe, schtasks.exe and
 * netsh.exe) or through BaseKey and OpenRead for the registry, and they report failure as null,
 * false or -1 instead of throwing. The consent and user-registry helpers share one SID that is
 * resolved once per process. When the process runs under a different account than the console
 * user, that SID redirects their reads and writes from HKCU to HKEY_USERS\<sid>. Native calls find
 * that user's token through explorer processes, start programs with it, and list established TCP
 * connections with their owning processes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Xml;
using Microsoft.Win32;

namespace JalsaNex
{
    internal static class Ops
    {
        /// <summary>
        /// Picks the encoding for console output that is not valid UTF-8. It uses the current
        /// culture's OEM code page, or 866 if the culture cannot report one. If GetEncoding rejects
        /// the page, it looks up CodePagesEncodingProvider by name through reflection, registers
        /// its Instance and tries again, so the assembly needs no compile-time reference to that
        /// package. Any other failure falls back to Encoding.Default.
        /// </summary>
        private static System.Text.Encoding ResolveOem()
        {
            int cpno;
            try { cpno = System.Globalization.CultureInfo.CurrentCulture.TextInfo.OEMCodePage; }
            catch { cpno = 866; }
            try { return System.Text.Encoding.GetEncoding(cpno); } catch { }
            try
            {
                Type t = Type.GetType(
                    "System.Text.CodePagesEncodingProvider, System.Text.Encoding.CodePages");
                if (t != null)
                {
                    PropertyInfo p = t.GetProperty("Instance");
                    MethodInfo reg = typeof(System.Text.Encoding).GetMethod("RegisterProvider");
                    if (p != null && reg != null)
                    {
                        reg.Invoke(null, new object[] { p.GetValue(null, null) });
                        return System.Text.Encoding.GetEncoding(cpno);
                    }
                }
            }
            catch { }
            return System.Text.Encoding.Default;
        }
        /// <summary>
        /// The second constructor argument makes invalid byte sequences throw
        /// DecoderFallbackException instead of turning into replacement characters; DecodeConsole
        /// depends on that exception to detect non-UTF-8 output.
        /// </summary>
        private static readonly System.Text.Encoding StrictUtf8 =
            new UTF8Encoding(false, true);
        /// <summary>
        /// Computed once, when the class is first used, by the static field initializer.
        /// </summary>
        private static readonly System.Text.Encoding OemConsole = ResolveOem();
        /// <summary>
        /// Tries UTF-8 first and re-decodes the whole buffer with the OEM page only if strict
        /// decoding throws. Pure ASCII output gives the same text either way. A lone byte above
        /// 0x7F between ASCII bytes is not valid UTF-8, so such output goes the OEM route. Null or
        /// empty input returns "".
        /// </summary>
        private static string DecodeConsole(byte[] data)
        {
            if (data == null || data.Length == 0) return "";
            try { return StrictUtf8.GetString(data); }
            catch (DecoderFallbackException) { return OemConsole.GetString(data); }
        }

        /// <summary>
        /// Strips every double quote, so a value placed between quotes on a command line cannot end
        /// the quoted argument early; for example ab"c becomes abc, and null becomes "".
        /// </summary>
        private static string Arg(string value)
        {
            return (value ?? "").Replace("\"", "");
        }

        /// <summary>
        /// Bare names are looked up in the System folder and then in its WindowsPowerShell\v1.0
        /// subfolder; for example "sc.exe" becomes &lt;System&gt;\sc.exe. A name containing a
        /// slash, backslash or colon is returned unchanged. Null is returned when a bare name
        /// exists in neither folder, which Run reports as a missing tool instead of letting the
        /// process search PATH. If the folder lookup throws, the bare name is returned as is.
        /// </summary>
        internal static string SystemToolPath(string file)
        {
            if (string.IsNullOrEmpty(file)) return file;
            if (file.IndexOf('\\') >= 0 || file.IndexOf('/') >= 0 || file.IndexOf(':') >= 0)
                return file;
            try
            {
                string sys = Environment.GetFolderPath(Environment.SpecialFolder.System);
                if (string.IsNullOrEmpty(sys)) return file;
                string direct = Path.Combine(sys, file);
                if (File.Exists(direct)) return direct;
                string inPs = Path.Combine(sys, @"WindowsPowerShell\v1.0", file);
                if (File.Exists(inPs)) return inPs;
                return null;
            }
            catch { return file; }
        }

        /// <summary>
        /// Starts the tool with no shell and no window, with both streams redirected. It collects
        /// raw bytes instead of using the StreamReaders so that DecodeConsole can choose the
        /// encoding afterwards. ExitCode -1 means the tool was not found, the launch threw (its
        /// message goes in StdErr), or the process had not exited after the timeout.
        /// </summary>
        public static ProcResult Run(string file, string args, int timeoutMs = 60000)
        {
            var r = new ProcResult();
            string exe = SystemToolPath(file);
            if (exe == null)
            {
                r.ExitCode = -1;
                r.StdErr = "Системная утилита не найдена в System32: " + file;
                return r;
            }
            try
            {
                var psi = new ProcessStartInfo(exe, args);
                psi.UseShellExecute = false;
                psi.RedirectStandardOutput = true;
                psi.RedirectStandardError = true;
                psi.CreateNoWindow = true;
                using (Process p = Process.Start(psi))
                {
                    MemoryStream stdout = new MemoryStream();
                    MemoryStream stderr = new MemoryStream();
                    // Both pipes are drained asynchronously before waiting. Otherwise a child that
                    // fills one pipe buffer would block on its write while this method blocks
                    // waiting for it to exit.
                    var readOut = p.StandardOutput.BaseStream.CopyToAsync(stdout);
                    var readErr = p.StandardError.BaseStream.CopyToAsync(stderr);
                    // On timeout the process is killed. On normal exit the parameterless
                    // WaitForExit is called as well, which with redirected streams also waits for
                    // them to reach end of file.
                    if (!p.WaitForExit(timeoutMs))
                        { try { p.Kill(); } catch { } }
                    else
                        { try { p.WaitForExit(); } catch { } }
                    // Gives the copy tasks up to five seconds. Bytes not copied by then are
                    // missing from the result, and errors from the tasks are ignored.
                    try { System.Threading.Tasks.Task.WaitAll(new[] { readOut, readErr }, 5000); } catch { }
                    // Reading ExitCode on a process that has not exited throws, so a process that
                    // is still running (for example after a failed Kill) is reported as -1.
                    r.ExitCode = p.HasExited ? p.ExitCode : -1;
                    r.StdOut = DecodeConsole(stdout.ToArray());
                    r.StdErr = DecodeConsole(stderr.ToArray());
                }
            }
            catch (Exception ex)
            {
                r.ExitCode = -1;
                r.StdErr = ex.Message;
            }
            return r;
        }

        /// <summary>
        /// Returns null when the key or value is missing, or when the value cannot be converted.
        /// Convert.ToInt32 also accepts numeric strings, so a REG_SZ of "3" gives 3, while "abc" or
        /// a QWORD above int.MaxValue gives null.
        /// </summary>
        public static int? GetDword(string root, string sub, string name)
        {
            using (RegistryKey k = OpenRead(root, sub))
            {
                if (k == null) return null;
                object o = k.GetValue(name);
                if (o == null) return null;
                try { return Convert.ToInt32(o); } catch { return null; }
            }
        }
        /// <summary>
        /// Returns null for a missing key or value and for any value that is not a string, such as
        /// a DWORD.
        /// </summary>
        public static string GetString(string root, string sub, string name)
        {
            using (RegistryKey k = OpenRead(root, sub))
            {
                if (k == null) return null;
                return k.GetValue(name) as string;
            }
        }
        /// <summary>
        /// CreateSubKey opens the path or creates it, including any missing intermediate keys.
        /// Access denied and every other exception become false.
        /// </summary>
        public static bool SetDword(string root, string sub, string name, int value)
        {
            try
            {
                using (RegistryKey k = BaseKey(root).CreateSubKey(sub))
                {
                    if (k == null) return false;
                    k.SetValue(name, value, RegistryValueKind.DWord);
                    return true;
                }
            }
            catch { return false; }
        }
        /// <summary>
        /// Same open-or-create and error handling as SetDword, but stores the value as REG_SZ.
        /// </summary>
        public static bool SetStringValue(string root, string sub, string name, string value)
        {
            try
            {
                using (RegistryKey k = BaseKey(root).CreateSubKey(sub))
                {
                    if (k == null) return false;
                    k.SetValue(name, value, RegistryValueKind.String);
                    return true;
                }
            }
            catch { return false; }
        }
        /// <summary>
        /// A missing key or a missing value both count as success, because the false argument stops
        /// DeleteValue from throwing on a missing value. Only an exception, such as access denied,
        /// gives false.
        /// </summary>
        public static bool DeleteValue(string root, string sub, string name)
        {
            try
            {
                using (RegistryKey k = BaseKey(root).OpenSubKey(sub, true))
                {
                    if (k == null) return true;
                    k.DeleteValue(name, false);
                    return true;
                }
            }
            catch { return false; }
        }
        /// <summary>
        /// Removes the key together with all of its subkeys. A missing key counts as success
        /// because throwOnMissingSubKey is false.
        /// </summary>
        public static bool DeleteKeyTree(string root, string sub)
        {
            try { BaseKey(root).DeleteSubKeyTree(sub, false); return true; }
            catch { return false; }
        }
        /// <summary>
        /// Also returns false when the key exists but cannot be opened, because OpenRead turns
        /// every exception into null.
        /// </summary>
        public static bool KeyExists(string root, string sub)
        {
            using (RegistryKey k = OpenRead(root, sub)) return k != null;
        }
        /// <summary>
        /// Returns an empty array when the key is missing or cannot be opened.
        /// </summary>
        public static string[] SubKeyNames(string root, string sub)
        {
            using (RegistryKey k = OpenRead(root, sub))
                return k == null ? new string[0] : k.GetSubKeyNames();
        }
        /// <summary>
        /// Unlike SubKeyNames, this also catches errors raised during enumeration and returns an
        /// empty array for them.
        /// </summary>
        public static string[] ValueNames(string root, string sub)
        {
            using (RegistryKey k = OpenRead(root, sub))
            {
                try { return k == null ? new string[0] : k.GetValueNames(); }
                catch { return new string[0]; }
            }
        }
        /// <summary>
        /// Opens the key read-only. Any exception becomes null, so readers treat an unreadable key
        /// as absent. The caller owns and disposes the returned key.
        /// </summary>
        private static RegistryKey OpenRead(string root, string sub)
        {
            try { return BaseKey(root).OpenSubKey(sub, false); }
            catch { return null; }
        }
        /// <summary>
        /// Root names are compared case-insensitively. "HKLM" uses the 64-bit view, so a 32-bit
        /// process still reaches the native keys instead of the redirected WOW6432Node ones.
        /// "HKLM32" selects the 32-bit view explicitly. "HKCU" and any unrecognized name open the
        /// current user hive.
        /// </summary>
        private static RegistryKey BaseKey(string root)
        {
            switch (root.ToUpperInvariant())
            {
                case "HKLM":
                    return RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                case "HKCU":
                    return RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Default);
                case "HKLM32":
                    return RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
                default:
                    return RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Default);
            }
        }

        /// <summary>
        /// Other covers output that shows neither RUNNING nor STOPPED (for example pending states)
        /// and failed queries for services whose registry key exists.
        /// </summary>
        public enum SvcState { Missing, Running, Stopped, Other }

        /// <summary>
        /// Parses the text of sc query instead of using ServiceController. A failed query with exit
        /// code 1060, or one for a name with no key under Services, counts as Missing; any other
        /// failure gives Other. On success RUNNING is checked before STOPPED.
        /// </summary>
        public static SvcState ServiceStatus(string name)
        {
            ProcResult r = Run("sc.exe", "query \"" + Arg(name) + "\"", 15000);
            if (!r.Ok)
            {
                if (r.ExitCode == 1060) return SvcState.Missing;
                if (!KeyExists("HKLM", @"SYSTEM\CurrentControlSet\Services\" + name))
                    return SvcState.Missing;
                return SvcState.Other;
            }
            string o = (r.StdOut ?? "");
            if (o.IndexOf("RUNNING", StringComparison.OrdinalIgnoreCase) >= 0) return SvcState.Running;
            if (o.IndexOf("STOPPED", StringComparison.OrdinalIgnoreCase) >= 0) return SvcState.Stopped;
            return SvcState.Other;
        }
        /// <summary>
        /// Reads the Start DWORD from the service's key. Returns null if the service or the value
        /// is missing. EnableService interprets 2 and 4 from these values.
        /// </summary>
        public static int? ServiceStartType(string name)
        {
            return GetDword("HKLM", @"SYSTEM\CurrentControlSet\Services\" + name, "Start");
        }
        /// <summary>
        /// Matches service key names by prefix, ignoring case, and sorts the result the same way.
        /// An empty prefix matches every service.
        /// </summary>
        public static List<string> ServicesByPrefix(string prefix)
        {
            var res = new List<string>();
            foreach (string n in SubKeyNames("HKLM", @"SYSTEM\CurrentControlSet\Services"))
                if (n.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) res.Add(n);
            res.Sort(StringComparer.OrdinalIgnoreCase);
            return res;
        }

        /// <summary>
        /// The result of the stop call is ignored, so a failed stop (for example on a service that
        /// is already stopped) does not change the return value. Only the config call decides it.
        /// The space after "start=" is part of sc's argument syntax.
        /// </summary>
        public static bool StopAndDisableService(string name)
        {
            bool ok = true;
            Run("sc.exe", "stop \"" + Arg(name) + "\"", 60000);
            if (!Run("sc.exe", "config \"" + Arg(name) + "\" start= disabled", 60000).Ok) ok = false;
            return ok;
        }
        /// <summary>
        /// Maps 4 to disabled and 2 to auto; any other value, including 3, maps to demand. For
        /// example, 3 gives config "X" start= demand and no start call. Only auto services are
        /// started immediately, and the outcome of that start does not affect the returned value.
        /// </summary>
        public static bool EnableService(string name, int startType)
        {
            string mode;
            switch (startType) { case 4: mode = "disabled"; break; case 2: mode = "auto"; break; default: mode = "demand"; break; }
            var r = Run("sc.exe", "config \"" + Arg(name) + "\" start= " + mode, 60000);
            if (startType == 2) Run("sc.exe", "start \"" + Arg(name) + "\"", 60000);
            return r.Ok;
        }

        /// <summary>
        /// Returns null when the query fails, for example when the task does not exist. The output
        /// is cut at the first '&lt;' so that any text before the XML is dropped. If no
        /// Settings/Enabled element is present, or the XML does not parse, the task is treated as
        /// enabled.
        /// </summary>
        public static bool? TaskEnabled(string fullPath)
        {
            ProcResult r = Run("schtasks.exe",
                "/Query /TN \"" + Arg(fullPath) + "\" /XML", 60000);
            if (!r.Ok) return null;
            string x = r.StdOut ?? "";
            int start = x.IndexOf('<');
            if (start < 0) return null;
            try
            {
                var doc = new XmlDocument();
                doc.LoadXml(x.Substring(start));
                foreach (XmlNode n in doc.GetElementsByTagName("Enabled"))
                {
                    // Enabled elements can also appear under other parents, such as triggers, so
                    // only the one directly under Settings decides the result. Any text other than
                    // "false", ignoring case and spaces, means enabled.
                    if (n.ParentNode != null && n.ParentNode.LocalName == "Settings")
                        return !string.Equals((n.InnerText ?? "").Trim(), "false",
                            StringComparison.OrdinalIgnoreCase);
                }
                return true;
            }
            catch { return true; }
        }
        /// <summary>
        /// Returns true only when schtasks exits with code 0.
        /// </summary>
        public static bool SetTaskEnabled(string fullPath, bool enabled)
        {
            return Run("schtasks.exe",
                "/Change /TN \"" + Arg(fullPath) + "\" /" + (enabled ? "ENABLE" : "DISABLE"), 60000).Ok;
        }
        /// <summary>
        /// Uses the Task Scheduler COM object through late binding, so no interop assembly is
        /// needed. Connect with no arguments targets the local machine. If GetFolder throws (for
        /// example when the folder does not exist), an empty list is returned. Other errors keep
        /// whatever was collected so far. The result is sorted ignoring case.
        /// </summary>
        public static List<string> TasksInFolder(string folderPath)
        {
            var res = new List<string>();
            try
            {
                Type t = Type.GetTypeFromProgID("Schedule.Service");
                if (t == null) return res;
                object svc = Activator.CreateInstance(t);
                // Connect has to succeed before GetFolder can be called on the service object.
                t.InvokeMember("Connect", BindingFlags.InvokeMethod, null, svc, new object[0]);
                object folder;
                try { folder = t.InvokeMember("GetFolder", BindingFlags.InvokeMethod, null, svc, new object[] { folderPath }); }
                catch { return res; }
                CollectTasks(folder, res);
            }
            catch { }
            res.Sort(StringComparer.OrdinalIgnoreCase);
            return res;
        }

        /// <summary>
        /// Looks only at the root folder, not its subfolders. Root task names come without a
        /// leading backslash, so one is added to form full paths like those CollectTasks gathers
        /// from Path; for example Foo becomes \Foo.
        /// </summary>
        public static List<string> TasksInRootByPrefix(string prefix)
        {
            var res = new List<string>();
            try
            {
                Type t = Type.GetTypeFromProgID("Schedule.Service");
                if (t == null) return res;
                object svc = Activator.CreateInstance(t);
                t.InvokeMember("Connect", BindingFlags.InvokeMethod, null, svc, new object[0]);
                object root = t.InvokeMember("GetFolder", BindingFlags.InvokeMethod, null, svc,
                    new object[] { "\\" });
                object tasks = root.GetType().InvokeMember("GetTasks", BindingFlags.InvokeMethod, null,
                    root, new object[] { 1 });
                Type tt = tasks.GetType();
                int cnt = Convert.ToInt32(tt.InvokeMember("Count", BindingFlags.GetProperty, null, tasks, null));
                // COM collections here are indexed from 1 through Count inclusive.
                for (int i = 1; i <= cnt; i++)
                {
                    object tk = tt.InvokeMember("Item", BindingFlags.GetProperty, null, tasks, new object[] { i });
                    object nm = tk.GetType().InvokeMember("Name", BindingFlags.GetProperty, null, tk, null);
                    string s = nm as string;
                    if (!string.IsNullOrEmpty(s) && s.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                        res.Add("\\" + s);
                }
            }
            catch { }
            res.Sort(StringComparer.OrdinalIgnoreCase);
            return res;
        }
        /// <summary>
        /// Walks depth-first: it adds the full Path of each task in the folder, then recurses into
        /// every subfolder. The two halves have separate catches, so a failed task listing still
        /// lets subfolders be visited, and the reverse.
        /// </summary>
        private static void CollectTasks(object taskFolder, List<string> res)
        {
            Type ft = taskFolder.GetType();
            try
            {
                object tasks = ft.InvokeMember("GetTasks", BindingFlags.InvokeMethod, null, taskFolder, new object[] { 1 });
                Type tt = tasks.GetType();
                int cnt = Convert.ToInt32(tt.InvokeMember("Count", BindingFlags.GetProperty, null, tasks, null));
                for (int i = 1; i <= cnt; i++)
                {
                    object tk = tt.InvokeMember("Item", BindingFlags.GetProperty, null, tasks, new object[] { i });
                    object path = tk.GetType().InvokeMember("Path", BindingFlags.GetProperty, null, tk, null);
                    string s = path as string;
                    if (!string.IsNullOrEmpty(s)) res.Add(s);
                }
            }
            catch { }
            try
            {
                object subs = ft.InvokeMember("GetFolders", BindingFlags.InvokeMethod, null, taskFolder, new object[] { 0 });
                Type st = subs.GetType();
                int cnt = Convert.ToInt32(st.InvokeMember("Count", BindingFlags.GetProperty, null, subs, null));
                for (int i = 1; i <= cnt; i++)
                {
                    object sf = st.InvokeMember("Item", BindingFlags.GetProperty, null, subs, new object[] { i });
                    CollectTasks(sf, res);
                }
            }
            catch { }
        }

        /// <summary>
        /// Adds two block rules with the same name, outbound first and then inbound, both for every
        /// profile. If the inbound rule fails, the outbound one is removed by name so that no
        /// one-way block is left behind. On failure, error holds the first line of netsh output
        /// together with its exit code.
        /// </summary>
        public static bool FirewallBlock(string ruleName, string programPath, out string error)
        {
            error = null;
            ProcResult outR = Run("netsh.exe",
                "advfirewall firewall add rule name=\"" + Arg(ruleName) + "\" dir=out action=block program=\"" + Arg(programPath) + "\" enable=yes profile=any", 60000);
            if (!outR.Ok) { error = FirewallError(outR); return false; }
            ProcResult inR = Run("netsh.exe",
                "advfirewall firewall add rule name=\"" + Arg(ruleName) + "\" dir=in action=block program=\"" + Arg(programPath) + "\" enable=yes profile=any", 60000);
            if (!inR.Ok)
            {
                error = FirewallError(inR);
                // Deleting by name removes every rule with that name, including any existing rule
                // that happened to share it.
                FirewallRemove(ruleName);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Uses stderr when it has text and stdout otherwise, then keeps the first non-blank line.
        /// For example, output "\r\nAccess is denied.\r\n" with exit code 1 becomes "Access is
        /// denied. (netsh: код 1)". With no text at all, only the code is returned.
        /// </summary>
        private static string FirewallError(ProcResult r)
        {
            string text = (r.StdErr ?? "").Trim();
            if (text.Length == 0) text = (r.StdOut ?? "").Trim();
            string first = "";
            foreach (string line in text.Replace("\r", "").Split('\n'))
            {
                string t = line.Trim();
                if (t.Length > 0) { first = t; break; }
            }
            if (first.Length == 0) return "netsh: код " + r.ExitCode;
            return first + " (netsh: код " + r.ExitCode + ")";
        }

        /// <summary>
        /// Deletes every rule that has this name. Returns true only when netsh exits with 0.
        /// </summary>
        public static bool FirewallRemove(string ruleName)
        {
            return Run("netsh.exe",
                "advfirewall firewall delete rule name=\"" + Arg(ruleName) + "\"", 60000).Ok;
        }
        /// <summary>
        /// True only when show rule succeeds and its output contains the name, compared ignoring
        /// case.
        /// </summary>
        public static bool FirewallRuleExists(string ruleName)
        {
            ProcResult r = Run("netsh.exe",
                "advfirewall firewall show rule name=\"" + Arg(ruleName) + "\"", 60000);
            return r.Ok && r.StdOut.IndexOf(ruleName, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// The flag is set before the lookup runs, so a failed lookup is not repeated. The two
        /// fields are not synchronized between threads.
        /// </summary>
        private static bool _consentResolved = false;
        private static string _consentSid = null;

        /// <summary>
        /// Returns the console user's SID only when it differs from this process's own user, for
        /// example when the program was elevated with another administrator's credentials. Per-user
        /// writes then reach that user's hive instead of the elevated account's HKCU. Null means
        /// HKCU is already the right hive or the console user could not be found.
        /// </summary>
        private static string ConsentSid()
        {
            if (_consentResolved) return _consentSid;
            _consentResolved = true;
            try
            {
                SecurityIdentifier cur = WindowsIdentity.GetCurrent().User;
                string curSid = cur == null ? null : cur.Value;
                string inter = InteractiveUserSid();
                _consentSid = (inter != null
                               && !string.Equals(inter, curSid, StringComparison.OrdinalIgnoreCase))
                    ? inter : null;
            }
            catch { _consentSid = null; }
            return _consentSid;
        }

        /// <summary>
        /// Builds a path under ConsentBase with every backslash in the exe path replaced by '#'.
        /// For example, webcam and C:\Apps\x.exe give ...\webcam\NonPackaged\C:#Apps#x.exe.
        /// </summary>
        private static string ConsentSub(string cap, string exePath)
        {
            return ConsentBase + @"\" + cap + @"\NonPackaged\" + exePath.Replace("\\", "#");
        }

        /// <summary>
        /// Applies the same value to each entry in SensorCaps; passing null deletes each entry
        /// instead.
        /// </summary>
        public static void SetSensorConsent(string exePath, string value)
        {
            foreach (string cap in SensorCaps)
                SetSensorConsentOne(exePath, cap, value);
        }

        /// <summary>
        /// Reads from HKEY_USERS\&lt;sid&gt;\sub when ConsentSid returns a SID, and from HKCU
        /// otherwise. Only exceptions fall back to HKCU. A missing key in the other user's hive
        /// gives null, with no fallback.
        /// </summary>
        public static string UserGetString(string sub, string name)
        {
            string sid = ConsentSid();
            if (sid == null) return GetString("HKCU", sub, name);
            try
            {
                using (RegistryKey hu = RegistryKey.OpenBaseKey(RegistryHive.Users, RegistryView.Default))
                using (RegistryKey k = hu.OpenSubKey(sid + "\\" + sub, false))
                    return k == null ? null : k.GetValue(name) as string;
            }
            catch { return GetString("HKCU", sub, name); }
        }

        /// <summary>
        /// Uses the same routing as UserGetString. If writing to the other user's hive throws, the
        /// value is written to this process's own HKCU instead.
        /// </summary>
        public static bool UserSetString(string sub, string name, string value)
        {
            string sid = ConsentSid();
            if (sid == null) return SetStringValue("HKCU", sub, name, value);
            try
            {
                using (RegistryKey hu = RegistryKey.OpenBaseKey(RegistryHive.Users, RegistryView.Default))
                using (RegistryKey k = hu.CreateSubKey(sid + "\\" + sub))
                {
                    if (k == null) return false;
                    k.SetValue(name, value, RegistryValueKind.String);
                    return true;
                }
            }
            catch { return SetStringValue("HKCU", sub, name, value); }
        }

        /// <summary>
        /// A missing key counts as success, matching DeleteValue. Only an exception triggers the
        /// fallback to HKCU.
        /// </summary>
        public static bool UserDeleteValue(string sub, string name)
        {
            string sid = ConsentSid();
            if (sid == null) return DeleteValue("HKCU", sub, name);
            try
            {
                using (RegistryKey hu = RegistryKey.OpenBaseKey(RegistryHive.Users, RegistryView.Default))
                using (RegistryKey k = hu.OpenSubKey(sid + "\\" + sub, true))
                {
                    if (k == null) return true;
                    k.DeleteValue(name, false);
                    return true;
                }
            }
            catch { return DeleteValue("HKCU", sub, name); }
        }
        /// <summary>
        /// Used by SetSensorConsent. RemoveSensorConsent uses its own longer list.
        /// </summary>
        public static readonly string[] SensorCaps = { "microphone", "webcam", "location" };

        /// <summary>
        /// A null value removes the whole per-application key tree; any other value is stored as
        /// the string named "Value" in that key. Errors in the other user's hive fall back to HKCU.
        /// No result is reported to the caller.
        /// </summary>
        public static void SetSensorConsentOne(string exePath, string cap, string value)
        {
            string sid = ConsentSid();
            string sub = ConsentSub(cap, exePath);
            if (value == null)
            {
                if (sid == null) { DeleteKeyTree("HKCU", sub); return; }
                try
                {
                    using (RegistryKey hu = RegistryKey.OpenBaseKey(RegistryHive.Users, RegistryView.Default))
                        hu.DeleteSubKeyTree(sid + "\\" + sub, false);
                }
                catch { DeleteKeyTree("HKCU", sub); }
                return;
            }
            if (sid == null) { SetStringValue("HKCU", sub, "Value", value); return; }
            try
            {
                using (RegistryKey hu = RegistryKey.OpenBaseKey(RegistryHive.Users, RegistryView.Default))
                using (RegistryKey k = hu.CreateSubKey(sid + "\\" + sub))
                {
                    if (k != null) k.SetValue("Value", value, RegistryValueKind.String);
                }
            }
            catch { SetStringValue("HKCU", sub, "Value", value); }
        }
        /// <summary>
        /// Returns null when the key or the Value entry is absent, or when Value is not a string.
        /// </summary>
        public static string SensorConsentValue(string exePath, string cap)
        {
            string sub = ConsentSub(cap, exePath);
            string sid = ConsentSid();
            if (sid == null) return GetString("HKCU", sub, "Value");
            try
            {
                using (RegistryKey hu = RegistryKey.OpenBaseKey(RegistryHive.Users, RegistryView.Default))
                using (RegistryKey k = hu.OpenSubKey(sid + "\\" + sub, false))
                    return k == null ? null : k.GetValue("Value") as string;
            }
            catch { return GetString("HKCU", sub, "Value"); }
        }
        /// <summary>
        /// Clears five capabilities, including contacts and appDiagnostics, which SensorCaps does
        /// not list.
        /// </summary>
        public static void RemoveSensorConsent(string exePath)
        {
            string sid = ConsentSid();
            string[] caps = { "microphone", "webcam", "location", "contacts", "appDiagnostics" };
            foreach (string cap in caps)
            {
                string sub = ConsentSub(cap, exePath);
                if (sid == null) { DeleteKeyTree("HKCU", sub); continue; }
                try
                {
                    using (RegistryKey hu = RegistryKey.OpenBaseKey(RegistryHive.Users, RegistryView.Default))
                        hu.DeleteSubKeyTree(sid + "\\" + sub, false);
                }
                catch { DeleteKeyTree("HKCU", sub); }
            }
        }

        /// <summary>
        /// Relative path inside a user hive, either HKCU or HKEY_USERS\&lt;sid&gt;.
        /// </summary>
        private const string ConsentBase =
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore";

        [DllImport("kernel32.dll")] private static extern uint WTSGetActiveConsoleSessionId();
        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool DuplicateTokenEx(IntPtr hExistingToken, uint dwDesiredAccess,
            IntPtr lpTokenAttributes, int impersonationLevel, int tokenType, out IntPtr phNewToken);
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool CreateProcessWithTokenW(IntPtr hToken, int dwLogonFlags,
            string lpApplicationName, string lpCommandLine, int dwCreationFlags,
            IntPtr lpEnvironment, string lpCurrentDirectory, ref STARTUPINFO lpStartupInfo,
            out PROCESS_INFORMATION lpProcessInformation);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr OpenProcess(int access, bool inherit, int pid);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr h);
        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool OpenProcessToken(IntPtr proc, int access, out IntPtr token);
        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool GetTokenInformation(IntPtr token, int cls, IntPtr info, int len, out int retlen);
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool ConvertSidToStringSid(IntPtr sid, out string str);

        /// <summary>
        /// Field order and types must match the Win32 layout, because cb is set from Marshal.SizeOf
        /// and the struct is passed by reference.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct STARTUPINFO
        {
            public int cb; public string lpReserved; public string lpDesktop; public string lpTitle;
            public int dwX; public int dwY; public int dwXSize; public int dwYSize;
            public int dwXCountChars; public int dwYCountChars; public int dwFillAttribute;
            public int dwFlags; public short wShowWindow; public short cbReserved2;
            public IntPtr lpReserved2; public IntPtr hStdInput; public IntPtr hStdOutput; public IntPtr hStdError;
        }
        [StructLayout(LayoutKind.Sequential)]
        private struct PROCESS_INFORMATION
        {
            public IntPtr hProcess; public IntPtr hThread; public int dwProcessId; public int dwThreadId;
        }

        /// <summary>
        /// Returns the explorer processes in the active console session. If the session id cannot
        /// be read or no explorer matches it, every explorer found is returned instead.
        /// WTSGetActiveConsoleSessionId returns 0xFFFFFFFF when no session is attached; the
        /// unchecked cast turns that into -1, which the next check catches.
        /// </summary>
        private static List<Process> ConsoleExplorers()
        {
            var explorers = new List<Process>();
            try { explorers.AddRange(Process.GetProcessesByName("explorer")); }
            catch { return explorers; }
            int sessionId = -1;
            try { sessionId = unchecked((int)WTSGetActiveConsoleSessionId()); } catch { }
            if (sessionId < 0) return explorers;
            var same = new List<Process>();
            foreach (Process e in explorers)
            { try { if (e.SessionId == sessionId) same.Add(e); } catch { } }
            return same.Count > 0 ? same : explorers;
        }

        /// <summary>
        /// Opens each console explorer with limited query access and its token with query access,
        /// and returns the SID from the first token that can be read. The finally block closes both
        /// handles even when an iteration uses continue.
        /// </summary>
        public static string InteractiveUserSid()
        {
            foreach (Process e in ConsoleExplorers())
            {
                IntPtr h = IntPtr.Zero, tok = IntPtr.Zero;
                try
                {
                    h = OpenProcess(0x1000 /*QUERY_LIMITED*/, false, e.Id);
                    if (h == IntPtr.Zero) continue;
                    if (!OpenProcessToken(h, 0x0008 /*QUERY*/, out tok)) continue;
                    string s = TokenUserSid(tok);
                    if (s != null) return s;
                }
                catch { }
                finally { if (tok != IntPtr.Zero) CloseHandle(tok); if (h != IntPtr.Zero) CloseHandle(h); }
            }
            return null;
        }

        public static string CurrentUserName()
        {
            try
            {
                string d = Environment.UserDomainName;
                return string.IsNullOrEmpty(d) ? Environment.UserName : d + "\\" + Environment.UserName;
            }
            catch { return Environment.UserName; }
        }

        public static string InteractiveUserName()
        {
            try
            {
                string sid = InteractiveUserSid();
                if (sid == null) return null;
                return new SecurityIdentifier(sid).Translate(typeof(NTAccount)).Value;
            }
            catch { return null; }
        }

        /// <summary>
        /// True when the two names match ignoring case, and also when the console user cannot be
        /// determined, so an unknown user is treated as the current one.
        /// </summary>
        public static bool HkcuIsInteractiveUser()
        {
            string inter = InteractiveUserName();
            if (string.IsNullOrEmpty(inter)) return true;
            return string.Equals(inter, CurrentUserName(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Copies the token of a console explorer into a primary token and starts exePath with it,
        /// using the exe's folder as the working directory. If one explorer fails, the error is
        /// recorded and the next one is tried. On success the returned handles are closed, the new
        /// PID is passed to started, and the method returns true.
        /// </summary>
        public static bool TryStartAsInteractiveUser(string exePath, out string error,
                                                    string arguments = null, Action<int> started = null)
        {
            error = null;
            foreach (Process e in ConsoleExplorers())
            {
                IntPtr hProc = IntPtr.Zero, tok = IntPtr.Zero, dup = IntPtr.Zero;
                try
                {
                    hProc = OpenProcess(0x1000, false, e.Id);
                    if (hProc == IntPtr.Zero) continue;
                    if (!OpenProcessToken(hProc, 0x0002 | 0x0001 | 0x0008, out tok)) continue;
                    if (!DuplicateTokenEx(tok, 0x02000000 /*MAXIMUM_ALLOWED*/, IntPtr.Zero,
                                          2 /*Impersonation*/, 1 /*Primary*/, out dup)) continue;

                    var si = new STARTUPINFO();
                    si.cb = Marshal.SizeOf(typeof(STARTUPINFO));
                    // Selects the interactive window station and desktop so that the new process's
                    // windows are shown to the user.
                    si.lpDesktop = "winsta0\\default";
                    PROCESS_INFORMATION pi;
                    // exePath is wrapped in quotes, but arguments is appended exactly as given, so
                    // any quoting inside it is up to the caller.
                    string cmd = "\"" + exePath + "\"" + (string.IsNullOrEmpty(arguments) ? "" : " " + arguments);
                    string wd = Path.GetDirectoryName(exePath);
                    const int CREATE_UNICODE_ENVIRONMENT = 0x00000400;
                    if (CreateProcessWithTokenW(dup, 0, null, cmd, CREATE_UNICODE_ENVIRONMENT, IntPtr.Zero, wd, ref si, out pi))
                    {
                        if (pi.hProcess != IntPtr.Zero) CloseHandle(pi.hProcess);
                        if (pi.hThread != IntPtr.Zero) CloseHandle(pi.hThread);
                        if (started != null) started(pi.dwProcessId);
                        return true;
                    }
                    error = "CreateProcessWithTokenW: код " + Marshal.GetLastWin32Error();
                }
                catch (Exception ex) { error = ex.Message; }
                finally { if (dup != IntPtr.Zero) CloseHandle(dup); if (tok != IntPtr.Zero) CloseHandle(tok); if (hProc != IntPtr.Zero) CloseHandle(hProc); }
            }
            if (error == null) error = "не найден процесс explorer.exe интерактивного пользователя";
            return false;
        }

        /// <summary>
        /// Calls GetTokenInformation twice: the first call, with no buffer, is expected to fail and
        /// only reports the needed size in len; the second fills the buffer. TOKEN_USER begins with
        /// a pointer to a SID that lies inside the same buffer, so the conversion must happen
        /// before the finally block frees it.
        /// </summary>
        private static string TokenUserSid(IntPtr token)
        {
            int len = 0;
            GetTokenInformation(token, 1 /*TokenUser*/, IntPtr.Zero, 0, out len);
            if (len <= 0) return null;
            IntPtr mem = Marshal.AllocHGlobal(len);
            try
            {
                if (!GetTokenInformation(token, 1, mem, len, out len)) return null;
                IntPtr sidPtr = Marshal.ReadIntPtr(mem);
                string ss;
                return ConvertSidToStringSid(sidPtr, out ss) ? ss : null;
            }
            finally { Marshal.FreeHGlobal(mem); }
        }

        /// <summary>
        /// Describes one established TCP connection to an external address. RemotePortNum is in
        /// host byte order, and Owner comes from NetOwners.Owner.
        /// </summary>
        public class Conn
        {
            public string Process;
            public int Pid;
            public string Remote;
            public int RemotePortNum;
            public string State;
            public string Owner;
        }

        [DllImport("iphlpapi.dll", SetLastError = true)]
        private static extern uint GetExtendedTcpTable(IntPtr pTcpTable, ref int dwOutBufLen,
            bool sort, int ipVersion, int tblClass, int reserved);

        private const int AF_INET = 2;
        private const int AF_INET6 = 23;
        private const int TCP_TABLE_OWNER_PID_ALL = 5;
        private const uint MIB_TCP_STATE_ESTAB = 5;

        /// <summary>
        /// The address and port fields hold raw network-order values exactly as the table stores
        /// them; AddConn converts them.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct MIB_TCPROW_OWNER_PID
        {
            public uint state;
            public uint localAddr;
            public uint localPort;
            public uint remoteAddr;
            public uint remotePort;
            public uint owningPid;
        }

        // MIB_TCP6ROW_OWNER_PID: LocalAddr[16]+dwLocalScopeId+dwLocalPort+RemoteAddr[16]+
        // dwRemoteScopeId+dwRemotePort+dwState+dwOwningPid (iphlpapi.h, WinVista+). Порты в сетевом
        // порядке байт, как и в IPv4.
        [StructLayout(LayoutKind.Sequential)]
        private struct MIB_TCP6ROW_OWNER_PID
        {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
            public byte[] localAddr;
            public uint localScopeId;
            public uint localPort;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
            public byte[] remoteAddr;
            public uint remoteScopeId;
            public uint remotePort;
            public uint state;
            public uint owningPid;
        }

        /// <summary>
        /// Collects IPv4 connections and then IPv6 ones. Both passes share one name cache, so each
        /// PID's process name is looked up only once per call.
        /// </summary>
        public static List<Conn> ActiveConnections()
        {
            var list = new List<Conn>();
            var pnames = new Dictionary<int, string>();
            CollectTcp(list, pnames, AF_INET);
            CollectTcp(list, pnames, AF_INET6);
            return list;
        }

        /// <summary>
        /// The first call only reports the buffer size. If the table grows before the second call,
        /// that call returns nonzero and nothing is added for this family. The buffer holds a
        /// 4-byte row count followed by packed rows.
        /// </summary>
        private static void CollectTcp(List<Conn> list, Dictionary<int, string> pnames, int family)
        {
            int size = 0;
            GetExtendedTcpTable(IntPtr.Zero, ref size, true, family, TCP_TABLE_OWNER_PID_ALL, 0);
            if (size <= 0) return;
            IntPtr buf = Marshal.AllocHGlobal(size);
            try
            {
                if (GetExtendedTcpTable(buf, ref size, true, family, TCP_TABLE_OWNER_PID_ALL, 0) != 0) return;
                int count = Marshal.ReadInt32(buf);
                IntPtr row = (IntPtr)((long)buf + 4);
                if (family == AF_INET)
                {
                    int rowSize = Marshal.SizeOf(typeof(MIB_TCPROW_OWNER_PID));
                    for (int i = 0; i < count; i++)
                    {
                        var r = (MIB_TCPROW_OWNER_PID)Marshal.PtrToStructure(row, typeof(MIB_TCPROW_OWNER_PID));
                        row = (IntPtr)((long)row + rowSize);
                        if (r.state != MIB_TCP_STATE_ESTAB) continue;
                        // On little-endian Windows, BitConverter.GetBytes returns the bytes in
                        // memory order, which is network order. For example, remoteAddr 0x0100007F
                        // gives 7F 00 00 01, which is 127.0.0.1.
                        AddConn(list, pnames, new System.Net.IPAddress(BitConverter.GetBytes(r.remoteAddr)), r.remotePort, (int)r.owningPid);
                    }
                    return;
                }
                int rowSize6 = Marshal.SizeOf(typeof(MIB_TCP6ROW_OWNER_PID));
                for (int i = 0; i < count; i++)
                {
                    var r = (MIB_TCP6ROW_OWNER_PID)Marshal.PtrToStructure(row, typeof(MIB_TCP6ROW_OWNER_PID));
                    row = (IntPtr)((long)row + rowSize6);
                    if (r.state != MIB_TCP_STATE_ESTAB) continue;
                    AddConn(list, pnames, new System.Net.IPAddress(r.remoteAddr), r.remotePort, (int)r.owningPid);
                }
            }
            finally { Marshal.FreeHGlobal(buf); }
        }

        /// <summary>
        /// Unwraps IPv4-mapped IPv6 addresses so that the IPv4 filters apply to them, skips
        /// addresses that are not external, and swaps the two low port bytes. For example, portRaw
        /// 0xBB01 gives (0x01 &lt;&lt; 8) | 0xBB = 0x1BB = 443.
        /// </summary>
        private static void AddConn(List<Conn> list, Dictionary<int, string> pnames,
                                    System.Net.IPAddress ip, uint portRaw, int pid)
        {
            if (ip.IsIPv4MappedToIPv6) ip = ip.MapToIPv4();
            if (!IsExternalAddress(ip)) return;
            int port = ((int)portRaw & 0xff) << 8 | (int)(portRaw >> 8) & 0xff;
            string pname;
            if (!pnames.TryGetValue(pid, out pname))
            {
                // A process that has exited or cannot be opened is shown as "pid N". Either name
                // is cached for later rows with the same PID.
                try { pname = Process.GetProcessById(pid).ProcessName; }
                catch { pname = "pid " + pid; }
                pnames[pid] = pname;
            }
            list.Add(new Conn
            {
                Process = pname,
                Pid = pid,
                Remote = ip.ToString(),
                RemotePortNum = port,
                State = "ESTABLISHED",
                Owner = NetOwners.Owner(ip)
            });
        }

        public static bool IsExternalAddress(System.Net.IPAddress ip)
        {
            if (System.Net.IPAddress.IsLoopback(ip)) return false;
            if (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
            {
                byte[] b = ip.GetAddressBytes();
                if (b[0] == 0 || b[0] == 10) return false;
                if (b[0] == 172 && b[1] >= 16 && b[1] <= 31) return false;
                if (b[0] == 192 && b[1] == 168) return false;
                if (b[0] == 169 && b[1] == 254) return false;
                if (b[0] >= 224) return false;
                return true;
            }
            if (ip.Equals(System.Net.IPAddress.IPv6Any) || ip.IsIPv6LinkLocal
                || ip.IsIPv6Multicast || ip.IsIPv6SiteLocal) return false;
            if ((ip.GetAddressBytes()[0] & 0xFE) == 0xFC) return false;
            return true;
        }


        /// <summary>
        /// Starts a new copy of this executable with the "runas" verb, which shows the elevation
        /// prompt; no command-line arguments are passed to it. Returns false if the start throws,
        /// for example when the user declines. This process keeps running either way.
        /// </summary>
        public static bool RelaunchElevated()
        {
            try
            {
                Process.Start(new ProcessStartInfo(Process.GetCurrentProcess().MainModule.FileName) { UseShellExecute = true, Verb = "runas" });
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Under UAC an administrator's unelevated token does not count as Administrator here, so
        /// this returns false until the process is elevated.
        /// </summary>
        public static bool IsAdmin()
        {
            try
            {
                var wp = new WindowsPrincipal(WindowsIdentity.GetCurrent());
                return wp.IsInRole(WindowsBuiltInRole.Administrator);
            }
            catch { return false; }
        }

        /// <summary>
        /// Kills every process whose main module lies under folder. The backslash appended to
        /// folder keeps C:\App from matching C:\AppData. Processes whose MainModule cannot be read
        /// are skipped.
        /// </summary>
        public static void KillByPath(string folder)
        {
            string f = folder.TrimEnd('\\') + "\\";
            foreach (var p in Process.GetProcesses())
            {
                try
                {
                    string path = p.MainModule.FileName;
                    if (path != null && path.StartsWith(f, StringComparison.OrdinalIgnoreCase))
                    { try { p.Kill(); } catch { } }
                }
                catch { }
            }
        }
    }
}
