/*
 * Builds a bounded, redacted log of browser HTTP requests from DevTools Network event JSON. Accept
 * parses each message and finds the Entry by requestId. A requestWillBeSent event creates a new
 * entry, while later events update its headers, status or delivery text. Unknown methods, or
 * events for unknown ids, return false without changing state. After each handled event the
 * entry's fields are re-serialized into its event payload, and the oldest entries are evicted
 * while the count or total payload size exceeds its cap. Headers, Form, Body and SafeJson share
 * Secret and Limit to mask credential-like names and cap sizes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;

namespace JalsaNex
{
    // One logical request is assembled from DevTools Network events, which are
    // not necessarily adjacent in the single shared message queue. The ordering
    // is therefore keyed by requestId instead of by the previous message.
    sealed class BrowserRequestLog
    {
        /// <summary>
        /// Cap on retained requests; the oldest entries are evicted once the list grows past it.
        /// </summary>
        internal const int MaxRequests = 50;
        /// <summary>
        /// Cap on the sum of all payload lengths: 2 * 1024 * 1024 = 2,097,152 characters.
        /// </summary>
        const int MaxRetainedChars = 2 * 1024 * 1024;
        /// <summary>
        /// Id holds the requestId while the entry may still receive events; Event and Fields are
        /// set when Accept creates the entry.
        /// </summary>
        sealed class Entry
        {
            internal string? Id;
            internal DiagnosticEvent Event = null!;
            internal Dictionary<string, object?> Fields = null!;
        }
        /// <summary>
        /// Insertion order is age order, so _items[0] is always the first candidate for eviction.
        /// </summary>
        readonly List<Entry> _items = new();
        internal readonly DiagnosticSnapshot Snapshot = new()
        { Source = DiagnosticSource.BrowserRequests, Availability = DiagnosticAvailability.Available };
        /// <summary>
        /// Counts entries removed by size or count limits since the last Clear, and drives
        /// Snapshot.Limited.
        /// </summary>
        internal int Dropped { get; private set; }

        /// <summary>
        /// Returns the English text when Lang.En is true, otherwise the Russian text.
        /// </summary>
        static string T(string ru, string en) => Lang.En ? en : ru;

        // JSON text supplied by a remote debugging endpoint is external data.
        // It must never be cast to a JSON object without checking the JSON value kind.
        internal bool Accept(string message)
        {
            // Null messages, or messages over 524288 characters, are rejected before any parsing.
            if (message == null || message.Length > 524288) return false;
            try
            {
                // Nesting deeper than 32 throws JsonException, which the catch below turns into
                // false.
                using var document = JsonDocument.Parse(message, new JsonDocumentOptions { MaxDepth = 32 });
                var root = document.RootElement;
                // An accepted message must carry method, params and params.requestId.
                if (!root.TryGetProperty("method", out var methodElement)
                    || !root.TryGetProperty("params", out var p)
                    || !p.TryGetProperty("requestId", out var requestIdElement)) return false;
                // GetString throws InvalidOperationException if requestId is not a JSON string,
                // and the catch then returns false.
                var id = requestIdElement.GetString();
                if (id == null || id.Length > 256) return false;
                // Returns null for the first event of a request, which limits the later cases to
                // their when guards.
                var entry = _items.FirstOrDefault(e => e.Id == id);
                switch (methodElement.GetString())
                {
                    case "Network.requestWillBeSent":
                    {
                        var request = p.GetProperty("request");
                        // Only absolute http or https URLs are logged, so a data: or ws: request
                        // is rejected without creating an entry.
                        if (!Uri.TryCreate(request.GetProperty("url").GetString(), UriKind.Absolute, out var requestUri)
                            || (requestUri.Scheme != Uri.UriSchemeHttp && requestUri.Scheme != Uri.UriSchemeHttps))
                            return false;
                        // Detaching the older entry keeps it in the log, but the lookup above now
                        // finds only the new entry for this id.
                        if (entry != null)
                            entry.Id = null; // a continuing redirect reuses the requestId
                        // The method is capped at 16 characters and the type at 32, and a missing
                        // type becomes "Unknown".
                        string httpMethod = Limit(request.GetProperty("method").GetString(), 16), type =
                            p.TryGetProperty("type", out var typeElement)
                                ? Limit(typeElement.GetString(), 32) : "Unknown";
                        var fields = new Dictionary<string, object?>
                        {
                            ["method"] = httpMethod, ["resourceType"] = type,
                            ["address"] = new UriBuilder(requestUri)
                            {
                                UserName = "", Password = "", Query = "", Fragment = ""
                            }.Uri.GetLeftPart(UriPartial.Path),
                            ["parameters"] = Form(requestUri.Query.TrimStart('?')),
                            ["headers"] = Headers(request.TryGetProperty("headers", out var headers) ? headers : default),
                            ["body"] = Body(request, out var exact),
                            ["bodyContentAvailable"] = exact,
                            ["observedAt"] = DateTimeOffset.Now.ToString("O", CultureInfo.InvariantCulture)
                        };
                        // The event name joins method, host and a path capped at 100 characters,
                        // for example "POST · host/api".
                        entry = new Entry
                        {
                            Id = id, Fields = fields, Event = new DiagnosticEvent
                            {
                                Name = httpMethod + " · " + requestUri.Host + Limit(requestUri.AbsolutePath, 100),
                                Producer = "Chromium / DevTools Network",
                                DeliveryStatus = T("Запрос подготовлен браузером; отправка не подтверждена",
                                    "Browser prepared the request; delivery unconfirmed")
                            }
                        };
                        _items.Add(entry);
                        Snapshot.Events.Add(entry.Event);
                        break;
                    }
                    // The extra-info event replaces the whole headers map with the list it
                    // carries.
                    case "Network.requestWillBeSentExtraInfo" when entry != null:
                        entry.Fields["headers"] = Headers(p.GetProperty("headers")); break;
                    case "Network.responseReceived" when entry != null:
                    {
                        var response = p.GetProperty("response");
                        // The status is read as a double and truncated to int.
                        int status = (int)response.GetProperty("status").GetDouble();
                        // The response counts as local if any of the three response flags is JSON
                        // true, or if an earlier requestServedFromCache set "cached".
                        bool local = response.TryGetProperty("fromDiskCache", out var diskCache) && diskCache.ValueKind == JsonValueKind.True
                            || response.TryGetProperty("fromPrefetchCache", out var prefetch) && prefetch.ValueKind == JsonValueKind.True
                            || response.TryGetProperty("fromServiceWorker", out var worker) && worker.ValueKind == JsonValueKind.True
                            || entry.Fields.TryGetValue("cached", out var cachedValue) && cachedValue is bool cached && cached;
                        entry.Fields["httpStatus"] = status; entry.Fields["localResponse"] = local;
                        entry.Event.DeliveryStatus = local
                            ? T("Локальный ответ: кеш или service worker; внешняя отправка не подтверждена",
                                "Local cache/service worker response; external delivery unconfirmed")
                            : T("Получен сетевой ответ HTTP ", "Received a network response HTTP ") + status;
                        break;
                    }
                    case "Network.requestServedFromCache" when entry != null:
                        entry.Event.DeliveryStatus = T("Ответ из кеша; внешняя отправка не подтверждена",
                            "Cached response; external delivery unconfirmed");
                        entry.Fields["cached"] = true;
                        break;
                    case "Network.loadingFailed" when entry != null:
                        // A recorded status counts as a network response only if it was not local.
                        // Otherwise the failure is reported as "delivery unknown".
                        bool haveResponse = entry.Fields.TryGetValue("httpStatus", out var statusObject)
                            && (!entry.Fields.TryGetValue("localResponse", out var localObject)
                                || localObject is bool localBool && !localBool);
                        entry.Event.DeliveryStatus = haveResponse
                            ? T("Получен сетевой ответ HTTP ", "Received a network response HTTP ") + statusObject
                              + T("; завершение с ошибкой", "; transfer ended with an error")
                            : T("Запрос завершился ошибкой; доставка неизвестна", "Request failed; delivery unknown");
                        break;
                    // Unknown methods, and known methods whose requestId has no entry, end here.
                    default: return false;
                }
                // The payload is rebuilt from all fields after every event, so each update
                // replaces the earlier text.
                string payload = JsonSerializer.Serialize(entry.Fields);
                // The first fallback replaces only the body with a note and then serializes again.
                if (payload.Length > PayloadView.MaxChars)
                {
                    entry.Fields["body"] = T("Слишком большое тело запроса: содержимое не показано",
                        "Request body is too large to display");
                    payload = JsonSerializer.Serialize(entry.Fields);
                }
                // If the payload is still too large, the entry is discarded and counted as
                // dropped. The event still counts as handled, so Accept returns true.
                if (payload.Length > PayloadView.MaxChars)
                {
                    Remove(entry); Dropped++; return true;
                }
                entry.Event.SetPayload(payload);
                // Evicts from the front until both the count cap and the total-size cap hold.
                while (_items.Count > MaxRequests || _items.Sum(x => x.Event.PayloadLength) > MaxRetainedChars)
                {
                    Remove(_items[0]); Dropped++;
                }
                // TotalAvailable is the number still retained, and Limited becomes true once
                // anything has been dropped.
                Snapshot.TotalAvailable = (uint)_items.Count; Snapshot.Limited = Dropped > 0; return true;
            }
            catch (Exception exception) when (exception is JsonException or InvalidOperationException or
                KeyNotFoundException or FormatException or UriFormatException or ArgumentException) { return false; }
        }
        /// <summary>
        /// Keeps _items and Snapshot.Events in step, and clears the fields so the removed data is
        /// not kept.
        /// </summary>
        void Remove(Entry e)
        {
            e.Event.Forget(); e.Fields.Clear(); _items.Remove(e); Snapshot.Events.Remove(e.Event);
        }
        internal void Clear()
        {
            foreach (var item in _items) { item.Event.Forget(); item.Fields.Clear(); }
            // Resetting Dropped clears the Limited state for later events.
            _items.Clear(); Snapshot.Clear(); Dropped = 0;
        }
        /// <summary>
        /// Null becomes "". Longer text is cut to max characters plus "…", so the result can be max
        /// + 1 long.
        /// </summary>
        static string Limit(string? text, int max = 4096) =>
            (text ?? "") is var s && s.Length > max ? s[..max] + "…" : s;
        static bool Secret(string name)
        {
            // Removing '-' and '_' before a substring test means "X-Api-Key" (xapikey) and
            // "csrf_token" are both masked.
            var n = name.Replace("-", "").Replace("_", "").ToLowerInvariant();
            return n.Contains("password") || n.Contains("passwd") || n.Contains("token") ||
                   n.Contains("secret") || n.Contains("authorization") || n.Contains("cookie") ||
                   n.Contains("apikey");
        }
        static string Hidden => T("Секрет авторизации: значение не сохраняется", "Authentication secret: value is not retained");
        /// <summary>
        /// Any non-object node, including a default JsonElement, yields an empty map. At most 64
        /// headers are read.
        /// </summary>
        static Dictionary<string, object?> Headers(JsonElement node)
        {
            var result = new Dictionary<string, object?>();
            if (node.ValueKind != JsonValueKind.Object) return result;
            foreach (var h in node.EnumerateObject().Take(64))
            {
                string value = h.Value.ToString();
                // Remote HTTP/2 addresses use DevTools pseudo-headers. The
                // inherited Referer query also may contain search terms.
                if (h.Name == ":path") value = value.Split('?')[0];
                if (h.Name.Equals("Referer", StringComparison.OrdinalIgnoreCase)
                    && Uri.TryCreate(value, UriKind.Absolute, out var referer))
                    value = new UriBuilder(referer) { UserName = "", Password = "", Query = "", Fragment = "" }.Uri.GetLeftPart(UriPartial.Path);
                // Names are capped at 128 characters, and a later header with the same capped name
                // overwrites the earlier one.
                result[Limit(h.Name, 128)] = Secret(h.Name) ? Hidden : Limit(value);
            }
            return result;
        }
        static Dictionary<string, object?> Form(string? text)
        {
            var result = new Dictionary<string, object?>();
            // At most 64 pairs are read, and empty pairs from "&&" or a trailing '&' are skipped.
            foreach (string pair in (text ?? "").Split('&').Take(64))
            {
                if (pair.Length == 0) continue;
                // A pair without '=' gets an empty value. '+' becomes a space before
                // percent-decoding.
                var parts = pair.Split('=', 2);
                string name = Limit(Uri.UnescapeDataString(parts[0].Replace('+', ' ')), 128);
                string key = name; int n = 2;
                while (result.ContainsKey(key)) key = name + " [" + n++ + "]";
                result[key] = Secret(name) ? Hidden
                    : Limit(Uri.UnescapeDataString((parts.Length > 1 ? parts[1] : "").Replace('+', ' ')));
            }
            return result;
        }
        /// <summary>
        /// Returns either a note string or parsed fields. available is true only for urlencoded
        /// forms and bodies that parse as JSON.
        /// </summary>
        static object Body(JsonElement request, out bool available)
        {
            available = false;
            if (!request.TryGetProperty("postData", out var postData))
                return request.TryGetProperty("hasPostData", out var has) && has.ValueKind == JsonValueKind.True
                    ? T("Тело есть, но браузер его не предоставил", "Body exists but the browser did not provide it")
                    : T("Тело запроса не предоставлено", "No request body provided");
            string body = postData.GetString() ?? "";
            // Bodies over 65536 characters are not parsed at all.
            if (body.Length > 65536)
                return T("Тело запроса превышает лимит просмотра", "Request body exceeds the viewing limit");
            string contentType = "";
            // If several headers match Content-Type, the last match wins.
            if (request.TryGetProperty("headers", out var headers))
                foreach (var h in headers.EnumerateObject())
                    if (h.Name.Equals("Content-Type", StringComparison.OrdinalIgnoreCase))
                        contentType = h.Value.ToString();
            if (contentType.Contains("application/x-www-form-urlencoded", StringComparison.OrdinalIgnoreCase))
            { available = true; return Form(body); }
            if (contentType.Contains("multipart/", StringComparison.OrdinalIgnoreCase))
                return T("Составное тело/файлы: содержимое в этой версии не разбирается",
                    "Multipart body/files: contents are not parsed in this version");
            try
            {
                using var json = JsonDocument.Parse(body, new JsonDocumentOptions { MaxDepth = 16 });
                // A budget of 128 nodes is shared by reference across the whole tree, not counted
                // per level.
                int remaining = 128;
                var result = SafeJson(json.RootElement, ref remaining);
                available = true;
                return result;
            }
            catch (JsonException) { return T("Неструктурированное тело: содержимое в этой версии не разбирается",
                "Unstructured body: contents are not parsed in this version"); }
        }
        static object? SafeJson(JsonElement node, ref int remaining)
        {
            // Each node spends one unit of the budget. When the budget runs out, objects end with
            // a "…" marker and arrays are cut off silently. Secret-named properties take Hidden
            // without spending budget.
            if (--remaining < 0) return T("Лимит полей", "Field limit");
            if (node.ValueKind == JsonValueKind.Object)
            {
                var result = new Dictionary<string, object?>();
                foreach (var p in node.EnumerateObject())
                {
                    if (remaining <= 0) { result["…"] = T("Лимит полей", "Field limit"); break; }
                    result[Limit(p.Name, 128)] = Secret(p.Name) ? Hidden : SafeJson(p.Value, ref remaining);
                }
                return result;
            }
            if (node.ValueKind == JsonValueKind.Array)
            {
                var result = new List<object?>();
                foreach (var item in node.EnumerateArray())
                { if (remaining <= 0) break; result.Add(SafeJson(item, ref remaining)); }
                return result;
            }
            // Non-string scalars are cloned because the JsonDocument in Body is disposed when that
            // method returns.
            return node.ValueKind == JsonValueKind.String ? Limit(node.GetString()) : node.Clone();
        }
    }
}
