/*
 * Holds one executable's path, display name, block flags and missing flag.
 */
namespace JalsaNex;

internal class ContainedApp
{
    public string ExePath, Name;
    public bool NetworkBlocked, SensorsBlocked, Missing;
}
