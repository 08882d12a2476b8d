using System;
using System.IO;
using System.Linq;
using JalsaNex;
using Xunit;

[Collection("ProgramData")]
public class GhostScannerTests : IDisposable
{
    readonly string _tmp = Directory.CreateTempSubdirectory("ghost").FullName;
    // Карантин лежит в общем каталоге данных программы: всё, что тест туда записал, он и убирает.
    readonly string _data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "NORRORIO Privacy");
    readonly bool _dataExisted, _quarantineExisted, _logExisted;

    public GhostScannerTests()
    {
        _dataExisted = Directory.Exists(_data);
        _quarantineExisted = Directory.Exists(Path.Combine(_data, "quarantine"));
        _logExisted = File.Exists(Diag.FilePath);
    }

    public void Dispose()
    {
        foreach (var q in GhostScanner.QuarantineList().Where(q => q.OriginPath?.StartsWith(_tmp) == true))
            Directory.Delete(q.Dir, true);
        if (!_dataExisted) Directory.Delete(_data, true);
        if (_dataExisted && !_quarantineExisted && Directory.Exists(Path.Combine(_data, "quarantine"))) Directory.Delete(Path.Combine(_data, "quarantine"));
        if (_dataExisted && !_logExisted) File.Delete(Diag.FilePath);
        Directory.Delete(_tmp, true);
    }

    string Write(string rel, int bytes)
    {
        var path = Path.Combine(_tmp, rel);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, Enumerable.Range(0, bytes).Select(i => (byte)(i * 7)).ToArray());
        return path;
    }

    [Fact]
    public void MainExeIsTheFolderNamedOneNeverAnUpdater()
    {
        var named = Write("Foo Bar/bin/foobar.exe", 10);
        Write("Foo Bar/Update.exe", 5000);
        var other = Write("Foo Bar/helper.exe", 100);
        Assert.Equal(named, GhostScanner.FindMainExe(Path.Combine(_tmp, "Foo Bar")));

        File.Delete(named);
        Assert.Equal(other, GhostScanner.FindMainExe(Path.Combine(_tmp, "Foo Bar")));

        Write("Empty/readme.txt", 10);
        Assert.Null(GhostScanner.FindMainExe(Path.Combine(_tmp, "Empty")));
    }

    [Fact]
    public void RemovedFolderComesBackFromQuarantine()
    {
        var dir = Path.Combine(_tmp, "Ghost");
        var files = new[] { Write("Ghost/ghost.exe", 3000), Write("Ghost/data/settings.bin", 700) };
        var before = files.Select(File.ReadAllBytes).ToList();

        Assert.NotEmpty(GhostScanner.Remove(new GhostApp { Name = "Ghost", Path = dir }));
        Assert.False(Directory.Exists(dir));
        var entry = Assert.Single(GhostScanner.QuarantineList(), q => q.OriginPath == dir);
        Assert.Equal("Ghost", entry.Name);
        Assert.True(DateTime.Now - entry.When < TimeSpan.FromMinutes(1));

        Assert.Null(GhostScanner.RestoreFromQuarantine(entry));
        Assert.Equal(before, files.Select(File.ReadAllBytes));
        Assert.DoesNotContain(GhostScanner.QuarantineList(), q => q.OriginPath == dir);
    }

    [Fact]
    public void RestoreOntoOccupiedOriginIsRefused()
    {
        var dir = Path.Combine(_tmp, "Taken");
        Write("Taken/taken.exe", 100);
        GhostScanner.Remove(new GhostApp { Name = "Taken", Path = dir });
        Write("Taken/new.txt", 1);

        var entry = GhostScanner.QuarantineList().Single(q => q.OriginPath == dir);
        Assert.NotNull(GhostScanner.RestoreFromQuarantine(entry));
        Assert.True(File.Exists(Path.Combine(entry.Dir, "files", "taken.exe")));
    }

    [Fact]
    public void ProtectedFolderIsRefused()
    {
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        Assert.Throws<InvalidOperationException>(() => GhostScanner.Remove(new GhostApp { Name = "home", Path = home }));
        Assert.True(Directory.Exists(home));
    }
}
