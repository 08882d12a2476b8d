/*
 * Holds one read of diagnostic records and turns an event's JSON payload into a flat list of leaf
 * fields. DiagnosticSnapshot collects events, tag names and status. Each DiagnosticEvent keeps its
 * raw payload private and passes it to PayloadView.Parse. Parse walks the JSON recursively and
 * records every scalar under a pointer-style path, with the value either shown raw or masked.
 */
using System.Globalization;
using System.Text.Json;

namespace JalsaNex;

internal sealed class DiagnosticSnapshot
{
    public DiagnosticSource Source;
    public DiagnosticAvailability Availability;
    public string ErrorCode;
    public readonly List<DiagnosticEvent> Events = new();
    public readonly Dictionary<int, string> TagNames = new();
    /// <summary>
    /// Set when the snapshot object is constructed, not when the records are read.
    /// </summary>
    public DateTimeOffset ObservedAt = DateTimeOffset.Now;
    public uint TotalAvailable;
    public bool Limited;
    public uint SkippedRecords;

    /// <summary>
    /// Forget drops each payload string before the list is emptied, so an event still referenced
    /// elsewhere no longer exposes its payload.
    /// </summary>
    public void Clear()
    {
        foreach (var item in Events) item.Forget();
        Events.Clear();
    }
}

internal sealed class DiagnosticEvent
{
    public long RowId;
    public ulong NativeTimestamp;
    public string Name;
    public string Producer;
    public bool Core;
    public int[] TagIds = Array.Empty<int>();
    public int[] CategoryIds = Array.Empty<int>();
    public string PayloadError;
    public string DeliveryStatus;
    /// <summary>
    /// The payload is reachable only through PayloadLength, View and Forget. After Forget, View
    /// yields the payload-unavailable error.
    /// </summary>
    private string _payload;
    internal int PayloadLength => _payload?.Length ?? 0;
    public void SetPayload(string payload) => _payload = payload;
    public void Forget() => _payload = null;
    public PayloadView View(bool reveal) => PayloadView.Parse(_payload, reveal);
    public string Delivery => DeliveryStatus ?? Lang.T("Отправка не подтверждена");
}

internal sealed class PayloadView
{
    /// <summary>
    /// 256 * 1024 = 262,144 characters. Longer input is rejected outright, not truncated.
    /// </summary>
    public const int MaxChars = 256 * 1024;
    public const int MaxFields = 512;
    public readonly List<PayloadField> Fields = new();
    public string Error;
    public bool Limited;

    public static PayloadView Parse(string json, bool reveal)
    {
        var result = new PayloadView();
        if (string.IsNullOrEmpty(json)) { result.Error = "payload-unavailable"; return result; }
        if (json.Length > MaxChars) { result.Error = "payload-size-limit"; return result; }
        try
        {
            // Nesting deeper than 32 levels throws JsonException, which the catch below turns into
            // payload-invalid-json.
            using var document = JsonDocument.Parse(json, new JsonDocumentOptions { MaxDepth = 32 });
            Walk(document.RootElement, "$", reveal, result);
        }
        catch (JsonException)
        {
            // Any fields already collected are discarded, so an error always comes with an empty
            // field list.
            result.Fields.Clear();
            result.Error = "payload-invalid-json";
        }
        return result;
    }

    private static void Walk(JsonElement node, string path, bool reveal, PayloadView result)
    {
        // Stops at 512 leaves. The checks after each child unwind the recursion, and need both
        // conditions because truncation below also sets Limited.
        if (result.Fields.Count >= MaxFields) { result.Limited = true; return; }
        if (node.ValueKind == JsonValueKind.Object)
        {
            foreach (var item in node.EnumerateObject())
            {
                // Escapes "~" before "/", since the reverse order would turn the "~1" from a slash
                // into "~01". For example, the key "a/b" under the root becomes "$/a~1b".
                Walk(item.Value, path + "/" + item.Name.Replace("~", "~0").Replace("/", "~1"), reveal, result);
                if (result.Limited && result.Fields.Count >= MaxFields) return;
            }
        }
        else if (node.ValueKind == JsonValueKind.Array)
        {
            var index = 0;
            foreach (var item in node.EnumerateArray())
            {
                // Array elements are addressed by zero-based index in invariant culture, e.g.
                // "$/items/0".
                Walk(item, path + "/" + index++.ToString(CultureInfo.InvariantCulture), reveal, result);
                if (result.Limited && result.Fields.Count >= MaxFields) return;
            }
        }
        else
        {
            // With reveal off, only the masked text is stored, but the path and value kind are
            // still recorded.
            var value = reveal ? node.GetRawText() : Lang.T("Скрыто");
            // Values over 4096 characters and paths over 2048 characters are cut, given a trailing
            // ellipsis, and flagged as Limited.
            if (value.Length > 4096) { value = value[..4096] + "…"; result.Limited = true; }
            if (path.Length > 2048) { path = path[..2048] + "…"; result.Limited = true; }
            result.Fields.Add(new PayloadField { Path = path, Type = node.ValueKind.ToString(), Value = value });
        }
    }
}

internal sealed class PayloadField
{
    public string Path;
    public string Type;
    public string Value;
}
