/*
 * Checks for, downloads and installs newer releases of the program against a manifest signed with
 * an embedded RSA key. Check fetches the manifest (at most 64 KiB, with the address replaceable by
 * an environment variable), verifies it with ParseAndVerify and compares its version with the
 * running assembly's. An accepted update takes one of two paths. DownloadAndApplyDelta fetches a
 * file list whose hash the manifest signs, downloads only the files that differ from the install
 * folder into a staging folder, and hands them to VerifiedUpdateTransaction.Commit before
 * relaunching. DownloadAndLaunch downloads the full installer, checks its hash, writes it to a
 * secured folder and checks it again on disk before starting it. CleanupOldFiles removes
 * replacement leftovers at startup.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace JalsaNex;

/// <summary>Новая версия из подписанного манифеста.</summary>
internal sealed class UpdateInfo
{
    /// <summary>
    /// Parsed from the manifest; ParseAndVerify guarantees at least three components, so Short can
    /// format it.
    /// </summary>
    public Version Version = null!;
    /// <summary>
    /// HTTPS address of the full installer, covered by the main signature together with Sha256.
    /// </summary>
    public string Url = "";
    public string Sha256 = "";
    /// <summary>
    /// True when the manifest carries all three delta fields and the second signature over them
    /// verified.
    /// </summary>
    public bool HasDelta;
    /// <summary>
    /// HTTPS address of the tab-separated file list; the files it names are fetched relative to
    /// this address.
    /// </summary>
    public string FilesUrl = "";
    public string FilesSha256 = "";
}

/// <summary>
/// Обновление: проверка манифеста издателя, загрузка изменившихся файлов или полного установщика,
/// проверенная замена и перезапуск.
/// </summary>
internal static class Updater
{
    /// <summary>Адрес манифеста; переменная NORRORIO_UPDATE_URL заменяет его (проверка на своём сервере).</summary>
    const string ManifestUrl = "https://updates.norrorio.example/privacy/manifest.txt";

    /// <summary>Открытый ключ издателя — единственная копия в коде.</summary>
    internal const string PublisherKey = "<RSAKeyValue><Modulus>8/+kYIMGRqs32sbFtMxJm9zq0/88WVh+vuvDbey/LMQuGqQ3NwrHF+I/md3Fy8ahrP9fRhBnnA/+EzgEUM9TQQhrxykfYJWNpJImF+soJxMS8aUnIJu7DG6tAod+T9hxNlWWs5CEPdBUXnfC9w85Yv8IINsIDgoNS5fud3s6loxvUVUySb6HAMYhX39HRUL3V5kKAxZnjFiryPiHzbxStSXaSjX6jcDdD/RxGv/lzshz3M/Uzp/sZASmFA6ylOK8H8nZh4epvTBQW5KiaUqm4YPwToacVoN4XsKx/fT5GlfYlmdnvRe3rODUMH2eZDikrOi7dy5ucqyr1uGICN/MeG2D4Nbvt5qjuYNrxNQVXqiZwi5Zdo+zcjL2Uq8yny77f91ZwJXVFPQsP8cdXPnbIMmCVcTHHmmlosoo7B8cZ6rh7qvT+vdpRl+hUIpAm08ZYUN04paQlQ9L7gy/JP58UpFTM2a4SE5pnXWt2DcUnh+UBCpOjTWGofQzSSECgwLV</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

    /// <summary>
    /// 512 MiB, i.e. 536,870,912 bytes: the most Bounded will accept for the full installer.
    /// </summary>
    internal const long MaxSetupBytes = 512L * 1024 * 1024;

    /// <summary>Больше этого изменилось — полный установщик (он сжат) скачать быстрее.</summary>
    const long MaxDeltaBytes = 40L * 1024 * 1024;

    /// <summary>
    /// The running assembly's version; Check compares manifest versions with it, and the delta path
    /// probes it again when the old files must come back.
    /// </summary>
    public static Version CurrentVersion() => Assembly.GetExecutingAssembly().GetName().Version!;

    public static string Short(Version v) => v.ToString(3);

    /// <summary>
    /// Unwraps to the innermost exception so user messages show the underlying cause rather than a
    /// wrapper's generic text.
    /// </summary>
    public static Exception Root(Exception e)
    {
        while (e.InnerException != null)
            e = e.InnerException;
        return e;
    }

    /// <summary>
    /// Lowercase hex, 64 characters; the delta path compares it exactly with list hashes, which
    /// ParseFilesManifest lowercases.
    /// </summary>
    public static string Sha256Hex(byte[] data) => Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();

    /// <summary>
    /// Uses the same hashing routine as the commit transaction, so the change check and the commit
    /// hash files the same way.
    /// </summary>
    public static string Sha256HexFile(string path) => VerifiedUpdateTransaction.Hash(path);

    /// <summary>
    /// Each operation gets its own client; with redirects off, a 3xx answer is not followed and
    /// fails EnsureSuccessStatusCode in Bounded.
    /// </summary>
    static HttpClient Client() => new(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromMinutes(15) };

    public static string? FetchManifest(out string? error)
    {
        error = null;
        try
        {
            using var hc = Client();
            var url = Environment.GetEnvironmentVariable("NORRORIO_UPDATE_URL");
            // An unset or empty variable falls back to the built-in address; anything larger than
            // 64 KiB is rejected before decoding.
            return Encoding.UTF8.GetString(Bounded(hc, string.IsNullOrEmpty(url) ? ManifestUrl : url, 64 * 1024));
        }
        catch (Exception e)
        {
            error = Lang.T("Сервер обновлений недоступен: ") + Root(e).Message;
            return null;
        }
    }

    /// <summary>
    /// Binds the embedded publisher key; the overload below takes the key as a parameter.
    /// </summary>
    public static UpdateInfo? ParseAndVerify(string text, out string? error) => ParseAndVerify(text, PublisherKey, out error);

    /// <summary>
    /// Строки key=value. signature — RSA PKCS#1 v1.5 / SHA-256 над строками version, url, sha256;
    /// files_signature — над строками version, files, files_sha256.
    /// </summary>
    public static UpdateInfo? ParseAndVerify(string text, string publicKeyXml, out string? error)
    {
        error = null;
        if (string.IsNullOrWhiteSpace(text))
            return Refuse("Пустой манифест.", out error);
        var m = new Dictionary<string, string>();
        // Splitting on '\n' and trimming also handles CRLF. Only the first '=' separates key from
        // value, so base64 padding such as "ab==" survives. Lines without '=' or starting with it
        // are ignored, and a repeated key keeps its last value.
        foreach (var raw in text.Split('\n'))
        {
            var line = raw.Trim();
            var i = line.IndexOf('=');
            if (i > 0)
                m[line.Substring(0, i)] = line.Substring(i + 1);
        }

        // A missing key and an empty value are treated alike.
        string Get(string k) => m.TryGetValue(k, out var v) ? v : "";
        string version = Get("version"), url = Get("url"), sha = Get("sha256"), files = Get("files"), filesSha = Get("files_sha256"), filesSig = Get("files_signature");
        if (version.Length == 0 || url.Length == 0 || sha.Length == 0 || Get("signature").Length == 0)
            return Refuse("В манифесте нет обязательных полей.", out error);
        if (!IsHttps(url))
            return Refuse("Манифест указывает не-HTTPS адрес загрузки.", out error);
        // TryParse needs at least Major.Minor; a two-part value such as "2.4" leaves Build at -1
        // and is refused, "2.4.0" passes.
        if (!Version.TryParse(version, out var ver) || ver.Build < 0)
            return Refuse("Некорректная версия в манифесте.", out error);
        // Delta fields are all-or-nothing: any one present requires the other two.
        var delta = files.Length > 0 || filesSha.Length > 0 || filesSig.Length > 0;
        if (delta && (files.Length == 0 || filesSha.Length == 0 || filesSig.Length == 0))
            return Refuse("Дельта-поля манифеста неполны.", out error);
        if (delta && !IsHttps(files))
            return Refuse("Манифест указывает не-HTTPS адрес списка файлов.", out error);
        try
        {
            byte[] sig, deltaSig;
            try
            {
                sig = Convert.FromBase64String(Get("signature"));
                // With no delta fields filesSig is empty, which decodes to an empty array that is
                // never verified.
                deltaSig = Convert.FromBase64String(filesSig);
            }
            catch (FormatException)
            {
                return Refuse("Подпись манифеста повреждена.", out error);
            }

            using var rsa = RSA.Create();
            rsa.FromXmlString(publicKeyXml);
            bool Signed(string payload, byte[] s) => rsa.VerifyData(Encoding.UTF8.GetBytes(payload), s, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            // The signed payload is rebuilt from the parsed values in a fixed order joined by
            // '\n', so only these three values matter, whatever else the file holds and in
            // whatever order.
            if (!Signed("version=" + version + "\nurl=" + url + "\nsha256=" + sha, sig))
                return Refuse("Подпись манифеста не сошлась — файл не от издателя.", out error);
            // A second signature ties the file-list address and its hash to the same version, so a
            // list cannot be paired with another release's version line.
            if (delta && !Signed("version=" + version + "\nfiles=" + files + "\nfiles_sha256=" + filesSha, deltaSig))
                return Refuse("Подпись дельта-полей не сошлась — файл не от издателя.", out error);
        }
        catch (Exception e)
        {
            error = Lang.T("Ошибка проверки подписи: ") + Root(e).Message;
            return null;
        }

        return new UpdateInfo { Version = ver, Url = url, Sha256 = sha, HasDelta = delta, FilesUrl = files, FilesSha256 = filesSha };
    }

    /// <summary>
    /// Translates the Russian message through Lang.T and returns null, so each refusal is a single
    /// return statement.
    /// </summary>
    static UpdateInfo? Refuse(string ru, out string? error)
    {
        error = Lang.T(ru);
        return null;
    }

    /// <summary>
    /// Only absolute URIs with the https scheme pass; relative and http addresses fail.
    /// </summary>
    static bool IsHttps(string url) => Uri.TryCreate(url, UriKind.Absolute, out var u) && u.Scheme == Uri.UriSchemeHttps;

    /// <summary>Список файлов: строка на файл, «sha256 TAB размер TAB относительный путь».</summary>
    public static List<UpdateFileEntry>? ParseFilesManifest(byte[] raw, string filesSha256, out string? error)
    {
        error = null;
        if (raw == null || string.IsNullOrEmpty(filesSha256))
            error = Lang.T("Манифест не содержит списка файлов.");
        else if (!string.Equals(Sha256Hex(raw), filesSha256, StringComparison.OrdinalIgnoreCase))
            error = Lang.T("Список файлов не совпадает с подписанным манифестом.");
        if (error != null)
            return null;
        var list = new List<UpdateFileEntry>();
        foreach (var line in Encoding.UTF8.GetString(raw!).Split('\n'))
        {
            // Blank lines, including a trailing newline, are skipped rather than rejected.
            if (line.Trim().Length == 0)
                continue;
            var p = line.TrimEnd('\r').Split('\t');
            // Exactly three tab-separated fields, a 64-character hash (only its length is
            // checked), a non-negative size and a non-empty path.
            if (p.Length != 3 || p[0].Length != 64 || !long.TryParse(p[1], out var size) || size < 0 || p[2].Length == 0)
            {
                error = Lang.T("Повреждённая строка списка файлов.");
                return null;
            }

            // Paths must stay relative: rooted paths, any ':' and any ".." segment are refused.
            // For example "sub/a.dll" is accepted, while "..\\a.dll" and "C:\\a.dll" are not, so
            // Path.Combine keeps each entry under the install or staging folder.
            if (Path.IsPathRooted(p[2]) || p[2].Contains(':') || p[2].Split('/', '\\').Contains(".."))
            {
                error = Lang.T("Недопустимый путь в списке файлов: ") + p[2];
                return null;
            }

            // Lowercased here so later comparisons with Sha256Hex can be exact.
            list.Add(new UpdateFileEntry { Sha256 = p[0].ToLowerInvariant(), Size = size, Path = p[2] });
        }

        if (list.Count == 0)
            error = Lang.T("Пустой список файлов.");
        return error == null ? list : null;
    }

    /// <summary>Байты по адресу; больше <paramref name="maxBytes"/> — отказ.</summary>
    public static byte[] Bounded(HttpClient hc, string url, long maxBytes, Action<long, long?>? progress = null)
    {
        // Reading from the headers onward lets the size limit act while streaming instead of after
        // the whole body is buffered.
        using var resp = hc.GetAsync(url, HttpCompletionOption.ResponseHeadersRead).GetAwaiter().GetResult();
        resp.EnsureSuccessStatusCode();
        var total = resp.Content.Headers.ContentLength;
        // The declared length is checked first; when it is absent, the comparison with null is
        // false and only the loop limit applies.
        if (total > maxBytes)
            throw new IOException(Lang.T("Обновление превысило допустимый размер."));
        using var s = resp.Content.ReadAsStream();
        var ms = new MemoryStream();
        var buf = new byte[81920];
        int n;
        while ((n = s.Read(buf, 0, buf.Length)) > 0)
        {
            // The actual count is checked as well, because the header can be missing or
            // understated. With a 64 KiB limit, 61,440 bytes read and an 8,192-byte chunk, the
            // total of 69,632 exceeds 65,536 and the call throws before writing.
            if (ms.Length + n > maxBytes)
                throw new IOException(Lang.T("Обновление превысило допустимый размер."));
            ms.Write(buf, 0, n);
            // Reports bytes so far and the declared total, which may be null.
            progress?.Invoke(ms.Length, total);
        }

        return ms.ToArray();
    }

    /// <summary>
    /// Скачивает только изменившиеся против <paramref name="baseDir"/> файлы в каталог от <paramref name="makeStage"/>
    /// (он же в <paramref name="leftStage"/> — удалить вызывающему). null — готово.
    /// </summary>
    public static string? DownloadDelta(HttpClient hc, UpdateInfo info, string baseDir, Func<string> makeStage, List<UpdateFileEntry> entries, out string? leftStage, out byte[]? filesRaw, Action<long, long?>? progress = null)
    {
        leftStage = null;
        filesRaw = null;
        try
        {
            // The file list itself is capped at 4 MiB.
            var raw = Bounded(hc, info.FilesUrl, 4 * 1024 * 1024);
            var list = ParseFilesManifest(raw, info.FilesSha256, out var error);
            if (list == null)
                return error;
            var changed = list.Where(e =>
            {
                var dst = Path.Combine(baseDir, e.Path);
                // A file is downloaded only when it is missing locally or its hash differs;
                // identical files are skipped.
                return !File.Exists(dst) || Sha256HexFile(dst) != e.Sha256;
            }).ToList();
            // The total comes from the list's declared sizes, not from the server's headers.
            long total = changed.Sum(e => e.Size), done = 0;
            if (total > MaxDeltaBytes)
                return Lang.T("Изменилось ") + total / (1024 * 1024) + Lang.T(" МБ (обновился рантайм) — полный установщик быстрее.");
            if (changed.Count > 0)
                leftStage = makeStage();
            // Paths resolve relative to the list's address with backslashes turned into '/': a
            // list at …/2.4.1/files.txt and the entry "sub\\a.dll" give …/2.4.1/sub/a.dll.
            var folder = new Uri(info.FilesUrl);
            foreach (var e in changed)
            {
                // Each file is capped at its declared size, and progress adds the bytes of files
                // already finished.
                var part = Bounded(hc, new Uri(folder, e.Path.Replace('\\', '/')).AbsoluteUri, e.Size,
                    progress == null ? null : (got, _) => progress(done + got, total));
                // Bytes are verified in memory before anything is written to staging.
                if (Sha256Hex(part) != e.Sha256)
                    return Lang.T("Хеш части «") + e.Path + Lang.T("» не совпал — установка отменена.");
                var dst = Path.Combine(leftStage!, e.Path);
                Directory.CreateDirectory(Path.GetDirectoryName(dst)!);
                File.WriteAllBytes(dst, part);
                done += part.Length;
                // entries collects only files that were verified and written; the caller commits
                // exactly these.
                entries.Add(e);
            }

            // filesRaw is set only on full success.
            filesRaw = raw;
            return null;
        }
        catch (Exception e)
        {
            // leftStage may already be set when this runs, so the caller still owns deleting it.
            return Lang.T("Не удалось выполнить дельта-обновление: ") + Root(e).Message;
        }
    }

    /// <summary>Проверяет установщик на диске ещё раз и запускает его (тест подставляет <paramref name="startSetup"/>).</summary>
    public static bool LaunchVerifiedInstaller(string path, string sha256, Action<string>? startSetup) => StartInstaller(path, sha256, startSetup) == null;

    static string? StartInstaller(string path, string sha256, Action<string>? startSetup)
    {
        try
        {
            // Hashing the file on disk right before starting it covers any change between writing
            // and launching.
            if (!string.Equals(Sha256HexFile(path), sha256, StringComparison.OrdinalIgnoreCase))
                return Lang.T("Файл на диске не совпал с манифестом — установка отменена.");
            if (startSetup != null)
                startSetup(path);
            else
                Process.Start(new ProcessStartInfo(path, "/silent") { UseShellExecute = true });
            return null;
        }
        catch (Exception e)
        {
            return Lang.T("Не удалось запустить установщик: ") + Root(e).Message;
        }
    }

    /// <summary>Версия новее установленной или null; <paramref name="status"/> — строка для «О программе».</summary>
    public static UpdateInfo? Check(out string? status)
    {
        // status carries the error from whichever stage failed, or the version text below.
        var text = FetchManifest(out status);
        var info = text == null ? null : ParseAndVerify(text, out status);
        if (info == null)
            return null;
        var cur = CurrentVersion();
        // An equal version counts as up to date, as does an older one.
        if (info.Version <= cur)
        {
            status = Lang.T("Установлена последняя версия (") + Short(cur) + ").";
            return null;
        }

        status = Lang.T("Доступна версия ") + Short(info.Version);
        return info;
    }

    /// <summary>
    /// Заменяет изменившиеся файлы с пробным запуском новой версии; null — готово.
    /// <paramref name="filesReplaced"/> — файлы заменены (false: они уже соответствовали версии).
    /// </summary>
    public static string? DownloadAndApplyDelta(UpdateInfo info, out bool filesReplaced, Action<long, long?>? progress, Action<string>? phase)
    {
        filesReplaced = false;
        // Staging lives only under a subfolder that could be secured; otherwise the delta update
        // is refused.
        var root = Backup.SecuredSubdirOrNull("updates", "delta");
        if (root == null)
            return Lang.T("Каталог данных программы не удалось закрыть от записи обычным пользователям — ") + Lang.T("дельта-обновление отменено.");
        // Each attempt uses a fresh 32-hex-digit folder, so leftovers from an earlier attempt
        // cannot mix in.
        var stage = Path.Combine(root, Guid.NewGuid().ToString("N"));
        // BaseDirectory ends with a separator, which is trimmed here.
        var baseDir = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
        try
        {
            phase?.Invoke(Lang.T("Загружаем обновление…"));
            var entries = new List<UpdateFileEntry>();
            string? error;
            using (var hc = Client())
                error = DownloadDelta(hc, info, baseDir, () => Directory.CreateDirectory(stage).FullName, entries, out _, out _, progress);
            // Returns null with filesReplaced false when the list matched the installed files.
            if (error != null || entries.Count == 0)
                return error;
            phase?.Invoke(Lang.T("Устанавливаем обновление…"));
            var cur = CurrentVersion();
            // Commit receives one probe that expects the new version and one that expects the
            // running version. A failure comes back as UpdateRecoveryException, whose Recovered
            // flag says whether the old state was confirmed.
            VerifiedUpdateTransaction.Commit(baseDir, stage, entries, () =>
            {
                phase?.Invoke(Lang.T("Проверяем обновление…"));
                return VerifiedUpdateTransaction.Probe(baseDir, info.Version);
            }, () => VerifiedUpdateTransaction.Probe(baseDir, cur));
            filesReplaced = true;
            // The uninstall entry's displayed version is updated only when that key exists.
            if (Ops.KeyExists("HKLM", SetupInfo.UninstallKey))
                Ops.SetStringValue("HKLM", SetupInfo.UninstallKey, "DisplayVersion", Short(info.Version));
            // The new executable starts once this process has exited.
            RelaunchAfterExit(Path.Combine(baseDir, SetupInfo.ExeName));
            return null;
        }
        catch (UpdateRecoveryException e)
        {
            return e.Recovered
                ? Lang.T("Не удалось заменить файлы (") + Root(e).Message + Lang.T(") — изменения отменены, программа работает по-прежнему.")
                : Lang.T("Обновление не завершено. Восстановление не подтверждено; резервные файлы сохранены.");
        }
        catch (InvalidDataException)
        {
            // Raised when a staged file no longer matches what was downloaded.
            return Lang.T("Файл в staging изменён — установка отменена.");
        }
        catch (Exception e)
        {
            return Lang.T("Не удалось подготовить обновление: ") + Root(e).Message;
        }
        finally
        {
            try
            {
                // Runs on every path; a failure to delete is ignored so it cannot hide the result.
                if (Directory.Exists(stage))
                    Directory.Delete(stage, true);
            }
            catch
            {
            }
        }
    }

    /// <summary>Скачивает и проверяет полный установщик и запускает его; null — установщик запущен.</summary>
    public static string? DownloadAndLaunch(UpdateInfo info, Action<long, long?>? progress, Action<string>? phase)
    {
        try
        {
            phase?.Invoke(Lang.T("Загружаем обновление…"));
            byte[] exe;
            using (var hc = Client())
                exe = Bounded(hc, info.Url, MaxSetupBytes, progress);
            phase?.Invoke(Lang.T("Проверяем обновление…"));
            if (!string.Equals(Sha256Hex(exe), info.Sha256, StringComparison.OrdinalIgnoreCase))
                return Lang.T("Хеш скачанного файла не совпал с манифестом — установка отменена.");
            // The installer is written only into a folder that could be secured against ordinary
            // users.
            var dir = Backup.SecuredSubdirOrNull("updates", "setup");
            if (dir == null)
                return Lang.T("Каталог данных программы не удалось закрыть от записи обычным пользователям — ") + Lang.T("обновление отменено, чтобы установщик нельзя было подменить.");
            var path = Path.Combine(dir, "setup.exe");
            File.WriteAllBytes(path, exe);
            phase?.Invoke(Lang.T("Устанавливаем обновление…"));
            // StartInstaller hashes the written file again before starting it.
            return StartInstaller(path, info.Sha256, null);
        }
        catch (Exception e)
        {
            return Lang.T("Не удалось скачать обновление: ") + Root(e).Message;
        }
    }

    /// <summary>
    /// Перезапуск (смена языка, проверенное обновление): Mutex уходит ДО запуска копии,
    /// иначе она ловила бы наш же Mutex и молча выходила.
    /// </summary>
    public static void RelaunchSelf()
    {
        // Released first so the new copy can take the instance lock; if starting fails, the lock
        // is taken back so this instance keeps it.
        App.ReleaseInstanceLock();
        try
        {
            Process.Start(new ProcessStartInfo(Environment.ProcessPath!) { UseShellExecute = false });
        }
        catch (Exception e)
        {
            App.ReacquireInstanceLock();
            Diag.Error("перезапуск", e);
        }
    }

    /// <summary>Запускает <paramref name="exe"/>, когда этот процесс завершится.</summary>
    public static void RelaunchAfterExit(string exe)
    {
        try
        {
            // PowerShell waits for this process ID, then starts the executable. Single quotes are
            // doubled for a single-quoted PowerShell string, e.g. C:\\App's\\x.exe becomes
            // 'C:\\App''s\\x.exe'.
            Process.Start(new ProcessStartInfo("powershell.exe",
                "-NoProfile -NonInteractive -WindowStyle Hidden -Command \"Wait-Process -Id " + Environment.ProcessId
                + " -ErrorAction SilentlyContinue; Start-Process -FilePath '" + exe.Replace("'", "''") + "'\"")
            { UseShellExecute = false, CreateNoWindow = true });
        }
        catch (Exception e)
        {
            Diag.Error("перезапуск после обновления", e);
        }
    }

    /// <summary>При запуске: убирает *.norrorio_candidate и *.norrorio_backup, оставшиеся от замены файлов.</summary>
    public static void CleanupOldFiles(Action<string>? log)
    {
        try
        {
            // Searches the whole install tree, subfolders included.
            foreach (var f in Directory.GetFiles(AppContext.BaseDirectory, "*", SearchOption.AllDirectories))
            {
                if (!f.EndsWith(".norrorio_candidate", StringComparison.OrdinalIgnoreCase) && !f.EndsWith(".norrorio_backup", StringComparison.OrdinalIgnoreCase))
                    continue;
                try
                {
                    // Each file has its own try, so one locked file does not stop the rest; the
                    // outer catch ignores errors while listing files.
                    File.Delete(f);
                    log?.Invoke(f);
                }
                catch (Exception e)
                {
                    log?.Invoke(f + ": " + e.Message);
                }
            }
        }
        catch
        {
        }
    }
}
