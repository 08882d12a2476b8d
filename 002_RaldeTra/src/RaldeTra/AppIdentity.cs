namespace JalsaNex;

/// <summary>
/// Имена в Windows, общие для установщика и самой программы. Менять их нельзя:
/// по ним система опознаёт, что NORRORIO Privacy уже установлен.
/// </summary>
internal static class SetupInfo
{
    public const string Product = "NORRORIO Privacy";
    public const string Publisher = "NORRORIO · Example Labs";
    public const string UninstallKey =
        @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\JalsaNex";
    public const string TaskName = "NORRORIO Privacy Autostart";
    public const string RunValue = "JalsaNex";
    public const string ExeName = "JalsaNex.exe";
    public const string ShortcutName = "NORRORIO Privacy.lnk";
    public static readonly string Version =
        typeof(SetupInfo).Assembly.GetName().Version.ToString(3);
}
