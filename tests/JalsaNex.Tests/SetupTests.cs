extern alias setup;
using System.IO;
using Xunit;
using PathGuard = setup::JalsaNex.PathGuard;
using UpdateRelaunchPolicy = setup::JalsaNex.UpdateRelaunchPolicy;

public sealed class SetupTests : IDisposable
{
    const string Exe = setup::JalsaNex.SetupInfo.ExeName;
    readonly string _dir = Directory.CreateTempSubdirectory("raldetra-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void InstallFolderMustBeNewEmptyOrAPreviousInstall()
    {
        Assert.Null(PathGuard.Validate(Path.Combine(_dir, "NORRORIO Privacy"), Exe));
        Assert.Null(PathGuard.Validate(_dir, Exe));
        File.WriteAllText(Path.Combine(_dir, "notes.txt"), "");
        Assert.StartsWith("Папка не пуста", PathGuard.Validate(_dir, Exe));
        File.WriteAllText(Path.Combine(_dir, Exe), "");
        Assert.Null(PathGuard.Validate(_dir, Exe));
    }

    [Fact]
    public void DriveRootAndUserFoldersAreNeverInstallFolders()
    {
        // удаление стёрло бы папку целиком
        Assert.StartsWith("В эту папку устанавливать нельзя", PathGuard.Validate(Path.GetPathRoot(_dir), Exe));
        Assert.StartsWith("В эту папку устанавливать нельзя",
            PathGuard.Validate(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), Exe));
    }

    [Theory]
    [InlineData("  ", "Укажите папку установки.")]
    [InlineData("/opt/a*b", "В пути недопустимые символы.")]
    [InlineData("/no-such-parent-0c1f/NORRORIO Privacy", "Родительской папки не существует.")]
    public void InstallFolderIsRefused(string dir, string why) => Assert.Equal(why, PathGuard.Validate(dir, Exe));

    [Theory]
    [InlineData(true, null, true)]                                       // старая сборка работала — запустить
    [InlineData(false, "applying=1.9.30\r\nenabled=1\r\n", true)]
    [InlineData(false, "applying=1.9.30\nenabled=0", false)]             // автозапуск выключен
    [InlineData(false, "applying=1.9.29\nenabled=1", false)]             // состояние другой версии
    [InlineData(false, "applying=1.9.30\napplying=1.9.30\nenabled=1", false)] // неоднозначно — вето
    [InlineData(false, null, false)]
    public void RelaunchAfterUpdate(bool wasRunning, string state, bool relaunch)
        => Assert.Equal(relaunch, UpdateRelaunchPolicy.ShouldRelaunch(wasRunning, state, "1.9.30"));
}
