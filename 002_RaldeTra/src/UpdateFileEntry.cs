using System;
using System.IO;

namespace JalsaNex;

/// One file of a staged update: its relative path, expected SHA-256 and size.
internal sealed class UpdateFileEntry
{
    /// <summary>
    /// The path is relative both to the install root and to the stage folder. Rooted paths, ':' and
    /// anything escaping the root are refused.
    /// </summary>
    public string Path;
    /// <summary>
    /// This must be lower-case hex, as Hash produces, because it is compared with ordinal !=.
    /// </summary>
    public string Sha256;
    public long Size;
}

/// A self-update whose file replacement failed. Recovered is true when the rollback
/// verified the previous files and confirmed that the previous version still starts;
/// false when that could not be confirmed and the backups are kept on disk.
internal sealed class UpdateRecoveryException : IOException
{
    public readonly bool Recovered;

    public UpdateRecoveryException(bool recovered, Exception cause)
        : base(recovered
            ? "Previous files and startup verified."
            : "Recovery could not be confirmed. Backups retained.", cause) { Recovered = recovered; }
}
