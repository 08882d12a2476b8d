/*
 * Builds the catalog of telemetry switches and reads or changes their state. Each entry is a
 * TelemetryItem holding Detect, Disable and Enable delegates. The private builders (Svc, Task,
 * TaskFolder, TaskPrefix, Reg, Policy, RegSet, RegGroup, SvcPrefix) capture their arguments in
 * those closures, so each entry only touches its own services, scheduled tasks or registry values.
 * A few entries are written out by hand. Most Disable paths ask Backup to record the prior value
 * before Ops changes it, and the matching Enable paths ask Backup to put that value back, so
 * Enable depends on an earlier Disable having saved something. States runs every item's check in
 * parallel and returns the results keyed by item Id.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace JalsaNex;

/// <summary>All telemetry/data-collection levers, grouped by vendor.</summary>
internal static class TelemetryCatalog
{
    // ---- builders ---------------------------------------------------

    private static TelemetryItem Svc(string id, string cat, string name, string sends, string note, string[] services, bool optional = false)
        => new()
        {
            Id = id,
            Category = cat,
            Name = name,
            Sends = sends,
            Note = note,
            Optional = optional,
            Detect = () =>
            {
                // any tracks whether at least one listed service exists. running tracks whether
                // any existing one is live. The item reads Absent only when every name in the list
                // is missing, so listing alternative names for one service is safe.
                bool any = false, running = false;
                foreach (var svc in services)
                {
                    var st = Ops.ServiceStatus(svc);
                    // A missing service is skipped and counts neither way. For names ["A","B"]
                    // where only B exists, the result depends on B alone.
                    if (st == Ops.SvcState.Missing) continue;
                    any = true;
                    var start = Ops.ServiceStartType(svc);
                    // A service counts as live if it is running now, or if its start type is known
                    // and is anything but 4 (the Windows "disabled" start type). So a stopped
                    // service set to start automatically (2) or on demand (3) still makes the item
                    // Active. A stopped service with a null start type counts as off.
                    if (st == Ops.SvcState.Running || (start != null && start != 4)) running = true;
                }
                // Absent (nothing installed) is kept distinct from Off (installed but silenced).
                if (!any) return TState.Absent;
                return running ? TState.Active : TState.Off;
            },
            Disable = () =>
            {
                // ok is combined with &=, so one failing service makes the call return false while
                // the loop still tries the remaining services.
                bool ok = true;
                foreach (var svc in services)
                {
                    if (Ops.ServiceStatus(svc) == Ops.SvcState.Missing) continue;
                    // The prior start type must be saved before anything is stopped. If saving
                    // fails, this service is left untouched and the call reports failure, so
                    // Enable never meets a disabled service with no record.
                    if (!Backup.RememberServiceStart(svc)) { ok = false; continue; }
                    ok &= Ops.StopAndDisableService(svc);
                }
                return ok;
            },
            Enable = () =>
            {
                bool ok = true;
                foreach (var svc in services)
                    if (Ops.ServiceStatus(svc) != Ops.SvcState.Missing)
                    {
                        // Restores the remembered start type, or 2 (automatic) when Backup holds
                        // none, for example after the service was disabled by something other than
                        // this code.
                        bool rs = Ops.EnableService(svc, Backup.ServiceStartOrDefault(svc, 2));
                        // The saved start type is dropped only after a successful restore, so a
                        // failed Enable keeps it for the next attempt.
                        if (rs) Backup.ForgetServiceStart(svc);
                        ok &= rs;
                    }
                return ok;
            },
        };

    /// <summary>
    /// Covers an explicit list of scheduled task paths. Detect ignores tasks that do not exist, so
    /// one removed task among several does not make the item Absent.
    /// </summary>
    private static TelemetryItem Task(string id, string cat, string name, string sends, string note, string[] tasks) => new()
    {
        Id = id,
        Category = cat,
        Name = name,
        Sends = sends,
        Note = note,
        Detect = () =>
        {
            bool any = false, enabled = false;
            foreach (var t in tasks)
            {
                // TaskEnabled gives null for a task that is not present, and true or false
                // otherwise. A null is skipped entirely.
                var e = Ops.TaskEnabled(t);
                if (e == null) continue;
                any = true;
                // A single enabled task is enough for Active. For tasks [X (disabled), Y
                // (enabled)] the result is Active. For [X (disabled), Y (missing)] it is Off.
                if (e.Value) enabled = true;
            }
            if (!any) return TState.Absent;
            return enabled ? TState.Active : TState.Off;
        },
        Disable = () =>
        {
            bool ok = true;
            foreach (var t in tasks)
            {
                // The task's state is saved before it is switched off. If saving fails, the task
                // is skipped and the call reports false.
                if (!Backup.RememberTask(t)) { ok = false; continue; }
                ok &= Ops.SetTaskEnabled(t, false);
            }
            return ok;
        },
        Enable = () =>
        {
            bool ok = true;
            foreach (var t in tasks)
                ok &= Backup.RestoreTask(t, true);
            return ok;
        },
    };

    /// <summary>
    /// Targets every task inside a Task Scheduler folder rather than named tasks. Each delegate
    /// enumerates the folder afresh, so the set of tasks acted on is whatever the folder holds at
    /// that moment.
    /// </summary>
    private static TelemetryItem TaskFolder(string id, string cat, string name, string sends, string note, string folder, bool optional = false) => new()
    {
        Id = id,
        Category = cat,
        Name = name,
        Sends = sends,
        Note = note,
        Optional = optional,
        Detect = () =>
        {
            var tasks = Ops.TasksInFolder(folder);
            // An empty or missing folder reads as Absent.
            if (tasks.Count == 0) return TState.Absent;
            foreach (var t in tasks)
                if (Ops.TaskEnabled(t) == true) return TState.Active;
            return TState.Off;
        },
        Disable = () =>
        {
            bool ok = true;
            // Enumerating again here means tasks that appeared after the last Detect are disabled
            // too.
            foreach (var t in Ops.TasksInFolder(folder))
            {
                // Same rule as the other builders: no task is changed unless its prior state was
                // saved first.
                if (!Backup.RememberTask(t)) { ok = false; continue; }
                ok &= Ops.SetTaskEnabled(t, false);
            }
            return ok;
        },
        Enable = () =>
        {
            bool ok = true;
            // Enable works on the tasks present now, not on a list saved at Disable time. A task
            // that was deleted in between is simply not visited.
            foreach (var t in Ops.TasksInFolder(folder))
                ok &= Backup.RestoreTask(t, true);
            return ok;
        },
    };

    /// <summary>
    /// Same as TaskFolder, but the tasks come from Ops.TasksInRootByPrefix, so every task whose
    /// name starts with prefix is covered, including differently suffixed copies.
    /// </summary>
    private static TelemetryItem TaskPrefix(string id, string cat, string name, string sends, string note, string prefix, bool optional = false) => new()
    {
        Id = id,
        Category = cat,
        Name = name,
        Sends = sends,
        Note = note,
        Optional = optional,
        Detect = () =>
        {
            var tasks = Ops.TasksInRootByPrefix(prefix);
            // No matching task means the item reads Absent.
            if (tasks.Count == 0) return TState.Absent;
            foreach (var t in tasks)
                if (Ops.TaskEnabled(t) == true) return TState.Active;
            return TState.Off;
        },
        Disable = () =>
        {
            bool ok = true;
            // The prefix is resolved again at Disable time, so newly created matching tasks are
            // covered.
            foreach (var t in Ops.TasksInRootByPrefix(prefix))
            {
                if (!Backup.RememberTask(t)) { ok = false; continue; }
                ok &= Ops.SetTaskEnabled(t, false);
            }
            return ok;
        },
        Enable = () =>
        {
            bool ok = true;
            // Enable also resolves the prefix again and restores whatever matches now.
            foreach (var t in Ops.TasksInRootByPrefix(prefix))
                ok &= Backup.RestoreTask(t, true);
            return ok;
        },
    };

    /// <summary>
    /// Reports whether any uninstall entry's DisplayName contains nameContains, ignoring case. It
    /// walks each hive/path pair, reads every subkey's DisplayName and returns true at the first
    /// hit. For nameContains "Foo", a DisplayName of "my foo tool" matches.
    /// </summary>
    private static bool UninstallEntryExists(string nameContains)
    {
        // roots and hives are parallel arrays read with the same index i, so they must keep the
        // same length and pairing order.
        string[] roots =
            [
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
            ];
        // The three hive labels are passed through to Ops as they stand. Pair i searches hives[i]
        // under roots[i].
        string[] hives =
            [
                "HKLM", "HKLM32", "HKCU",
            ];
        for (int i = 0; i < roots.Length; i++)
            foreach (var name in Ops.SubKeyNames(hives[i], roots[i]))
            {
                // Entries with no DisplayName or an empty one are skipped rather than treated as
                // matches.
                string? dn = Ops.GetString(hives[i], roots[i] + "\\" + name, "DisplayName");
                if (!string.IsNullOrEmpty(dn) && dn.IndexOf(nameContains, StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            }
        // False only after all three locations were searched without a match.
        return false;
    }

    /// <summary>
    /// Wraps one DWORD value. Detect hands the raw value, or null when it is missing, to isActive.
    /// Disable uses &amp;&amp;, so the write with offValue happens only if Backup recorded the old
    /// value first. Enable passes onValue to Backup.RestoreDword, whereas Policy uses
    /// RestoreDwordOrDelete.
    /// </summary>
    private static TelemetryItem Reg(string id, string cat, string name, string sends, string note,
        string root, string sub, string val, int offValue, int onValue, Func<int?, bool> isActive) => new()
        {
            Id = id,
            Category = cat,
            Name = name,
            Sends = sends,
            Note = note,
            Detect = () => isActive(Ops.GetDword(root, sub, val)) ? TState.Active : TState.Off,
            Disable = () => Backup.RememberDword(root, sub, val) && Ops.SetDword(root, sub, val, offValue),
            Enable = () => Backup.RestoreDword(root, sub, val, onValue),
        };

    /// <summary>
    /// Like Svc, but the services are found by name prefix through Ops.ServicesByPrefix. The list
    /// comes from enumeration, so there is no Missing check, and each delegate re-enumerates, so
    /// renamed or newly added matching services are included.
    /// </summary>
    private static TelemetryItem SvcPrefix(string id, string cat, string name, string sends, string note, string prefix, bool optional = false)
        => new()
        {
            Id = id,
            Category = cat,
            Name = name,
            Sends = sends,
            Note = note,
            Optional = optional,
            Detect = () =>
            {
                var svcs = Ops.ServicesByPrefix(prefix);
                // No service with the prefix means the item reads Absent.
                if (svcs.Count == 0) return TState.Absent;
                foreach (var s in svcs)
                {
                    var start = Ops.ServiceStartType(s);
                    // Uses the same live rule as Svc: running, or a known start type other than 4.
                    // The first live service returns Active immediately.
                    if (Ops.ServiceStatus(s) == Ops.SvcState.Running || (start != null && start != 4)) return TState.Active;
                }
                return TState.Off;
            },
            Disable = () =>
            {
                bool ok = true;
                foreach (var s in Ops.ServicesByPrefix(prefix))
                {
                    // A service whose start type could not be saved is left alone and the call
                    // reports false.
                    if (!Backup.RememberServiceStart(s)) { ok = false; continue; }
                    ok &= Ops.StopAndDisableService(s);
                }
                return ok;
            },
            Enable = () =>
            {
                bool ok = true;
                foreach (var s in Ops.ServicesByPrefix(prefix))
                {
                    // Falls back to start type 2 when nothing was remembered. The record is
                    // forgotten only on success, as in Svc.
                    bool rs = Ops.EnableService(s, Backup.ServiceStartOrDefault(s, 2));
                    if (rs) Backup.ForgetServiceStart(s);
                    ok &= rs;
                }
                return ok;
            },
        };

    /// <summary>
    /// Single-DWORD entry whose Detect and Disable match Reg, but with an Optional flag and no
    /// on-value. Enable relies on Backup.RestoreDwordOrDelete alone.
    /// </summary>
    private static TelemetryItem Policy(string id, string cat, string name, string sends, string note,
        string root, string sub, string val, int offValue, Func<int?, bool> isActive, bool optional = false) => new()
        {
            Id = id,
            Category = cat,
            Name = name,
            Sends = sends,
            Note = note,
            Optional = optional,
            Detect = () => isActive(Ops.GetDword(root, sub, val)) ? TState.Active : TState.Off,
            Disable = () => Backup.RememberDword(root, sub, val) && Ops.SetDword(root, sub, val, offValue),
            // Delete rather than write back: we never knew whether this machine had a policy at all.
            Enable = () => Backup.RestoreDwordOrDelete(root, sub, val),
        };

    // Generic: a set of regs that all share the same "off" semantics on a single(ish) lever id.
    private static TelemetryItem RegSet(string id, string cat, string name, string sends, string note,
        RegRef[] user, RegRef[]? kill, bool optional = false)
    {
        // allRefs is built once when the item is created: user refs first, then kill refs. Disable
        // and Enable walk them in that order.
        var allRefs = new List<RegRef>(user);
        if (kill != null) allRefs.AddRange(kill);
        return new TelemetryItem
        {
            Id = id,
            Category = cat,
            Name = name,
            Sends = sends,
            Note = note,
            Optional = optional,
            Detect = () =>
            {
                // Kill refs act as overrides. If any kill ref's predicate says "not active", the
                // item is Off no matter what the user values hold. For adv-id,
                // DisabledByGroupPolicy = 1 gives Active(1) = false, so the item is Off.
                if (kill != null)
                    foreach (var r in kill)
                        if (!r.Active(Ops.GetDword(r.Root, r.Sub, r.Val))) return TState.Off;
                foreach (var r in user)
                    if (r.Active(Ops.GetDword(r.Root, r.Sub, r.Val))) return TState.Active;
                return TState.Off;
            },
            Disable = () =>
            {
                bool ok = true;
                foreach (var r in allRefs)
                {
                    // Each value is saved before it is written. A value whose backup fails is
                    // skipped and the call reports false, while the others still get their off
                    // value.
                    if (!Backup.RememberDword(r.Root, r.Sub, r.Val)) { ok = false; continue; }
                    ok &= Ops.SetDword(r.Root, r.Sub, r.Val, r.Off);
                }
                return ok;
            },
            Enable = () =>
            {
                bool ok = true;
                foreach (var r in allRefs)
                    ok &= Backup.RestoreDwordOrDelete(r.Root, r.Sub, r.Val);
                return ok;
            },
        };
    }

    /// <summary>
    /// Several values under one key that share the same off value and the same isActive predicate.
    /// </summary>
    private static TelemetryItem RegGroup(string id, string cat, string name, string sends, string note,
        string root, string sub, string[] vals, int offValue, Func<int?, bool> isActive, bool optional = false)
        => new()
        {
            Id = id,
            Category = cat,
            Name = name,
            Sends = sends,
            Note = note,
            Optional = optional,
            Detect = () =>
            {
                foreach (var v in vals)
                    if (isActive(Ops.GetDword(root, sub, v))) return TState.Active;
                return TState.Off;
            },
            Disable = () =>
            {
                bool ok = true;
                foreach (var v in vals)
                {
                    // As elsewhere, a value is written only after its prior state was saved. A
                    // failed backup skips that value and marks the call failed.
                    if (!Backup.RememberDword(root, sub, v)) { ok = false; continue; }
                    ok &= Ops.SetDword(root, sub, v, offValue);
                }
                return ok;
            },
            Enable = () =>
            {
                bool ok = true;
                foreach (var v in vals)
                    ok &= Backup.RestoreDwordOrDelete(root, sub, v);
                return ok;
            },
        };

    // ---- "is the vendor actually here" probes ------------------------

    private static bool OfficeInstalled()
        => Ops.KeyExists("HKLM", @"SOFTWARE\Microsoft\Office\ClickToRun\Configuration")
           || Ops.KeyExists("HKLM", @"SOFTWARE\Microsoft\Office\16.0\Common\InstallRoot")
           || Ops.KeyExists("HKLM32", @"SOFTWARE\Microsoft\Office\16.0\Common\InstallRoot")
           || Ops.KeyExists("HKCU", @"SOFTWARE\Microsoft\Office\16.0\Common");

    /// <summary>
    /// True when any of five keys exists: App Paths entries in two hives, or uninstall entries in
    /// three hive labels. Three entries use it to decide whether to report Absent.
    /// </summary>
    private static bool YandexBrowserInstalled()
        => Ops.KeyExists("HKCU", @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\browser.exe")
           || Ops.KeyExists("HKLM", @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\browser.exe")
           || Ops.KeyExists("HKCU", @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\YandexBrowser")
           || Ops.KeyExists("HKLM", @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\YandexBrowser")
           || Ops.KeyExists("HKLM32", @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\YandexBrowser");

    /// <summary>
    /// Reads the state of every item at once, bounded.
    ///
    /// The detections are independent, so they run in parallel; a fixed pool keeps the
    /// number of concurrent checks small. Results come back in catalog order.
    /// </summary>
    public static Dictionary<string, TState> States(List<TelemetryItem> items)
    {
        // One result slot per item. Each parallel iteration writes only its own index, so no
        // locking is needed, and the dictionary is filled sequentially afterwards.
        var results = new TState[items.Count];
        // At most six State() calls run at once. Some checks start external processes (the
        // Defender entry runs PowerShell), so the cap limits how many run together.
        Parallel.For(0, items.Count, new ParallelOptions { MaxDegreeOfParallelism = 6 },
            i => results[i] = items[i].State());

        // The map is keyed by Id. If two items shared an Id, the later one in the list would
        // overwrite the earlier. An empty list yields an empty map.
        var map = new Dictionary<string, TState>(items.Count);
        for (int i = 0; i < items.Count; i++)
            map[items[i].Id] = results[i];
        return map;
    }

    /// <summary>Every vendor group, in the order shown in the UI.</summary>
    public static List<TelemetryItem> All()
    {
        // Entries are appended in display order. Each builder call captures its own arguments, so
        // entries share no state with each other.
        var list = new List<TelemetryItem>();

        // ====================== Windows / Microsoft ======================
        list.Add(RegSet(
            "adv-id", "Windows", "Рекламный идентификатор",
            "Уникальный ID для построения рекламного профиля между приложениями.",
            "Безопасно отключать. Реклама останется, но станет неперсональной.",
            [new("HKCU", @"SOFTWARE\Microsoft\Windows\CurrentVersion\AdvertisingInfo", "Enabled", 0,
                v => v != 0)],
            [new("HKLM", @"SOFTWARE\Policies\Microsoft\Windows\AdvertisingInfo", "DisabledByGroupPolicy", 1,
                v => v != 1)],
            optional: false));

        // Detect treats a missing value or any value of 2 or more as Active. Only an explicit 0 or
        // 1 reads Off. Disable writes 0, and 3 is the value handed to Enable's restore.
        list.Add(Reg("diagtrack-level", "Windows", "Диагностические данные Windows",
            "Отчёты об использовании ОС и приложений в Microsoft.",
            "Уровень «Обязательные». Обновления и защита продолжают работать.",
            "HKLM", @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\DataCollection",
            "AllowTelemetry", 0, 3, v => v == null || v >= 2));

        // Because the predicate is v != 0, a missing value reads Active until the switch is turned
        // off once.
        list.Add(Reg("tailored", "Windows", "Индивидуальные впечатления",
            "Использование диагностики для персонализации подсказок и рекламы.",
            "Безопасно отключать.",
            "HKCU", @"SOFTWARE\Microsoft\Windows\CurrentVersion\Privacy",
            "TailoredExperiencesWithDiagnosticDataEnabled", 0, 1, v => v != 0));

        // Machine-wide policy value. Missing or any non-zero value reads Active.
        list.Add(Reg("activity-upload", "Windows", "Отправка журнала действий",
            "История открытых приложений и файлов уходит в облако Microsoft.",
            "Локальная временная шкала не затрагивается — отключается только выгрузка.",
            "HKLM", @"SOFTWARE\Policies\Microsoft\Windows\System",
            "UploadUserActivities", 0, 1, v => v != 0));

        // Single-service entry. Absent only when the service itself is not installed.
        list.Add(Svc("diagtrack-svc", "Windows", "Служба DiagTrack",
            "Фоновая служба сбора и отправки диагностики (Connected User Experiences).",
            "Основной канал телеметрии Windows. Отключение безопасно.",
            ["DiagTrack"]));

        // Same Svc rules, applied to one service name.
        list.Add(Svc("dmwap", "Windows", "dmwappushservice",
            "Маршрутизация WAP Push и часть диагностики устройства.",
            "Не нужна вне корпоративного MDM.",
            ["dmwappushservice"]));

        // Hand-built entry that combines a registry value, a policy copy of it and three scheduled
        // tasks.
        list.Add(new TelemetryItem
        {
            Id = "ceip", Category = "Windows", Name = "Программа улучшения (CEIP)",
            Sends = "Статистика использования компонентов и USB в Microsoft.",
            Note = "Чистая телеметрия, пользы для пользователя нет.",
            Detect = () =>
            {
                var v = Ops.GetDword("HKLM", @"SOFTWARE\Microsoft\SQMClient\Windows", "CEIPEnable");
                // Only an explicit 0 reads Off. A missing value reads Active, and the policy copy
                // and the tasks are not consulted.
                return v == 0 ? TState.Off : TState.Active;
            },
            Disable = () =>
            {
                // Only this first backup gates the operation. If it fails, nothing has been
                // changed yet.
                if (!Backup.RememberDword("HKLM", @"SOFTWARE\Microsoft\SQMClient\Windows", "CEIPEnable")) return false;
                // The policy value's backup result is not checked, so the write to it further down
                // happens either way.
                Backup.RememberDword("HKLM", @"SOFTWARE\Policies\Microsoft\SQMClient\Windows", "CEIPEnable");
                var t1 = @"\Microsoft\Windows\Customer Experience Improvement Program\Consolidator";
                var t2 = @"\Microsoft\Windows\Customer Experience Improvement Program\UsbCeip";
                var t3 = @"\Microsoft\Windows\Customer Experience Improvement Program\KernelCeip";
                // Task backups are attempted, but their results do not affect the return value.
                Backup.RememberTask(t1); Backup.RememberTask(t2); Backup.RememberTask(t3);
                // ok reflects only the main value's write. The policy write and the task changes
                // on the next lines do not change the result.
                bool ok = Ops.SetDword("HKLM", @"SOFTWARE\Microsoft\SQMClient\Windows", "CEIPEnable", 0);
                Ops.SetDword("HKLM", @"SOFTWARE\Policies\Microsoft\SQMClient\Windows", "CEIPEnable", 0);
                Ops.SetTaskEnabled(t1, false); Ops.SetTaskEnabled(t2, false); Ops.SetTaskEnabled(t3, false);
                return ok;
            },
            Enable = () =>
            {
                // The main value is restored with 1 as the value passed to RestoreDword. The
                // policy copy is restored or deleted. Only the first result is returned.
                bool ok = Backup.RestoreDword("HKLM", @"SOFTWARE\Microsoft\SQMClient\Windows", "CEIPEnable", 1);
                Backup.RestoreDwordOrDelete("HKLM", @"SOFTWARE\Policies\Microsoft\SQMClient\Windows", "CEIPEnable");
                Backup.RestoreTask(@"\Microsoft\Windows\Customer Experience Improvement Program\Consolidator", true);
                Backup.RestoreTask(@"\Microsoft\Windows\Customer Experience Improvement Program\UsbCeip", true);
                Backup.RestoreTask(@"\Microsoft\Windows\Customer Experience Improvement Program\KernelCeip", true);
                return ok;
            },
        });

        // Hand-built entry spanning three policy values and two tasks.
        list.Add(new TelemetryItem
        {
            Id = "appraiser", Category = "Windows", Name = "Compatibility Appraiser",
            Sends = "Инвентаризация ПО и оборудования для оценки совместимости обновлений.",
            Note = "Отключение безопасно; на проверку обновлений почти не влияет.",
            Detect = () =>
            {
                var v = Ops.GetDword("HKLM", @"SOFTWARE\Policies\Microsoft\Windows\AppCompat", "DisableInventory");
                // Detect looks only at DisableInventory: exactly 1 reads Off, and anything else,
                // including missing, reads Active.
                return v == 1 ? TState.Off : TState.Active;
            },
            Disable = () =>
            {
                // Only the DisableInventory backup gates the call. The other two backups and the
                // task backups run without checking their results.
                if (!Backup.RememberDword("HKLM", @"SOFTWARE\Policies\Microsoft\Windows\AppCompat", "DisableInventory")) return false;
                Backup.RememberDword("HKLM", @"SOFTWARE\Policies\Microsoft\Windows\AppCompat", "AITEnable");
                Backup.RememberDword("HKLM", @"SOFTWARE\Policies\Microsoft\Windows\AppCompat", "DisableUAR");
                var t1 = @"\Microsoft\Windows\Application Experience\Microsoft Compatibility Appraiser";
                var t2 = @"\Microsoft\Windows\Application Experience\ProgramDataUpdater";
                Backup.RememberTask(t1); Backup.RememberTask(t2);
                // ok is the DisableInventory write alone. The other writes and the task changes do
                // not affect it.
                bool ok = Ops.SetDword("HKLM", @"SOFTWARE\Policies\Microsoft\Windows\AppCompat", "DisableInventory", 1);
                Ops.SetDword("HKLM", @"SOFTWARE\Policies\Microsoft\Windows\AppCompat", "AITEnable", 0);
                Ops.SetDword("HKLM", @"SOFTWARE\Policies\Microsoft\Windows\AppCompat", "DisableUAR", 1);
                Ops.SetTaskEnabled(t1, false); Ops.SetTaskEnabled(t2, false);
                return ok;
            },
            Enable = () =>
            {
                // All three policy values are restored or deleted, but only DisableInventory's
                // result is returned.
                bool ok = Backup.RestoreDwordOrDelete("HKLM", @"SOFTWARE\Policies\Microsoft\Windows\AppCompat", "DisableInventory");
                Backup.RestoreDwordOrDelete("HKLM", @"SOFTWARE\Policies\Microsoft\Windows\AppCompat", "AITEnable");
                Backup.RestoreDwordOrDelete("HKLM", @"SOFTWARE\Policies\Microsoft\Windows\AppCompat", "DisableUAR");
                Backup.RestoreTask(@"\Microsoft\Windows\Application Experience\Microsoft Compatibility Appraiser", true);
                Backup.RestoreTask(@"\Microsoft\Windows\Application Experience\ProgramDataUpdater", true);
                return ok;
            },
        });

        // Single-service entry using the Svc rules.
        list.Add(Svc("inventory-svc", "Windows", "Служба инвентаризации и оценки совместимости",
            "Перечень установленных программ и оборудования уходит в Microsoft.",
            "Отключение безопасно: на установку обновлений не влияет.",
            ["InventorySvc"]));

        // Every task in this folder is covered, enumerated at each call.
        list.Add(TaskFolder("flighting-usage", "Windows", "Отчёты об использовании функций",
            "Статистика того, какими функциями Windows вы пользуетесь, уходит в Microsoft.",
            "Чистая телеметрия. На работу функций не влияет.",
            @"\Microsoft\Windows\Flighting\FeatureConfig"));

        // Folder-based entry. An empty folder reads Absent.
        list.Add(TaskFolder("onesettings", "Windows", "Обращения к OneSettings",
            "Windows periodически запрашивает у Microsoft конфигурацию, передавая данные об устройстве.",
            "Безопасно отключать.",
            @"\Microsoft\Windows\Flighting\OneSettings"));

        // Folder-based entry. Any enabled task in the folder makes it Active.
        list.Add(TaskFolder("device-info", "Windows", "Инвентаризация устройства",
            "Сведения об устройстве и учётной записи собираются и отправляются в Microsoft.",
            "Безопасно отключать.",
            @"\Microsoft\Windows\Device Information"));

        // A single named task. It reads Absent when the task is not present.
        list.Add(Task("autochk-proxy", "Windows", "Autochk Proxy (SQM)",
            "Собирает данные для программы улучшения качества при загрузке системы.",
            "Часть CEIP. Безопасно отключать.",
            [@"\Microsoft\Windows\Autochk\Proxy"]));

        // A single named task, using the Task builder's rules.
        list.Add(Task("disk-diag", "Windows", "Сбор данных диагностики диска",
            "SMART-данные и сведения о дисках уходят в Microsoft.",
            "Отключается только отправка; собственная диагностика дисков Windows работает.",
            [@"\Microsoft\Windows\DiskDiagnostic\Microsoft-Windows-DiskDiagnosticDataCollector"]));

        // Hand-built entry. Detect reads only the registry flag: exactly 1 is Off, anything else
        // is Active.
        list.Add(new TelemetryItem
        {
            Id = "wer", Category = "Windows", Name = "Отчёты об ошибках Windows (WER)",
            Sends = "При сбоях в Microsoft уходит отчёт: имя программы, стек, иногда содержимое памяти.",
            Note = "Отключает отправку. Диагностика сбоев на самом ПК сохраняется.",
            Detect = () => Ops.GetDword("HKLM", @"SOFTWARE\Microsoft\Windows\Windows Error Reporting", "Disabled") == 1
                ? TState.Off : TState.Active,
            Disable = () =>
            {
                // Only the registry backup gates the call. Once it succeeds, the flag is written
                // and the service and task steps follow.
                if (!Backup.RememberDword("HKLM", @"SOFTWARE\Microsoft\Windows\Windows Error Reporting", "Disabled")) return false;
                bool ok = Ops.SetDword("HKLM", @"SOFTWARE\Microsoft\Windows\Windows Error Reporting", "Disabled", 1);
                // The service steps run only when WerSvc exists. Its backup and stop results are
                // not checked and do not affect the return value.
                if (Ops.ServiceStatus("WerSvc") != Ops.SvcState.Missing)
                {
                    Backup.RememberServiceStart("WerSvc");
                    Ops.StopAndDisableService("WerSvc");
                }
                // The task is backed up and disabled regardless of whether it exists. Both results
                // are ignored.
                Backup.RememberTask(@"\Microsoft\Windows\Windows Error Reporting\QueueReporting");
                Ops.SetTaskEnabled(@"\Microsoft\Windows\Windows Error Reporting\QueueReporting", false);
                return ok;
            },
            Enable = () =>
            {
                bool ok = Backup.RestoreDwordOrDelete("HKLM", @"SOFTWARE\Microsoft\Windows\Windows Error Reporting", "Disabled");
                // && short-circuits, so EnableService is never called for a missing service. The
                // saved start type, or 3 when none is saved, is applied, and the record is
                // forgotten only after a successful restore.
                if (Ops.ServiceStatus("WerSvc") != Ops.SvcState.Missing && Ops.EnableService("WerSvc", Backup.ServiceStartOrDefault("WerSvc", 3)))
                    Backup.ForgetServiceStart("WerSvc");
                // The task restore's result is not included. Only the registry restore decides the
                // return value.
                Backup.RestoreTask(@"\Microsoft\Windows\Windows Error Reporting\QueueReporting", true);
                return ok;
            },
        });

        // Two per-user values plus one machine policy. The policy is the kill ref: once
        // AllowInputPersonalization is 0 on the machine, the item reads Off whatever the user
        // values are.
        list.Add(RegSet("input-collect", "Windows", "Сбор образцов ввода, рукописного текста и речи",
            "Введённый текст, рукописный ввод и голос собираются для улучшения распознавания — «персонализация ввода».",
            "Автозамена и раскладки работают как прежде, но перестанет работать голосовой ввод Win+H и диктовка: машинная политика выключает персонализацию ввода целиком, для всех профилей. Возвращается кнопкой «Вернуть всё как было».",
            [
                new("HKCU", @"SOFTWARE\Microsoft\InputPersonalization", "RestrictImplicitTextCollection", 1, v => v != 1),
                new("HKCU", @"SOFTWARE\Microsoft\InputPersonalization", "RestrictImplicitInkCollection", 1, v => v != 1),
            ],
            [new("HKLM", @"SOFTWARE\Policies\Microsoft\InputPersonalization", "AllowInputPersonalization", 0, v => v != 0)]));

        // Unlike most entries, the predicate is v == 1, so a missing HasAccepted value reads Off
        // and only an explicit 1 reads Active.
        list.Add(Policy("speech-online", "Windows", "Распознавание речи в облаке",
            "Записи голоса отправляются в Microsoft для распознавания и улучшения моделей.",
            "Локальное распознавание речи продолжает работать. Если выключен и пункт «Сбор образцов ввода…», речь отключена его машинной политикой — включить обратно только этим переключателем не получится.",
            "HKCU", @"SOFTWARE\Microsoft\Speech_OneCore\Settings\OnlineSpeechPrivacy", "HasAccepted",
            0, v => v == 1));

        // Two per-user values plus a machine policy kill ref. AllowCloudSearch = 0 forces Off.
        list.Add(RegSet("cloud-search", "Windows", "Облачное содержимое в поиске",
            "Поиск заглядывает в OneDrive, Outlook и SharePoint вашей учётной записи.",
            "Поиск по файлам на этом ПК продолжает работать. История запросов и веб-поиск в «Пуске» — отдельными пунктами ниже.",
            [
                new("HKCU", @"SOFTWARE\Microsoft\Windows\CurrentVersion\SearchSettings", "IsMSACloudSearchEnabled", 0, v => v != 0),
                new("HKCU", @"SOFTWARE\Microsoft\Windows\CurrentVersion\SearchSettings", "IsAADCloudSearchEnabled", 0, v => v != 0),
            ],
            [new("HKLM", @"SOFTWARE\Policies\Microsoft\Windows\Windows Search", "AllowCloudSearch", 0, v => v != 0)]));

        // Missing or non-zero reads Active. Disable writes 0.
        list.Add(Policy("search-history", "Windows", "История поиска на устройстве",
            "Windows хранит журнал ваших поисковых запросов на этом компьютере.",
            "Безопасно отключать. Подсказки по прошлым запросам перестанут появляться.",
            "HKCU", @"SOFTWARE\Microsoft\Windows\CurrentVersion\SearchSettings", "IsDeviceSearchHistoryEnabled",
            0, v => v != 0));

        // Every keystroke in Start search goes to Bing, signed in.
        list.Add(RegSet("search-web", "Windows", "Веб-поиск в строке «Пуск»",
            "Каждое нажатие клавиши в поиске «Пуска» уходит на серверы Bing вместе с учётной записью — это самый частый ежедневный канал утечки на Windows 11.",
            "Поиск по файлам, приложениям и параметрам на этом ПК продолжает работать; пропадут только веб-подсказки и «интересные факты».",
            [new("HKCU", @"SOFTWARE\Microsoft\Windows\CurrentVersion\Search", "BingSearchEnabled", 0, v => v != 0),
             new("HKCU", @"SOFTWARE\Policies\Microsoft\Windows\Explorer", "DisableSearchBoxSuggestions", 1, v => v != 1)],
            [new("HKLM", @"SOFTWARE\Policies\Microsoft\Windows\Windows Search", "DisableWebSearch", 1, v => v != 1)]));

        // Missing or non-zero reads Active. Disable writes 0.
        list.Add(Policy("start-trackprogs", "Windows", "Учёт запускаемых программ",
            "Windows ведёт список запусков программ для рекомендаций в «Пуске».",
            "Безопасно отключать. Список недавних в «Пуске» перестанет пополняться.",
            "HKCU", @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\Advanced", "Start_TrackProgs",
            0, v => v != 0));

        // Machine policy. Missing or non-zero reads Active, and Disable writes 0.
        list.Add(Policy("delivery-opt", "Windows", "Раздача обновлений другим компьютерам",
            "Ваш ПК отдаёт части обновлений Windows другим машинам в интернете, расходуя канал.",
            "Обновления продолжают скачиваться напрямую с серверов Microsoft.",
            "HKLM", @"SOFTWARE\Policies\Microsoft\Windows\DeliveryOptimization", "DODownloadMode",
            0, v => v != 0));

        // Inverted sense: the off value is 1, so missing or any value other than 1 reads Active.
        list.Add(Policy("consumer-features", "Windows", "Рекомендуемые приложения и реклама в системе",
            "Windows подтягивает от Microsoft рекламные предложения и автоматически ставит рекомендованные приложения.",
            "Безопасно отключать. Установленные приложения не затрагиваются.",
            "HKLM", @"SOFTWARE\Policies\Microsoft\Windows\CloudContent",
            "DisableWindowsConsumerFeatures", 1, v => v != 1));

        // Hand-built entry combining a machine policy, two per-user values and every task in one
        // folder.
        list.Add(new TelemetryItem
        {
            Id = "softlanding", Category = "Windows", Name = "Советы и рекомендации Windows (SoftLanding)",
            Sends = "Windows запрашивает у Microsoft рекламные материалы и подсказки под ваш профиль использования.", Note = "Отключает подсказки и рекомендации. На обновления и работу системы не влияет.",
            Detect = () =>
            {
                // The machine policy wins: DisableSoftLanding = 1 makes the item Off without
                // reading the per-user values.
                if (Ops.GetDword("HKLM", @"SOFTWARE\Policies\Microsoft\Windows\CloudContent",
                        "DisableSoftLanding") == 1) return TState.Off;
                var a = Ops.GetDword("HKCU", @"SOFTWARE\Microsoft\Windows\CurrentVersion\ContentDeliveryManager", "SoftLandingEnabled");
                var b2 = Ops.GetDword("HKCU", @"SOFTWARE\Microsoft\Windows\CurrentVersion\ContentDeliveryManager", "SubscribedContent-338389Enabled");
                // Without the policy, both per-user values must be present and exactly 0 for Off.
                // If either is missing or non-zero, the item is Active.
                return (a!=null && a.Value == 0 && b2!=null && b2.Value == 0) ? TState.Off : TState.Active;
            },
            Disable = () =>
            {
                // Only the first per-user backup gates the call. The second value's backup and the
                // policy backup are not checked.
                if (!Backup.RememberDword("HKCU", @"SOFTWARE\Microsoft\Windows\CurrentVersion\ContentDeliveryManager", "SoftLandingEnabled")) return false;
                Backup.RememberDword("HKCU", @"SOFTWARE\Microsoft\Windows\CurrentVersion\ContentDeliveryManager", "SubscribedContent-338389Enabled");
                Backup.RememberDword("HKLM", @"SOFTWARE\Policies\Microsoft\Windows\CloudContent", "DisableSoftLanding");
                bool ok = Ops.SetDword("HKCU", @"SOFTWARE\Microsoft\Windows\CurrentVersion\ContentDeliveryManager", "SoftLandingEnabled", 0);
                // b captures the second per-user write, so the result is true only if both
                // per-user writes succeeded. The policy write on the next line is not counted.
                bool b = Ops.SetDword("HKCU", @"SOFTWARE\Microsoft\Windows\CurrentVersion\ContentDeliveryManager", "SubscribedContent-338389Enabled", 0);
                Ops.SetDword("HKLM", @"SOFTWARE\Policies\Microsoft\Windows\CloudContent", "DisableSoftLanding", 1);
                // Every task currently in the folder is backed up and disabled. Their results are
                // ignored.
                foreach (var t in Ops.TasksInFolder(@"\SoftLanding")) { Backup.RememberTask(t); Ops.SetTaskEnabled(t, false); }
                return ok && b;
            },
            Enable = () =>
            {
                // Both per-user values are restored with 1 passed as the value. The policy is
                // restored or deleted, and the folder's tasks are restored. Only the two per-user
                // results form the return value.
                bool ok = Backup.RestoreDword("HKCU", @"SOFTWARE\Microsoft\Windows\CurrentVersion\ContentDeliveryManager", "SoftLandingEnabled", 1);
                bool b = Backup.RestoreDword("HKCU", @"SOFTWARE\Microsoft\Windows\CurrentVersion\ContentDeliveryManager", "SubscribedContent-338389Enabled", 1);
                Backup.RestoreDwordOrDelete("HKLM", @"SOFTWARE\Policies\Microsoft\Windows\CloudContent", "DisableSoftLanding");
                foreach (var t in Ops.TasksInFolder(@"\SoftLanding")) Backup.RestoreTask(t, true);
                return ok && b;
            },
        });

        // Two named tasks. If one is missing, Detect still reports on the other.
        list.Add(Task("feedback", "Windows", "Отзывы и опросы (Siuf)",
            "Запросы обратной связи и связанные с ними данные.",
            "Безопасно отключать.",
            [
                @"\Microsoft\Windows\Feedback\Siuf\DmClient",
                @"\Microsoft\Windows\Feedback\Siuf\DmClientOnScenarioDownload",
            ]));

        // The predicate is v != 1, so on a machine that never had this policy the item reads
        // Active until Disable writes 1.
        list.Add(Policy("recall", "Windows", "Снимки экрана для ИИ (Recall)",
            "Windows фотографирует экран каждые несколько секунд и индексирует снимки — пароли, переписка и документы попадают в базу.",
            "Есть на Copilot+ ПК с Windows 11 24H2. Если функции на этом ПК нет, переключатель ставит запрет на будущее — после обновления она не включится сама.",
            "HKLM", @"SOFTWARE\Policies\Microsoft\Windows\WindowsAI", "DisableAIDataAnalysis",
            1, v => v != 1));

        // Same pattern: a missing value reads Active, and Disable writes 1.
        list.Add(Policy("copilot", "Windows", "Windows Copilot",
            "Панель Copilot отправляет запросы и контекст в облако Microsoft.",
            "Политика скрывает встроенную панель. Отдельное приложение Copilot, если установлено, удаляется как обычная программа.",
            "HKLM", @"SOFTWARE\Policies\Microsoft\Windows\WindowsCopilot", "TurnOffWindowsCopilot",
            1, v => v != 1));

        // Matched by name prefix, so every task whose name starts with the given text is covered.
        list.Add(TaskPrefix("onedrive-reporting", "Windows", "Отчёты OneDrive",
            "Задача OneDrive регулярно отправляет в Microsoft сведения о работе клиента.",
            "Синхронизация файлов OneDrive продолжает работать.",
            "OneDrive Reporting Task"));

        // ============================== Intel ==============================
        list.Add(new TelemetryItem
        {
            Id = "intel-icip", Category = "Intel", Name = "Intel Computing Improvement Program",
            Sends = "Данные об использовании ПК, конфигурации и приложениях в Intel.", Note = "Чистая телеметрия. Удаляется полностью в разделе «Программы».",
            Detect = () => Ops.KeyExists("HKLM", @"Software\Microsoft\Windows\CurrentVersion\Uninstall\{F2D45F25-BE06-4324-AC99-426FAF9B2E63}") ? TState.Active : TState.Absent,
            // Reported only: removal goes through Programs.
            Disable = () => false,
            Enable = () => false,
        });
        // Two alternative service names. The item is present if either exists.
        list.Add(Svc("intel-tel", "Intel", "Intel Telemetry Agent",
            "Телеметрия драйверов и ПО Intel.",
            "Безопасно отключать.",
            ["IntelTelemetryAgent", "telemetry_agent"]));
        // Single-service entry.
        list.Add(Svc("intel-collect", "Intel", "Intel Collector Service",
            "Сбор данных об использовании графики/системы Intel.",
            "Безопасно отключать.",
            ["IntelCollectorService"]));
        // Two alternative service names, checked with the Svc rules.
        list.Add(Svc("intel-sur", "Intel", "Intel System Usage Report",
            "Отчёты об использовании системы (esrv / SUR).",
            "Безопасно отключать.",
            ["SystemUsageReportSvc_QUEENCREEK", "SurSvc"]));
        // Marked optional and covers two services. Both are stopped and disabled together.
        list.Add(Svc("intel-dsa", "Intel", "Intel Driver & Support Assistant",
            "Периодическая связь с Intel для проверки драйверов.",
            "Полезна для обновлений драйверов, но постоянно «звонит домой». Отключение опционально.",
            ["DSAService", "DSAUpdateService"], optional: true));

        // ====================== Microsoft Office / прочее ======================
        list.Add(new TelemetryItem
        {
            Id = "office-tel", Category = "Microsoft Office", Name = "Телеметрия Office",
            Sends = "Статистика использования Office и отчёты CEIP.",
            Note = "Безопасно отключать. Функции Office сохраняются.",
            Detect = () =>
            {
                // The item reads Absent unless OfficeInstalled finds one of its registry keys.
                if (!OfficeInstalled()) return TState.Absent;
                int? a = Ops.GetDword("HKCU", @"SOFTWARE\Policies\Microsoft\office\16.0\common", "qmenable");
                int? b = Ops.GetDword("HKCU", @"SOFTWARE\Policies\Microsoft\office\common\clienttelemetry", "disabletelemetry");
                // Off requires qmenable present and exactly 0 and disabletelemetry exactly 1. Any
                // missing or different value reads Active.
                return (a!=null && a.Value == 0) && b == 1 ? TState.Off : TState.Active;
            },
            Disable = () =>
            {
                // Only the qmenable backup gates the call. The other two backups are unchecked.
                if (!Backup.RememberDword("HKCU", @"SOFTWARE\Policies\Microsoft\office\16.0\common", "qmenable")) return false;
                Backup.RememberDword("HKCU", @"SOFTWARE\Policies\Microsoft\office\common\clienttelemetry", "disabletelemetry");
                Backup.RememberDword("HKCU", @"SOFTWARE\Policies\Microsoft\office\common\clienttelemetry", "sendtelemetry");
                bool ok = Ops.SetDword("HKCU", @"SOFTWARE\Policies\Microsoft\office\16.0\common", "qmenable", 0);
                bool b = Ops.SetDword("HKCU", @"SOFTWARE\Policies\Microsoft\office\common\clienttelemetry", "disabletelemetry", 1);
                // All three writes must succeed for a true result. The values written are the ones
                // given in these calls.
                bool c = Ops.SetDword("HKCU", @"SOFTWARE\Policies\Microsoft\office\common\clienttelemetry", "sendtelemetry", 3);
                return ok && b && c;
            },
            Enable = () =>
            {
                // qmenable is restored with 1 passed as the value, and disabletelemetry with 0.
                // sendtelemetry is restored or deleted, and its result is not part of the return
                // value.
                bool ok = Backup.RestoreDword("HKCU", @"SOFTWARE\Policies\Microsoft\office\16.0\common", "qmenable", 1);
                bool b = Backup.RestoreDword("HKCU", @"SOFTWARE\Policies\Microsoft\office\common\clienttelemetry", "disabletelemetry", 0);
                Backup.RestoreDwordOrDelete("HKCU", @"SOFTWARE\Policies\Microsoft\office\common\clienttelemetry", "sendtelemetry");
                return ok && b;
            },
        });

        // Two named tasks, using the Task builder's rules.
        list.Add(Task("office-tel-agent", "Microsoft Office", "Агент телеметрии Office",
            "Сведения об используемых документах и надстройках Office уходят в Microsoft.",
            "Безопасно отключать. Office работает как прежде.",
            [@"\Microsoft\Office\OfficeTelemetryAgentLogOn2016",
             @"\Microsoft\Office\OfficeTelemetryAgentFallBack2016"]));

        // ====================== Chrome / Edge / Google ======================
        Func<List<string>> chromeValues = () =>
        {
            // Reads the per-user Run key fresh on each call and keeps the value names that start
            // with the fixed prefix, ignoring case.
            var res = new List<string>();
            foreach (var v in Ops.ValueNames("HKCU", @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run"))
                if (v.StartsWith("GoogleChromeAutoLaunch", StringComparison.OrdinalIgnoreCase))
                    res.Add(v);
            return res;
        };

        // Removes per-user Run entries instead of changing a flag. The list of removed names is
        // stored as one raw backup record, which Enable later reads.
        list.Add(new TelemetryItem
        {
            Id = "chrome-autostart", Category = "Сеть / сторонние",
            Name = "Автозапуск Chrome в фоне",
            Sends = "Chrome стартует при входе и держит фоновое соединение с Google.",
            Note = "Отключается запуск в фоне; браузер запускается обычным способом.",
            Detect = () =>
            {
                // A matching Run entry makes the item Active even if no App Paths key exists.
                if (chromeValues().Count > 0) return TState.Active;
                // With no Run entry, Absent depends on the browser's App Paths key missing from
                // both HKLM and HKCU. If either key exists, the item reads Off.
                if (!Ops.KeyExists("HKLM", @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\chrome.exe")
                    && !Ops.KeyExists("HKCU", @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\chrome.exe"))
                    return TState.Absent;
                return TState.Off;
            },
            Disable = () =>
            {
                var vals = chromeValues();
                // With no entries, Disable reports success and writes no raw record, so a later
                // Enable finds nothing to restore.
                if (vals.Count == 0) return true;
                // The names are joined with '|' into one record. For entries X and Y the record is
                // "X|Y".
                if (!Backup.RememberRaw("chrome-autolaunch", string.Join("|", vals))) return false;
                bool ok = true;
                foreach (var v in vals)
                {
                    // Each value's data is saved separately before deletion. A value whose data
                    // could not be saved is kept and marks the call failed.
                    if (!Backup.RememberString("HKCU", @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", v)) { ok = false; continue; }
                    ok &= Ops.DeleteValue("HKCU", @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", v);
                }
                return ok;
            },
            Enable = () =>
            {
                // A null raw record means nothing was removed by Disable, so there is nothing to
                // restore.
                string? raw = Backup.RawOrDefault("chrome-autolaunch", null);
                if (raw == null) return true;
                bool ok = true;
                // Empty pieces from the split are skipped, so a record like "X||Y" still restores
                // only X and Y.
                foreach (var v in raw.Split('|'))
                    if (v.Length > 0)
                        ok &= Backup.TryRestoreString("HKCU", @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", v);
                // The record is dropped only if every value was restored, which leaves a partial
                // failure retryable.
                if (ok) Backup.ForgetRaw("chrome-autolaunch");
                return ok;
            },
        });

        // Folder-based entry. Every task in the folder is enumerated at each call.
        list.Add(TaskFolder("google-peh", "Сеть / сторонние", "Google Platform Experience Helper",
            "Chrome по расписанию выгружает в Google статистику использования (задача с ключом --chrome-upload-metrics).",
            "Chrome возвращает эти задачи при обновлении. Чтобы отключить надёжно, выключите и «Отправку статистики Chrome» ниже.",
            @"\GoogleUserPEH"));

        // Machine policy. Missing or non-zero reads Active, and Disable writes 0.
        list.Add(Policy("chrome-metrics", "Сеть / сторонние", "Отправка статистики Chrome",
            "Chrome отправляет в Google статистику использования и отчёты о сбоях.",
            "Политика уровня системы: не сбрасывается при обновлении Chrome. Браузер работает как обычно.",
            "HKLM", @"SOFTWARE\Policies\Google\Chrome", "MetricsReportingEnabled",
            0, v => v != 0));

        // Four values under one policy key. Each must be present and 0 for the item to read Off.
        list.Add(RegGroup("edge-telemetry", "Сеть / сторонние", "Телеметрия Microsoft Edge",
            "Edge отправляет в Microsoft статистику использования, данные о посещаемых сайтах и персонализации.",
            "Политики уровня системы: переживают обновление Edge. Браузер работает как обычно.",
            "HKLM", @"SOFTWARE\Policies\Microsoft\Edge",
            ["MetricsReportingEnabled", "SendSiteInfoToImproveServices",
             "PersonalizationReportingEnabled", "UserFeedbackAllowed"],
            0, v => v != 0));

        // Optional, prefix-matched services. Every service whose name starts with the prefix is
        // disabled together.
        list.Add(SvcPrefix("google-updater", "Сеть / сторонние", "Служба обновления Google",
            "Постоянно работающая служба связывается с серверами Google и сообщает сведения об установке.",
            "Полезна для автообновления Chrome. При отключении браузер придётся обновлять вручную.",
            "GoogleUpdater", optional: true));

        // Optional entry covering two service names.
        list.Add(Svc("edge-update", "Сеть / сторонние", "Служба обновления Microsoft Edge",
            "Служба периодически связывается с Microsoft и передаёт сведения об установке.",
            "Полезна для автообновления Edge. При отключении браузер придётся обновлять вручную.",
            ["edgeupdate", "edgeupdatem"], optional: true));

        // Hand-built single-policy entry that reads Absent when the browser is not found.
        list.Add(new TelemetryItem
        {
            Id = "yandex-background", Category = "Сеть / сторонние", Name = "Фоновый режим Яндекс.Браузера",
            Sends = "Закрытый браузер продолжает работать: фоновые процессы держат связь с серверами Яндекса.",
            Note = "Политика уровня системы, переживает обновления. Закрыли окно — браузер действительно закрыт; для ЭЦП запускаете как обычно.",
            Detect = () =>
            {
                // The install probe comes first, so no policy value is read on machines without
                // the browser.
                if (!YandexBrowserInstalled()) return TState.Absent;
                var v = Ops.GetDword("HKLM", @"SOFTWARE\Policies\YandexBrowser", "BackgroundModeEnabled");
                // Only an explicit 0 reads Off. A missing policy reads Active.
                return v == 0 ? TState.Off : TState.Active;
            },
            Disable = () => Backup.RememberDword("HKLM", @"SOFTWARE\Policies\YandexBrowser", "BackgroundModeEnabled")
                         && Ops.SetDword("HKLM", @"SOFTWARE\Policies\YandexBrowser", "BackgroundModeEnabled", 0),
            Enable = () => Backup.RestoreDwordOrDelete("HKLM", @"SOFTWARE\Policies\YandexBrowser", "BackgroundModeEnabled"),
        });

        list.Add(new TelemetryItem
        {
            Id = "yandex-stats", Category = "Сеть / сторонние", Name = "Статистика и отчёты Яндекс.Браузера",
            Sends = "Анонимная статистика использования и отчёты о сбоях уходят в Яндекс.",
            Note = "Политики уровня системы (StatisticsReporting, CrashesReporting). Браузер работает как обычно.",
            Detect = () =>
            {
                // Uses the same install probe as the other browser entries.
                if (!YandexBrowserInstalled()) return TState.Absent;
                int? a = Ops.GetDword("HKLM", @"SOFTWARE\Policies\YandexBrowser", "StatisticsReporting");
                int? b = Ops.GetDword("HKLM", @"SOFTWARE\Policies\YandexBrowser", "CrashesReporting");
                // Both policy values must be present and exactly 0 for Off.
                return (a!=null && a.Value == 0 && b!=null && b.Value == 0) ? TState.Off : TState.Active;
            },
            Disable = () =>
            {
                // Only the first backup gates the call. Both writes must succeed for a true
                // result.
                if (!Backup.RememberDword("HKLM", @"SOFTWARE\Policies\YandexBrowser", "StatisticsReporting")) return false;
                Backup.RememberDword("HKLM", @"SOFTWARE\Policies\YandexBrowser", "CrashesReporting");
                bool ok = Ops.SetDword("HKLM", @"SOFTWARE\Policies\YandexBrowser", "StatisticsReporting", 0);
                bool b = Ops.SetDword("HKLM", @"SOFTWARE\Policies\YandexBrowser", "CrashesReporting", 0);
                return ok && b;
            },
            Enable = () =>
            {
                // Both values are restored or deleted, but only the first result is returned.
                bool ok = Backup.RestoreDwordOrDelete("HKLM", @"SOFTWARE\Policies\YandexBrowser", "StatisticsReporting");
                Backup.RestoreDwordOrDelete("HKLM", @"SOFTWARE\Policies\YandexBrowser", "CrashesReporting");
                return ok;
            },
        });

        // Collects Run entries from HKCU and HKLM as [hive, valueName] pairs. The Run key is
        // re-read at every call.
        Func<List<string[]>> ybRunValues = () =>
        {
            // Only these two hives are scanned, and the order sets the order of the pairs.
            string[] hives = ["HKCU", "HKLM"];
            var res = new List<string[]>();
            foreach (var hv in hives)
                foreach (var v in Ops.ValueNames(hv, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run"))
                {
                    string? data = Ops.GetString(hv, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", v);
                    // An entry is kept when its data, lower-cased, contains the fixed path
                    // fragment. Entries with empty or unreadable data are skipped.
                    if (!string.IsNullOrEmpty(data) && data.ToLowerInvariant().Contains("yandex\\yandexbrowser")) res.Add([hv, v]);
                }
            return res;
        };

        // Removes matching Run entries from either hive. Each entry's hive is stored with its name
        // so Enable can write it back to the same place.
        list.Add(new TelemetryItem
        {
            Id = "yandex-autostart", Category = "Сеть / сторонние", Name = "Автозапуск Яндекс.Браузера",
            Sends = "Браузер стартует при входе в систему и сразу уходит в фон.",
            Note = "Отключается запуск при входе; сам браузер запускается обычным способом.",
            Detect = () =>
            {
                // A matching Run entry means Active. Otherwise the install probe decides between
                // Off and Absent.
                if (ybRunValues().Count > 0) return TState.Active;
                return YandexBrowserInstalled() ? TState.Off : TState.Absent;
            },
            Disable = () =>
            {
                var entries = ybRunValues();
                // No entries means there is nothing to do: the call returns true without writing a
                // backup record.
                if (entries.Count == 0) return true;
                var names = new List<string>();
                // Each entry is encoded as "hive:name". For [["HKCU","X"],["HKLM","Y"]] the stored
                // record is "HKCU:X|HKLM:Y".
                foreach (var e in entries) names.Add(e[0] + ":" + e[1]);
                if (!Backup.RememberRaw("yandex-autolaunch", string.Join("|", names))) return false;
                bool ok = true;
                foreach (var e in entries)
                {
                    // The entry's data is saved before it is deleted. If saving fails, the entry
                    // stays and the call reports false.
                    if (!Backup.RememberString(e[0], @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", e[1])) { ok = false; continue; }
                    ok &= Ops.DeleteValue(e[0], @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", e[1]);
                }
                return ok;
            },
            Enable = () =>
            {
                string? raw = Backup.RawOrDefault("yandex-autolaunch", null);
                // No stored record means Disable removed nothing, so Enable succeeds trivially.
                if (raw == null) return true;
                bool ok = true;
                foreach (var e in raw.Split('|'))
                {
                    // Only the first ':' splits the entry, so a value name that itself contains
                    // ':' stays intact. In "HKLM:a:b" the hive is HKLM and the name is "a:b".
                    int i = e.IndexOf(':');
                    // Pieces with no colon, or with an empty hive before it, are skipped without
                    // affecting ok.
                    if (i <= 0) continue;
                    ok &= Backup.TryRestoreString(e[..i], @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", e[(i + 1)..]);
                }
                // The record is forgotten only when every entry was restored.
                if (ok) Backup.ForgetRaw("yandex-autolaunch");
                return ok;
            },
        });

        // Optional, prefix-matched services, handled with the SvcPrefix rules.
        list.Add(SvcPrefix("yandex-update-svc", "Сеть / сторонние", "Служба Яндекс.Браузера",
            "Служба работает постоянно, связывается с серверами Яндекса и сообщает сведения об установке.",
            "Полезна для автообновления. При отключении браузер придётся обновлять вручную — например, перед сессией ЭЦП.",
            "YandexBrowser", optional: true));

        // Hand-built entry with two machine policy values and an install probe over three keys.
        list.Add(new TelemetryItem
        {
            Id = "firefox-telemetry", Category = "Сеть / сторонние", Name = "Телеметрия Firefox",
            Sends = "Firefox отправляет в Mozilla статистику использования, а задача Default Browser Agent — регулярные пинги.",
            Note = "Документированные политики Mozilla, переживают обновления. Браузер работает как обычно.",
            Detect = () =>
            {
                // Absent only when none of the three keys exists. Any one of them is taken as the
                // browser being installed.
                if (!Ops.KeyExists("HKLM", @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\firefox.exe")
                    && !Ops.KeyExists("HKCU", @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\firefox.exe")
                    && !Ops.KeyExists("HKLM", @"SOFTWARE\Mozilla\Mozilla Firefox"))
                    return TState.Absent;
                int? a = Ops.GetDword("HKLM", @"SOFTWARE\Policies\Mozilla\Firefox", "DisableTelemetry");
                int? b = Ops.GetDword("HKLM", @"SOFTWARE\Policies\Mozilla\Firefox", "DisableDefaultBrowserAgent");
                // Both policy values must be exactly 1 for Off. A missing value compares as not
                // equal, so it reads Active.
                return (a == 1 && b == 1) ? TState.Off : TState.Active;
            },
            Disable = () =>
            {
                // Only the first backup gates the call. Both writes must succeed for a true
                // result.
                if (!Backup.RememberDword("HKLM", @"SOFTWARE\Policies\Mozilla\Firefox", "DisableTelemetry")) return false;
                Backup.RememberDword("HKLM", @"SOFTWARE\Policies\Mozilla\Firefox", "DisableDefaultBrowserAgent");
                bool ok = Ops.SetDword("HKLM", @"SOFTWARE\Policies\Mozilla\Firefox", "DisableTelemetry", 1);
                bool b = Ops.SetDword("HKLM", @"SOFTWARE\Policies\Mozilla\Firefox", "DisableDefaultBrowserAgent", 1);
                return ok && b;
            },
            Enable = () =>
            {
                // Both values are restored or deleted, but only the first result is returned.
                bool ok = Backup.RestoreDwordOrDelete("HKLM", @"SOFTWARE\Policies\Mozilla\Firefox", "DisableTelemetry");
                Backup.RestoreDwordOrDelete("HKLM", @"SOFTWARE\Policies\Mozilla\Firefox", "DisableDefaultBrowserAgent");
                return ok;
            },
        });

        // Optional, prefix-matched tasks, handled with the TaskPrefix rules.
        list.Add(TaskPrefix("adobe-gc", "Сеть / сторонние", "Adobe Genuine Service",
            "Задача регулярно связывается с Adobe для проверки подлинности установленных продуктов.",
            "Лицензионным копиям не мешает; Adobe может напоминать о задаче при обновлениях.",
            "AdobeGCInvoker", optional: true));

        // Optional entry covering every task in the folder.
        list.Add(TaskFolder("apple-update", "Сеть / сторонние", "Задачи Apple Software Update",
            "Остатки iTunes/iCloud периодически связываются с Apple для проверки обновлений.",
            "Если продукты Apple не используются — безопасно отключать.",
            @"\Apple", optional: true));

        // Hand-built entry: one registry flag plus all root tasks whose names start with "NvTm".
        list.Add(new TelemetryItem
        {
            Id = "nvidia-telemetry", Category = "Производитель ПК", Name = "Телеметрия NVIDIA",
            Sends = "Панель управления NVIDIA и задачи NvTmRep отправляют статистику и отчёты о сбоях.",
            Note = "На драйвер и игры не влияет. Флаг OptInOrOutPreference + задачи отчётов о сбоях.",
            Detect = () =>
            {
                // The item reads Absent when the vendor's HKLM key is missing, before any value is
                // read.
                if (!Ops.KeyExists("HKLM", @"SOFTWARE\NVIDIA Corporation")) return TState.Absent;
                int? v = Ops.GetDword("HKLM", @"SOFTWARE\NVIDIA Corporation\NvControlPanel2\Client", "OptInOrOutPreference");
                // Only an explicit 0 reads Off. A missing flag reads Active, and the tasks are not
                // checked.
                return v == 0 ? TState.Off : TState.Active;
            },
            Disable = () =>
            {
                if (!Backup.RememberDword("HKLM", @"SOFTWARE\NVIDIA Corporation\NvControlPanel2\Client", "OptInOrOutPreference")) return false;
                bool ok = Ops.SetDword("HKLM", @"SOFTWARE\NVIDIA Corporation\NvControlPanel2\Client", "OptInOrOutPreference", 0);
                // Matching tasks are backed up and disabled, but their results are ignored. The
                // return value is the flag write alone.
                foreach (var t in Ops.TasksInRootByPrefix("NvTm")) { Backup.RememberTask(t); Ops.SetTaskEnabled(t, false); }
                return ok;
            },
            Enable = () =>
            {
                // The flag is restored or deleted, and the matching tasks are restored. Only the
                // flag's result is returned.
                bool ok = Backup.RestoreDwordOrDelete("HKLM", @"SOFTWARE\NVIDIA Corporation\NvControlPanel2\Client", "OptInOrOutPreference");
                foreach (var t in Ops.TasksInRootByPrefix("NvTm")) Backup.RestoreTask(t, true);
                return ok;
            },
        });

        // Report-only entry. Detect yields only Active or Absent, depending on an uninstall entry
        // whose DisplayName contains the given text.
        list.Add(new TelemetryItem
        {
            Id = "amd-uep", Category = "Производитель ПК", Name = "AMD User Experience Program",
            Sends = "Анонимные данные об оборудовании и использовании ПК уходят в AMD.", Note = "Это установленная программа — правильнее удалить целиком, чем глушить.",
            Detect = () => UninstallEntryExists(@"AMD User Experience") ? TState.Active : TState.Absent,
            // Reported only: this is an installed program.
            Disable = () => false,
            Enable = () => false,
        });

        // ============================== ПК-вендоры ==============================
        list.Add(Svc("asus-analytics", "Производитель ПК", "Аналитика и диагностика ASUS",
            "Службы ASUS System Analysis/Diagnosis собирают данные о системе и качестве драйверов.",
            "На подсветку, вентиляторы и горячие клавиши не влияет.",
            ["ASUSSystemAnalysis", "ASUSSystemDiagnosis"]));

        // Optional entry covering three services, all stopped and disabled together.
        list.Add(Svc("asus-armoury", "Производитель ПК", "Фоновые службы Armoury Crate",
            "Службы Armoury Crate постоянно работают и связываются с серверами ASUS.",
            "После отключения перестанут работать подсветка Aura и профили из Armoury Crate — до включения обратно.",
            ["ArmouryCrateService", "ArmouryCrateControlInterface", "LightingService"],
            optional: true));

        // Single-service entry using the Svc rules.
        list.Add(Svc("hp-touchpoint", "Производитель ПК", "HP Touchpoint Analytics",
            "Служба собирает и отправляет в HP данные об использовании компьютера.",
            "Известна тем, что HP возвращает её через Windows Update — тогда программа покажет предупреждение «вернулось».",
            ["HPTouchpointAnalyticsService"]));

        // Three service names. The item is present if any of them exists, and all existing ones
        // are handled.
        list.Add(Svc("dell-ddv", "Производитель ПК", "Dell Data Vault",
            "Службы DDV собирают диагностику и статистику работы компьютера для Dell.",
            "Безопасно отключать. SupportAssist может показывать меньше диагностики.",
            ["DDVDataCollector", "DDVCollectorSvcApi", "DDVRulesProcessor"]));

        // Optional single-service entry.
        list.Add(Svc("dell-supportassist", "Производитель ПК", "Dell SupportAssist",
            "Агент постоянно связывается с Dell и передаёт сведения о системе.",
            "Полезен для обновления драйверов Dell. При отключении обновляйте их вручную.",
            ["SupportAssistAgent"], optional: true));

        // Optional single-service entry.
        list.Add(Svc("lenovo-imc", "Производитель ПК", "Lenovo System Interface Foundation",
            "Инфраструктура Vantage: собирает данные об использовании и связывается с Lenovo.",
            "После отключения Lenovo Vantage перестанет работать — до включения обратно.",
            ["ImControllerService"], optional: true));

        // ============================== Microsoft Defender ==============================
        list.Add(new TelemetryItem
        {
            Id = "defender-cloud", Category = "Сеть / сторонние", Name = "Отправка образцов в Microsoft Defender",
            Sends = "Подозрительные файлы автоматически загружаются в облако Microsoft.",
            Note = "Переключает на «спрашивать перед отправкой». Облачная защита сохраняется.",
            Optional = true,
            Detect = () =>
            {
                // When the WinDefend service is not running, the entry reads Absent and nothing
                // further is queried.
                if (Ops.ServiceStatus("WinDefend") != Ops.SvcState.Running)
                    return TState.Absent;
                // The policy key's value takes precedence through ??. The regular settings key is
                // read only when the policy value is missing.
                int? consent = Ops.GetDword("HKLM", @"SOFTWARE\Policies\Microsoft\Windows Defender\Spynet", "SubmitSamplesConsent")
                               ?? Ops.GetDword("HKLM", @"SOFTWARE\Microsoft\Windows Defender\Spynet", "SubmitSamplesConsent");
                if (consent == null)
                {
                    // With neither registry value present, the setting is read through
                    // PowerShell's Get-MpPreference. Null output is treated as empty.
                    string so = (Ops.Run("powershell.exe",
                        "-NoProfile -Command \"(Get-MpPreference).SubmitSamplesConsent\"", 60000).StdOut ?? "").Trim();
                    // Empty output means the setting could not be read, so the entry reports
                    // Unknown instead of guessing.
                    if (so == "") return TState.Unknown;
                    // The output is compared as text: "1" and "3" read Active, and any other
                    // non-empty output, such as "0" or "2", reads Off.
                    return so == "1" || so == "3" ? TState.Active : TState.Off;
                }
                // The same mapping applied to the registry value: 1 or 3 is Active, and anything
                // else is Off.
                return consent == 1 || consent == 3 ? TState.Active : TState.Off;
            },
            Disable = () =>
            {
                // Disable reads the live value through PowerShell rather than the registry, so the
                // saved value is what Defender itself reports.
                string cur = (Ops.Run("powershell.exe",
                    "-NoProfile -Command \"(Get-MpPreference).SubmitSamplesConsent\"", 60000).StdOut ?? "").Trim();
                // Only the values 1 and 3 are saved. For any other current value, no record is
                // kept, and Enable falls back to its default.
                if (cur == "1" || cur == "3")
                {
                    if (!Backup.RememberRaw("mp:SubmitSamplesConsent", cur))
                        return false;
                }
                // The change is made with Set-MpPreference. If the command reports failure, the
                // call fails.
                if (!Ops.Run("powershell.exe",
                        "-NoProfile -Command \"Set-MpPreference -SubmitSamplesConsent 0\"", 60000).Ok)
                    return false;
                // The value is read back because the command can succeed without the setting
                // changing. WhyNot lists the reasons the code checks for.
                string v = (Ops.Run("powershell.exe",
                    "-NoProfile -Command \"(Get-MpPreference).SubmitSamplesConsent\"", 60000).StdOut ?? "").Trim();
                // Success means the read-back value is "0" or "2", the two values Detect treats as
                // Off.
                return v == "0" || v == "2";
            },
            WhyNot = () =>
            {
                // The reasons are checked in a fixed order: the service not running first, then
                // tamper protection, then missing admin rights, then a generic message.
                if (Ops.ServiceStatus("WinDefend") != Ops.SvcState.Running)
                    return Lang.T("служба Microsoft Defender не работает (выключена или заменена другим антивирусом) — образцы не отправляются, менять нечего.");
                string? tp = Ops.Run("powershell.exe",
                    "-NoProfile -Command \"(Get-MpComputerStatus).IsTamperProtected\"", 60000).StdOut;
                // IsTamperProtected is compared to "True" ignoring case and surrounding
                // whitespace. Null output counts as not protected.
                if (string.Equals((tp ?? "").Trim(), "True", StringComparison.OrdinalIgnoreCase))
                    return Lang.T("включена защита от изменений Microsoft Defender — она не даёт программам менять эту настройку. Измените её вручную: «Безопасность Windows» → «Защита от вирусов и угроз» → «Управление настройками» → «Автоматическая отправка образцов».");
                // The admin check comes only after the Defender-specific causes have been ruled
                // out.
                if (!Ops.IsAdmin()) return Lang.T("нужны права администратора.");
                // The fallback message applies when none of the earlier checks explains the
                // refusal.
                return Lang.T("Microsoft Defender отклонил изменение настройки; причина не определена.");
            },
            Enable = () =>
            {
                // The value saved by Disable is used, or "1" when nothing was saved.
                string restore = Backup.RawOrDefault("mp:SubmitSamplesConsent", "1");
                // The restore value is limited to "0"–"3" before being placed into the PowerShell
                // command text. Anything else becomes "1".
                if (restore != "0" && restore != "1" && restore != "2" && restore != "3")
                    restore = "1";
                // The command's success flag decides the result. The setting is not read back
                // here.
                if (!Ops.Run("powershell.exe",
                        "-NoProfile -Command \"Set-MpPreference -SubmitSamplesConsent " + restore + "\"", 60000).Ok)
                    return false;
                // The saved value is dropped only after a successful Set-MpPreference, so a failed
                // Enable keeps it for a retry.
                Backup.ForgetRaw("mp:SubmitSamplesConsent");
                return true;
            },
        });

        // The returned list is built fresh on each call.
        return list;
    }

    /// <summary>
    /// Describes one DWORD for RegSet: where it lives (Root, Sub, Val), the value Disable writes
    /// (Off), and a predicate (Active) that takes the raw value, or null when missing, and says
    /// whether telemetry is on.
    /// </summary>
    private class RegRef
    {
        public string Root;
        public string Sub;
        public string Val;
        public int Off;
        /// <summary>
        /// Active receives null for a missing value, so predicates such as v != 0 decide how a
        /// missing value counts. With v != 0, a missing value reads as active.
        /// </summary>
        public Func<int?, bool> Active;

        /// <summary>
        /// Stores the arguments unchanged. Nothing is validated here.
        /// </summary>
        public RegRef(string root, string sub, string val, int off, Func<int?, bool> active)
        {
            Root = root;
            Sub = sub;
            Val = val;
            Off = off;
            Active = active;
        }
    }
}
