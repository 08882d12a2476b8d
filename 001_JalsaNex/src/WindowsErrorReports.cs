/*
 * Collects the current user's recent crash reports for a DiagnosticSnapshot. Read builds an XPath
 * filter from the user's SID and reads newest first within count, time and size budgets. It checks
 * each record's fields again and passes its XML to ParseRecord. ParseRecord parses the XML with
 * DTDs prohibited and turns the EventData fields into a JSON payload. Oversized, unparsable or
 * non-matching records are counted as skipped and mark the result as limited, instead of failing
 * the whole read.
 */
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using System.IO;
using System.Security.Principal;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace JalsaNex;

// Reads the current user's "Windows Error Reporting" events (ID 1001) from the Application log.
internal static class WindowsErrorReports
{
    internal const int MaxEvents = 50;
    private const int MaxTotalChars = 2 * 1024 * 1024;

    internal static string QueryForUser(string sid)
    {
        // The SID must be "S-" followed by dash-separated digit groups, such as "S-1-2-3", so
        // nothing that could break the quoted XPath literal can reach the filter.
        if (string.IsNullOrEmpty(sid) || !Regex.IsMatch(sid, @"\AS-\d+(?:-\d+)+\z"))
            throw new ArgumentException("invalid_user_sid");
        return "*[System[Provider[@Name='Windows Error Reporting'] and (EventID=1001) "
            + "and Security[@UserID='" + sid + "']]]";
    }

    public static DiagnosticSnapshot Read()
    {
        DiagnosticSnapshot result = new() { Source = DiagnosticSource.WindowsErrorReports };
        try
        {
            using WindowsIdentity identity = WindowsIdentity.GetCurrent();
            string? sid = identity.User?.Value;
            // Without a user SID no filter can be built, so the result reports AccessDenied.
            if (string.IsNullOrEmpty(sid))
            {
                result.Availability = DiagnosticAvailability.AccessDenied;
                return result;
            }

            // ReverseDirection yields the newest events first, so the caps keep the most recent
            // reports.
            EventLogQuery query = new("Application", PathType.LogName, QueryForUser(sid)) { ReverseDirection = true };
            using EventLogReader reader = new(query);
            Stopwatch time = Stopwatch.StartNew();
            // Separate 2 MiB budgets: one for raw XML read, one for JSON payloads kept.
            int remainingCharacters = MaxTotalChars;
            int remainingPayload = MaxTotalChars;
            for (int read = 0; read < MaxEvents; read++)
            {
                // Reading stops after 3 seconds overall; each ReadEvent waits at most 500 ms, and
                // null means no further events.
                if (time.Elapsed > TimeSpan.FromSeconds(3)) { result.Limited = true; break; }
                using EventRecord? record = reader.ReadEvent(TimeSpan.FromMilliseconds(500));
                if (record == null) break;
                // The record is checked again on its own fields, independent of the query filter.
                if (record.UserId?.Value != sid || record.ProviderName != "Windows Error Reporting"
                    || record.Id != 1001) { result.SkippedRecords++; continue; }
                string rawXml = record.ToXml();
                // Records over 256 KiB or over the remaining XML budget are skipped rather than
                // truncated; smaller records after them can still fit.
                if (rawXml.Length > 262144 || rawXml.Length > remainingCharacters)
                {
                    result.SkippedRecords++; result.Limited = true; continue;
                }

                // The XML budget is charged before parsing, so records that then fail to parse
                // still use it up.
                remainingCharacters -= rawXml.Length;
                try
                {
                    DiagnosticEvent? parsed = ParseRecord(rawXml, sid);
                    if (parsed == null) { result.SkippedRecords++; continue; }
                    if (parsed.PayloadLength > remainingPayload)
                    {
                        parsed.Forget(); result.SkippedRecords++; result.Limited = true; continue;
                    }
                    remainingPayload -= parsed.PayloadLength;
                    result.Events.Add(parsed);
                }
                catch (XmlException) { result.SkippedRecords++; }
                catch (InvalidDataException) { result.SkippedRecords++; }
            }

            // TotalAvailable counts only the events kept. Limited is also set when exactly 50 were
            // kept, because more may exist, or when any record was skipped.
            result.TotalAvailable = (uint)result.Events.Count; result.Limited |= result.Events.Count == MaxEvents
                || result.SkippedRecords != 0;
            // Only skipped records and none kept gives Error; no records at all gives Empty.
            result.Availability = result.Events.Count > 0 ? DiagnosticAvailability.Available
                : result.SkippedRecords > 0 ? DiagnosticAvailability.Error : DiagnosticAvailability.Empty;
        }
        catch (UnauthorizedAccessException)
        { result.Clear(); result.Availability = DiagnosticAvailability.AccessDenied; }
        catch (System.Security.SecurityException)
        { result.Clear(); result.Availability = DiagnosticAvailability.AccessDenied; }
        catch (EventLogNotFoundException)
        { result.Clear(); result.Availability = DiagnosticAvailability.Unsupported; }
        catch (EventLogException exception)
        { result.Clear(); result.Availability = DiagnosticAvailability.Error; result.ErrorCode = "0x" + exception.HResult.ToString("X8"); }

        return result;
    }

