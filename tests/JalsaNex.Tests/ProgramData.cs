using System.IO;
using Xunit;

// Enforce, Lang, Backup, Diag and Sandbox keep their files in the program's fixed data folder; the tests that write there
// run one after another and leave the folder as they found it.
[CollectionDefinition("ProgramData")]
public class ProgramDataCollection : ICollectionFixture<ProgramData> { }

public sealed class ProgramData : IDisposable
{
    static readonly string Dir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "NORRORIO Privacy");
    static readonly string[] Files = { "enforced.txt", "lang.txt", "original.txt", "containers.txt", "norrorio-privacy.log" };
    readonly bool _existed = Directory.Exists(Dir);
    readonly Dictionary<string, byte[]> _before = new();

    public ProgramData()
    {
        foreach (var f in Files)
            if (File.Exists(Path.Combine(Dir, f))) _before[f] = File.ReadAllBytes(Path.Combine(Dir, f));
    }

    public void Dispose()
    {
        if (!_existed) { if (Directory.Exists(Dir)) Directory.Delete(Dir, true); return; }
        foreach (var f in Files)
        {
            string p = Path.Combine(Dir, f);
            if (_before.TryGetValue(f, out var bytes)) File.WriteAllBytes(p, bytes);
            else File.Delete(p);
        }
    }
}
