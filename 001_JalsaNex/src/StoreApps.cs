/*
 * Lists installed Store packages through a PowerShell query and reads each package's camera,
 * microphone and location consent values from the user's CapabilityAccessManager consent store.
 * Scan turns the script output into StoreApp records, loads their consent values and sorts them.
 * RevokeSensors journals each prior value through Backup before writing Deny, and RestoreSensors
 * replays only those journal entries, forgetting each one it writes back. HasOurRecord reports
 * whether such entries exist, and Channels turns the capabilities that are not denied into a
 * readable list.
 */
using System;
using System.Collections.Generic;

namespace JalsaNex
{
    internal class StoreApp
    {
        public string Name;
        public string Display;
        public string FamilyName;
        public string Publisher;
        public bool Framework;
        public bool System;
        public string InstallLocation;
        // Per-capability consent value under CapabilityAccessManager. Storing Deny
        // is exactly what Windows does when the user turns the switch off in
        // Параметры > Конфиденциальность — the package is then refused the device.
        public Dictionary<string, string> Sensors = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        // Only an explicit "Deny" counts as denied.
        public static bool Denied(string value)
        {
            return string.Equals(value, "Deny", StringComparison.OrdinalIgnoreCase);
        }

        public bool AnySensorAllowed
        {
            // A null or unexpected value counts as allowed, because Denied only matches "Deny". An
            // empty Sensors map yields false.
            get { foreach (var kv in Sensors) if (!Denied(kv.Value)) return true; return false; }
        }

        // True when some capability is explicitly set to "Allow".
        public bool AnyExplicitAllow
        {
            get { foreach (var kv in Sensors) if (string.Equals(kv.Value, "Allow", StringComparison.OrdinalIgnoreCase)) return true; return false; }
        }

        /// <summary>
        /// With an empty Sensors map this is true, since no value disproves it.
        /// </summary>
        public bool AllDenied
        {
            get { foreach (var kv in Sensors) if (!Denied(kv.Value)) return false; return true; }
        }
    }

    internal static class StoreApps
    {
        /// <summary>
        /// Must match the [char]1 that the script uses to join each package's seven fields into one
        /// line.
        /// </summary>
        private const string Sep = "\u0001";

        // Which capabilities to act on: everything mic/camera/location.
        public static readonly string[] Caps = new string[] { "webcam", "microphone", "location" };

        // Enumerates Store apps via PowerShell's Get-AppxPackage and reads each
        // package's consent values.
        public static List<StoreApp> Scan()
        {
            List<StoreApp> list = new List<StoreApp>();
            string script =
                "$ErrorActionPreference='SilentlyContinue';" +
                "Get-AppxPackage | ForEach-Object {   " +
                "$d=''; try { $m=Get-AppxPackageManifest $_; $d=$m.Package.Properties.DisplayName } catch {};  " +
                "($_.Name,$d,$_.PackageFamilyName,$_.Publisher,$_.IsFramework,$_.SignatureKind,$_.InstallLocation)    -join [char]1 }";
            ProcResult pr = Ops.Run("powershell.exe",
                "-NoProfile -ExecutionPolicy Bypass -Command \"" + script + "\"", 120000);
            // Only a failed run with no output gives an empty list. Output from a run reported as
            // failed is still parsed.
            if (!pr.Ok && string.IsNullOrEmpty(pr.StdOut)) return list;
            foreach (string raw in (pr.StdOut ?? "").Replace("\r\n", "\n").Split('\n'))
            {
                string line = raw.Trim();
                if (line.Length == 0) continue;
                // StringSplitOptions.None keeps empty fields, so each field stays at its fixed
                // position. A line with fewer than seven fields is skipped.
                string[] f = line.Split(new string[] { Sep }, StringSplitOptions.None);
                if (f.Length < 7) continue;
                StoreApp a = new StoreApp();
                a.Name = f[0];
                // A missing display name, or an unresolved "ms-resource" reference, falls back to
                // the package Name.
                a.Display = (string.IsNullOrEmpty(f[1]) || f[1].StartsWith("ms-resource")) ? f[0] : f[1];
                a.FamilyName = f[2];
                a.Publisher = f[3];
                a.Framework = string.Equals(f[4], "True", System.StringComparison.OrdinalIgnoreCase);
                a.System = string.Equals(f[5], "System", System.StringComparison.OrdinalIgnoreCase);
                a.InstallLocation = f[6];
                // Framework packages and packages without a family name are dropped before any
                // registry read, because the consent paths are keyed by family name.
                if (!a.Framework && !string.IsNullOrEmpty(a.FamilyName))
                {
                    foreach (string cap in Caps)
                        a.Sensors[cap] = ConsentValue(cap, a.FamilyName);
                    list.Add(a);
                }
            }
            // The order is rank first, then non-system before system (false sorts before true),
            // then display name. For example, an app with one Allow is listed before one whose
            // values are all null, which in turn comes before one that is all Deny.
            list.Sort(delegate (StoreApp x, StoreApp y)
            {
                int c = Rank(x).CompareTo(Rank(y));
                if (c != 0) return c;
                c = x.System.CompareTo(y.System);
                if (c != 0) return c;
                return string.Compare(x.Display, y.Display, StringComparison.CurrentCultureIgnoreCase);
            });
            return list;
        }

