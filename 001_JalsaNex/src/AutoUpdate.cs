/*
 * Keeps a small key=value state file in a protected data folder and uses it to drive a check,
 * download, stage and apply cycle for program updates. A timer runs CheckAndStage, which fetches
 * and verifies the manifest and then has CheckCore and Stage put either the changed files or a
 * full installer into a "cur" folder. On the next launch OnStartup asks ApplyStaged to commit
 * those files or start the installer, and records "applying" before the program exits. The launch
 * after that compares the running version with that record to mark success or switch the feature
 * off. Every state load-modify-save happens under Gate, and writes go only to the directory
 * returned by SecureRoot.
 */
using System.IO;
using System.Net.Http;
using System.Text;

namespace JalsaNex;

/// <summary>
/// Автообновление.
///
/// Состояние хранится в защищённой области Backup, чтобы отдельная проверка и запуск
/// видели одну и ту же защиту: обычный пользователь не должен заменить cur или включить запись.
/// </summary>
internal static class AutoUpdate
{
    /// <summary>
    /// Used whenever state.txt is missing, unreadable or has no "enabled" line, so a fresh install
    /// starts with updates on.
    /// </summary>
    public const bool DefaultEnabled = true;
    public const string Notice = "Автообновление включено. Выключить можно в «О программе».";
    /// <summary>
    /// Serializes reads and writes of state.txt and deletion of staged folders between the timer
    /// thread and calls from the UI.
    /// </summary>
    static readonly object Gate = new();
    /// <summary>
    /// Only one timer is kept; CheckInBackground disposes the previous one before creating the
    /// next.
    /// </summary>
    static System.Threading.Timer? _timer;
    /// <summary>
    /// Set by the new-version probe and by ApplyStaged's exception handlers, and read when a
    /// rollback is logged. Nothing here resets it, so the recovery handler only fills it while it
    /// is still null.
    /// </summary>
    internal static string? LastCause;
    /// <summary>
    /// A 0/1 flag changed through Interlocked, so that a tick arriving while a check is still
    /// running returns at once instead of starting a second check.
    /// </summary>
    static int _checking;

