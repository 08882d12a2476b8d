namespace JalsaNex;

// Без службы DiagTrack журнал диагностики Windows не читается: её состояние по Ops.ServiceStatus.
internal static class DiagnosticPrerequisites
{
    public static DiagnosticServiceState Query() => Ops.ServiceStatus("DiagTrack") switch
    {
        Ops.SvcState.Missing => DiagnosticServiceState.Missing,
        Ops.SvcState.Stopped => DiagnosticServiceState.Stopped,
        Ops.SvcState.Running => DiagnosticServiceState.Running,
        _ => DiagnosticServiceState.Unknown
    };
}
