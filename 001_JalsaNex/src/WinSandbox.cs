/*
 * Runs a chosen executable inside Windows Sandbox, a disposable virtual machine, and can turn on
 * the sandbox feature through DISM. RunExe shares either the file's own folder or a fresh staging
 * folder holding only a copy of the file. It writes a .wsb configuration that maps that folder
 * read-only and turns off most device redirection, then starts WindowsSandbox.exe on it without
 * waiting. Results come back as message strings for the user.
 */
using System.Diagnostics;
using System.IO;
using System.Text;

namespace JalsaNex;

using static Lang;

/// <summary>
/// Windows Sandbox: включает компонент и запускает в нём скачанный exe. Песочница — это одноразовая Hyper-V
/// виртуалка Microsoft: свежий Windows, после закрытия всё стирается. Так проверяют новое/вирус-подозрительное ПО,
/// ни разу не запуская его на основной системе.
/// </summary>
internal static class WinSandbox
{
    /// <summary>
    /// Installed checks only that the sandbox executable exists in the system folder.
    /// </summary>
    private static string SandboxExe => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "WindowsSandbox.exe");
    public static bool Installed() => File.Exists(SandboxExe);

    /// <summary>
    /// Включает компонент песочницы через DISM. Возвращает сообщение для пользователя.
    /// </summary>
    public static string EnableFeature()
    {
        // DISM сообщает о перезагрузке кодом 3010 вместо настоящего провала.
        ProcResult result = Ops.Run("dism.exe",
            "/online /Enable-Feature /FeatureName:Containers-DisposableClientVM /All /NoRestart", 300000);
        if (result.ExitCode == 0 || result.ExitCode == 3010)
            return T("Компонент Windows Sandbox включён. Перезагрузите компьютер, чтобы он заработал.");
        // 740 is the Windows code for an operation that requires elevation.
        if (result.ExitCode == 740) return T("Для включения компонента нужны права администратора — перезапустите программу от имени администратора.");
        string error = (result.StdErr ?? "").Trim();
        // Standard error is shown when it is non-empty; otherwise standard output is used.
        if (error.Length == 0) error = (result.StdOut ?? "").Trim();
        return "Не удалось включить компонент (код " + result.ExitCode + "). " + error;
    }

    private static string WsbDir
    {
        get
        {
            // The folder is created on every access, so callers can write into it without checking
            // first.
            string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "NORRORIO Privacy", "sandbox");
            Directory.CreateDirectory(root); return root;
        }
    }

    public static string RunExe(string exePath, bool network, bool wholeFolder = false)
    {
        if (!Installed()) return T("Windows Sandbox не установлен. Включите компонент кнопкой выше и перезагрузитесь.");
        if (!File.Exists(exePath)) return "Файл не найден: " + exePath;
        string fileName = Path.GetFileName(exePath);

        string runCmd, hostFolder;
        if (wholeFolder)
        {
            // Нужна вся папка, в которой лежит файл.
            hostFolder = Path.GetDirectoryName(exePath)!;
        }
        else
        {
            // Грузим ТОЛЬКО этот файл, а не целую папку: иначе песочница утащит в VM всё, что лежит в папке.
            CleanupOldStages();
            try
            {
                // Each launch gets its own GUID-named folder, so launches never share or overwrite
                // each other's staged copies.
                hostFolder = Path.Combine(StageRoot, Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(hostFolder);
                File.Copy(exePath, Path.Combine(hostFolder, fileName), true);
            }
            catch (Exception exception) { return T("Не удалось подготовить файл для песочницы: ") + exception.Message; }
        }
        // Исходник отдаётся read-only; копируем содержимое локально и запускаем только локальную копию.
        runCmd = "cmd.exe /c robocopy \"C:\\NORRORIO_Src\" \"C:\\NORRORIO_App\" /E /NFL /NDL /NJH /NJS /NC /NS >nul"
            + " & start \"\" \"C:\\NORRORIO_App\\" + fileName + "\"";

        // Networking follows the network flag; GPU, audio and video input, clipboard and printer
        // redirection are off, and Protected Client is on.
        string wsb =
            "<Configuration>\r\n" +
            "  <VGpu>Disable</VGpu>\r\n" +
            "  <Networking>" + (network ? "Default" : "Disable") + "</Networking>\r\n" +
            "  <AudioInput>Disable</AudioInput>\r\n" +
            "  <VideoInput>Disable</VideoInput>\r\n" +
            "  <ProtectedClient>Enable</ProtectedClient>\r\n" +
            "  <ClipboardRedirection>Disable</ClipboardRedirection>\r\n" +
            "  <PrinterRedirection>Disable</PrinterRedirection>\r\n" +
            "  <MappedFolders>\r\n" +
            "    <MappedFolder>\r\n" +
            "      <HostFolder>" + Esc(hostFolder) + "</HostFolder>\r\n" +
            "      <SandboxFolder>C:\\NORRORIO_Src</SandboxFolder>\r\n" +
            "      <ReadOnly>true</ReadOnly>\r\n" +
            "    </MappedFolder>\r\n" +
            "  </MappedFolders>\r\n" +
            "  <LogonCommand>\r\n" +
            "    <Command>" + Esc(runCmd) + "</Command>\r\n" +
            "  </LogonCommand>\r\n" +
            "</Configuration>\r\n";

        try
        {
            // The .wsb name comes from the sanitized file name, so launching a file with the same
            // name again overwrites the earlier configuration.
            string wsbPath = Path.Combine(WsbDir, "NORRORIO_" + Sanitize(fileName) + ".wsb");
            File.WriteAllText(wsbPath, wsb, Encoding.UTF8);
            // Shell execution only starts the sandbox; the method returns without waiting for the
            // VM.
            Process.Start(new ProcessStartInfo(SandboxExe, "\"" + wsbPath + "\"") { UseShellExecute = true });
            return T(network ? "Запущено в Windows Sandbox (одноразовая VM, сеть включена)." : "Запущено в Windows Sandbox (одноразовая VM, сеть отрезана).");
        }
        catch (Exception exception) { return T("Не удалось запустить песочницу: ") + exception.Message; }
    }

    private static string StageRoot
    {
        get { string root = Path.Combine(WsbDir, "stage"); Directory.CreateDirectory(root); return root; }
    }

    private static void CleanupOldStages()
    {
        try
        {
            foreach (string dir in Directory.GetDirectories(StageRoot))
                try
                {
                    // Staging folders created more than a day ago are removed; any folder that
                    // cannot be deleted is skipped, and the rest are still processed.
                    if (DateTime.Now - Directory.GetCreationTime(dir) > TimeSpan.FromDays(1))
                        Directory.Delete(dir, true);
                }
                catch { }
        }
        catch { }
    }

    /// <summary>
    /// Escapes &amp;, &lt; and &gt; only, which is enough for XML element text, where quotes need
    /// no escaping.
    /// </summary>
    private static string Esc(string s) => s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");
    /// <summary>
    /// Every character that is not a letter or digit becomes '_', so "setup v2.exe" becomes
    /// "setup_v2_exe".
    /// </summary>
    private static string Sanitize(string s)
    {
        StringBuilder builder = new();
        foreach (char ch in s)
            builder.Append(char.IsLetterOrDigit(ch) ? ch : '_');
        return builder.ToString();
    }
}
