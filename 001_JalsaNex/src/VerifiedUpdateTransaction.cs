/*
 * Installs a set of staged files into an install root as one all-or-nothing step. Commit resolves
 * each entry under both roots and checks the staged copy's size and SHA-256. It then copies each
 * file beside its target as a candidate, swaps every target out to a backup and the candidate in,
 * and re-hashes after each move. A failed step or a failed health callback rolls the items back in
 * reverse order and throws UpdateRecoveryException. The exception says whether the old bytes came
 * back and passed the second callback. Probe and InstalledVersion give the version and self-test
 * check used to judge a build.
 */
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;

namespace JalsaNex;

/// <summary>Hashes activation; a native failure returns control only if old bytes are restored and prove health.</summary>
internal static class VerifiedUpdateTransaction
{
    /// <summary>
    /// Per-file state of one transaction; Moved and Placed record how far the swap got, so rollback
    /// undoes only the steps that actually happened.
    /// </summary>
    private sealed class Item
    {
        internal string Target = null!, Source = null!, Prepared = null!, Backup = null!;
        internal string? PreviousHash; internal string NextHash = null!;
        internal bool Moved, Placed;
    }

    internal static string Hash(string path)
    {
        using FileStream stream = File.OpenRead(path);
        // Lowercase hex SHA-256 of the whole file; manifest hashes are compared to it by ordinal
        // string equality, so they must be lowercase hex too.
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }

    private static string Under(string root, string relative)
    {
        // The root itself must not be a reparse point, because the loop below checks only paths
        // strictly below it.
        if (Directory.Exists(root) && (File.GetAttributes(root) & FileAttributes.ReparsePoint) != 0)
            throw new InvalidDataException("Reparse update root");
        // Rooted paths and any colon, which would name a drive or an NTFS alternate stream, are
        // refused before combining.
        if (string.IsNullOrWhiteSpace(relative) || Path.IsPathRooted(relative) || relative.Contains(':'))
            throw new InvalidDataException("Invalid update path");
        string full = Path.GetFullPath(Path.Combine(root, relative));
        // The trailing separator keeps a sibling such as C:\App2 from passing as inside C:\App;
        // "..\x" under C:\App resolves to C:\x and is rejected.
        string prefix = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        if (!full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Update path escapes root");
        // Walks from the target up through each parent still inside the root and rejects any
        // existing component that is a reparse point, so no link can redirect the write.
        for (string? probe = full; probe != null && probe.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
             probe = Path.GetDirectoryName(probe))
        {
            if ((File.Exists(probe) || Directory.Exists(probe))
                && (File.GetAttributes(probe) & FileAttributes.ReparsePoint) != 0)
                throw new InvalidDataException("Reparse update path");
        }

        return full;
    }

    internal static void Commit(string root, string stage, IEnumerable<UpdateFileEntry> entries,
        Func<bool> healthy, Func<bool> recoveredHealthy)
    {
        List<Item> items = [];
        HashSet<string> targets = new(StringComparer.OrdinalIgnoreCase);
        string transaction = Guid.NewGuid().ToString("N");
        foreach (UpdateFileEntry entry in entries)
        {
            string target = Under(root, entry.Path);
            string source = Under(stage, entry.Path);
            // Duplicate targets (case-insensitive) and staged files whose size or hash differ from
            // the entry are rejected before anything on disk changes.
            if (!targets.Add(target) || !File.Exists(source)
                || new FileInfo(source).Length != entry.Size || Hash(source) != entry.Sha256)
                throw new InvalidDataException("Unverified staged update");
            items.Add(new Item { Target = target, Source = source,
                NextHash = entry.Sha256, PreviousHash = File.Exists(target) ? Hash(target) : null,
                Backup = target + "." + transaction + ".norrorio_backup",
                Prepared = target + "." + transaction + ".norrorio_candidate" });
        }

        if (items.Count == 0) throw new InvalidDataException("Empty update transaction");
        try
        {
            // Phase one only writes candidates beside their targets, so a failure here leaves
            // every installed file untouched.
            foreach (Item item in items)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(item.Target)!);
                using (FileStream read = File.OpenRead(item.Source))
                using (FileStream write = new(item.Prepared, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                { read.CopyTo(write); write.Flush(true); }
                // CreateNew refuses an existing candidate path, and Flush(true) puts the bytes on
                // disk before this re-check.
                if (Hash(item.Prepared) != item.NextHash) throw new IOException("Destination staging hash mismatch");
            }

            foreach (Item item in items)
            {
                if (item.PreviousHash != null)
                {
                    // Each target is re-hashed before moving, so a file changed since its hash was
                    // recorded is never taken as the backup.
                    if (Hash(item.Target) != item.PreviousHash) throw new IOException("Installed file changed during update");
                    // Moved is set right after the move, so rollback knows a backup exists even if
                    // the check below throws.
                    File.Move(item.Target, item.Backup); item.Moved = true;
                    if (Hash(item.Backup) != item.PreviousHash) throw new IOException("Previous backup changed");
                }

                Directory.CreateDirectory(Path.GetDirectoryName(item.Target)!);
                File.Move(item.Prepared, item.Target); item.Placed = true;
                if (Hash(item.Target) != item.NextHash) throw new IOException("Placed update file changed");
            }

            // The health check runs only after every file is placed; a false result triggers the
            // same rollback as an exception.
            if (!healthy()) throw new IOException("New native window did not pass its startup probe");
        }
        catch (Exception first)
        {
            bool restored = true;
            // Undoes items last-first. Example: three items, failing while placing item two: item
            // three is untouched and passes its check; item two has Moved set and Placed clear, so
            // its backup is moved back; item one has both flags set.
            for (int index = items.Count - 1; index >= 0; index--)
            {
                Item item = items[index];
                try
                {
                    // A backup that vanished or changed cannot be restored from, so the item is
                    // left alone and the transaction is marked unrecovered.
                    if (item.Moved && (!File.Exists(item.Backup) || Hash(item.Backup) != item.PreviousHash))
                    { restored = false; continue; }
                    if (item.Placed)
                    {
                        // A placed file no longer holding the new hash was changed by something
                        // else, so it is not deleted.
                        if (!File.Exists(item.Target) || Hash(item.Target) != item.NextHash)
                        { restored = false; continue; }
                        File.Delete(item.Target);
                    }

                    if (item.Moved) File.Move(item.Backup, item.Target);
                    // A file that is new in this update must be gone; a replaced file must hash to
                    // its previous value.
                    if (item.PreviousHash == null ? File.Exists(item.Target) : Hash(item.Target) != item.PreviousHash)
                        restored = false;
                }
                catch { restored = false; }
            }
            if (restored)
            {
                // The second health check runs only after a full restore; an exception from it
                // counts as failure.
                try { restored = recoveredHealthy(); } catch { restored = false; }
            }

            throw new UpdateRecoveryException(restored, first);
        }
        finally
        {
            // Deletes candidates left by a failure before placement; deletion errors are ignored.
            foreach (Item item in items)
            {
                try { if (File.Exists(item.Prepared)) File.Delete(item.Prepared); }
                catch { }
            }
        }
    }

    internal static bool Probe(string directory, Version expected)
        => Probe(directory, expected, out _);

    /// <summary>The installed version: the main assembly's version, or the executable's product version
    /// when the assembly is missing.</summary>
    internal static Version InstalledVersion(string directory, string exe)
    {
        string installedDll = Path.Combine(directory, "JalsaNex.dll");
        if (File.Exists(installedDll)) return AssemblyName.GetAssemblyName(installedDll).Version!;
        // Text after '+' in the product version is dropped, so "1.4.2+build" parses as 1.4.2.
        return Version.Parse(FileVersionInfo.GetVersionInfo(exe).ProductVersion!.Split('+')[0]);
    }

    /// <summary>A new build may stay only if its version matches and its self-test exits with 0.</summary>
    internal static bool Probe(string directory, Version expected, out string? why)
    {
        why = null;
        try
        {
            string exe = Path.Combine(directory, SetupInfo.ExeName);
            Version installed = InstalledVersion(directory, exe);
            if (installed.Major != expected.Major || installed.Minor != expected.Minor || installed.Build != expected.Build)
            {
                why = "version " + installed + " instead of " + expected; return false;
            }

            ProcessStartInfo start = new(exe, "--selftest")
            { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = directory };
            using Process? process = Process.Start(start);
            if (process == null) { why = "process did not start"; return false; }
            // A self-test still running after 45 seconds is killed and counts as failed; the extra
            // wait gives the kill up to 10 seconds to finish.
            if (!process.WaitForExit(45000))
            {
                process.Kill();
                process.WaitForExit(10000);
                why = "no answer in 45 s"; return false;
            }

            if (process.ExitCode != 0) why = "selftest exit code " + process.ExitCode;
            return process.ExitCode == 0;
        }
        catch (Exception exception)
        {
            // Any exception, such as a missing executable or an unparsable version, becomes false,
            // with its type and message in why.
            why = exception.GetType().Name + ": " + exception.Message;
            return false;
        }
    }
}
