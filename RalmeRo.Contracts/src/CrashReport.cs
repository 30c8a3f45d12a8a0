using System.Diagnostics;
using System.Collections;

namespace RalmeRo.Contracts;

/// <summary>
/// Формат crash.json и сбор отчёта. CrashInfo — positional record,
/// ровно три поля из схемы и время.
///
/// Приватность — в типах: нет поля, вмещающего стек целиком,
/// путь, сообщение исключения. where — метод верхнего фрейма в своём
/// пространстве имён, не более; без номера строки.
/// kind — полное имя типа, ограниченное. process — enum-строка.
/// </summary>
public static class CrashReport
{
    /// <summary>Значения process из схемы.</summary>
    public const string ProcessApp = "app";
    public const string ProcessService = "service";

    /// <summary>Потолок каждого поля.</summary>
    public const int MaxLength = 100;

    /// <summary>
    /// Namespace свой — строковая константа, обоим процессам один источник.
    /// </summary>
    private const string OwnNamespace = "RalmeRo.";

    /// <summary>Имя файла отчёта на диске. Путь собирает каждый процесс сам.</summary>
    public const string FileName = "crash.json";

    /// <summary>
    /// Сбор из исключения (kind — полное имя типа).
    ///
    /// Фреймы — локальная переменная в этом методе, после CrashInfo их не хранит никто.
    /// </summary>
    public static CrashInfo FromException(Exception exception, string process, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(exception);
        // Обёртка AggregateException: ровно один вложенный — тот и есть
        // собранное исключение; ноль или два-и-больше — обёртка как есть.
        if (exception is AggregateException aggregate
            && aggregate.Flatten().InnerExceptions is { Count: 1 } wrapped)
        {
            // A flattened aggregate holding exactly one exception reports that inner exception;
            // when it holds zero or several, the wrapper is reported.
            exception = wrapped[0];
        }
        var frames = new List<(string? Declaring, string? Method)>();
        try
        {
            // File information is not requested, so paths and line numbers never reach the frame
            // list.
            foreach (var frame in new StackTrace(exception, fNeedFileInfo: false).GetFrames())
            {
                var info = DiagnosticMethodInfo.Create(frame);
                frames.Add((info?.DeclaringTypeName, info?.Name));
            }
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or InvalidOperationException)
        {
            // Фреймы недоступны: where собирается из того, что успели прочесть.
        }
        // Every field goes through Clean, so process is limited to the allowed characters as well
        // and is not checked against the two schema values.
        return new CrashInfo(
            Clean(process),
            Kind(exception.GetType().FullName),
            Where(frames),
            now.ToUnixTimeMilliseconds());
    }

    /// <summary>
    /// kind: полное имя типа.
    /// Фильтра по пространству имён нет.
    /// </summary>
    public static string Kind(string? typeName)
        => Clean(string.IsNullOrEmpty(typeName) ? "unknown" : typeName!);

    /// <summary>
    /// where: метод верхнего фрейма в своём пространстве имён,
    /// Type.Method, не более. Генератор состояния машины
    /// (&lt;Method&gt;d__N) и лямбда — распаковка до имени метода.
    /// Своего фрейма нет — первый фрейм с именем; нет и его — "unknown".
    /// </summary>
    public static string Where(IEnumerable<(string? Declaring, string? Method)> frames)
    {
        ArgumentNullException.ThrowIfNull(frames);
        (string? Declaring, string? Method)? first = null;
        foreach (var frame in frames)
        {
            // Фрейм без типа или метода в подсчёт не входит.
            if (frame.Declaring is null || frame.Method is null)
                continue;
            // The first named frame is remembered as the fallback for a trace that never reaches
            // our own namespace.
            first ??= frame;
            if (frame.Declaring.StartsWith(OwnNamespace, StringComparison.Ordinal))
                return Format(frame.Declaring, frame.Method);
        }
        return first is { } f ? Format(f.Declaring!, f.Method!) : "unknown";
    }

    internal static string Format(string declaringType, string method)
    {
        // Аргументы дженерик-инстанса — в квадратных скобках со своими
        // точками и плюсом: скобка — граница типа, остальное отбрасывается
        // до любой нормализации.
        var bracket = declaringType.IndexOf('[', StringComparison.Ordinal);
        // Generic arguments can hold their own dots and plus signs, so they are cut off before the
        // split on '+'; "A.B`1[[System.Int32]]" becomes "A.B`1".
        if (bracket >= 0)
            declaringType = declaringType[..bracket];
        var parts = declaringType.Split('+');
        string? typeName = null;  // самый внутренний обычный тип
        string? frameName = null; // имя из первого сгенерированного сегмента
        foreach (var part in parts)
        {
            // Короткое имя сегмента — сразу, до классификации.
            var clean = part[(part.LastIndexOf('.') + 1)..];
            if (clean.StartsWith('<')) // сгенерированный компилятором класс
            {
                // Only the outermost generated segment names the method; for "Svc+<Run>d__3" with
                // method MoveNext the result is "Svc.Run".
                frameName ??= Inner(clean); // внешний генератор — первый
                continue;
            }
            typeName = clean;
        }
        // A lambda method such as "<Start>b__0_0" is unwrapped to "Start" first, and this takes
        // priority over the name of the generated class.
        if (method.StartsWith('<') && Inner(method) is { } innerName)
            method = innerName;
        else if (frameName is not null)
            method = frameName;
        // A chain made only of generated segments has no ordinary type, so "?" stands in for the
        // type name.
        return Clean((typeName ?? "?") + "." + method);
    }

