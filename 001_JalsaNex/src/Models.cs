/*
 * Enumerations shared across the program: an installer outcome, the diagnostic sources with their
 * availability and service states, and a four-valued state named TState.
 */
namespace JalsaNex;

/// <summary>Outcome of the installer protocol.</summary>
internal enum AutoApply { Nothing, ExitDelta, ExitSetup, RolledBack, Unrecovered, Broken }

internal enum DiagnosticSource { WindowsTranscript, WindowsErrorReports, BrowserRequests }

internal enum DiagnosticAvailability
{
    Available,
    Empty,
    Unavailable,
    AccessDenied,
    Unsupported,
    Error,
    ServiceMissing,
    ServiceStopped
}

internal enum DiagnosticServiceState { Unknown, Missing, Stopped, Running }

internal enum TState { Active, Off, Absent, Unknown }
