/*
 * Holds a program's executable path, a name and three boolean flags.
 */
namespace JalsaNex
{
    internal class ContainedApp
    {
        public string ExePath;
        public string Name;
        public bool NetworkBlocked;
        public bool SensorsBlocked;
        public bool Missing;
    }
}
