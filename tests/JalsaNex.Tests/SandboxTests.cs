using System.IO;
using JalsaNex;
using Xunit;

// Контейнер — всё или ничего: без правила брандмауэра приложение не числится в контейнере
// и в журнале не остаётся его прежних разрешений.
[Collection("ProgramData")]
public class SandboxTests
{
    [Fact]
    public void FailedContainerLeavesNeitherEntryNorConsentJournal()
    {
        string exe = Path.Combine(Directory.CreateTempSubdirectory("sandbox").FullName, "Portable.exe");
        File.WriteAllBytes(exe, new byte[] { 0x4D, 0x5A });
        try
        {
            // icacls здесь нет: папка данных не закрыта правами, журнал в неё не пишется, и контейнер не создаётся
            Assert.StartsWith("Не удалось сохранить исходные разрешения в журнал", Sandbox.Contain(exe, out _));
            Assert.DoesNotContain(Sandbox.List(), c => string.Equals(c.ExePath, exe, StringComparison.OrdinalIgnoreCase));
            foreach (string cap in Ops.SensorCaps)
                Assert.Null(Backup.RawOrDefault("consent:" + cap + ":" + exe.ToLowerInvariant(), null));
        }
        finally { Directory.Delete(Path.GetDirectoryName(exe)!, true); }
    }

    [Fact]
    public void MissingFileIsNotContained()
    {
        Assert.Equal("Файл не найден.", Sandbox.Contain(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".exe"), out bool needsAdmin));
        Assert.False(needsAdmin);
    }
}
