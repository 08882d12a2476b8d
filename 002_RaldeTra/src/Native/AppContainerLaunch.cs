/*
 * Runs a program inside a Windows AppContainer and later undoes what that left behind. Launch
 * creates the container profile, or reuses it if it already exists, under a name built from the
 * file name and a hash of the full path. It grants the container's SID read and execute rights on
 * the program's folder, builds a capability list that holds the two network SIDs only when network
 * is true, and passes both to CreateProcess through a one-entry attribute list. On success it
 * appends the container name and folder to a state file. CleanupAll reads that file, removes the
 * folder grants, deletes the profiles and deletes the file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace JalsaNex
{
    // Запуск программы в изоляционном контейнере Windows (AppContainer).
    internal static class AppContainerLaunch
    {
        /// <summary>
        /// Mirrors the native pair of a SID pointer and attribute flags. Launch writes an array of
        /// these into unmanaged memory, so this struct's marshalled size, padding included, sets
        /// the stride between entries.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct SID_AND_ATTRIBUTES
        {
            public IntPtr Sid;
            public uint Attributes;
        }

        // Порядок полей повторяет SECURITY_CAPABILITIES из winnt.h.
        [StructLayout(LayoutKind.Sequential)]
        private struct SECURITY_CAPABILITIES
        {
            public IntPtr AppContainerSid;
            public IntPtr Capabilities;
            public int CapabilityCount;
            public int Reserved;
        }

        /// <summary>
        /// Field order and widths must match the native STARTUPINFO exactly, because CreateProcess
        /// reads the block by offset after checking cb. Every field except cb is left zero here.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct STARTUPINFO
        {
            public int cb;
            public IntPtr lpReserved;
            public IntPtr lpDesktop;
            public IntPtr lpTitle;
            public int dwX;
            public int dwY;
            public int dwXSize;
            public int dwYSize;
            public int dwXCountChars;
            public int dwYCountChars;
            public int dwFillAttribute;
            public int dwFlags;
            public short wShowWindow;
            public short cbReserved2;
            public IntPtr lpReserved2;
            public IntPtr hStdInput;
            public IntPtr hStdOutput;
            public IntPtr hStdError;
        }

        /// <summary>
        /// CreateProcess looks at lpAttributeList only when EXTENDED_STARTUPINFO_PRESENT is passed
        /// and cb covers this whole extended structure. That is why Launch sets cb from this type
        /// and not from STARTUPINFO.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct STARTUPINFOEX
        {
            public STARTUPINFO StartupInfo;
            public IntPtr lpAttributeList;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct PROCESS_INFORMATION
        {
            public IntPtr hProcess;
            public IntPtr hThread;
            public int dwProcessId;
            public int dwThreadId;
        }

        /// <summary>
        /// Attribute flag set on every capability entry so that the capability is active in the new
        /// process's token.
        /// </summary>
        private const uint SE_GROUP_ENABLED = 0x4;
        private const int PROC_THREAD_ATTRIBUTE_SECURITY_CAPABILITIES = 0x20009;
        private const uint EXTENDED_STARTUPINFO_PRESENT = 0x00080000;
        private const string CapInternetClient = "S-1-15-3-1";   // исходящий доступ в интернет
        private const string CapPrivateNetwork = "S-1-15-3-3";   // локальная сеть

        /// <summary>
        /// Returns an HRESULT. Launch treats any negative value as failure, and it checks one
        /// specific code that means the profile already exists.
        /// </summary>
        [DllImport("userenv.dll", CharSet = CharSet.Unicode)]
        private static extern int CreateAppContainerProfile(string pszAppContainerName, string pszDisplayName,
            string pszDescription, IntPtr pCapabilities, int dwCapabilityCount, out IntPtr ppSidAppContainerSid);

        [DllImport("userenv.dll", CharSet = CharSet.Unicode)]
        private static extern int DeriveAppContainerSidFromAppContainerName(string pszAppContainerName,
            out IntPtr ppsidAppContainerSid);

        [DllImport("userenv.dll", CharSet = CharSet.Unicode)]
        private static extern int DeleteAppContainerProfile(string pszAppContainerName);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool ConvertStringSidToSid(string StringSid, out IntPtr Sid);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool ConvertSidToStringSid(IntPtr Sid, out string StringSid);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool InitializeProcThreadAttributeList(IntPtr lpAttributeList, int dwAttributeCount,
            int dwFlags, ref IntPtr lpSize);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool UpdateProcThreadAttribute(IntPtr lpAttributeList, uint dwFlags, IntPtr Attribute,
            IntPtr lpValue, IntPtr cbSize, IntPtr lpPreviousValue, IntPtr lpReturnSize);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern void DeleteProcThreadAttributeList(IntPtr lpAttributeList);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool CreateProcess(string lpApplicationName, string lpCommandLine,
            IntPtr lpProcessAttributes, IntPtr lpThreadAttributes, bool bInheritHandles, uint dwCreationFlags,
            IntPtr lpEnvironment, string lpCurrentDirectory, ref STARTUPINFOEX lpStartupInfo,
            out PROCESS_INFORMATION lpProcessInformation);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr h);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr LocalFree(IntPtr h);

        [DllImport("advapi32.dll")]
        private static extern IntPtr FreeSid(IntPtr pSid);

        /// <summary>
        /// Process id of the most recent successful Launch. It starts at zero, and a failed launch
        /// leaves the previous value in place.
        /// </summary>
        public static int LastPid;

        // network=true: контейнер видит интернет и локальную сеть, но камера, микрофон и геолокация
        // все равно недоступны. network=false: полная изоляция, без сети.
        public static string Launch(string exePath, bool network)
        {
            // Every exit from Launch returns a message string instead of throwing, and failures
            // are reported as text. A missing file stops here, before any profile is created.
            if (!File.Exists(exePath)) return "Файл не найден: " + exePath;
            string folder = Path.GetDirectoryName(exePath);

            string appName = Sanitize(Path.GetFileNameWithoutExtension(exePath));
            if (appName.Length > 32) appName = appName.Substring(0, 32); // имя контейнера — не длиннее 64 символов
            // For C:\Tools\my app.exe the name becomes NORRORIO.Container.my_app. followed by 12
            // hex characters. The 19-character prefix, at most 32 name characters, a dot and the
            // 12-character hash add up to at most 64. The hash keeps programs with the same name
            // in different folders in separate containers.
            string container = "NORRORIO.Container." + appName + "." + PathHash(exePath);

            IntPtr appSid;
            int hr = CreateAppContainerProfile(container, container, "NORRORIO Privacy isolated container",
                IntPtr.Zero, 0, out appSid);
            if (hr < 0)
            {
                // A second launch of the same path reaches this branch, and the SID is rebuilt
                // from the name so the existing profile is reused. Any other failure code aborts
                // and reports the code in hex.
                if (hr == unchecked((int)0x800700B7)) // уже существует
                {
                    if (DeriveAppContainerSidFromAppContainerName(container, out appSid) < 0)
                        return "Не удалось получить SID контейнера.";
                }
                else return "Не удалось создать профиль AppContainer (0x" + hr.ToString("X8") + "). Нужны права администратора.";
            }

            // All unmanaged resources start as zero or empty, so the finally block frees only what
            // was actually allocated, whichever return or exception leaves the try.
            IntPtr capsPtr = IntPtr.Zero;
            List<IntPtr> capSids = new List<IntPtr>();
            IntPtr attrList = IntPtr.Zero;
            IntPtr secCapsPtr = IntPtr.Zero;
            try
            {
                // Даем SID контейнера право читать папку программы, иначе Windows не сможет ее запустить.
                string sidText;
                // If the SID can't be turned into text, no permission is granted and the launch
                // still goes on. The icacls result isn't checked either, so the launch proceeds
                // whether or not the grant took effect.
                if (ConvertSidToStringSid(appSid, out sidText))
                {
                    // /T applies the read-and-execute grant to every existing file and subfolder,
                    // and (OI)(CI) make it inherit to new ones. /C continues past errors and /Q
                    // suppresses per-file output.
                    Ops.Run("icacls.exe", "\"" + folder + "\" /grant *" + sidText + ":(OI)(CI)(RX) /T /C /Q", 120000);
                }

                List<string> wanted = new List<string>();
                // With network false the list stays empty, capsPtr stays zero and CapabilityCount
                // is 0, so the container gets no capabilities at all. With network true it gets
                // exactly these two SIDs.
                if (network) { wanted.Add(CapInternetClient); wanted.Add(CapPrivateNetwork); }
                int count = wanted.Count;
                if (count > 0)
                {
                    // Entries are laid out back to back at i * size. In a 64-bit process size is
                    // 16 (an 8-byte pointer, a 4-byte flag and 4 bytes of padding), so the two
                    // network entries sit at offsets 0 and 16.
                    int size = Marshal.SizeOf(typeof(SID_AND_ATTRIBUTES));
                    capsPtr = Marshal.AllocHGlobal(size * count);
                    for (int i = 0; i < count; i++)
                    {
                        IntPtr sid;
                        if (ConvertStringSidToSid(wanted[i], out sid))
                        {
                            // Each converted SID is kept so that the finally block can release it
                            // with LocalFree after the process has been created.
                            capSids.Add(sid);
                            SID_AND_ATTRIBUTES saa = new SID_AND_ATTRIBUTES
                            {
                                Sid = sid,
                                Attributes = SE_GROUP_ENABLED
                            };
                            Marshal.StructureToPtr(saa, IntPtr.Add(capsPtr, i * size), false);
                        }
                    }
                }

                // Carries the container SID and the capability array into CreateProcess. Both
                // pointers must stay valid until that call, which is why they are freed only in
                // finally.
                SECURITY_CAPABILITIES sc = new SECURITY_CAPABILITIES
                {
                    AppContainerSid = appSid,
                    Capabilities = capsPtr,
                    CapabilityCount = count,
                    Reserved = 0
                };

                IntPtr attrSize = IntPtr.Zero;
                // The first call, with a null buffer, only asks for the required size in attrSize,
                // so its false return is expected and ignored. The second call initializes the
                // real one-attribute list.
                InitializeProcThreadAttributeList(IntPtr.Zero, 1, 0, ref attrSize);
                attrList = Marshal.AllocHGlobal(attrSize);
                if (!InitializeProcThreadAttributeList(attrList, 1, 0, ref attrSize))
                    return "InitializeProcThreadAttributeList failed (" + Marshal.GetLastWin32Error() + ").";

                // The structure is copied to unmanaged memory because the attribute list stores a
                // pointer, not the data itself. secCapsPtr must therefore outlive CreateProcess.
                secCapsPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(SECURITY_CAPABILITIES)));
                Marshal.StructureToPtr(sc, secCapsPtr, false);
                if (!UpdateProcThreadAttribute(attrList, 0, (IntPtr)PROC_THREAD_ATTRIBUTE_SECURITY_CAPABILITIES,
                        secCapsPtr, (IntPtr)Marshal.SizeOf(typeof(SECURITY_CAPABILITIES)), IntPtr.Zero, IntPtr.Zero))
                    return "UpdateProcThreadAttribute failed (" + Marshal.GetLastWin32Error() + ").";

                STARTUPINFOEX si = new STARTUPINFOEX();
                si.StartupInfo.cb = Marshal.SizeOf(typeof(STARTUPINFOEX));
                si.lpAttributeList = attrList;

                PROCESS_INFORMATION pi;
                // The path is quoted so that spaces in it don't split the command line. No
                // arguments are passed to the program.
                string cmd = "\"" + exePath + "\"";
                // Handles are not inherited and the environment is the caller's. The working
                // directory is the program's own folder, which the container was just granted
                // access to.
                if (!CreateProcess(exePath, cmd, IntPtr.Zero, IntPtr.Zero, false,
                        EXTENDED_STARTUPINFO_PRESENT, IntPtr.Zero, folder, ref si, out pi))
                {
                    int err = Marshal.GetLastWin32Error();
                    return "Не удалось запустить в AppContainer (код " + err + "). Приложение может не поддерживать изоляцию.";
                }

                // Both handles are closed right away. The started process keeps running, and only
                // its id is kept.
                LastPid = pi.dwProcessId;
                if (pi.hThread != IntPtr.Zero) CloseHandle(pi.hThread);
                if (pi.hProcess != IntPtr.Zero) CloseHandle(pi.hProcess);
                // Only a successful launch is recorded, so CleanupAll later revokes this folder
                // grant and deletes this profile.
                Remember(container, folder);
                // The success message depends on the network flag and goes through Lang.T, while
                // the error messages above are returned as written.
                return Lang.T(network
                    ? "Запущено в AppContainer: доступ к камере/микрофону/гео закрыт, сеть разрешена."
                    : "Запущено в AppContainer: доступ к сети, камере, микрофону и гео закрыт.");
            }
            catch (Exception ex)
            {
                return "Ошибка AppContainer: " + ex.Message;
            }
            finally
            {
                if (secCapsPtr != IntPtr.Zero) Marshal.FreeHGlobal(secCapsPtr);
                // DeleteProcThreadAttributeList must run before its buffer is freed. appSid is
                // freed on every path once the try is entered, whether it came from creating the
                // profile or from deriving its SID.
                if (attrList != IntPtr.Zero) { DeleteProcThreadAttributeList(attrList); Marshal.FreeHGlobal(attrList); }
                if (capsPtr != IntPtr.Zero) Marshal.FreeHGlobal(capsPtr);
                foreach (IntPtr p in capSids) LocalFree(p);
                FreeSid(appSid);
            }
        }

        /// <summary>
        /// Lowercases the full path, hashes it with SHA-256 and keeps the first 6 bytes as 12 hex
        /// characters, so paths that differ only in letter case map to the same container. If
        /// anything throws, a fixed 12-character string is returned, and all such paths with the
        /// same file name share one container.
        /// </summary>
        private static string PathHash(string exePath)
        {
            try
            {
                using (SHA256 sha = SHA256.Create())
                {
                    byte[] h = sha.ComputeHash(Encoding.UTF8.GetBytes(Path.GetFullPath(exePath).ToLowerInvariant()));
                    StringBuilder sb = new StringBuilder();
                    for (int i = 0; i < 6; i++) sb.Append(h[i].ToString("x2"));
                    return sb.ToString();
                }
            }
            catch { return "000000000000"; }
        }

        /// <summary>
        /// Keeps letters, digits and dots and turns every other character into an underscore, so
        /// "my app!" becomes "my_app_". char.IsLetterOrDigit also accepts non-Latin letters, and an
        /// empty result becomes "app".
        /// </summary>
        private static string Sanitize(string s)
        {
            StringBuilder sb = new StringBuilder();
            foreach (char c in s)
            {
                if (char.IsLetterOrDigit(c) || c == '.') sb.Append(c);
                else sb.Append('_');
            }
            string r = sb.ToString();
            if (r.Length == 0) r = "app";
            return r;
        }

        // --- запоминание контейнеров для последующего удаления ---

        private static string StateFile
        {
            // Lives in the same ProgramData folder that Backup uses, and the path is recomputed on
            // every access.
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "NORRORIO Privacy", "appcontainers.txt"); }
        }

        /// <summary>
        /// Stores one record per container and folder pair, as the name, a tab and the folder. An
        /// identical record is not added twice, and any I/O error is swallowed so that bookkeeping
        /// never turns a successful launch into a failure.
        /// </summary>
        private static void Remember(string name, string folder)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(StateFile));
                List<string> l = File.Exists(StateFile) ? new List<string>(File.ReadAllLines(StateFile)) : new List<string>();
                string rec = name + "\t" + folder;
                if (!l.Contains(rec)) { l.Add(rec); File.WriteAllLines(StateFile, l); }
            }
            catch { }
        }

        // Убирает все контейнеры, запущенные через NORRORIO Privacy, и снимает добавленные им разрешения на папки.
        public static void CleanupAll()
        {
            try
            {
                if (!File.Exists(StateFile)) return;
                foreach (string line in File.ReadAllLines(StateFile))
                {
                    int tab = line.IndexOf('\t');
                    // Lines with no tab, or with a tab in the first position, carry no name and
                    // are skipped.
                    if (tab <= 0) continue;
                    string name = line.Substring(0, tab);
                    string folder = line.Substring(tab + 1);
                    IntPtr sid;
                    string s;
                    // The SID is needed only to remove the grant, so it is freed only when
                    // deriving it succeeded.
                    bool derived = DeriveAppContainerSidFromAppContainerName(name, out sid) >= 0;
                    if (derived && ConvertSidToStringSid(sid, out s) && Directory.Exists(folder))
                        Ops.Run("icacls.exe", "\"" + folder + "\" /remove:g *" + s + " /T /C /Q", 120000);
                    if (derived) FreeSid(sid);
                    // The profile is deleted even when the SID could not be derived or the folder
                    // is gone. The result is ignored.
                    DeleteAppContainerProfile(name);
                }
                // The state file is deleted only after every line has been processed. If anything
                // throws first, the catch leaves the file in place, so the next run retries all of
                // its entries.
                File.Delete(StateFile);
            }
            catch { }
        }
    }
}
