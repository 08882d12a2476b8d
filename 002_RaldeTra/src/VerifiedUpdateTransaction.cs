/*
 * Applies a verified set of staged update files to an install folder as one all-or-nothing step,
 * and decides whether a new build should be relaunched. Commit resolves every entry through Under
 * so both the staged source and the installed target stay inside their roots, and checks each
 * staged file's size and SHA-256 against its entry. It then copies each file beside its target and
 * swaps originals out to backups and candidates in. The caller's healthy callback decides success;
 * on any failure the swap is undone in reverse order, recoveredHealthy checks the restored build,
 * and the outcome is reported through UpdateRecoveryException. Probe checks an installed copy by
 * version and by running its self-test, and ShouldRelaunch reads a recorded state text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;

namespace JalsaNex;

internal static class VerifiedUpdateTransaction
{
    /// <summary>
    /// Lowercase hex SHA-256 of the whole file. Every before/after comparison in Commit goes
    /// through this, so entries' Sha256 values must also be lowercase hex or they never match.
    /// </summary>
    internal static string Hash(string path)
    {
        using var s = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(s)).ToLowerInvariant();
    }

    /// <summary>
    /// Throws InvalidDataException for anything that could land outside root: a root that is a
    /// reparse point, an empty, rooted or colon-bearing relative path, or a result outside root.
    /// For example, root C:\App with "..\x" resolves to C:\x, which lacks the prefix C:\App\.
    /// </summary>
    private static string Under(string root, string relative)
    {
        if (Directory.Exists(root) && (File.GetAttributes(root) & FileAttributes.ReparsePoint) != 0)
            throw new InvalidDataException("Reparse update root");

        if (string.IsNullOrWhiteSpace(relative) || Path.IsPathRooted(relative) || relative.Contains(':'))
            throw new InvalidDataException("Invalid update path");

        string full = Path.GetFullPath(Path.Combine(root, relative));
        string prefix = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        if (!full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Update path escapes root");

        // Walks from the result up to, but not including, root itself, which is checked above. A
        // link in any existing intermediate folder therefore cannot redirect the read or write.
        for (string? p = full; p != null && p.StartsWith(prefix, StringComparison.OrdinalIgnoreCase); p = Path.GetDirectoryName(p))
            if ((File.Exists(p) || Directory.Exists(p)) && (File.GetAttributes(p) & FileAttributes.ReparsePoint) != 0)
                throw new InvalidDataException("Reparse update path");

        return full;
    }

    /// <summary>
    /// Before the try starts, a duplicated, missing or mismatching entry, or an empty list, throws
    /// before anything on disk changes. After the try starts, every failure goes through rollback
    /// and surfaces as UpdateRecoveryException.
    /// </summary>
    internal static void Commit(
        string root, string stage, IEnumerable<UpdateFileEntry> entries,
        Func<bool> healthy, Func<bool> recoveredHealthy)
    {
        var items = new List<Item>();
        var targets = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // One id per transaction names all of its backup and candidate files. CreateNew below
        // throws rather than reuse an existing file of the same name.
        string id = Guid.NewGuid().ToString("N");
        foreach (var e in entries)
        {
            string target = Under(root, e.Path), source = Under(stage, e.Path);
            if (!targets.Add(target) || !File.Exists(source) ||
                new FileInfo(source).Length != e.Size || Hash(source) != e.Sha256)
                throw new InvalidDataException("Unverified staged update");
            // A null PreviousHash means the target did not exist, and rollback then requires it to
            // be absent again.
            items.Add(new Item
            {
                Target = target, Source = source, NextHash = e.Sha256,
                PreviousHash = File.Exists(target) ? Hash(target) : null,
                Backup = target + "." + id + ".norrorio_backup",
                Prepared = target + "." + id + ".norrorio_candidate"
            });
        }
        if (items.Count == 0) throw new InvalidDataException("Empty update transaction");

        try
        {
            // Stage beside the final path first so every replacement is a rename inside
            // one directory, never a cross-volume copy that could fail mid-commit.
            foreach (var i in items)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(i.Target)!);
                using (var input = File.OpenRead(i.Source))
                using (var output = new FileStream(i.Prepared, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    // Flush(true) forces the candidate to disk before its hash is checked, so the
                    // swap only starts from fully written copies.
                    input.CopyTo(output); output.Flush(true);
                }
                if (Hash(i.Prepared) != i.NextHash) throw new IOException("Destination staging hash mismatch");
            }
            // Moved and Placed are set only after each rename succeeds, so rollback knows exactly
            // which renames happened. A move that throws leaves its flag false.
            foreach (var i in items)
            {
                if (i.PreviousHash != null)
                {
                    // Refuses to replace a file whose content changed after its hash was taken
                    // while the item list was built.
                    if (Hash(i.Target) != i.PreviousHash) throw new IOException("Installed file changed during update");
                    File.Move(i.Target, i.Backup);
                    i.Moved = true;
                    if (Hash(i.Backup) != i.PreviousHash) throw new IOException("Previous backup changed");
                }
                Directory.CreateDirectory(Path.GetDirectoryName(i.Target)!);
                File.Move(i.Prepared, i.Target);
                i.Placed = true;
                if (Hash(i.Target) != i.NextHash) throw new IOException("Placed update file changed");
            }
            if (!healthy()) throw new IOException("New native window did not pass its startup probe");
        }
        catch (Exception commit)
        {
            bool restored = true;
            // Undoes items in reverse order. An item whose backup or placed file no longer has the
            // expected hash is left as is and marks the recovery failed, instead of deleting or
            // moving content that cannot be verified.
            for (int k = items.Count - 1; k >= 0; k--)
            {
                var i = items[k];
                try
                {
                    if (i.Moved && (!File.Exists(i.Backup) || Hash(i.Backup) != i.PreviousHash)) { restored = false; continue; }
                    if (i.Placed)
                    {
                        if (!File.Exists(i.Target) || Hash(i.Target) != i.NextHash) { restored = false; continue; }
                        File.Delete(i.Target);
                    }
                    if (i.Moved) File.Move(i.Backup, i.Target);
                    // A file that did not exist before must be gone, and an existing one must hash
                    // as before. Items that were never moved or placed pass this check unchanged.
                    if (i.PreviousHash == null ? File.Exists(i.Target) : Hash(i.Target) != i.PreviousHash) restored = false;
                }
                catch { restored = false; }
            }
            if (restored)
            {
                // Only a hash-verified restore is given to the caller's check of the old build; an
                // exception from that check counts as not restored.
                try { restored = recoveredHealthy(); }
                catch { restored = false; }
            }
            throw new UpdateRecoveryException(restored, commit);
        }
        finally
        {
            // Runs on success and failure alike, removing candidates that were never renamed into
            // place.
            foreach (var i in items) { try { if (File.Exists(i.Prepared)) File.Delete(i.Prepared); } catch { } }
        }
    }

    internal static bool Probe(string directory, Version expected)
        => Probe(directory, expected, out _);

    /// Version of the installed copy: the native module's assembly version if it is
    /// present, otherwise the executable's ProductVersion.
    internal static Version InstalledVersion(string directory, string exe)
    {
        string module = Path.Combine(directory, "JalsaNex.dll");
        if (File.Exists(module)) return System.Reflection.AssemblyName.GetAssemblyName(module).Version!;
        // Only the part of ProductVersion before any '+' is parsed, so "1.4.2+build" gives 1.4.2.
        return Version.Parse(System.Diagnostics.FileVersionInfo.GetVersionInfo(exe)
            .ProductVersion!.Split('+')[0]);
    }

    internal static bool Probe(string directory, Version expected, out string? why)
    {
        why = null;
        try
        {
            string exe = Path.Combine(directory, SetupInfo.ExeName);
            Version actual = InstalledVersion(directory, exe);
            if (actual.Major != expected.Major || actual.Minor != expected.Minor || actual.Build != expected.Build)
            {
                why = "version " + actual + " instead of " + expected;
                return false;
            }

            var psi = new System.Diagnostics.ProcessStartInfo(exe, "--selftest")
            {
                UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = directory
            };
            using var proc = System.Diagnostics.Process.Start(psi);
            if (proc == null) { why = "process did not start"; return false; }
            // Wait up to 45 s for the self-test.
            if (!proc.WaitForExit(45000)) { proc.Kill(); proc.WaitForExit(10000); why = "no answer in 45 s"; return false; }
            // A process that times out has already been killed above. Only exit code 0 passes; any
            // other code is reported in why.
            if (proc.ExitCode != 0) why = "selftest exit code " + proc.ExitCode;
            return proc.ExitCode == 0;
        }
        catch (Exception exception) { why = exception.GetType().Name + ": " + exception.Message; return false; }
    }

    /// <summary>
    /// Per-file transaction record: Moved means the original now sits at Backup, and Placed means
    /// the new content now sits at Target.
    /// </summary>
    private sealed class Item
    {
        internal string Target = "", Source = "", Prepared = "", Backup = "", NextHash = "";
        internal string? PreviousHash;
        internal bool Moved, Placed;
    }
}

/// Whether the updater should leave the new build running after the old one exits.
/// The recorded state holds "applying=" and "enabled=" lines; a state recorded under
/// another version describes that version, not this one. A stale applying= with
/// enabled=0 must NOT relaunch.
internal static class UpdateRelaunchPolicy
{
    internal static bool ShouldRelaunch(bool wasRunning, string? state, string? version)
    {
        // Relaunch whenever the old build was running — the state/version gate applies
        // only when it was not.
        if (wasRunning) return true;

        // Only UNAMBIGUOUS answers count: a state with two applying= (or two enabled=)
        // lines was not written by this program and vetoes instead of guessing.
        string? applying = null, onFlag = null;
        // Lines are split on '\n' and trimmed, so "\r\n" endings work too. A null state yields no
        // values and so gives false.
        foreach (string raw in (state ?? "").Split('\n'))
        {
            string u = raw.Trim();
            if (u.StartsWith("applying=", StringComparison.Ordinal))
            {
                if (applying != null) return false;
                // The slices drop the 9-character "applying=" and 8-character "enabled=" prefixes
                // and keep the value exactly as written.
                applying = u[9..];
            }
            if (u.StartsWith("enabled=", StringComparison.Ordinal))
            {
                if (onFlag != null) return false;
                onFlag = u[8..];
            }
        }
        // For example, state "applying=1.2.0\nenabled=1" with version "1.2.0" gives true.
        // Enabled=0, another version, or a null or empty version gives false.
        return !string.IsNullOrEmpty(version) && onFlag == "1" && applying == version;
    }
}
