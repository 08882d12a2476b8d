/*
 * Reads up to 50 records from the Windows diagnostic data query library into a DiagnosticSnapshot,
 * with a distinct availability for each early stop. Read checks the OS build and service state and
 * the allowed access level. It then opens a session, loads localized tag names, takes record stats
 * and fetches one page. From that page it copies each record and its payload within a per-payload
 * and a whole-snapshot character budget. Negative HRESULTs become COMException, which clears the
 * snapshot and maps to an availability. Page and session handles are freed in finally.
 */
using System.Globalization;
using System.Runtime.InteropServices;

namespace JalsaNex;

internal static class WindowsDiagnosticData
{
    public const int MaxEvents = 50;
    /// <summary>
    /// 2,097,152 characters shared by all payloads in one snapshot.
    /// </summary>
    private const int MaxTotalChars = 2 * 1024 * 1024;

    /// <summary>
    /// Maps a failing HRESULT to an availability. 0x80070005 gives AccessDenied, 0x80070032 and
    /// 0x80004001 give Unsupported, and any other code gives Error.
    /// </summary>
    public static DiagnosticAvailability Failure(int hr)
        => hr == unchecked((int)0x80070005) ? DiagnosticAvailability.AccessDenied
           : hr == unchecked((int)0x80070032) || hr == unchecked((int)0x80004001) ? DiagnosticAvailability.Unsupported
           : DiagnosticAvailability.Error;

    /// <summary>
    /// Only negative results throw; zero and positive success codes pass.
    /// </summary>
    private static void ThrowIfFailed(int hr)
    {
        if (hr < 0) throw new COMException(null, hr);
    }

    public static DiagnosticSnapshot Read()
        => Read(DiagnosticPrerequisites.Query);