        // Actually granted first, never-asked second, logged-off last.
        private static int Rank(StoreApp a)
        {
            // An explicit Allow wins even if other capabilities are Deny, so a mixed app gets rank
            // 0.
            if (a.AnyExplicitAllow) return 0;
            if (a.AllDenied) return 2;
            return 1;
        }

        private static string Sub(string cap, string family)
        {
            return @"SOFTWARE\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\" + cap + "\\" + family;
        }

        public static string ConsentValue(string cap, string family)
        {
            return Ops.UserGetString(Sub(cap, family), "Value");
        }

        private static string BackupKey(string cap, string family)
        {
            return @"reg:HKCU\" + Sub(cap, family) + @"\Value";
        }

        public static bool HasOurRecord(StoreApp a)
        {
            foreach (string cap in Caps)
            {
                string ignored;
                if (Backup.TryGet(BackupKey(cap, a.FamilyName), out ignored)) return true;
            }
            return false;
        }

        // Remembers the prior value (or absence of one), then writes Deny.
        // Everything stays under HKCU.
        public static bool RevokeSensors(StoreApp a, out string error)
        {
            error = null;
            bool allOk = true;
            foreach (string cap in Caps)
            {
                string sub = Sub(cap, a.FamilyName);
                try
                {
                    string prior = Ops.UserGetString(sub, "Value");
                    // The journal value is "absent" or "str:" plus the escaped prior value.
                    // RestoreSensors decodes these exact two forms. If the journal write fails,
                    // the method returns at once without writing Deny for this capability or any
                    // later one.
                    if (!Backup.Remember(BackupKey(cap, a.FamilyName), prior == null ? "absent" : "str:" + Uri.EscapeDataString(prior)))
                    { error = "не удалось сохранить исходное значение"; return false; }
                    // &= records a failure but keeps going, so the remaining capabilities are
                    // still attempted.
                    allOk &= Ops.UserSetString(sub, "Value", "Deny");
                }
                catch (Exception ex) { error = ex.Message; allOk = false; }
            }
            Diag.Action("отозваны сенсоры у приложения Windows " + a.Display, allOk, error);
            return allOk;
        }

        // Writes back the prior values recorded by RevokeSensors; a capability
        // with no record is left alone.
        public static bool RestoreSensors(StoreApp a, out string error)
        {
            error = null;
            bool allOk = true;
            int restored = 0;
            foreach (string cap in Caps)
            {
                string sub = Sub(cap, a.FamilyName);
                string path = BackupKey(cap, a.FamilyName);
                try
                {
                    string raw;
                    // Capabilities with no journal entry are skipped untouched, so consent the
                    // user set never gets overwritten.
                    if (!Backup.TryGet(path, out raw)) continue;      // nothing was ours to give back
                    bool wrote;
                    // "absent" deletes the value rather than writing one back. Any unrecognised
                    // record leaves the value alone and counts as a failure.
                    if (raw == "absent") wrote = Ops.UserDeleteValue(sub, "Value");
                    else if (raw.StartsWith("str:", StringComparison.Ordinal)) wrote = Ops.UserSetString(sub, "Value", Uri.UnescapeDataString(raw.Substring(4)));
                    else { wrote = false; }
                    // The record is forgotten only after a successful write, so a failed restore
                    // can be retried later.
                    if (wrote) { Backup.Forget(path); restored++; }
                    else { allOk = false; }
                }
                catch (Exception ex) { error = ex.Message; allOk = false; }
            }
            // Zero restores with no exception means no journal entries existed for this package.
            if (restored == 0 && error == null) error = "нечего возвращать: эта программа доступ не отзывала";
            Diag.Action("возвращены сенсоры приложению Windows " + a.Display, allOk && restored > 0, error);
            // Success needs at least one capability actually restored, not just the absence of
            // errors.
            return allOk && restored > 0;
        }

        public static string Channels(StoreApp a)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            foreach (string cap in Caps)
            {
                string v;
                // Capabilities that are missing from Sensors or set to Deny are left out.
                if (!a.Sensors.TryGetValue(cap, out v) || StoreApp.Denied(v)) continue;
                if (sb.Length > 0) sb.Append(", ");
                sb.Append(cap == "webcam" ? "камера" : cap == "microphone" ? "микрофон" : "геолокация");
                // A null value means no consent value is stored for this capability.
                if (v == null) sb.Append(" (по умолчанию)");
            }
            // Returns null when nothing is left to list, for example when all three capabilities
            // are Deny.
            return sb.Length == 0 ? null : sb.ToString();
        }
    }
}