    // <Имя>суффикс: содержимое первых угловых скобок или null.
    private static string? Inner(string name)
    {
        var open = name.TrimStart('<');
        var close = open.IndexOf('>');
        // When there is no closing bracket, or the brackets are empty as in "<>c", the result is
        // null and the caller keeps the name it already had.
        return close > 0 ? open[..close] : null;
    }

    /// <summary>
    /// Санитайзер: каждое поле проходит его перед записью и после чтения.
    /// Входят ASCII-буквы, цифры и .&lt;&gt;`_ ; всё прочее выходит.
    /// Длина — не больше MaxLength; пустой результат — "unknown".
    /// </summary>
    internal static string Clean(string value)
    {
        var builder = new System.Text.StringBuilder(Math.Min(value.Length, MaxLength));
        foreach (var ch in value)
        {
            // The length cap counts kept characters, not input characters, so stripped characters
            // do not use up the 100-character budget.
            if (builder.Length == MaxLength) break;
            if (char.IsAsciiLetterOrDigit(ch)
                || ch is '.' or '<' or '>' or '_' or '`')
                builder.Append(ch);
        }
        // An empty result, from empty input or from input with no allowed characters, becomes
        // "unknown", so no field is ever empty.
        return builder.Length > 0 ? builder.ToString() : "unknown";
    }

    /// <summary>Запись формата crash.json: process, kind, where, time_ms.</summary>
    public static string ToJson(CrashInfo info)
    {
        ArgumentNullException.ThrowIfNull(info);
        using var stream = new System.IO.MemoryStream();
        using (var writer = new System.Text.Json.Utf8JsonWriter(
            stream, new System.Text.Json.JsonWriterOptions { Indented = true }))
        {
            writer.WriteStartObject();
            writer.WriteString("process", info.Process);
            writer.WriteString("kind", info.Kind);
            writer.WriteString("where", info.Where);
            writer.WriteNumber("time_ms", info.TimeMs);
            writer.WriteEndObject();
        }
        return System.Text.Encoding.UTF8.GetString(stream.ToArray());
    }

    /// <summary>
    /// Чтение crash.json. Не объект, отсутствующее поле или поле не строкой —
    /// null; синтаксическая ошибка JSON — тоже null. kind и where проходят Clean,
    /// process — одно из двух значений схемы.
    /// </summary>
    public static CrashInfo? FromJson(string json)
    {
        try
        {
            using var document = System.Text.Json.JsonDocument.Parse(json);
            var root = document.RootElement;
            if (root.ValueKind != System.Text.Json.JsonValueKind.Object
                || !root.TryGetProperty("process", out var processElement)
                || processElement.ValueKind != System.Text.Json.JsonValueKind.String
                || !root.TryGetProperty("kind", out var kindElement)
                || kindElement.ValueKind != System.Text.Json.JsonValueKind.String
                || !root.TryGetProperty("where", out var whereElement)
                || whereElement.ValueKind != System.Text.Json.JsonValueKind.String)
                return null;
            // Any process string other than "service" is read as "app", so a damaged value still
            // falls into the schema.
            var process = processElement.GetString() == ProcessService
                ? ProcessService
                : ProcessApp;
            // time_ms мягко: нет поля, не число или число не помещается в Int64 — 0.
            var timeMs = root.TryGetProperty("time_ms", out var timeElement)
                && timeElement.ValueKind == System.Text.Json.JsonValueKind.Number
                && timeElement.TryGetInt64(out var time)
                ? time
                : 0L;
            return new CrashInfo(
                process,
                Clean(kindElement.GetString() ?? ""),
                Clean(whereElement.GetString() ?? ""),
                timeMs);
        }
        catch (System.Text.Json.JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Запись через временный файл и перемещение; путь — аргументом,
    /// процесс собирает его сам. Ошибка ввода-вывода — false.
    /// </summary>
    public static bool TryWrite(string path, CrashInfo info)
    {
        try
        {
            // A path with no directory part gives a null directory, which throws
            // ArgumentNullException; that is an ArgumentException and returns false.
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
            // The text is written to the temporary file first and then moved over the target, so a
            // failed write leaves the previous report in place.
            var temp = path + ".tmp";
            System.IO.File.WriteAllText(temp, ToJson(info));
            System.IO.File.Move(temp, path, overwrite: true);
            return true;
        }
        catch (Exception ex)
            when (ex is System.IO.IOException or UnauthorizedAccessException
                or ArgumentException or NotSupportedException)
        {
            return false;
        }
    }

    /// <summary>
    /// Файл нечитаем — null, как отсутствие файла.
    /// Защита полей держится в FromJson.
    /// </summary>
    public static CrashInfo? TryRead(string path)
    {
        try
        {
            // A missing file and an unreadable file both give null, so the caller cannot tell the
            // two apart.
            return File.Exists(path) ? FromJson(File.ReadAllText(path)) : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}