    /// <summary>
    /// The service-state source is a parameter so callers can supply it; the parameterless overload
    /// uses DiagnosticPrerequisites.Query.
    /// </summary>
    internal static DiagnosticSnapshot Read(Func<DiagnosticServiceState> source)
    {
        var result = new DiagnosticSnapshot();
        // Both handles stay zero until the native call fills them, so finally frees only what was
        // actually obtained.
        var session = IntPtr.Zero;
        var page = IntPtr.Zero;
        try
        {
            // The OS build and the service state are checked before any native call.
            if (!OperatingSystem.IsWindowsVersionAtLeast(10, 0, 19041))
            { result.Availability = DiagnosticAvailability.Unsupported; return result; }
            var state = source();
            if (state == DiagnosticServiceState.Missing)
            { result.Availability = DiagnosticAvailability.ServiceMissing; return result; }
            if (state == DiagnosticServiceState.Stopped)
            { result.Availability = DiagnosticAvailability.ServiceStopped; return result; }
            ThrowIfFailed(Native.DdqGetDiagnosticDataAccessLevelAllowed(out var level));
            // A level below 1 returns Unavailable without opening a session.
            if (level < 1) { result.Availability = DiagnosticAvailability.Unavailable; return result; }
            ThrowIfFailed(Native.DdqCreateSession(1, out session));
            // Tag-name lookup is best effort; its failures never stop the read.
            ReadTagNames(session, result.TagNames);
            // A default Criteria has null pointers and zero counts. The same struct goes to the
            // stats and page calls, so both see identical criteria.
            var criteria = new Native.Criteria();
            ThrowIfFailed(Native.DdqGetDiagnosticRecordStats(session, ref criteria, out var total, out _, out var max));
            result.TotalAvailable = total;
            // A total of zero returns Empty without requesting a page.
            if (total == 0) { result.Availability = DiagnosticAvailability.Empty; return result; }
            ThrowIfFailed(Native.DdqGetDiagnosticRecordPage(session, ref criteria, 0, MaxEvents, max, out page));
            ThrowIfFailed(Native.DdqGetDiagnosticRecordCount(page, out var count));
            var totalCharacters = MaxTotalChars;
            // Capping at MaxEvents protects against a page reporting more records than were
            // requested.
            for (uint i = 0; i < Math.Min(count, MaxEvents); i++)
            {
                ThrowIfFailed(Native.DdqGetDiagnosticRecordAtIndex(page, i, out var native));
                var item = new DiagnosticEvent
                {
                    RowId = native.RowId,
                    NativeTimestamp = native.Timestamp,
                    Name = Text(native.Name, 1024),
                    Producer = Text(native.Producer, 256),
                    Core = native.Core != 0,
                    TagIds = Ids(native.Tags, native.TagCount),
                    CategoryIds = Ids(native.Categories, native.CategoryCount),
                };
                // A payload failure affects only this event: its HRESULT is stored as hex, e.g.
                // -2147024891 becomes "0x80070005".
                var payloadResult = Native.DdqGetDiagnosticRecordPayload(session, native.RowId, out var payload);
                if (payloadResult < 0) item.PayloadError = "0x" + payloadResult.ToString("X8");
                else if (totalCharacters <= 0) { item.PayloadError = "snapshot-size-limit"; result.Limited = true; }
                else
                {
                    // Reads one character past the current limit to detect overflow. With the full
                    // budget the limit is 262,144: a 262,145-character read means the payload is
                    // dropped, not truncated. A stored payload reduces the budget. With 100
                    // characters left, a 150-character payload fails alone and later shorter ones
                    // can still fit. Once the budget reaches zero, every further payload gets
                    // snapshot-size-limit.
                    var raw = Text(payload, Math.Min(PayloadView.MaxChars, totalCharacters) + 1);
                    if (raw.Length > Math.Min(PayloadView.MaxChars, totalCharacters))
                    { item.PayloadError = "payload-size-limit"; result.Limited = true; }
                    else { item.SetPayload(raw); totalCharacters -= raw.Length; }
                }
                result.Events.Add(item);
            }
            // Also marks the snapshot partial when the store holds more than was read, e.g. total
            // 120 with 50 events.
            result.Limited |= total > result.Events.Count;
            // A page that returns no records yields Empty even though the stats reported a nonzero
            // total.
            result.Availability = result.Events.Count == 0 ? DiagnosticAvailability.Empty : DiagnosticAvailability.Available;
        }
        catch (DllNotFoundException)
        { result.Clear(); result.Availability = DiagnosticAvailability.Unsupported; }
        catch (EntryPointNotFoundException)
        { result.Clear(); result.Availability = DiagnosticAvailability.Unsupported; }
        catch (COMException ex)
        { result.Clear(); result.Availability = Failure(ex.HResult); result.ErrorCode = "0x" + ex.HResult.ToString("X8"); }
        finally
        {
            // The page is freed before the session is closed.
            if (page != IntPtr.Zero) Native.DdqFreeDiagnosticRecordPage(page);
            if (session != IntPtr.Zero) Native.DdqCloseSession(session);
        }
        return result;
    }

    /// <summary>
    /// Fills names with up to 128 localized tags for the current UI culture name, e.g. "ru-RU". Any
    /// failing call returns early, leaving the tags read so far. A repeated tag id overwrites the
    /// earlier name.
    /// </summary>
    private static void ReadTagNames(IntPtr session, Dictionary<int, string> names)
    {
        var tags = IntPtr.Zero;
        try
        {
            var locale = CultureInfo.CurrentUICulture.Name;
            if (Native.DdqGetDiagnosticRecordLocaleTags(session, locale, out tags) < 0) return;
            if (Native.DdqGetDiagnosticRecordLocaleTagCount(tags, out var count) < 0) return;
            for (uint i = 0; i < Math.Min(count, 128); i++)
                if (Native.DdqGetDiagnosticRecordLocaleTagAtIndex(tags, i, out var tag) >= 0)
                    names[tag.Id] = Text(tag.Name, 256);
        }
        finally { if (tags != IntPtr.Zero) Native.DdqFreeDiagnosticRecordLocaleTags(tags); }
    }

