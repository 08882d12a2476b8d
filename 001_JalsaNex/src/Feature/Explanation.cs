/*
 * Turns a recorded browser request into a short bilingual explanation for display. Build reads the
 * record's payload view and looks up fields by paths such as "$/address" and "$/headers/<name>".
 * From them it assembles a title, a destination, facts taken from headers and URL parameters, a
 * body summary, and a caveat about what the evidence cannot show. Every shown value passes through
 * Decode and is length-limited by Short. Every visible string is chosen through T, so the language
 * follows Lang.En at the moment of each call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace JalsaNex;

internal sealed class RequestExplanation
{
    internal string Title;
    internal string Destination;
    internal string Facts;
    internal string Body;
    internal string Status;
    /// <summary>
    /// Long and condensed forms of the same caveat; Build picks both from whether body fields were
    /// available.
    /// </summary>
    internal string Basis;
    internal string BasisShort;
    /// <summary>
    /// Returns the English text when Lang.En is set and the Russian text otherwise; Build compares
    /// against its results, so related calls must see the same setting.
    /// </summary>
    private static string T(string ru, string en) => Lang.En ? en : ru;

    /// <summary>
    /// A JSON string loses its quotes, and true, false and null become localized words. Numbers,
    /// arrays and objects keep their raw JSON text, and text that is not valid JSON is returned
    /// unchanged.
    /// </summary>
    internal static string Decode(PayloadField field)
    {
        string presented = field.Value;
        try
        {
            using JsonDocument document = JsonDocument.Parse(presented);
            presented = document.RootElement.ValueKind == JsonValueKind.String ? document.RootElement.GetString()
                : document.RootElement.ValueKind == JsonValueKind.True ? T("да", "yes")
                : document.RootElement.ValueKind == JsonValueKind.False ? T("нет", "no")
                : document.RootElement.ValueKind == JsonValueKind.Null ? T("не указано", "not provided")
                : presented;
        } catch (JsonException) { }
        return presented ?? "";
    }

    internal static RequestExplanation Build(DiagnosticEvent record)
    {
        PayloadView view = record.View(true);

        // Decodes the first field whose path matches exactly; when there is none it returns an
        // empty string, so callers test Length rather than null.
        string Get(string path)
            => view.Fields.FirstOrDefault(x => x.Path == path) is { } match ? Decode(match) : "";
        // Header paths share the ten-character prefix "$/headers/". The rest is compared
        // case-insensitively, so "user-agent" matches "User-Agent".
        string Header(string name)
            => view.Fields.FirstOrDefault(x => x.Path.StartsWith("$/headers/", StringComparison.Ordinal) &&
                x.Path[10..].Equals(name, StringComparison.OrdinalIgnoreCase)) is { } match ? Decode(match) : "";

        // When the payload could not be read, no field is inspected and every text except the
        // title and delivery status is empty.
        if (view.Error != null)
            return new()
            {
                Title = T("Запись больше недоступна", "Record no longer available"),
                Destination = "",
                Facts = "",
                Body = "",
                Status = record.Delivery,
                Basis = "",
                BasisShort = ""
            };

        string destination = Get("$/address"), resourceType = Get("$/resourceType");
        // Only an absolute URI yields a host; a relative or empty address falls back to a
        // placeholder instead of failing.
        string host = Uri.TryCreate(destination, UriKind.Absolute, out Uri? parsedDestination)
            ? parsedDestination.Host : T("адрес не указан", "address not provided");

        // Unlisted resource types, including an empty one, get the generic wording.
        string kind = resourceType switch
        {
            "Document" => T("Открытие страницы", "Opening a page"),
            "XHR" or "Fetch" => T("Обмен данными страницы с сервером", "Page exchanging data with a server"),
            "Image" => T("Загрузка изображения", "Loading an image"),
            "Script" => T("Загрузка кода страницы", "Loading page code"),
            "Stylesheet" => T("Загрузка оформления", "Loading page styles"),
            "Font" => T("Загрузка шрифта", "Loading a font"),
            "Media" => T("Запрос аудио или видео", "Requesting audio or video"),
            "Ping" => T("Короткое сообщение страницы серверу", "Short page message to a server"),
            _ => T("Обращение страницы к серверу", "Page contacting a server")
        };

        List<string> facts = [];
        string agent = Header("User-Agent");
        if (agent.Length > 0)
        {
            // Regex.Match returns the leftmost token, so an agent like "Chrome/120.0 Safari/537.36
            // Edg/120.0" first yields Chrome 120.
            Match browser = Regex.Match(agent, @"(Edg|YaBrowser|OPR|Chrome|Firefox)/(\d+)");
            string browserName = browser.Success
                ? (browser.Groups[1].Value == "Edg" ? "Edge" : browser.Groups[1].Value == "YaBrowser" ? T("Яндекс Браузер", "Yandex Browser") : browser.Groups[1].Value == "OPR" ? "Opera" : browser.Groups[1].Value) + " " + browser.Groups[2].Value
                : T("название не распознано", "name not recognised");
            // A brand-specific token overrides that first guess, turning the example above into
            // Edge 120; the array order gives Edg precedence over YaBrowser and OPR.
            foreach (string known in new[] { "Edg", "YaBrowser", "OPR" })
            {
                Match exact = Regex.Match(agent, Regex.Escape(known) + @"/(\d+)");
                if (exact.Success)
                {
                    browserName = (known == "Edg" ? "Edge" : known == "YaBrowser" ? T("Яндекс Браузер", "Yandex Browser") : "Opera") + " " + exact.Groups[1].Value;
                    break;
                }
            }
            // The sec-ch-ua-platform client hint arrives wrapped in double quotes, hence the Trim.
            string platform = Header("sec-ch-ua-platform").Trim('"');
            // Android is tested before Linux because an agent containing both words counts as
            // Android. An agent with none of these words leaves the platform empty, and it is left
            // out of the fact.
            if (platform.Length == 0)
                platform = agent.Contains("Android") ? "Android" : agent.Contains("Windows") ? "Windows"
                    : agent.Contains("Macintosh") ? "macOS" : agent.Contains("Linux") ? "Linux" : "";
            facts.Add(T("Представился сайту как: ", "Identified itself as: ") + browserName + (platform.Length > 0 ? " · " + Short(platform) : ""));
        }
        else if (Header("sec-ch-ua-platform") is { Length: > 0 } hintedPlatform)
            facts.Add(T("Сообщённая платформа: ", "Reported platform: ") + Short(hintedPlatform.Trim('"')));

        string language = Header("Accept-Language");
        // Only the first four languages are listed and each q-weight is dropped, so
        // "ru-RU,ru;q=0.9,en;q=0.8" becomes ru-RU, ru and en, each named by Language.
        if (language.Length > 0)
            facts.Add(T("Предложенные сайту языки: ", "Languages offered to the site: ")
                + string.Join(", ", language.Split(',').Take(4).Select(x => Language(x.Split(';')[0].Trim()))));
        // A missing or relative Referer fails TryCreate and adds no fact; the path is cut at 60
        // characters.
        if (Uri.TryCreate(Header("Referer"), UriKind.Absolute, out Uri? source))
            facts.Add(T("Указана страница-источник: ", "Referring page provided: ") + source.Host + Short(source.AbsolutePath, 60));
        // At most four URL parameters are shown, then a count of the rest: seven parameters give
        // four plus "more: 3".
        List<PayloadField> parameters = view.Fields.Where(f => f.Path.StartsWith("$/parameters/", StringComparison.Ordinal)).ToList();
        if (parameters.Count > 0)
            facts.Add(T("Поля в адресе: ", "URL fields: ") + string.Join("; ", parameters.Take(4).Select(NamedValue))
                + (parameters.Count <= 4 ? "" : T("; ещё ", "; more: ") + (parameters.Count - 4)));

        List<PayloadField> formFields = view.Fields.Where(f => f.Path.StartsWith("$/body/", StringComparison.Ordinal)).ToList();
        // This works because Decode turns a JSON true into the same localized word that T returns
        // here.
        bool fullBody = formFields.Count > 0 || Get("$/bodyContentAvailable") == T("да", "yes");
        // Form fields are capped at eight, followed by a remainder count. Without form fields, the
        // raw body is collapsed and cut to 300 characters, or a placeholder says its fields are
        // absent.
        string body = formFields.Count > 0
            ? T("В теле запроса: ", "In the request body: ") + string.Join("; ", formFields.Take(8).Select(NamedValue)) + (formFields.Count <= 8 ? "" : T("; ещё полей: ", "; additional fields: ") + (formFields.Count - 8))
            : T("Тело запроса: ", "Request body: ") + (Get("$/body") is { Length: > 0 } raw ? Short(raw, 300) : T("в доступной записи его поля не представлены", "its fields are absent from this record"));

        string basis = fullBody
            ? T("Значения взяты из тела запроса. Названия полей переведены по их именам; назначение неизвестных полей и дальнейшее использование данных не установлены.", "Values come from the request body. Field labels translate their names; unknown field meanings and subsequent data use are not established.")
            : T("Здесь видны служебные сведения и доступные параметры. По ним нельзя установить содержимое непоказанного тела или утверждать, что отправлены файлы, история или пароли.", "Only request metadata and available parameters are visible here. They do not establish an unavailable body's contents or prove that files, history or passwords were sent.");

        // Keeps the facts from being empty, and states that finding nothing does not prove nothing
        // was sent.
        if (facts.Count == 0)
            facts.Add(T("Понятных сведений о пользователе в доступных заголовках не найдено. Это не означает отсутствия других данных.", "No recognisable user details were found in the available headers. This does not establish the absence of other data."));

        return new()
        {
            Title = kind,
            Destination = T("Куда: ", "To: ") + host,
            Facts = string.Join("\n", facts),
            Body = body,
            Status = record.Delivery,
            Basis = basis,
            BasisShort = fullBody ? T("Названия переведены по именам полей. Цель использования данных не установлена.", "Labels translate field names. Subsequent data use is unknown.") : T("Содержимое тела здесь не раскрыто. По адресу нельзя установить, какие данные в нём.", "Body contents are unavailable here. An address cannot establish what they contain.")
        };
    }

    /// <summary>
    /// Null or empty input gives the localized "not provided". Otherwise whitespace runs, including
    /// newlines, collapse to single spaces, and longer text is cut with an ellipsis: 150 characters
    /// at the default limit become 140 plus "…".
    /// </summary>
    internal static string Short(string? value, int limit = 140)
    {
        if (string.IsNullOrEmpty(value)) return T("не указано", "not provided");
        value = Regex.Replace(value, @"\s+", " ").Trim();
        return value.Length <= limit ? value : value[..limit] + "…";
    }

    /// <summary>
    /// Only the primary subtag is matched, so "en-GB" and "EN" both map to English with the
    /// original code kept in brackets. Other codes are shown as given, up to 40 characters.
    /// </summary>
    private static string Language(string code)
        => code.Split('-')[0].ToLowerInvariant() switch
        {
            "ru" => T("русский", "Russian") + " (" + code + ")",
            "en" => T("английский", "English") + " (" + code + ")",
            "de" => T("немецкий", "German") + " (" + code + ")",
            "fr" => T("французский", "French") + " (" + code + ")",
            "es" => T("испанский", "Spanish") + " (" + code + ")",
            "zh" => T("китайский", "Chinese") + " (" + code + ")",
            _ => Short(code, 40)
        };

    private static string NamedValue(PayloadField field)
    {
        // The last path segment is the field name, unescaped by JSON Pointer rules with ~1 handled
        // before ~0. So "a~1b" becomes a/b, and "~01" becomes the literal ~1.
        string name = field.Path[(field.Path.LastIndexOf('/') + 1)..].Replace("~1", "/").Replace("~0", "~");
        // Punctuation and case are stripped before matching, so device_id, deviceId and Device-ID
        // all get the device identifier label.
        string key = Regex.Replace(name, "[^a-zA-Z0-9]", "").ToLowerInvariant();
        string label = key switch
        {
            "deviceid" => T("идентификатор устройства", "device identifier"),
            "language" or "lang" or "locale" => T("язык", "language"),
            "platform" or "os" => T("платформа", "platform"),
            "screenwidth" => T("ширина экрана", "screen width"),
            "screenheight" => T("высота экрана", "screen height"),
            "action" or "event" => T("событие/действие", "event/action"),
            "requestid" or "reqid" => T("идентификатор запроса", "request identifier"),
            "filename" => T("имя файла", "file name"),
            "filepath" => T("путь к файлу", "file path"),
            "url" or "pageurl" => T("адрес страницы", "page address"),
            "query" or "search" => T("поисковый/текстовый параметр", "search/text parameter"),
            "email" => T("электронная почта", "email"),
            "sessionid" => T("идентификатор сеанса", "session identifier"),
            "userid" => T("идентификатор пользователя", "user identifier"),
            _ => T("поле", "field")
        };
        string value = Decode(field);
        // Values carrying an authentication-secret marker in either language are replaced before
        // any other formatting, so their text never reaches the output.
        if (value.Contains("Authentication secret:") || value.Contains("Секрет авторизации:"))
            value = T("скрыто: данные авторизации", "hidden: authentication data");
        else if (key is "language" or "lang" or "locale") value = Language(value);
        else if (key is "event" or "action")
        {
            // Known event names gain a readable meaning with the raw value kept in brackets;
            // unknown ones stay unchanged.
            string? meaning = value.ToLowerInvariant() switch
            {
                "pageview" or "page_view" => T("просмотр страницы", "page view"),
                "click" or "button_click" => T("нажатие", "click"),
                "scroll" => T("прокрутка", "scroll"),
                "session_start" => T("начало сеанса", "session start"),
                "search" => T("поиск", "search"),
                _ => null
            };
            if (meaning is not null) value = meaning + " (" + value + ")";
        }
        // Long single-token values, such as a 40-character hexadecimal string, become "characters:
        // 40". URL and file path fields are exempt, and replaced values containing spaces never
        // match.
        if (value.Length > 32 && Regex.IsMatch(value, @"\A[A-Za-z0-9_+=./:-]+\z") && key is not ("url" or "pageurl" or "filepath"))
            value = T("нерасшифрованный код, символов: ", "undecoded code, characters: ") + value.Length;
        // Produces label «name»: value, with the name cut at 40 characters and the value at 90.
        return label + " «" + Short(name, 40) + "»: " + Short(value, 90);
    }
}
