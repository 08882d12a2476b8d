/*
 * Installs or updates the program in a target folder. Files embedded under the "program/" resource
 * prefix are extracted to a temporary staging folder, each recorded with its hash and size.
 * Running copies in the folder are then killed, and VerifiedUpdateTransaction.Commit gets the
 * staged files along with two checks: one that the new version starts, and one that the previous
 * state is back. After that, the installer copies itself as uninstall.exe, writes the uninstall
 * registry values, creates shortcuts and creates or removes the logon task. Progress is reported
 * as fractions from 0 to 1 with a message, and failed steps throw.
 */
using System.IO;
using System.Reflection;

namespace JalsaNex;

/// <summary>
/// Установка и обновление: файлы программы из ресурсов установщика, uninstall.exe,
/// запись в «Программах и компонентах», ярлыки и автозапуск.
/// </summary>
internal static class Installer
{
    /// <summary>Префикс ресурсов с файлами программы (RaldeTra.csproj, цель EmbedProgram).</summary>
    const string Prefix = "program/";

    static string StartMenuShortcut => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms), SetupInfo.ShortcutName);
    // Там же, где его ищет UpdateFlow.HasDesktopShortcut.
    static string DesktopShortcut => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), SetupInfo.ShortcutName);

    public static void Install(string dir, bool desktopShortcut, bool autostart, Action<double, string?> progress)
    {
        string exe = Path.Combine(dir, SetupInfo.ExeName);
        // The GUID in "N" format gives a unique folder per run. The finally block deletes it even
        // if Commit throws, and errors from that deletion are ignored.
        string stage = Path.Combine(Path.GetTempPath(), "NORRORIOSetup-" + Guid.NewGuid().ToString("N"));
        try
        {
            progress(0.05, "Распаковка файлов…");
            var entries = new List<UpdateFileEntry>();
            var asm = Assembly.GetExecutingAssembly();
            Directory.CreateDirectory(stage);
            foreach (string res in asm.GetManifestResourceNames())
            {
                if (!res.StartsWith(Prefix, StringComparison.Ordinal)) continue;
                // Ordinal prefix check; for example, resource "program/app.dll" becomes the
                // relative path "app.dll" in stage.
                string rel = res[Prefix.Length..], file = Path.Combine(stage, rel);
                using (Stream s = asm.GetManifestResourceStream(res)!)
                using (FileStream f = File.Create(file))
                    s.CopyTo(f);
                // Each entry records the relative path, the SHA-256 and the size of the staged
                // copy.
                entries.Add(new UpdateFileEntry
                {
                    Path = rel, Sha256 = VerifiedUpdateTransaction.Hash(file), Size = new FileInfo(file).Length
                });
            }

            progress(0.3, "Завершение запущенной программы…");
            // Killed before Commit so the running program does not hold the files being replaced.
            Ops.KillByPath(dir);

            progress(0.4, "Копирование файлов и проверка запуска…");
            // Checked before Commit, because afterwards the exe exists whether or not an install
            // was there before.
            bool hadInstall = File.Exists(exe);
            VerifiedUpdateTransaction.Commit(dir, stage, entries,
                () => VerifiedUpdateTransaction.Probe(dir, Version.Parse(SetupInfo.Version)),
                // Прежняя установка обязана запуститься своей версией; папка без установки — снова пуста.
                () => hadInstall
                    ? VerifiedUpdateTransaction.Probe(dir, VerifiedUpdateTransaction.InstalledVersion(dir, exe))
                    : !Directory.Exists(dir) || !Directory.EnumerateFileSystemEntries(dir).Any());
        }
        finally
        {
            try { Directory.Delete(stage, true); } catch { }
        }

        progress(0.75, "Регистрация в системе…");
        string uninstaller = Path.Combine(dir, "uninstall.exe");
        // ProcessPath is the running installer; the copy overwrites an existing uninstall.exe.
        File.Copy(Environment.ProcessPath!, uninstaller, true);
        string key = SetupInfo.UninstallKey;
        // The non-short-circuit & makes every write run even after one fails; ok is false if any
        // write failed.
        bool ok = Ops.SetStringValue("HKLM", key, "DisplayName", SetupInfo.Product)
            & Ops.SetStringValue("HKLM", key, "Publisher", SetupInfo.Publisher)
            & Ops.SetStringValue("HKLM", key, "DisplayVersion", SetupInfo.Version)
            & Ops.SetStringValue("HKLM", key, "InstallLocation", dir)
            & Ops.SetStringValue("HKLM", key, "DisplayIcon", exe)
            & Ops.SetStringValue("HKLM", key, "UninstallString", "\"" + uninstaller + "\" /uninstall")
            & Ops.SetStringValue("HKLM", key, "QuietUninstallString", "\"" + uninstaller + "\" /uninstall /silent");
        if (!ok) throw new IOException("Не удалось записать программу в «Программы и компоненты» — нужны права администратора.");

        progress(0.85, "Создание ярлыков…");
        CreateShortcut(StartMenuShortcut, exe);
        if (desktopShortcut) CreateShortcut(DesktopShortcut, exe);

        progress(0.95, "Настройка автозапуска…");
        if (autostart)
        {
            // ONLOGON with HIGHEST runs the exe at logon with the highest privileges, and /F
            // replaces an existing task. The escaped quotes keep a path with spaces intact inside
            // /TR.
            var r = Ops.Run("schtasks.exe", "/Create /TN \"" + SetupInfo.TaskName + "\" /TR \"\\\"" + exe +
                "\\\"\" /SC ONLOGON /RL HIGHEST /F", 30000);
            if (!r.Ok) throw new IOException("Не удалось создать задачу автозапуска: " + (r.StdErr ?? "").Trim());
        }
        else RemoveAutostart();
        progress(1, "Готово");
    }

    /// <summary>Снимает задачу автозапуска; true, если её больше нет.</summary>
    internal static bool RemoveAutostart()
        => !UpdateFlow.HasAutostart()
           || Ops.Run("schtasks.exe", "/Delete /TN \"" + SetupInfo.TaskName + "\" /F", 30000).Ok;

    /// <summary>Удаляет оба ярлыка (меню «Пуск» и рабочий стол).</summary>
    internal static void RemoveShortcuts()
    {
        // File.Delete does not throw when the file is absent, so missing shortcuts are fine.
        File.Delete(StartMenuShortcut);
        File.Delete(DesktopShortcut);
    }

    /// <summary>Ярлык .lnk через WScript.Shell.</summary>
    static void CreateShortcut(string lnk, string target)
    {
        // Late-bound COM; passing true makes GetTypeFromProgID throw if the ProgID isn't
        // registered. The ",0" in IconLocation picks the first icon in the exe.
        dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell", true)!)!;
        dynamic link = shell.CreateShortcut(lnk);
        link.TargetPath = target;
        link.WorkingDirectory = Path.GetDirectoryName(target);
        link.IconLocation = target + ",0";
        link.Save();
    }
}
