using System.IO;

namespace JalsaNex
{
    // Portable-app isolation: the program still runs, but it is put under the
    // same kind of blockade Windows gives Store apps — its network traffic is
    // dropped in both directions (Windows Firewall) and its camera/microphone/
    // location consent is revoked (CapabilityAccessManager). Both effects are
    // scoped to this one executable, and the previous consent state is recorded
    // first, so "release" restores it.
    internal static class Sandbox
    {
        /// <summary>
        /// Same folder that holds the enforced list.
        /// </summary>
        private static string StateDir
        {
            get { return Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData), "NORRORIO Privacy"); }
        }

        private static string StateFile
        {
            get { return Path.Combine(StateDir, "containers.txt"); }
        }

        /// <summary>
        /// Lowercasing maps one exe written in different cases to a single rule name.
        /// </summary>
        private static string RuleName(string exe)
        {
            return "NORRORIO Container - " + exe.ToLowerInvariant();
        }

        /// <summary>
        /// Each row queries the firewall and consent state live, so the flags show the current
        /// system rather than what was recorded. Missing is set when the exe is gone. On any error,
        /// the rows gathered so far are returned.
        /// </summary>
        public static System.Collections.Generic.List<ContainedApp> List()
        {
            System.Collections.Generic.List<ContainedApp> rows = new System.Collections.Generic.List<ContainedApp>();
            try
            {
                if (!File.Exists(StateFile)) return rows;
                foreach (string raw in File.ReadAllLines(StateFile))
                {
                    string exe = raw.Trim();
                    if (exe.Length == 0) continue;
                    rows.Add(new ContainedApp
                    {
                        ExePath = exe,
                        Name = Path.GetFileNameWithoutExtension(exe),
                        Missing = !File.Exists(exe),
                        NetworkBlocked = Ops.FirewallRuleExists(RuleName(exe)),
                        SensorsBlocked = SensorsDenied(exe)
                    });
                }
            } catch { }
            return rows;
        }

        // True when the microphone consent for this exe reads as Deny.
        private static bool SensorsDenied(string exe)
        {
            // Only the microphone consent is read; camera and location are not inspected.
            return string.Equals(Ops.SensorConsentValue(exe, "microphone"), "Deny",
                System.StringComparison.OrdinalIgnoreCase);
        }

        private static string ConsentKey(string exe, string cap)
        {
            // For example, cap "microphone" and exe C:\Tools\A.exe give
            // "consent:microphone:c:\tools\a.exe".
            return "consent:" + cap + ":" + exe.ToLowerInvariant();
        }

        // Returns null on success or a reason string.
        public static string Contain(string exePath, out bool needsAdmin)
        {
            needsAdmin = false;
            if (!File.Exists(exePath)) return Lang.T("Файл не найден.");

            // Record the previous consent state of every sensor we are about to
            // override BEFORE the host changes. If the journal write fails, no
            // container is created — otherwise "release" could not restore the
            // user's own decision and would delete a value it never owned.
            foreach (string cap in Ops.SensorCaps)
            {
                string prior = Ops.SensorConsentValue(exePath, cap);
                // A null prior value is stored as the marker "absent". This keeps "had no value"
                // distinct from "no record written".
                if (!Backup.RememberRaw(ConsentKey(exePath, cap), prior ?? "absent"))
                {
                    // Also clears the entries already written for earlier caps in this loop.
                    ForgetConsentJournal(exePath);
                    return Lang.T("Не удалось сохранить исходные разрешения в журнал — приложение не помещено в контейнер, система не изменена.");
                }
            }

            string error;
            if (!Ops.FirewallBlock(RuleName(exePath), exePath, out error))
            {
                // Abandoned container: discard the consent records just written,
                // so a later "release" cannot re-grant access we never changed.
                ForgetConsentJournal(exePath);
                if (!Ops.IsAdmin())
                {
                    needsAdmin = true;
                    Diag.Action("помещение в контейнер " + Path.GetFileName(exePath), false, "нет прав администратора");
                    return Lang.T("Нужны права администратора: правило брандмауэра создать не удалось. Приложение НЕ помещено в контейнер, система не изменена.");
                }
                Diag.Action("помещение в контейнер " + Path.GetFileName(exePath), false, "netsh: " + error);
                return Lang.T("Не удалось создать правило брандмауэра: ") + error + Lang.T(". Приложение НЕ помещено в контейнер, система не изменена.");
            }

            // Consent is changed only after the firewall rule exists, and its result is not
            // checked.
            Ops.SetSensorConsent(exePath, "Deny");
            // The exe is listed last, only once both effects have been applied.
            AddToState(exePath);
            Diag.Action("помещено в контейнер " + Path.GetFileName(exePath), true, null);
            return Lang.T("Помещено в контейнер: сеть заблокирована, доступ к камере/микрофону/гео отозван.");
        }

        // Drop the consent journal entries for an abandoned container.
        private static void ForgetConsentJournal(string exePath)
        {
            foreach (string cap in Ops.SensorCaps)
                try { Backup.ForgetRaw(ConsentKey(exePath, cap)); } catch { }
        }

        // Restores the consent states recorded at Contain time: a recorded value
        // is put back exactly, otherwise the value is cleared.
        public static string Release(string exePath)
        {
            // The result is not checked; consent restoration and delisting proceed regardless.
            Ops.FirewallRemove(RuleName(exePath));
            foreach (string cap in Ops.SensorCaps)
            {
                string prior = Backup.RawOrDefault(ConsentKey(exePath, cap), null);
                // Both a missing record and "absent" clear the value.
                if (prior == null) Ops.SetSensorConsentOne(exePath, cap, null);
                else if (prior == "absent") Ops.SetSensorConsentOne(exePath, cap, null);
                else Ops.SetSensorConsentOne(exePath, cap, prior);
                // Dropping the record means a second Release finds nothing and simply clears the
                // value.
                Backup.ForgetRaw(ConsentKey(exePath, cap));
            }
            RemoveFromState(exePath);
            return Lang.T("Приложение выпущено из контейнера, ограничения сняты.");
        }

        // Launch the contained program WITHOUT elevation, even though the manager
        // itself runs as administrator.
        public static string Launch(string exePath)
        {
            string error;
            // Launch on the interactive user's desktop, so the program opens visibly.
            if (Ops.TryStartAsInteractiveUser(exePath, out error, null, null)) return null;
            // Deliberately no elevated launch here: running as administrator
            // would undo the isolation the user asked for.
            return Lang.T("Не удалось запустить с обычными правами (") + error + Lang.T("). Запуск от имени "
                 + "администратора отменил бы изоляцию, поэтому программа не запущена — "
                 + "откройте её обычным способом, ограничения контейнера действуют в любом случае.");
        }

        private static void AddToState(string exe)
        {
            try
            {
                Directory.CreateDirectory(StateDir);
                var set = new System.Collections.Generic.HashSet<string>(
                    File.Exists(StateFile) ? File.ReadAllLines(StateFile) : new string[0],
                    System.StringComparer.OrdinalIgnoreCase);
                set.Add(exe);
                // The set removes case-insensitive duplicates, and blank lines are never written
                // back.
                File.WriteAllLines(StateFile, System.Linq.Enumerable.Where(set, s => s.Trim().Length > 0));
            }
            catch { }
        }

        private static void RemoveFromState(string exe)
        {
            try
            {
                if (!File.Exists(StateFile)) return;
                var set = new System.Collections.Generic.HashSet<string>(File.ReadAllLines(StateFile), System.StringComparer.OrdinalIgnoreCase);
                // Compares trimmed entries, so a line with stray whitespace still matches.
                set.RemoveWhere(s => string.Equals(s.Trim(), exe, System.StringComparison.OrdinalIgnoreCase));
                File.WriteAllLines(StateFile, System.Linq.Enumerable.Where(set, s => s.Trim().Length > 0));
            }
            catch { }
        }
    }
}
