using System.IO;
using System.Text;
using JalsaNex;
using Xunit;

// The program's own copy of the verified update (001_JalsaNex/src/VerifiedUpdateTransaction.cs).
public sealed class UpdateTransactionTests : IDisposable
{
    readonly string _root = Directory.CreateTempSubdirectory("jalsanex-app-").FullName;
    readonly string _stage = Directory.CreateTempSubdirectory("jalsanex-stage-").FullName;

    public void Dispose() { Directory.Delete(_root, true); Directory.Delete(_stage, true); }

    UpdateFileEntry Stage(string path, string text)
    {
        string full = Path.Combine(_stage, path);
        Directory.CreateDirectory(Path.GetDirectoryName(full));
        File.WriteAllText(full, text);
        return new UpdateFileEntry { Path = path, Size = Encoding.UTF8.GetByteCount(text), Sha256 = VerifiedUpdateTransaction.Hash(full) };
    }

    string Installed(string path) => File.ReadAllText(Path.Combine(_root, path));

    string[] Candidates() => Directory.GetFiles(_root, "*.norrorio_candidate", SearchOption.AllDirectories);

    [Fact]
    public void CommitReplacesAndAddsFilesWhenTheNewBuildIsHealthy()
    {
        File.WriteAllText(Path.Combine(_root, "JalsaNex.dll"), "old");
        var entries = new[] { Stage("JalsaNex.dll", "new"), Stage("lang/en.txt", "added") };
        VerifiedUpdateTransaction.Commit(_root, _stage, entries, () => true, () => throw new InvalidOperationException());
        Assert.Equal("new", Installed("JalsaNex.dll"));
        Assert.Equal("added", Installed("lang/en.txt"));
        Assert.Empty(Candidates());
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void UnhealthyBuildIsRolledBackAndRecoveredOnlyIfTheOldOneStarts(bool oldStarts)
    {
        File.WriteAllText(Path.Combine(_root, "JalsaNex.dll"), "old");
        var entries = new[] { Stage("JalsaNex.dll", "new"), Stage("lang/en.txt", "added") };
        var e = Assert.Throws<UpdateRecoveryException>(() =>
            VerifiedUpdateTransaction.Commit(_root, _stage, entries, () => false, () => oldStarts));
        Assert.Equal(oldStarts, e.Recovered);
        Assert.Equal("old", Installed("JalsaNex.dll"));
        Assert.False(File.Exists(Path.Combine(_root, "lang/en.txt")));
        Assert.Empty(Candidates());
    }

    [Theory]
    [InlineData("hash")]
    [InlineData("size")]
    [InlineData("escape")]
    [InlineData("rooted")]
    [InlineData("twice")]
    public void UnverifiedStageIsRefusedBeforeAnythingIsTouched(string fault)
    {
        File.WriteAllText(Path.Combine(_root, "JalsaNex.dll"), "old");
        var good = Stage("JalsaNex.dll", "new");
        var bad = fault switch
        {
            "hash" => new UpdateFileEntry { Path = good.Path, Size = good.Size, Sha256 = new string('0', 64) },
            "size" => new UpdateFileEntry { Path = good.Path, Size = good.Size + 1, Sha256 = good.Sha256 },
            "escape" => new UpdateFileEntry { Path = "../JalsaNex.dll", Size = good.Size, Sha256 = good.Sha256 },
            "rooted" => new UpdateFileEntry { Path = Path.Combine(_stage, good.Path), Size = good.Size, Sha256 = good.Sha256 },
            _ => good,
        };
        var entries = fault == "twice" ? new[] { good, bad } : new[] { bad };
        Assert.Throws<InvalidDataException>(() =>
            VerifiedUpdateTransaction.Commit(_root, _stage, entries, () => true, () => true));
        Assert.Equal("old", Installed("JalsaNex.dll"));
        Assert.Single(Directory.GetFiles(_root));
    }

    [Fact]
    public void ProbeRejectsAnInstalledBuildOfAnotherVersion()
    {
        File.Copy(typeof(VerifiedUpdateTransaction).Assembly.Location, Path.Combine(_root, "JalsaNex.dll"));
        Assert.False(VerifiedUpdateTransaction.Probe(_root, new Version(1, 9, 29), out string why));
        Assert.StartsWith("version 1.9.30", why);
    }
}