    /// <summary>
    /// При первом запуске создаёт файл состояния; true — стоит показать <see cref="Notice"/>.
    /// </summary>
    public static bool FirstRunNotice()
    {
        // Any exception, including one from the directory helpers, becomes false, so the notice
        // can never stop startup.
        try
        {
            lock (Gate)
            {
                // An existing state file on the plain read path means this is not the first run;
                // creating the file needs the secured directory.
                if (File.Exists(Path.Combine(ReadRoot(), "state.txt")))
                    return false;
                var root = SecureRoot();
                if (root == null)
                    return false;
                // With no file yet, LoadFrom returns defaults, so Enabled equals DefaultEnabled.
                // The notice is wanted only if the save succeeded and updates are on.
                var st = LoadFrom(root);
                return SaveTo(root, st) && st.Enabled;
            }
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Событие срабатывает возможно из фоновой проверки; вызывайте Invoke.</summary>
    public static event Action? Changed;

    /// <summary>Каталог состояния только для чтения — вызывайте Monitor.Enter.</summary>
    static string ReadRoot() => Path.Combine(Backup.DataDir(), "updates", "auto");

    /// <summary>Запись, только в полностью закрытом от чужой записи каталоге — вызывайте Monitor.Enter.</summary>
    static string? SecureRoot() => Backup.SecuredSubdirOrNull("updates", "auto");

    /// <summary>
    /// Splits each line at its first '=', so a value may itself contain '='. Lines with no '=' or a
    /// leading '=' are skipped, unknown keys are ignored and a repeated key keeps its last value.
    /// Example: "enabled=1\nversion=2.1" gives Enabled true and Version "2.1", while "enabled=yes"
    /// gives false because only "1" counts.
    /// </summary>
    internal static AutoState Parse(string text)
    {
        var st = new AutoState { Enabled = DefaultEnabled };
        foreach (var raw in (text ?? "").Split('\n'))
        {
            // Trim removes a trailing "\r" from CRLF files, but spaces around '=' stay: "enabled =
            // 1" yields the key "enabled ", which matches no case.
            var line = raw.Trim();
            var i = line.IndexOf('=');
            if (i <= 0)
                continue;
            var k = line.Substring(0, i);
            var v = line.Substring(i + 1);
            switch (k)
            {
                case "enabled": st.Enabled = v == "1"; break;
                case "status": st.Status = v; break;
                case "version": st.Version = v; break;
                case "detail": st.Detail = v; break;
                case "checked": st.Checked = v; break;
                case "applying": st.Applying = v; break;
                case "updated": st.Updated = v; break;
            }
        }

        return st;
    }

    internal static string Serialize(AutoState st)
    {
        // Turns line breaks into spaces so that a value can never start a new line that Parse
        // would read as another key; null becomes empty.
        static string One(string v) => (v ?? "").Replace("\r", " ").Replace("\n", " ");
        // Parse reads this back field for field, except that any line break in a value comes back
        // as a space.
        return "enabled=" + (st.Enabled ? "1" : "0") + "\n"
            + "status=" + One(st.Status) + "\n"
            + "version=" + One(st.Version) + "\n"
            + "detail=" + One(st.Detail) + "\n"
            + "checked=" + One(st.Checked) + "\n"
            + "applying=" + One(st.Applying) + "\n"
            + "updated=" + One(st.Updated) + "\n";
    }

    /// <summary>Вызывайте Monitor.Enter.</summary>
    internal static AutoState LoadFrom(string root)
    {
        try
        {
            // Any read or decode failure returns fresh defaults, so a damaged file behaves like a
            // new one with only Enabled set.
            return Parse(File.ReadAllText(Path.Combine(root, "state.txt"), Encoding.UTF8));
        }
        catch
        {
            return new AutoState { Enabled = DefaultEnabled };
        }
    }

    /// <summary>Здесь не делает защитных проверок каталога — вызывайте Monitor.Enter.</summary>
    internal static bool SaveTo(string root, AutoState st)
    {
        try
        {
            var path = Path.Combine(root, "state.txt");
            // The state is written to a .tmp file and then moved over the old one, so a reader
            // sees either the old or the new state whole. A .tmp left by a failed write is simply
            // overwritten next time.
            var tmp = path + ".tmp";
            File.WriteAllText(tmp, Serialize(st), new UTF8Encoding(false));
            File.Move(tmp, path, overwrite: true);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Reads from the plain path and never creates or hardens a folder; callers that change state
    /// use SecureRoot instead.
    /// </summary>
    public static AutoState Load()
    {
        lock (Gate)
            return LoadFrom(ReadRoot());
    }

    /// <summary>
    /// Checks status in order "off", "staged", "checkfail", then builds the normal line from the
    /// current version. Example with untranslated strings and a short version of 2.1: Updated
    /// "2.1", Status "uptodate" and a check at 09:05 today give "Обновлено до 2.1 · проверено в
    /// 09:05". With updates off and no other case matching, the result is an empty string.
    /// </summary>
    public static string StatusLine(AutoState st, Version current, DateTime now)
    {
        var cur = Updater.Short(current);
        if (st.Status == "off")
        {
            var ver = st.Version;
            if (st.Detail == "rolledback")
                return Lang.T("Автообновление выключено: версия ") + ver + Lang.T(" не запустилась, возвращена прежняя.");
            if (st.Detail == "unrecovered")
                return Lang.T("Автообновление выключено: версия ") + ver + Lang.T(" не запустилась, возврат прежней не подтверждён — переустановите программу.");
            // Detail "notinstalled", and any detail other than the two above, ends up with this
            // message.
            return Lang.T("Автообновление выключено: версия ") + ver + Lang.T(" не установилась.");
        }

        if (st.Status == "staged")
            return Lang.T("Найдена ") + st.Version + Lang.T(" — установится при следующем запуске");
        if (st.Status == "checkfail")
            return Lang.T("Не удалось проверить — ") + st.Detail;

        var upd = st.Updated == cur ? Lang.T("Обновлено до ") + cur : Lang.T("Версия ") + cur;
        // RoundtripKind keeps the UTC kind of the "o" timestamp written by CheckAndStage, so
        // ToLocalTime shifts it correctly before the date is compared.
        if (st.Status == "uptodate" && DateTime.TryParse(st.Checked, null, System.Globalization.DateTimeStyles.RoundtripKind, out var dt))
        {
            dt = dt.ToLocalTime();
            return upd + Lang.T(" · проверено ") + (dt.Date == now.Date ? Lang.T("в ") + dt.ToString("HH:mm") : dt.ToString("dd.MM HH:mm"));
        }

        if (st.Updated == cur)
            return upd;
        if (!st.Enabled)
            return "";
        return upd + Lang.T(" · ещё не проверялось");
    }

    public static string StatusLine() => StatusLine(Load(), Updater.CurrentVersion(), DateTime.Now);

    /// <summary>
    /// Returns null on success or a localized message explaining why the setting was not saved.
    /// </summary>
    public static string? SetEnabled(bool on)
    {
        lock (Gate)
        {
            var root = SecureRoot();
            if (root == null)
                return Lang.T("Каталог данных программы не удалось закрыть от записи обычным пользователям — автообновление не включено.");
            var st = LoadFrom(root);
            st.Enabled = on;
            // Turning updates on removes an earlier "off" record so its failure text disappears;
            // turning them off clears status, detail and version whatever they were.
            if (st.Status == "off" || !on)
            {
                st.Status = "";
                st.Detail = "";
                st.Version = "";
            }

            // Staged downloads are deleted when switching off so that nothing is applied on the
            // next launch.
            if (!on)
                DropStaged(root);
            if (!SaveTo(root, st))
                return Lang.T("Не удалось сохранить настройку.");
        }

        // The first check is scheduled after Gate is released and runs on the timer thread two
        // seconds later.
        if (on)
            CheckInBackground(2000);
        return null;
    }

    /// <summary>Вызывайте Monitor.Enter на Gate; здесь не делает защитных проверок каталога.</summary>
    static void DropStaged(string root)
    {
        // Deletes every subfolder of root, both "cur" and any leftover "tmp_" folders, while
        // state.txt, a file, stays. Each failure is ignored on its own so one locked folder does
        // not stop the rest.
        try
        {
            foreach (var dir in Directory.GetDirectories(root))
            {
                try
                {
                    Directory.Delete(dir, true);
                }
                catch
                {
                }
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Применяет готовое обновление или помечает его неудачным. true — программа сама запускает продолжение
    /// и закрывается.
    /// </summary>
    public static bool OnStartup()
    {
        // Any exception is logged and ends with false, so the program still starts normally.
        try
        {
            lock (Gate)
            {
                var readRoot = ReadRoot();
                // No state file means the feature was never set up, so there is nothing to apply.
                if (!File.Exists(Path.Combine(readRoot, "state.txt")))
                    return false;
                var st = LoadFrom(readRoot);
                var cur = Updater.CurrentVersion();
                var baseDir = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
                var hasStaged = Directory.Exists(Path.Combine(readRoot, "cur"));
                // Quick exit unless an earlier apply awaits confirmation, or updates are on and
                // something is staged; only then is the secured directory requested for writing.
                if (st.Applying.Length == 0 && !(st.Enabled && hasStaged))
                    return false;
                var root = SecureRoot();
                if (root == null)
                    return false;

                // This is the launch after an apply. If the running version equals the recorded
                // one the update counts as installed; otherwise updates are switched off with
                // "notinstalled" so that the same install is not retried on every start.
                if (st.Applying.Length > 0)
                {
                    if (Updater.Short(cur) == st.Applying)
                    {
                        st.Updated = st.Applying;
                        st.Status = "";
                        st.Detail = "";
                        Diag.Info("автообновление: обновлено до " + st.Applying);
                    }
                    else
                    {
                        st.Enabled = false;
                        st.Status = "off";
                        st.Detail = "notinstalled";
                        st.Version = st.Applying;
                        Diag.Info("автообновление: версия " + st.Applying + " не установилась, переключатель выключен");
                    }

                    st.Applying = "";
                    DropStaged(root);
                    SaveTo(root, st);
                    return false;
                }

                Version? version;
                // The new-version probe stores its reason in LastCause for the log, and the
                // old-version probe checks the previous files after a rollback. Passing null for
                // startSetup lets the installer start for real.
                var outcome = ApplyStaged(root, baseDir, cur,
                    Updater.PublisherKey,
                    v =>
                    {
                        var ok = VerifiedUpdateTransaction.Probe(baseDir, v, out var why);
                        if (!ok)
                            LastCause = "пробный запуск: " + why;
                        return ok;
                    },
                    () => VerifiedUpdateTransaction.Probe(baseDir, cur), null, out version);
                // Stays empty when the staged manifest is missing or fails verification.
                var shown = version == null ? "" : Updater.Short(version);
                switch (outcome)
                {
                    // Applying is saved before returning true so that the next launch takes the
                    // confirmation branch above. Only the file-update path updates the uninstall
                    // entry's DisplayVersion and asks for a relaunch; the installer path does not
                    // ask for a relaunch here.
                    case AutoApply.ExitDelta:
                    case AutoApply.ExitSetup:
                        st.Applying = shown;
                        st.Status = "";
                        st.Detail = "";
                        SaveTo(root, st);
                        Diag.Info("автообновление: ставится " + shown + (outcome == AutoApply.ExitSetup ? " (установщик)" : " (изменившиеся файлы)"));
                        if (outcome == AutoApply.ExitDelta)
                        {
                            if (Ops.KeyExists("HKLM", SetupInfo.UninstallKey))
                                Ops.SetStringValue("HKLM", SetupInfo.UninstallKey, "DisplayVersion", shown);
                            Updater.RelaunchAfterExit(Path.Combine(baseDir, SetupInfo.ExeName));
                        }
                        return true;
                    // The new version failed its probe. Updates are switched off, and the version
                    // and whether the old files were restored are kept for StatusLine.
                    case AutoApply.RolledBack:
                    case AutoApply.Unrecovered:
                        st.Enabled = false;
                        st.Status = "off";
                        st.Version = shown;
                        st.Detail = outcome == AutoApply.RolledBack ? "rolledback" : "unrecovered";
                        Diag.Info("автообновление: " + shown + " не встала (" + (LastCause ?? "причина не названа") + "), " + (outcome == AutoApply.RolledBack ? "прежние файлы возвращены" : "возврат не подтверждён"));
                        break;
                    // Enabled stays as it was. "checkfail" makes the next background check
                    // download the files again.
                    case AutoApply.Broken:
                        st.Status = "checkfail";
                        st.Version = shown;
                        st.Detail = Lang.T("подготовленные файлы не прошли проверку, скачаем заново");
                        break;
                    // A "staged" status is cleared here, for example when the staged version is
                    // not newer than the running one.
                    default:
                        if (st.Status == "staged")
                        {
                            st.Status = "";
                            st.Version = "";
                        }

                        break;
                }

                // The staged folder is removed after every outcome that reaches this point, so it
                // is never applied twice.
                DropStaged(root);
                SaveTo(root, st);
            }
        }
        catch (Exception e)
        {
            try { Diag.Error("автообновление при запуске", e); } catch { }
        }

        return false;
    }

    /// <summary>
    /// Всё решение, когда новое обновление готово, — в одном месте; <paramref name="startSetup"/> пуст
    /// в истинном запуске и задаётся только в тестах. Любая неясность считается неверностью.
    /// </summary>
    internal static AutoApply ApplyStaged(string root, string baseDir, Version current, string publicKeyXml, Func<Version, bool> probeNew, Func<bool> probeOld, Action<string>? startSetup, out Version? version)
    {
        // version stays null when the manifest is missing or fails verification; otherwise it
        // carries the manifest version even when the result is Nothing.
        version = null;
        var curDir = Path.Combine(root, "cur");
        var manifestPath = Path.Combine(curDir, "manifest.txt");
        if (!File.Exists(manifestPath))
            return AutoApply.Nothing;
        // The staged manifest is verified again against publicKeyXml here rather than relying on
        // the check made when it was downloaded.
        var info = Updater.ParseAndVerify(File.ReadAllText(manifestPath, Encoding.UTF8), publicKeyXml, out _);
        if (info == null)
            return AutoApply.Broken;
        version = info.Version;
        // An equal or older version is not applied. For example, staged 2.1 while 2.1 is already
        // running gives Nothing.
        if (info.Version <= current)
            return AutoApply.Nothing;

        var setup = Path.Combine(curDir, "setup.exe");
        // A staged installer takes priority over changed files; LaunchVerifiedInstaller checks it
        // against the manifest's Sha256, and false means Broken.
        if (File.Exists(setup))
        {
            if (!Updater.LaunchVerifiedInstaller(setup, info.Sha256, startSetup))
                return AutoApply.Broken;
            return AutoApply.ExitSetup;
        }

        var filesPath = Path.Combine(curDir, "files.txt");
        // The file-update path needs both the manifest's HasDelta flag and files.txt, whose
        // content is checked against FilesSha256.
        if (!info.HasDelta || !File.Exists(filesPath))
            return AutoApply.Broken;
        var entries = Updater.ParseFilesManifest(File.ReadAllBytes(filesPath), info.FilesSha256, out _);
        if (entries == null)
            return AutoApply.Broken;
        var needed = new List<UpdateFileEntry>();
        // Only files whose target is missing or whose SHA-256 differs (hex compared without case)
        // are committed; if every file already matches, the result is Nothing.
        foreach (var e in entries)
        {
            var dst = Path.Combine(baseDir, e.Path);
            if (!File.Exists(dst) || !string.Equals(Updater.Sha256HexFile(dst), e.Sha256, StringComparison.OrdinalIgnoreCase))
                needed.Add(e);
        }

        if (needed.Count == 0)
            return AutoApply.Nothing;
        try
        {
            // Commit runs the probes. UpdateRecoveryException reports whether the old files were
            // put back, and any other exception counts as Broken.
            VerifiedUpdateTransaction.Commit(baseDir, Path.Combine(curDir, "stage"), needed, () => probeNew(info.Version), probeOld);
            return AutoApply.ExitDelta;
        }
        catch (UpdateRecoveryException ue)
        {
            // A cause already set by the probe is kept, because it is more specific than the
            // wrapped exception.
            if (LastCause == null && ue.InnerException != null)
                LastCause = ue.InnerException.GetType().Name + ": " + ue.InnerException.Message;
            return ue.Recovered ? AutoApply.RolledBack : AutoApply.Unrecovered;
        }
        catch (Exception e)
        {
            LastCause = e.GetType().Name + ": " + e.Message;
            return AutoApply.Broken;
        }
    }

    /// <summary>
    /// The first check runs eight seconds after start, and only if updates are on; the timer then
    /// repeats daily.
    /// </summary>
    public static void StartBackground()
    {
        if (!Load().Enabled)
            return;
        CheckInBackground(8000);
    }

    /// <summary>
    /// Each tick runs CheckAndStage and then raises Changed even when the check failed, so
    /// listeners can refresh. The period 24 * 3600 * 1000 is 86,400,000 ms, one day.
    /// </summary>
    static void CheckInBackground(int delayMs)
    {
        lock (Gate)
        {
            _timer?.Dispose();
            _timer = new System.Threading.Timer(_ =>
            {
                try
                {
                    CheckAndStage();
                }
                catch (Exception e)
                {
                    try { Diag.Error("автообновление: проверка", e); } catch { }
                }

                try
                {
                    Changed?.Invoke();
                }
                catch
                {
                }
            }, null, delayMs, 24 * 3600 * 1000);
        }
    }

    static void CheckAndStage()
    {
        // If another check is still running, this tick is skipped.
        if (Interlocked.CompareExchange(ref _checking, 1, 0) != 0)
            return;
        try
        {
            // Without a secured directory nothing is downloaded or written.
            var root = SecureRoot();
            if (root == null)
                return;
            AutoState st;
            // Gate is held only for the short state reads and writes; the network work runs
            // without it, so calls from the UI do not wait on a download.
            lock (Gate)
                st = LoadFrom(root);
            if (!st.Enabled)
                return;
            string status, version = "", detail = "";
            // The error text from FetchManifest or ParseAndVerify becomes the detail shown after
            // "checkfail".
            var manifest = Updater.FetchManifest(out var e);
            var info = manifest == null ? null : Updater.ParseAndVerify(manifest, out e);
            if (info == null)
            {
                status = "checkfail";
                detail = e ?? "";
            }
            else
            {
                // Redirects are not followed, and the 15-minute timeout applies to every request
                // made through this client during staging.
                using var hc = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromMinutes(15) };
                status = CheckCore(hc, info, manifest!, root, AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar), Updater.CurrentVersion(), out version, out detail);
            }

            lock (Gate)
            {
                // State is read again after the download because SetEnabled may have changed it
                // meanwhile. If updates are now off, the staged result is deleted and nothing is
                // saved.
                st = LoadFrom(root);
                if (!st.Enabled)
                {
                    DropStaged(root);
                    return;
                }

                st.Status = status;
                st.Version = version;
                st.Detail = detail;
                // Checked changes only when the server answered, so a failed check keeps the time
                // of the last successful one.
                if (status != "checkfail")
                    st.Checked = DateTime.UtcNow.ToString("o");
                SaveTo(root, st);
            }

            Diag.Info("автообновление: " + status + (version.Length > 0 ? " " + version : "") + (detail.Length > 0 ? " — " + detail : ""));
        }
        finally
        {
            Interlocked.Exchange(ref _checking, 0);
        }
    }

    /// <summary>
    /// Одна проверка: версия не выше текущей — «uptodate»; уже подготовленный тот же манифест не скачивается
    /// повторно, иначе обновление скачивается и подготавливается.
    /// </summary>
    internal static string CheckCore(HttpClient hc, UpdateInfo info, string manifestText, string root, string baseDir, Version current, out string version, out string detail)
    {
        // A version that is not newer returns "uptodate" with empty version and detail.
        version = "";
        detail = "";
        if (info.Version <= current)
            return "uptodate";
        version = Updater.Short(info.Version);
        var curDir = Path.Combine(root, "cur");
        try
        {
            var manPath = Path.Combine(curDir, "manifest.txt");
            // If the exact same manifest text is already staged, nothing is downloaded again. A
            // read error here falls through to a fresh download.
            if (File.Exists(manPath) && File.ReadAllText(manPath, Encoding.UTF8) == manifestText)
                return "staged";
        }
        catch
        {
        }

        // Stage returns null when staged, an empty string when every file already matches, and an
        // error message otherwise.
        var err = Stage(hc, info, manifestText, root, baseDir);
        if (err == null)
            return "staged";
        if (err.Length == 0)
            return "uptodate";
        detail = err;
        return "checkfail";
    }

    internal static string? Stage(HttpClient hc, UpdateInfo info, string manifestText, string root, string baseDir)
    {
        // Downloads go into a uniquely named folder inside root, so a partial download never
        // appears as "cur".
        var tmp = Path.Combine(root, "tmp_" + Guid.NewGuid().ToString("N"));
        try
        {
            Directory.CreateDirectory(tmp);
            File.WriteAllText(Path.Combine(tmp, "manifest.txt"), manifestText, new UTF8Encoding(false));
            var usedDelta = false;
            // Changed files are tried first. If that fails, any partial stage folder is deleted
            // and the full installer is downloaded instead.
            if (info.HasDelta)
            {
                var entries = new List<UpdateFileEntry>();
                var wrong = Updater.DownloadDelta(hc, info, baseDir, () =>
                {
                    var stage = Path.Combine(tmp, "stage");
                    Directory.CreateDirectory(stage);
                    return stage;
                }, entries, out var leftStage, out var filesRaw);
                if (wrong == null)
                {
                    // No changed files means the installed files already match the new version,
                    // which CheckCore reports as up to date; the temp folder is removed in
                    // finally.
                    if (entries.Count == 0)
                        return "";
                    File.WriteAllBytes(Path.Combine(tmp, "files.txt"), filesRaw!);
                    usedDelta = true;
                }
                else if (leftStage != null)
                    Directory.Delete(leftStage, true);
            }

            if (!usedDelta)
            {
                // Bounded caps the download at MaxSetupBytes, and the installer is saved only if
                // its SHA-256 equals the manifest's.
                var exe = Updater.Bounded(hc, info.Url, Updater.MaxSetupBytes);
                if (!string.Equals(Updater.Sha256Hex(exe), info.Sha256, StringComparison.OrdinalIgnoreCase))
                    return Lang.T("Хеш скачанного файла не совпал с манифестом — установка отменена.");
                using (var fs = new FileStream(Path.Combine(tmp, "setup.exe"), FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    fs.Write(exe, 0, exe.Length);
            }

            // The old "cur" is deleted before the temp folder is moved into its place, so between
            // these steps no staged update exists.
            var curDir = Path.Combine(root, "cur");
            if (Directory.Exists(curDir))
                Directory.Delete(curDir, true);
            Directory.Move(tmp, curDir);
            return null;
        }
        catch (Exception e)
        {
            // The message comes from the exception that Updater.Root returns for e.
            return Lang.T("Не удалось скачать обновление: ") + Updater.Root(e).Message;
        }
        finally
        {
            // After a successful move the temp folder no longer exists; after a failure it is
            // removed, and errors during removal are ignored.
            try
            {
                if (Directory.Exists(tmp))
                    Directory.Delete(tmp, true);
            }
            catch
            {
            }
        }
    }
}
