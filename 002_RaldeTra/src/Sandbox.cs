using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.AccessControl;

namespace JalsaNex
{
    /// Sandbox: maintain a list of Windows programs confined to the offline zone,
    /// block all their traffic in the built-in firewall, revoke their camera/microphone/
    /// location access and launch them with standard rights. This is NOT true isolation.
    internal static class Sandbox
    {
        private static string StateDir => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "NORRORIO Privacy");
        private static string StateFile => Path.Combine(StateDir, "containers.txt");
        /// <summary>
        /// The path is lower-cased so that case variants of one path map to a single firewall rule.
        /// </summary>
        private static string RuleName(string exe) => "NORRORIO Container - " + exe.ToLowerInvariant();

        /// all container apps (data only; applying the block is in Contain/Release)
        public static List<ContainedApp> List()
        {
            var res = new List<ContainedApp>();
            try
            {
                if (!File.Exists(StateFile)) return res;
                foreach (var raw in File.ReadAllLines(StateFile))
                {
                    var p = raw.Trim(); if (p.Length == 0) continue;
                    res.Add(new ContainedApp
                    {
                        ExePath = p,
                        Name = Path.GetFileNameWithoutExtension(p),
                        Missing = !File.Exists(p),
                        NetworkBlocked = Ops.FirewallRuleExists(RuleName(p)),   // REAL state of the Firewall rule
                        SensorsBlocked = SensorsDenied(p),
                    });
                }
            }
            catch { }
            // If reading fails part-way, the entries parsed so far are still returned.
            return res;
        }

        /// <summary>
        /// Only the microphone value is checked. Camera and location are assumed to match because
        /// Contain denies all of them together.
        /// </summary>
        private static bool SensorsDenied(string exe) =>
            string.Equals(Ops.SensorConsentValue(exe, "microphone"), "Deny", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// The path is lower-cased like RuleName, so case variants share one journal entry per
        /// capability.
        /// </summary>
        private static string ConsentKey(string exe, string cap) =>
            "consent:" + cap + ":" + exe.ToLowerInvariant();

        /// Isolate: firewall block (key) + revocation of camera/microphone/location access.
        public static string Contain(string exePath, out bool needsAdmin)
        {
            needsAdmin = false;
            if (!File.Exists(exePath)) return Lang.T("Файл не найден.");

            // Snapshot BEFORE touching anything, and have it durable before the FIRST
            // change, so an interrupted operation never leaves access revoked with no way back.
            foreach (var cap in Ops.SensorCaps)
            {
                // A missing value is journalled as the string "absent", because a null would not
                // mark that a snapshot exists. Release turns "absent" back into clearing the
                // value.
                var prior = Ops.SensorConsentValue(exePath, cap); // null = absent
                if (!Backup.RememberRaw(ConsentKey(exePath, cap), prior ?? "absent"))
                {
                    // Not journalled -> the change is refused, FULL stop. Undo our own
                    // snapshot entries too, or a LATER unrelated journal flush would carry
                    // them and make restore touch a value we never changed.
                    ForgetConsentJournal(exePath);
                    return Lang.T("Не удалось сохранить исходные разрешения в журнал — приложение не помещено в контейнер, система не изменена.");
                }
            }

            if (!Ops.FirewallBlock(RuleName(exePath), exePath, out var err))
            {
                // The firewall rule is the first real change. If it fails, the snapshots taken
                // above describe nothing this call changed.
                ForgetConsentJournal(exePath); // nothing changed — keep the journal truthful
                if (!Ops.IsAdmin()) { needsAdmin = true; Diag.Action("помещение в контейнер " + Path.GetFileName(exePath), false, "нет прав администратора"); return Lang.T("Нужны права администратора: правило брандмауэра создать не удалось. Приложение НЕ помещено в контейнер, система не изменена."); }
                Diag.Action("помещение в контейнер " + Path.GetFileName(exePath), false, "netsh: " + err);
                return Lang.T("Не удалось создать правило брандмауэра: ") + err + Lang.T(". Приложение НЕ помещено в контейнер, система не изменена.");
            }

            Ops.SetSensorConsent(exePath, "Deny");   // revoke camera/mic/location share
            AddToState(exePath);
            Diag.Action("помещено в контейнер " + Path.GetFileName(exePath), true, null);
            return Lang.T("Помещено в контейнер: сеть заблокирована, доступ к камере/микрофону/гео отозван.");
        }

        /// A failed/aborted operation must leave no rollback for anything it did not
        /// actually change (best effort).
        private static void ForgetConsentJournal(string exePath)
        {
            foreach (var cap in Ops.SensorCaps) { try { Backup.ForgetRaw(ConsentKey(exePath, cap)); } catch { } }
        }

        /// Remove container: delete block + RESTORE sensor access the user had before.
        public static string Release(string exePath)
        {
            Ops.FirewallRemove(RuleName(exePath));
            foreach (var cap in Ops.SensorCaps)
            {
                // Prefer what we recorded BEFORE containing (restores the real previous
                // state); otherwise fall back to "allow by default".
                string prior = Backup.RawOrDefault(ConsentKey(exePath, cap), null);
                // No snapshot and an "absent" snapshot are handled the same way: the per-app value
                // is cleared rather than set to anything.
                if (prior == null) Ops.SetSensorConsentOne(exePath, cap, null);   // no snapshot: open by default
                else if (prior == "absent") Ops.SetSensorConsentOne(exePath, cap, null);
                else Ops.SetSensorConsentOne(exePath, cap, prior);
                // The snapshot is dropped once applied, so a second Release cannot re-apply an old
                // value over later user changes.
                Backup.ForgetRaw(ConsentKey(exePath, cap));
            }
            RemoveFromState(exePath);
            return Lang.T("Приложение выпущено из контейнера, ограничения сняты.");
        }

        /// Launch the app with normal (non-elevated) rights; elevation is not offered as a fallback.
        public static string Launch(string exePath)
        {
            string launchError;
            // A null return means the app started. Any string is the error to show.
            if (Ops.TryStartAsInteractiveUser(exePath, out launchError))
                return null;
            return Lang.T("Не удалось запустить с обычными правами (") + launchError +
                   Lang.T("). Запуск от имени администратора отменил бы изоляцию, поэтому программа не запущена — откройте её обычным способом, ограничения контейнера действуют в любом случае.");
        }

        // ---- сохранение списка ----
        private static void AddToState(string exe)
        {
            try
            {
                Directory.CreateDirectory(StateDir);
                // The set is case-insensitive, so adding a path that is already listed under
                // different casing leaves a single line. Line order is not preserved on rewrite.
                var set = File.Exists(StateFile) ? new HashSet<string>(File.ReadAllLines(StateFile), StringComparer.OrdinalIgnoreCase)
                                                 : new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                set.Add(exe);
                File.WriteAllLines(StateFile, set.Where(s => s.Trim().Length > 0));
            }
            catch { }
        }
        private static void RemoveFromState(string exe)
        {
            try
            {
                if (!File.Exists(StateFile)) return;
                var set = new HashSet<string>(File.ReadAllLines(StateFile), StringComparer.OrdinalIgnoreCase);
                // Lines are compared trimmed because the stored lines are read back untrimmed and
                // may carry surrounding whitespace.
                set.RemoveWhere(s => string.Equals(s.Trim(), exe, StringComparison.OrdinalIgnoreCase));
                File.WriteAllLines(StateFile, set.Where(s => s.Trim().Length > 0));
            }
            catch { }
        }
    }
}
