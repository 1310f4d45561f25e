/*
 * Turns a .NET exception or a plain message into a TalnenixEvent. Both entry points go through
 * NewEvent for id, UTC timestamp, level, release and the caller's raw option collections.
 * FromException then adds the exception's type, message and frames, plus its inner exceptions.
 * Every read of exception or frame data is wrapped, so a throwing getter drops only that piece and
 * the capture still completes.
 */
using System.Globalization;

namespace TALNENIX.Monitor;

/// <summary>
/// Builds normalized event payloads from .NET exceptions and messages. Caps: 8 192 message chars,
/// 100 frames, 50 tags, 5 inner levels, 5 context-readable frames.
/// </summary>
internal static class EventBuilder
{
    internal const int MaxMessage = 8192;
    internal const int MaxFrames = 100;
    internal const int MaxTags = 50;
    internal const int MaxInner = 5;
    internal const int MaxContextFrames = 5;
    private static readonly string[] Levels = { "debug", "info", "warning", "error", "fatal" };

    /// <summary>
    /// Always produces an error-level event; Inner is set only when at least one inner exception
    /// was found, so otherwise it stays null and is left out of the JSON.
    /// </summary>
    public static TalnenixEvent FromException(Exception exception, string? release, bool manual, CaptureOptions? options, bool sourceContext = true)
    {
        var evt = NewEvent("error", release, manual, options);
        string? message;
        try { message = exception.Message; }
        catch { message = null; } // a throwing Message getter never blocks the capture
        evt.Exception = new TalnenixException
        {
            Type = TypeName(exception),
            Message = string.IsNullOrEmpty(message) ? null : message,
            Frames = FramesOf(exception, sourceContext),
        };
        var inner = InnerChain(exception, sourceContext);
        if (inner.Count > 0)
            evt.Exception.Inner = inner;
        return evt;
    }

    // Fall back to the short type name when FullName is unavailable, so Type is never null.
    private static string TypeName(Exception exception)
        => string.IsNullOrEmpty(exception.GetType().FullName) ? exception.GetType().Name : exception.GetType().FullName!;

    // Walk up to MaxInner inner exceptions, stopping on cycles.
    private static List<TalnenixException> InnerChain(Exception exception, bool sourceContext)
    {
        var chain = new List<TalnenixException>();
        // Seeding the set with the outer exception and comparing by reference makes seen.Add fail
        // on the first revisit: with A.InnerException = B and B.InnerException = A the chain is
        // [B] and the loop ends.
        var seen = new HashSet<Exception>(ReferenceEqualityComparer.Instance) { exception };
        Exception? inner;
        try { inner = exception.InnerException; }
        catch { return chain; }
        while (inner is not null && chain.Count < MaxInner && seen.Add(inner))
        {
            string? message;
            try { message = inner.Message; }
            catch { message = null; }
            chain.Add(new TalnenixException
            {
                Type = TypeName(inner),
                Message = string.IsNullOrEmpty(message) ? null : message,
                Frames = Frames(inner, sourceContext),
            });
            try { inner = inner.InnerException; }
            catch { break; }
        }
        return chain;
    }

    public static TalnenixEvent FromMessage(string message, string? level, string? release, bool manual, CaptureOptions? options)
    {
        var evt = NewEvent(NormalizeLevel(level), release, manual, options);
        evt.Message = message;
        return evt;
    }

    internal static string NormalizeLevel(string? level)
    {
        // Example: " WARN " trims and lowercases to "warn", which maps to "warning"; null becomes
        // "info"; an unknown value such as "verbose" passes through the switch unchanged and is
        // replaced by "info" below.
        var normalized = (level ?? "info").Trim().ToLowerInvariant();
        normalized = normalized switch { "warn" => "warning", "critical" => "fatal", "err" => "error", _ => normalized };
        if (Array.IndexOf(Levels, normalized) < 0) normalized = "info";
        return normalized;
    }

