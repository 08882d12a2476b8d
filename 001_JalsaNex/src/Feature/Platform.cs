/*
 * Reports the Windows build, edition and display name from the CurrentVersion registry key, read
 * through Ops. Build tries the numeric value, then the string value, then Environment.OSVersion,
 * then 0; builds of 22000 or more count as Windows 11.
 */
using System;

namespace JalsaNex;

internal static class Platform
{
    private const string CurVer = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";

    public static int Build
    {
        get
        {
            int? b = Ops.GetDword("HKLM", CurVer, "CurrentBuildNumber");
            if (b != null) return b.Value;
            string s = Ops.GetString("HKLM", CurVer, "CurrentBuild");
            int n;
            if (!string.IsNullOrEmpty(s) && int.TryParse(s, out n)) return n;
            try { return Environment.OSVersion.Version.Build; } catch { return 0; }
        }
    }

    public static string Edition
    {
        get { return Ops.GetString("HKLM", CurVer, "EditionID") ?? ""; }
    }

    public static string ProductName
    {
        get
        {
            string name = Ops.GetString("HKLM", CurVer, "ProductName") ?? "Windows";
            if (!IsWindows11) return name;
            // On a Windows 11 build, a stored name saying Windows 10 is rewritten, so "Windows 10
            // Pro" becomes "Windows 11 Pro".
            int at = name.IndexOf("Windows 10", StringComparison.OrdinalIgnoreCase);
            if (at >= 0) return name.Substring(0, at) + "Windows 11" + name.Substring(at + "Windows 10".Length);
            return name;
        }
    }

    public static bool IsWindows11
    {
        get { return Build >= 22000; }
    }

    public static bool IsHome
    {
        get
        {
            string e = Edition;
            // Home editions are recognized by an EditionID starting with Core or containing Home.
            return e.StartsWith("Core", StringComparison.OrdinalIgnoreCase) || e.IndexOf("Home", StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }

    public static string Describe()
    {
        string name = ProductName;
        int b = Build;
        // A build of 0 or less leaves only the name; otherwise the build number is appended with
        // Russian wording.
        if (b <= 0) return name;
        return name + ", сборка " + b;
    }
}