    internal static DiagnosticEvent? ParseRecord(string xml, string sid)
    {
        // Called only to validate the SID; a malformed SID throws ArgumentException before any XML
        // is read.
        QueryForUser(sid);
        if (xml == null || xml.Length > 262144) throw new InvalidDataException("record_size_limit");
        // DTD processing is prohibited and no resolver is set, so entities and external references
        // are not expanded; the reader enforces the same 256 KiB cap.
        XmlReaderSettings settings = new()
        { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 262144 };
        using StringReader text = new(xml);
        using XmlReader reader = XmlReader.Create(text, settings);
        XDocument document = XDocument.Load(reader);
        XNamespace ns = "http://schemas.microsoft.com/win/2004/08/events/event";
        XElement? root = document.Root;
        if (root?.Name != ns + "Event") throw new InvalidDataException("invalid_event_schema");
        XElement? system = root.Element(ns + "System");
        // A record for another user, provider, event ID or channel returns null, which Read counts
        // as skipped.
        if (system?.Element(ns + "Security")?.Attribute("UserID")?.Value != sid
            || system?.Element(ns + "Provider")?.Attribute("Name")?.Value != "Windows Error Reporting"
            || system?.Element(ns + "EventID")?.Value != "1001"
            || system?.Element(ns + "Channel")?.Value != "Application") return null;

        Dictionary<string, string?> data = new();
        XElement? eventData = root.Element(ns + "EventData");
        if (eventData == null) throw new InvalidDataException("event_fields_unavailable");
        int index = 0;
        foreach (XElement item in eventData.Elements(ns + "Data"))
        {
            // At most 128 Data elements are accepted; a 129th throws.
            if (++index > 128) throw new InvalidDataException("record_field_limit");
            string? name = item.Attribute("Name")?.Value;
            // An unnamed field is named by its 1-based position, so the third one becomes
            // "Data[3]".
            if (string.IsNullOrWhiteSpace(name)) name = "Data[" + index + "]";
            if (name.Length > 2048) throw new InvalidDataException("record_name_limit");
            string unique = name; int suffix = 2;
            // Repeated names get a numbered suffix, so two "P1" fields become "P1" and "P1 [2]".
            while (data.ContainsKey(unique)) { unique = name + " [" + suffix + "]"; suffix++; }
            data.Add(unique, item.Value);
        }
        if (data.Count == 0) throw new InvalidDataException("event_fields_unavailable");
        string payload = JsonSerializer.Serialize(new
        {
            source = "Application/Windows Error Reporting/1001",
            timeCreated = (string?)system?.Element(ns + "TimeCreated")?.Attribute("SystemTime"),
            data
        });
        // A payload larger than PayloadView.MaxChars rejects the whole record.
        if (payload.Length > PayloadView.MaxChars) throw new InvalidDataException("record_size_limit");
        // NumberStyles.None accepts plain digits only; a missing or invalid record ID leaves rowId
        // at 0.
        long.TryParse((string?)system?.Element(ns + "EventRecordID"), NumberStyles.None,
            CultureInfo.InvariantCulture, out long rowId);
        DiagnosticEvent result = new()
        {
            RowId = rowId,
            Name = Lang.T("Отчёт об ошибке Windows") + " · " + rowId.ToString(CultureInfo.InvariantCulture),
            Producer = "Windows Error Reporting"
        };
        result.SetPayload(payload);
        return result;
    }
}
