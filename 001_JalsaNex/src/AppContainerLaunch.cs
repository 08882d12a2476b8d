/*
 * Starts an executable inside an AppContainer, optionally with the two network capability SIDs,
 * and records what it set up so it can be undone later. Launch builds a stable container name from
 * the file name and a hash of the full path, and creates or reuses the profile. It then grants the
 * container SID read-and-execute on the program folder via icacls, packs a SECURITY_CAPABILITIES
 * block into a one-entry attribute list and passes that to CreateProcess. On success it appends
 * the name and folder to a tab-separated state file, which CleanupAll later reads to remove those
 * grants, delete each profile and delete the file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace JalsaNex
{
    /// <summary>
    /// Принудительный AppContainer-запуск: процесс стартует внутри AppContainer. У процесса нет capability
    /// на камеру/микрофон/гео. Сеть разрешаем точечно через internetClient/privateNetworkClientServer.
    /// </summary>
    static class AppContainerLaunch
    {
        const string CapInternetClient = "S-1-15-3-1";        // internetClient
        const string CapPrivateNetwork = "S-1-15-3-3";        // privateNetworkClientServer

        const int PROC_THREAD_ATTRIBUTE_SECURITY_CAPABILITIES = 0x00020009; // ProcThreadAttributeValue(9, Input)
        const uint SE_GROUP_ENABLED = 0x00000004;
        const uint EXTENDED_STARTUPINFO_PRESENT = 0x00080000;

        [StructLayout(LayoutKind.Sequential)]
        struct SID_AND_ATTRIBUTES { public IntPtr Sid; public uint Attributes; }

        [StructLayout(LayoutKind.Sequential)]
        struct SECURITY_CAPABILITIES
        {
            public IntPtr AppContainerSid;
            public IntPtr Capabilities;
            public int CapabilityCount;
            public int Reserved;
        }

        [StructLayout(LayoutKind.Sequential)]
        struct PROCESS_INFORMATION { public IntPtr hProcess; public IntPtr hThread; public int dwProcessId; public int dwThreadId; }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct STARTUPINFO
        {
            public int cb; public IntPtr lpReserved; public IntPtr lpDesktop; public IntPtr lpTitle;
            public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
            public short wShowWindow, cbReserved2; public IntPtr lpReserved2;
            public IntPtr hStdInput, hStdOutput, hStdError;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct STARTUPINFOEX { public STARTUPINFO StartupInfo; public IntPtr lpAttributeList; }

        [DllImport("userenv.dll", CharSet = CharSet.Unicode)]
        static extern int CreateAppContainerProfile(string pszAppContainerName, string pszDisplayName, string pszDescription, IntPtr pCapabilities, int dwCapabilityCount, out IntPtr ppSidAppContainerSid);
        [DllImport("userenv.dll", CharSet = CharSet.Unicode)]
        static extern int DeriveAppContainerSidFromAppContainerName(string pszAppContainerName, out IntPtr ppsidAppContainerSid);
        [DllImport("userenv.dll", CharSet = CharSet.Unicode)]
        static extern int DeleteAppContainerProfile(string pszAppContainerName);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool ConvertStringSidToSid(string StringSid, out IntPtr Sid);
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool ConvertSidToStringSid(IntPtr Sid, out string StringSid);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool InitializeProcThreadAttributeList(IntPtr lpAttributeList, int dwAttributeCount, int dwFlags, ref IntPtr lpSize);
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool UpdateProcThreadAttribute(IntPtr lpAttributeList, uint dwFlags, IntPtr Attribute, IntPtr lpValue, IntPtr cbSize, IntPtr lpPreviousValue, IntPtr lpReturnSize);
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern void DeleteProcThreadAttributeList(IntPtr lpAttributeList);
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool CreateProcess(string lpApplicationName, string lpCommandLine, IntPtr lpProcessAttributes, IntPtr lpThreadAttributes, bool bInheritHandles, uint dwCreationFlags, IntPtr lpEnvironment, string lpCurrentDirectory, ref STARTUPINFOEX lpStartupInfo, out PROCESS_INFORMATION lpProcessInformation);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool CloseHandle(IntPtr h);
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern IntPtr LocalFree(IntPtr h);
        [DllImport("advapi32.dll")]
        static extern IntPtr FreeSid(IntPtr pSid);

        /// <summary>
        /// Process id of the most recent successful Launch; it is set only after CreateProcess
        /// succeeds, so a failed launch leaves the previous value in place.
        /// </summary>
        public static int LastPid;

        /// <summary>Запускает программу в AppContainer. network = разрешить сеть; камера/микрофон/гео закрыты всегда. Возвращает текст результата.</summary>
        public static string Launch(string exePath, bool network)
        {
            // Failures are reported as returned text rather than exceptions, starting with a
            // missing file.
            if (!File.Exists(exePath)) return "Файл не найден: " + exePath;
            var folder = Path.GetDirectoryName(exePath);
            // детерминированное имя контейнера: стабильное между запусками (важно для чистки).
            var baseName = Sanitize(Path.GetFileNameWithoutExtension(exePath));
            // Length budget: a 19-character prefix + at most 32 name characters + a dot + 12 hash
            // characters = 64 at most.
            if (baseName.Length > 32) baseName = baseName.Substring(0, 32); // имя контейнера — не длиннее 64 символов
            // The same path always yields the same name, e.g. C:\Tools\My App.exe gives prefix +
            // "My_App." + 12 hex digits. A relaunch therefore reuses the existing profile, and
            // CleanupAll can find it by name.
            var container = "NORRORIO.Container." + baseName + "." + PathHash(exePath);

            IntPtr appSid;
            // The profile is created with no capabilities. Capabilities are given per process
            // through the attribute list below, so one profile serves both network and offline
            // launches.
            int hr = CreateAppContainerProfile(container, container, "NORRORIO Privacy isolated container", IntPtr.Zero, 0, out appSid);
            if (hr < 0)
            {
                // The already-exists case is recovered by recomputing the SID from the name. Any
                // other negative HRESULT ends the launch before the try block, so nothing needs
                // freeing.
                if (unchecked((uint)hr) == 0x800700B7u) { // уже существует
                    if (DeriveAppContainerSidFromAppContainerName(container, out appSid) < 0)
                        return "Не удалось получить SID контейнера.";
                }
                else return "Не удалось создать профиль AppContainer (0x" + hr.ToString("X8") + "). Нужны права администратора.";
            }

            // AppContainer-песочнице нужно РАЗРЕШИТЬ доступ к папке программы (ACE на AppContainer SID),
            // иначе процесс не читает свои же файлы. Это иначе выглядит как «программа не грузится».
            // Профиль контейнера и права снимаются при «Восстановить всё».
            IntPtr capArray = IntPtr.Zero;
            // Every SID produced by ConvertStringSidToSid is kept here so the outer finally can
            // release it with LocalFree, whether or not the launch succeeds.
            var capSids = new System.Collections.Generic.List<IntPtr>();
            IntPtr attrList = IntPtr.Zero;
            try
            {
                {
                    string sidText;
                    // The grant is recursive (/T), inherited by new files and subfolders
                    // ((OI)(CI)), read-and-execute only, and continues past per-file errors (/C).
                    // If the SID cannot be turned into text, the grant is skipped without any
                    // message.
                    if (ConvertSidToStringSid(appSid, out sidText))
                        Ops.Run("icacls.exe", "\"" + folder + "\" /grant *" + sidText + ":(OI)(CI)(RX) /T /C /Q", 120000);
                }

                var caps = new System.Collections.Generic.List<string>();
                if (network)
                {
                    caps.Add(CapInternetClient);
                    caps.Add(CapPrivateNetwork);
                }
                // пустой список => без capability => всё заблокировано; осознанное исключение => internetClient.

                int capCount = caps.Count;
                // With network off no array is allocated, so Capabilities stays IntPtr.Zero with a
                // count of 0 and the process gets no capabilities at all.
                if (capCount > 0)
                {
                    // Elements are marshalled back to back: with two capabilities the block is 2 ×
                    // sz bytes and element i sits at offset i × sz.
                    int sz = Marshal.SizeOf(typeof(SID_AND_ATTRIBUTES));
                    capArray = Marshal.AllocHGlobal(sz * capCount);
                    for (int i = 0; i < capCount; i++)
                    {
                        IntPtr sid;
                        if (ConvertStringSidToSid(caps[i], out sid))
                        {
                            capSids.Add(sid);
                            var sa = new SID_AND_ATTRIBUTES { Sid = sid, Attributes = SE_GROUP_ENABLED };
                            Marshal.StructureToPtr(sa, IntPtr.Add(capArray, i * sz), false);
                        }
                    }
                }

                // The struct holds raw pointers, so appSid, capArray and the capability SIDs must
                // stay alive until CreateProcess returns; they are released only in the outer
                // finally.
                var sc = new SECURITY_CAPABILITIES { AppContainerSid = appSid, Capabilities = capArray, CapabilityCount = capCount, Reserved = 0 };

                IntPtr attrSize = IntPtr.Zero;
                // Sizing call: with a null list it only reports the needed byte count in attrSize,
                // so its return value is not checked.
                InitializeProcThreadAttributeList(IntPtr.Zero, 1, 0, ref attrSize);
                attrList = Marshal.AllocHGlobal(attrSize);
                if (!InitializeProcThreadAttributeList(attrList, 1, 0, ref attrSize))
                    return "InitializeProcThreadAttributeList failed (" + Marshal.GetLastWin32Error() + ").";

                // The attribute list keeps a pointer to this unmanaged copy, so scPtr is freed
                // only in the finally that runs after CreateProcess.
                IntPtr scPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(SECURITY_CAPABILITIES)));
                Marshal.StructureToPtr(sc, scPtr, false);
                try
                {
                    if (!UpdateProcThreadAttribute(attrList, 0, new IntPtr(PROC_THREAD_ATTRIBUTE_SECURITY_CAPABILITIES), scPtr, new IntPtr(Marshal.SizeOf(typeof(SECURITY_CAPABILITIES))), IntPtr.Zero, IntPtr.Zero))
                        return "UpdateProcThreadAttribute failed (" + Marshal.GetLastWin32Error() + ").";

                    var si = new STARTUPINFOEX();
                    // cb must be the size of the extended structure and
                    // EXTENDED_STARTUPINFO_PRESENT must be passed, or lpAttributeList is not read
                    // and the container attribute is not applied.
                    si.StartupInfo.cb = Marshal.SizeOf(typeof(STARTUPINFOEX));
                    si.lpAttributeList = attrList;
                    PROCESS_INFORMATION pi = new PROCESS_INFORMATION();
                    // Quoting keeps a path with spaces as one argument; handles are not inherited,
                    // and the working directory is the program folder.
                    string cmd = "\"" + exePath + "\"";

                    if (!CreateProcess(exePath, cmd, IntPtr.Zero, IntPtr.Zero, false, EXTENDED_STARTUPINFO_PRESENT, IntPtr.Zero, folder, ref si, out pi))
                    {
                        int err = Marshal.GetLastWin32Error();
                        return "Не удалось запустить в AppContainer (код " + err + "). Приложение может не поддерживать изоляцию.";
                    }
                    LastPid = pi.dwProcessId;
                    // Both handles are closed at once; Launch neither waits for nor tracks the
                    // process beyond its id.
                    if (pi.hThread != IntPtr.Zero) CloseHandle(pi.hThread);
                    if (pi.hProcess != IntPtr.Zero) CloseHandle(pi.hProcess);

                    // The container is recorded only after a successful start, so CleanupAll
                    // learns only of containers that were actually launched.
                    Remember(container, folder);
                    return Lang.T(network ? "Запущено в AppContainer: доступ к камере/микрофону/гео закрыт, сеть разрешена." : "Запущено в AppContainer: доступ к сети, камере, микрофону и гео закрыт.");
                }
                finally { Marshal.FreeHGlobal(scPtr); }
            }
            catch (Exception ex) { return "Ошибка AppContainer: " + ex.Message; }
            finally
            {
                // The attribute list is deleted before its buffer is freed; this finally runs on
                // early returns and caught exceptions alike.
                if (attrList != IntPtr.Zero) { DeleteProcThreadAttributeList(attrList); Marshal.FreeHGlobal(attrList); }
                if (capArray != IntPtr.Zero) Marshal.FreeHGlobal(capArray);
                foreach (var s in capSids) LocalFree(s);
                FreeSid(appSid);
            }
        }

        /// <summary>
        /// Hashes the lower-cased full path with SHA-256 and returns the first 6 bytes as 12
        /// lowercase hex digits. Paths differing only in case therefore share a container, while
        /// two folders holding the same file name get different ones. If hashing or path resolution
        /// throws, a constant of the same length is returned.
        /// </summary>
        static string PathHash(string exePath)
        {
            try
            {
                using (var sha = SHA256.Create())
                {
                    var h = sha.ComputeHash(Encoding.UTF8.GetBytes(Path.GetFullPath(exePath).ToLowerInvariant()));
                    var sb = new StringBuilder();
                    for (int i = 0; i < 6; i++) sb.Append(h[i].ToString("x2"));
                    return sb.ToString();
                }
            }
            catch { return "000000000000"; }
        }

        // Имя контейнера допускает ограниченный набор символов: всё, кроме букв, цифр и точки, заменяем на '_'.
        static string Sanitize(string s)
        {
            // Letters (any Unicode letter accepted by char.IsLetterOrDigit), digits and dots are
            // kept, e.g. "My App (x64)" becomes "My_App__x64_".
            var sb = new StringBuilder();
            foreach (var c in s)
                if (char.IsLetterOrDigit(c) || c == '.') sb.Append(c); else sb.Append('_');
            var r = sb.ToString();
            // An empty file name falls back to a fixed word so the name never has an empty middle
            // part.
            return r.Length > 0 ? r : "app";
        }

        // --- список созданных нами контейнеров (чтобы корректно удалить профиль при «восстановить всё») ---
        static string StateFile
        {
            // Machine-wide location under CommonApplicationData; each line is a container name, a
            // tab, then the program folder.
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "NORRORIO Privacy", "appcontainers.txt"); }
        }

        /// <summary>
        /// Errors are swallowed, so they never change the launch result, but the container then
        /// stays unknown to CleanupAll.
        /// </summary>
        static void Remember(string name, string folder)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(StateFile));
                // Whole-file read-modify-write. An identical name/folder pair is written only
                // once, so repeated launches of one program add a single line.
                var lines = File.Exists(StateFile) ? new List<string>(File.ReadAllLines(StateFile)) : new List<string>();
                var entry = name + "\t" + folder;
                if (!lines.Contains(entry)) { lines.Add(entry); File.WriteAllLines(StateFile, lines); }
            }
            catch { }
        }

        /// <summary>Вызывать при «Восстановить всё»: убирает ACE-права у папок и удаляет созданные профили контейнеров.</summary>
        public static void CleanupAll()
        {
            try
            {
                if (!File.Exists(StateFile)) return;
                foreach (var line in File.ReadAllLines(StateFile))
                {
                    var tab = line.IndexOf('\t');
                    // Lines with no tab, or with an empty name before it, are skipped.
                    if (tab <= 0) continue;
                    var name = line.Substring(0, tab);
                    var folder = line.Substring(tab + 1);
                    IntPtr sid;
                    // The SID is derived again from the stored name. The folder grant is removed
                    // only when the SID resolves and the folder still exists.
                    if (DeriveAppContainerSidFromAppContainerName(name, out sid) >= 0)
                    {
                        string text;
                        if (ConvertSidToStringSid(sid, out text) && Directory.Exists(folder))
                            Ops.Run("icacls.exe", "\"" + folder + "\" /remove:g *" + text + " /T /C /Q", 120000);
                        FreeSid(sid);
                    }
                    // The profile is deleted even when its SID could not be derived, and the
                    // result is not checked.
                    DeleteAppContainerProfile(name);
                }
                // The list is deleted only after the loop completes. If anything throws midway,
                // the catch leaves the file, so remaining entries are tried again on the next
                // call.
                File.Delete(StateFile);
            }
            catch { }
        }
    }
}