    /// <summary>
    /// Copies count 32-bit ids from native memory. More than 128 throws COMException 0x8007000D,
    /// which Failure maps to Error and which discards the whole snapshot.
    /// </summary>
    private static int[] Ids(IntPtr ptr, uint count)
    {
        if (ptr == IntPtr.Zero || count == 0) return Array.Empty<int>();
        if (count > 128) throw new COMException(null, unchecked((int)0x8007000D));
        var result = new int[count];
        Marshal.Copy(ptr, result, 0, (int)count);
        return result;
    }

    /// <summary>
    /// Scans UTF-16 units up to a NUL terminator or max units, whichever comes first, so it never
    /// reads past max. A longer string is cut at max without any marker.
    /// </summary>
    private static string Text(IntPtr ptr, int max)
    {
        if (ptr == IntPtr.Zero) return "";
        var length = 0;
        while (length < max && Marshal.ReadInt16(ptr, length * 2) != 0) length++;
        return Marshal.PtrToStringUni(ptr, length);
    }

    internal static class Native
    {
        /// <summary>
        /// Every import is restricted to the System32 search path.
        /// </summary>
        private const string Dll = "DiagnosticDataQuery.dll";

        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        [DllImport(Dll)]
        internal static extern int DdqGetDiagnosticDataAccessLevelAllowed(out int level);
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        [DllImport(Dll)]
        internal static extern int DdqCreateSession(int level, out IntPtr session);
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        [DllImport(Dll)]
        internal static extern int DdqCloseSession(IntPtr session);
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        [DllImport(Dll)]
        internal static extern int DdqFreeDiagnosticRecordPage(IntPtr page);
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        [DllImport(Dll)]
        internal static extern int DdqGetDiagnosticRecordStats(IntPtr session, ref Criteria criteria, out uint count, out long min, out long max);
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        [DllImport(Dll)]
        internal static extern int DdqGetDiagnosticRecordPage(IntPtr session, ref Criteria criteria, uint offset, uint count, long max, out IntPtr page);
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        [DllImport(Dll)]
        internal static extern int DdqGetDiagnosticRecordCount(IntPtr page, out uint count);
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        [DllImport(Dll)]
        internal static extern int DdqGetDiagnosticRecordAtIndex(IntPtr page, uint index, out Record record);
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        [DllImport(Dll)]
        internal static extern int DdqGetDiagnosticRecordPayload(IntPtr session, long rowId, out IntPtr payload);
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        [DllImport(Dll, CharSet = CharSet.Unicode)]
        internal static extern int DdqGetDiagnosticRecordLocaleTags(IntPtr session, string locale, out IntPtr tags);
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        [DllImport(Dll)]
        internal static extern int DdqGetDiagnosticRecordLocaleTagCount(IntPtr tags, out uint count);
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        [DllImport(Dll)]
        internal static extern int DdqGetDiagnosticRecordLocaleTagAtIndex(IntPtr tags, uint index, out Tag tag);
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        [DllImport(Dll)]
        internal static extern int DdqFreeDiagnosticRecordLocaleTags(IntPtr tags);

        /// <summary>
        /// These structs use sequential layout, so each must keep its field order and count to
        /// match the native structure, including fields this reader never reads.
        /// </summary>
        internal struct Criteria { public IntPtr Producers; public uint ProducerCount; public IntPtr Text; public IntPtr Categories; public uint CategoryCount; public IntPtr Tags; public uint TagCount; public int CoreOnly; }
        internal struct Record { public long RowId; public ulong Timestamp; public ulong Keywords; public IntPtr Name; public IntPtr Provider; public IntPtr Producer; public IntPtr Tags; public uint TagCount; public IntPtr Categories; public uint CategoryCount; public int Core; public IntPtr Extra1; public IntPtr Extra2; public IntPtr Extra3; }
        internal struct Tag { public int Id; public IntPtr Name; public IntPtr Description; }
    }
}
