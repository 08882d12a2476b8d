/*
 * Holds one process run's exit code and captured output; Ok means exit code 0.
 */
namespace JalsaNex {
    internal class ProcResult {
        public int ExitCode;
        public bool Ok => ExitCode == 0;
        public string StdOut = "";
        public string StdErr = "";
    }
}