    private static TalnenixEvent NewEvent(string level, string? release, bool manual, CaptureOptions? options)
    {
        // The id is a GUID in N format (32 hex digits, no hyphens); the timestamp is UTC with
        // milliseconds, formatted with the invariant culture so the current culture cannot change
        // it.
        var evt = new TalnenixEvent
        {
            EventId = Guid.NewGuid().ToString("N"),
            Timestamp = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture),
            Level = level,
            Release = release,
            Manual = manual,
        };
        if (options is not null)
        {
            // Store the raw caller collections only; they are not copied here.
            evt.RawTags = options.Tags;
            evt.RawContext = options.Context;
            evt.RawFingerprint = options.Fingerprint;
            if (!string.IsNullOrEmpty(options.UserId))
                evt.User = new TalnenixUser { Id = options.UserId! };
        }
        return evt;
    }

    // An exception without frames of its own (e.g. an AggregateException that was never thrown)
    // falls back to the first inner exception that has frames.
    private static List<TalnenixFrame> FramesOf(Exception exception, bool sourceContext)
    {
        var frames = Frames(exception, sourceContext);
        if (frames.Count == 0 && exception is AggregateException aggregate)
        {
            foreach (var inner in aggregate.InnerExceptions)
            {
                frames = Frames(inner, sourceContext);
                // If no inner exception has frames, the empty list from the last one read is
                // returned.
                if (frames.Count > 0) break;
            }
        }
        return frames;
    }

    private static List<TalnenixFrame> Frames(Exception exception, bool sourceContext)
    {
        var sourceLines = 0;
        var frames = new List<TalnenixFrame>();
        System.Diagnostics.StackFrame[] stackFrames;
        try
        {
            // Passing true asks for file, line and column data; a null result from GetFrames
            // counts as no frames, and a throwing constructor yields an empty list.
            stackFrames = new System.Diagnostics.StackTrace(exception, true).GetFrames()
                          ?? Array.Empty<System.Diagnostics.StackFrame>();
        }
        catch { return frames; }
        foreach (var sf in stackFrames)
        {
            if (frames.Count >= MaxFrames) break;
            try
            {
                var method = sf.GetMethod();
                // Prefers the declaring type's assembly name, falls back to the module name, and
                // stays null when there is no method.
                var module = method?.DeclaringType?.Assembly.GetName().Name ?? method?.Module.Name;
                // Line and column values of zero or below, which mean no position is known, become
                // null so the JSON omits them; InApp needs a declaring type and a non-framework
                // module.
                var frame = new TalnenixFrame
                {
                    Function = FunctionName(method),
                    Module = module,
                    File = sf.GetFileName(),
                    Line = sf.GetFileLineNumber() > 0 ? sf.GetFileLineNumber() : null,
                    Column = sf.GetFileColumnNumber() > 0 ? sf.GetFileColumnNumber() : null,
                    InApp = method?.DeclaringType is not null && !IsFramework(module),
                };
                // sourceLines counts only successful reads, so up to MaxContextFrames (5) in-app
                // frames with a line number get context, even if reads for earlier frames failed.
                if (sourceContext && frame.InApp && frame.Line is int l && sourceLines < MaxContextFrames
                    && SourceContext.TryRead(frame.File, l, out var pre, out var line, out var post))
                {
                    frame.PreContext = pre;
                    frame.ContextLine = line;
                    frame.PostContext = post;
                    sourceLines++;
                }
                frames.Add(frame);
            }
            catch { /* a hostile frame never blocks capture */ }
        }
        return frames;
    }

    /// <summary>
    /// Ordinal prefix checks: "System.Text.Json" and "Microsoft.AspNetCore.Http" count as
    /// framework, as do exact names like "System"; this library's own assembly is excluded from
    /// in_app too. A null module does not count as framework.
    /// </summary>
    private static bool IsFramework(string? module)
        => module is not null && (module.StartsWith("System.", StringComparison.Ordinal)
            || module.StartsWith("Microsoft.", StringComparison.Ordinal) || module == "System"
            || module == "mscorlib" || module == "netstandard" || module == "TALNENIX.Monitor");

    private static string? FunctionName(System.Reflection.MethodBase? method)
    {
        if (method is null) return null;
        var type = method.DeclaringType;
        var name = method.Name;
        // async/iterator methods live on a display class; surface the real method name.
        while (type is not null && type.IsNested && type.Name.StartsWith('<'))
        {
            // Example: MoveNext on "<DoWork>d__5" nested in MyApp.Worker gives close = 7, so name
            // becomes "DoWork", type moves up to MyApp.Worker, and the result is
            // "MyApp.Worker.DoWork". For "<>c" close is 1, so the name is kept and only the type
            // moves up.
            var close = type.Name.IndexOf('>');
            if (close > 1) name = type.Name.Substring(1, close - 1);
            type = type.DeclaringType;
        }
        return type is null ? name : $"{type.FullName ?? type.Name}.{name}";
    }
}
