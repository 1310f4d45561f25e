using System;
using System.Collections;
using System.Collections.Generic;
using System.Dynamic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;

namespace TALNENIX.Monitor
{
    /// <summary>
    /// Scrubs an event before it is sent. Scalar fields are clipped and have card numbers
    /// redacted. Fingerprint, tags and context go through a walker with node, byte, element
    /// and depth budgets. Values under a sensitive key are redacted. Types that are not known
    /// to be safe to read become a placeholder with their type name and are never called.
    /// </summary>
    internal static class Scrubber
    {
        /// <summary>
        /// Keys whose values are replaced with the redaction marker. The pattern has no anchors,
        /// so it also matches inside a compound key such as <c>db_password</c>.
        /// </summary>
        private static readonly Regex SensitiveKey = new Regex(
            "pass(word|wd|phrase)?|pwd|secret|token|api[-_]?key|cookie|authorization|"
            + "session|credential|private[-_]?key",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        private const string Redacted = "[redacted]";
        private const string Truncated = "[truncated]";

        private const int MaxDepth = 10;
        private const int SliceMargin = 24;
        private const int MaxSourceLine = 500;

        /// <summary>
        /// Whether a key names something that must never leave the host. <c>auth</c> alone is
        /// matched as well.
        /// </summary>
        private static bool IsSensitiveKey(string key)
        {
            return SensitiveKey.IsMatch(key) || key.Equals("auth", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Scrubs one event in place and returns it. Scalar fields are clipped to their caps;
        /// fingerprint, tags and context are passed through the walker.
        /// </summary>
        public static TalnenixEvent Scrub(TalnenixEvent e)
        {
            e.Message = EmptyToNull(ScrubClip(e.Message, EventBuilder.MaxMessage));
            e.Release = ScrubClip(e.Release, 200);

            if (e.Exception is { } ex)
            {
                ScrubException(ex);
                // One cause deep: the causes of each inner exception are dropped.
                if (ex.Inner is not null)
                {
                    foreach (var cause in ex.Inner)
                    {
                        cause.Inner = null;
                        ScrubException(cause);
                    }
                }
            }

            if (e.User is { } u) u.Id = ScrubClip(u.Id, 200) ?? "";

            var walker = new Walker();
            e.Fingerprint = walker.ReadFingerprint(e.RawFingerprint ?? e.Fingerprint);
            e.Tags = walker.ReadTags(e.RawTags ?? e.Tags);
            var raw = e.RawContext ?? e.Context;
            if (raw is not null)
            {
                // A walked value that is not a map is kept under a "context" key.
                var scrubbedContext = new Walker().Walk(raw, 1);
                e.Context = scrubbedContext as Dictionary<string, object?>
                    ?? new Dictionary<string, object?> { ["context"] = scrubbedContext };
            }
            e.RawFingerprint = e.RawTags = e.RawContext = null;
            return e;
        }

        private static void ScrubException(TalnenixException ex)
        {
            ex.Type = EmptyToNull(ScrubClip(ex.Type, 200)) ?? "Exception";
            ex.Message = EmptyToNull(ScrubClip(ex.Message, EventBuilder.MaxMessage));
            foreach (var frame in ex.Frames)
            {
                frame.Function = ScrubClip(frame.Function, MaxSourceLine);
                frame.Module = ScrubClip(frame.Module, MaxSourceLine);
                frame.File = ScrubClip(frame.File, 1000);
                frame.ContextLine = ScrubClip(frame.ContextLine, MaxSourceLine);
                frame.PreContext = ScrubLines(frame.PreContext, keepLast: true);
                frame.PostContext = ScrubLines(frame.PostContext);
            }
        }

        private static List<string>? ScrubLines(List<string>? lines, bool keepLast = false)
        {
            if (lines is null) return null;

            var scrubbed = new List<string>(Math.Min(lines.Count, SourceContext.Lines));
            foreach (var line in keepLast ? lines.TakeLast(SourceContext.Lines) : lines.Take(SourceContext.Lines))
                scrubbed.Add(ScrubClip(line, MaxSourceLine) ?? "");
            return scrubbed;
        }

        private static string? EmptyToNull(string? value) => string.IsNullOrEmpty(value) ? null : value;

        /// <summary>
        /// Clips a value to <paramref name="max"/> UTF-16 units without leaving a lone surrogate,
        /// replaces ill-formed units, and redacts card numbers. When the value was cut, a
        /// trailing run of digits, spaces and hyphens is dropped so a partial card number cannot
        /// survive the cut.
        /// </summary>
        internal static string? ScrubClip(string? value, int max)
        {
            if (value is null) return null;

            // The slice keeps a margin past max so a card number straddling the cap is still seen
            // whole by the redaction before the final clip; a run cut at the margin is dropped
            // below.
            var text = Clip(value, max + SliceMargin);
            var clean = WellFormed(text);

            // Only a value that was actually cut loses its trailing digit run, so a short value
            // such as "order 1234" keeps its digits.
            if (text.Length < value.Length) clean = DropTrailingRun(clean);

            // Redaction can lengthen the text, since "[redacted]" is ten units, so the final clip
            // runs after it and the result never exceeds max.
            return Clip(RedactRuns(clean), max);
        }

        private static string DropTrailingRun(string text)
        {
            int end = text.Length;
            // Stops at the first character that is not a digit, space or hyphen; a value made only
            // of such characters becomes empty.
            while (end > 0 && text[end - 1] is >= '0' and <= '9' or ' ' or '-')
                end--;
            return text[..end];
        }

        // Text shorter than the shortest card number skips the regex work.
        private static string RedactRuns(string clean) => clean.Length < 13
            ? clean
            : DigitRun.Replace(clean, m => RedactCards(m.Value));

        // Slices `value` to `max` UTF-16 units, dropping a high surrogate if the slice ends on
        // one, so no lone half is left.
        private static string Clip(string value, int max)
        {
            if (value.Length <= max) return value;
            var end = max;
            // Dropping a high surrogate at the cut means the result may be one unit shorter than
            // max.
            if (char.IsHighSurrogate(value[end - 1])) end--;
            return value[..end];
        }

        // Drops NUL characters and replaces lone surrogate halves with U+FFFD. A string without
        // either is returned unchanged.
        private static string WellFormed(string value)
        {
            var illFormed = false;
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                // The first pass only looks for a fault so the common well-formed string is
                // returned without allocating.
                if (c == '\0' || (char.IsSurrogate(c) && !IsPaired(value, i)))
                {
                    illFormed = true;
                    break;
                }
            }
            if (!illFormed) return value;

            var sb = new StringBuilder(value.Length);
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                if (c == '\0') continue;
                // A valid pair is copied as a unit and the index skips its low half, so the low
                // half is not judged again.
                if (char.IsHighSurrogate(c) && IsPaired(value, i)) { sb.Append(c).Append(value[++i]); continue; }
                sb.Append(char.IsSurrogate(c) ? '�' : c);
            }
            return sb.ToString();
        }

        /// <summary>
        /// A low surrogate counts as paired only when a high surrogate precedes it; a high
        /// surrogate only when a low one follows.
        /// </summary>
        private static bool IsPaired(string s, int i) => char.IsHighSurrogate(s[i])
            ? i + 1 < s.Length && char.IsLowSurrogate(s[i + 1])
            : i > 0 && char.IsHighSurrogate(s[i - 1]);

        // A Luhn-valid primary account number is never sent, wherever it appears. Every window
        // of groups within a digit / space / hyphen run is tried.
        private static readonly Regex DigitRun = new("[0-9]+(?:[ -][0-9]+)*", RegexOptions.CultureInvariant);
        private static readonly Regex DigitGroup = new("[0-9]+", RegexOptions.CultureInvariant);

        private static string RedactCards(string run)
        {
            // Groups are the digit blocks of the run; separators between them are kept unless a
            // window covering them is redacted.
            var groups = DigitGroup.Matches(run).Cast<Match>().ToList();
            var result = new StringBuilder();
            int last = 0, i = 0;
            while (i < groups.Count)
            {
                int found = -1;
                var joined = new StringBuilder();
                // Windows start at each group and grow by whole groups; 13 to 19 joined digits
                // that pass Luhn mark a candidate, and the longest such window from this start
                // wins.
                for (int j = i; j < groups.Count; j++)
                {
                    joined.Append(groups[j].Value);
                    // Past 19 digits no longer window can be a card number, so the growth stops.
                    if (joined.Length > 19) break;
                    if (joined.Length >= 13 && Luhn(joined.ToString())) found = j;
                }
                if (found >= 0)
                {
                    // Text from the previous redaction up to the window's first group is copied,
                    // then the whole window, separators included, becomes one marker.
                    result.Append(run, last, groups[i].Index - last).Append(Redacted);
                    last = groups[found].Index + groups[found].Length;
                    i = found + 1;
                }
                else i++;
            }
            result.Append(run, last, run.Length - last);
            return result.ToString();
        }

        private static bool Luhn(string digits)
        {
            int sum = 0;
            bool alt = false;
            for (int k = digits.Length - 1; k >= 0; k--)
            {
                int d = digits[k] - '0';
                // Every second digit from the right is doubled, and nine is taken from a two-digit
                // result, e.g. 8 gives 16, then 7.
                if (alt) { d *= 2; if (d > 9) d -= 9; }
                sum += d;
                alt = !alt;
            }
            return sum % 10 == 0;
        }

        // A boxed number can carry a card number just like a string. Only an integer form can:
        // a null `integerDigits` means the number has a fraction and is kept as it is.
        private static object? ScrubNumber(object number, string? integerDigits)
        {
            if (integerDigits is null) return number;

            // The sign is not a digit, so -4111111111111111 is checked like its positive form.
            var digits = integerDigits.TrimStart('-');
            return digits.Length >= 13 && digits.Length <= 19 && Luhn(digits)
                ? Redacted
                : number;
        }

        /// <summary>
        /// Scrubbing walker with per-event node and byte budgets. A fresh instance per walk
        /// resets the counters.
        /// </summary>
        private sealed class Walker
        {
            /// <summary>Nodes visited per walk before the rest is truncated.</summary>
            private const int MaxNodes = 1000;

            /// <summary>
            /// Elements visited per collection; the rest is replaced by a truncation marker.
            /// </summary>
            private const int MaxElements = 100;

            private const int MaxString = 2048;
            private const int MaxKey = 256;

            /// <summary>
            /// The longest raw key that is examined at all. A longer key is counted and skipped.
            /// </summary>
            private const int MaxKeyExamined = 1024;

            /// <summary>Estimated serialised bytes per walk before the rest is truncated.</summary>
            private const int MaxBytes = 32_768;

            private const int MaxTags = 50;
            private const int MaxTagText = 200;
            private const int MaxFingerprints = 10;
            private const int MaxFingerprintText = 500;

            private int _nodes;
            private int _bytes;

            // Estimated serialised size of one text atom: six bytes for an escaped control
            // character, two for an escaped quote or backslash, otherwise the UTF-8 length.
            private static int Cost(string text)
            {
                int bytes = 0;
                foreach (char ch in text)
                    bytes += ch < ' ' ? 6 : ch is '"' or '\\' ? 2 : ch < 0x80 ? 1 : ch < 0x0800 ? 2 : 3;
                return bytes;
            }

            /// <summary>
            /// Either budget being reached stops the walk; a single atom may push the byte count
            /// past the limit before this is seen.
            /// </summary>
            private bool Spent => _nodes >= MaxNodes || _bytes >= MaxBytes;

            private string Text(string value)
            {
                var text = Scrubber.ScrubClip(value, MaxString) ?? "";
                _bytes += Cost(text);
                return text;
            }

            // A key past the examination bound is counted but neither walked nor retained.
            private bool TryKey(string raw, out string key, out bool sensitive)
            {
                // An overlong key still counts against both budgets, so many such keys cannot
                // avoid the caps.
                if (raw.Length > MaxKeyExamined)
                {
                    _nodes++;
                    _bytes += 16;
                    key = ""; sensitive = false;
                    return false;
                }

                var cleanKey = Scrubber.WellFormed(raw);
                // Sensitivity is judged on the full key before clipping, so a long key whose match
                // falls past the key cap is still redacted.
                sensitive = Scrubber.IsSensitiveKey(cleanKey);
                key = Scrubber.ScrubClip(cleanKey, MaxKey) ?? "";
                _bytes += Cost(key);
                return true;
            }

            // Stands in for a value that is not read: its type name only.
            private static string Placeholder(object value) => "[type: " + value.GetType().Name + "]";

            /// <summary>
            /// Walks one value: atoms are clipped and redacted, walkable collections are visited
            /// within the budgets, and any other type becomes a placeholder.
            /// </summary>
            public object? Walk(object? value, int depth)
            {
                if (value is null) return null;
                // Once the budget is spent every further non-null value becomes the truncation
                // marker instead of being read.
                if (Spent) return Truncated;

                _nodes++;

                try
                {
                    switch (value)
                    {
                        case string s:
                            return Text(s);
                        case char c:
                            return Text(c.ToString());
                        case bool b:
                            _bytes += 8;
                            return b;
                        case Enum en:
                            return Text(en.ToString());
                        case sbyte or byte or short or ushort or int or uint or long or ulong:
                            _bytes += 8;
                            // Integers never have a fraction, so their invariant text is always
                            // checked for a card number.
                            return Scrubber.ScrubNumber(value, Convert.ToString(value, CultureInfo.InvariantCulture));
                        case decimal d:
                            _bytes += 8;
                            return Scrubber.ScrubNumber(d,
                                d == decimal.Truncate(d) ? d.ToString("F0", CultureInfo.InvariantCulture) : null);
                        case double d:
                            _bytes += 8;
                            return double.IsNaN(d) || double.IsInfinity(d)
                                ? d.ToString(CultureInfo.InvariantCulture)
                                : Scrubber.ScrubNumber(d, d == Math.Floor(d) && Math.Abs(d) < 1e19
                                    ? d.ToString("F0", CultureInfo.InvariantCulture)
                                    : null);
                        case float f:
                            _bytes += 8;
                            return float.IsNaN(f) || float.IsInfinity(f)
                                ? f.ToString(CultureInfo.InvariantCulture)
                                : Scrubber.ScrubNumber(f, f == MathF.Floor(f) && MathF.Abs(f) < 1e19
                                    ? f.ToString("F0", CultureInfo.InvariantCulture)
                                    : null);
                        case DateTime dt:
                            return Text(dt.ToString("o", CultureInfo.InvariantCulture));
                        case DateTimeOffset dto:
                            return Text(dto.ToString("o", CultureInfo.InvariantCulture));
                        case TimeSpan:
                        case Guid:
                            return Text(Convert.ToString(value, CultureInfo.InvariantCulture) ?? "");
                        // Only the exact Uri type: a derived type could override ToString.
                        case Uri u when value.GetType() == typeof(Uri):
                            return Text(u.ToString());
                        // Raw bytes are never serialised, only their length.
                        case byte[] bytes:
                            return "[type: Byte[], length "
                                + bytes.Length.ToString(CultureInfo.InvariantCulture) + "]";
                        case char[] chars:
                            return "[type: Char[], length "
                                + chars.Length.ToString(CultureInfo.InvariantCulture) + "]";
                    }

                    // Any other type that is not known to be safe to read becomes a placeholder
                    // and no member of it is called.
                    var type = value.GetType();
                    if (!IsWalkable(type)) return Placeholder(value);

                    // The depth check follows the walkable test, so a placeholder is still
                    // returned at any depth and only collections are cut.
                    if (depth > MaxDepth) return Truncated;
                    return IsPairSequence(type)
                        ? WalkMap((IEnumerable) value, depth)
                        : WalkList((IEnumerable) value, depth);
                }
                catch (Exception)
                {
                    // Any failure while reading one value replaces only that value, so the rest of
                    // the walk continues.
                    return "[unreadable]";
                }
            }

            /// <summary>
            /// Generic collections admitted by their generic type definition.
            /// </summary>
            private static readonly HashSet<Type> AllowedDefinitions = new()
            {
                typeof(List<>), typeof(Dictionary<,>), typeof(SortedDictionary<,>), typeof(HashSet<>)
            };

            /// <summary>
            /// Request header, form and query collection types that are walked.
            /// </summary>
            private static readonly HashSet<Type> FrameworkTypes = new()
            {
                typeof(Microsoft.AspNetCore.Http.HeaderDictionary),
                typeof(Microsoft.AspNetCore.Http.FormCollection),
                typeof(Microsoft.AspNetCore.Http.QueryCollection),
                typeof(Microsoft.Extensions.Primitives.StringValues),
            };

            /// <summary>
            /// Non-public framework collections, matched as "Assembly|FullName".
            /// </summary>
            private static readonly HashSet<string> FrameworkNames = new()
            {
                "Microsoft.AspNetCore.Http|Microsoft.AspNetCore.Http.RequestCookieCollection",
                "Microsoft.AspNetCore.Http|Microsoft.AspNetCore.Http.QueryCollectionInternal",
                "Microsoft.AspNetCore.Server.Kestrel.Core|Microsoft.AspNetCore.Server.Kestrel.Core.Internal.Http.HttpRequestHeaders",
                "Microsoft.AspNetCore.Server.Kestrel.Core|Microsoft.AspNetCore.Server.Kestrel.Core.Internal.Http.HttpRequestTrailers",
            };

            /// <summary>
            /// Admits arrays, <c>ExpandoObject</c>, the allowed generic collections and the
            /// named framework collections; every other type is placeholdered.
            /// </summary>
            private static bool IsWalkable(Type type)
            {
                if (type.IsArray) return true;

                if (type == typeof(ExpandoObject)) return true;

                if (type.IsGenericType
                    && AllowedDefinitions.Contains(type.GetGenericTypeDefinition())) return true;

                // Non-public types are matched by assembly and full name, since they cannot be
                // named with typeof.
                return FrameworkTypes.Contains(type)
                    || FrameworkNames.Contains(type.Assembly.GetName().Name + "|" + type.FullName);
            }

            /// <summary>
            /// Whether the type implements an enumerable of <c>KeyValuePair</c>, so it is read
            /// as a map.
            /// </summary>
            private static bool IsPairSequence(Type type)
            {
                foreach (var iface in type.GetInterfaces())
                {
                    if (!iface.IsGenericType
                        || iface.GetGenericTypeDefinition() != typeof(IEnumerable<>)) continue;

                    var item = iface.GetGenericArguments()[0];
                    // A collection of pairs is read as a map; one with pairs among other
                    // interfaces is still a map.
                    if (item.IsGenericType
                        && item.GetGenericTypeDefinition() == typeof(KeyValuePair<,>)) return true;
                }

                return false;
            }

            /// <summary>
            /// The text of a dictionary key. Strings, characters, enums, integers and GUIDs are
            /// converted; any other key is placeholdered without calling it.
            /// </summary>
            private static string KeyText(object? key) => key switch
            {
                string s => s,
                char c => c.ToString(),
                Enum e => e.ToString(),
                sbyte or byte or short or ushort or int or uint or long or ulong or Guid
                    => Convert.ToString(key, CultureInfo.InvariantCulture) ?? "",
                null => "",
                _ => Placeholder(key)
            };

            /// <summary>
            /// Reads a map up to the element cap. Keys are clipped and checked for sensitivity;
            /// a sensitive key's value is redacted without being walked.
            /// </summary>
            private object? WalkMap(IEnumerable source, int depth)
            {
                var map = new Dictionary<string, object?>();

                try
                {
                    var visited = 0;
                    foreach (var item in source)
                    {
                        // The cap check runs before the item is taken, so the marker is only added
                        // when more items remain.
                        if (visited >= MaxElements || Spent)
                        {
                            // The marker is stored under the key "[truncated]", which a real key
                            // of that text would overwrite.
                            map[Truncated] = Truncated;
                            break;
                        }

                        visited++;

                        // Items that are not pairs are skipped but still count toward the element
                        // cap.
                        if (!TryPair(item, out var key, out var entry)) continue;

                        if (!TryKey(KeyText(key), out var cleanKey, out var sensitive)) continue;

                        // A sensitive value is never walked, so nothing under it is read or
                        // charged to the budgets.
                        map[cleanKey] = sensitive ? Redacted : Walk(entry, depth + 1);
                    }
                }
                catch (Exception)
                {
                    // Entries read before the failure are kept, with the marker added.
                    map[Truncated] = Truncated;
                }

                return map;
            }

            private object? WalkList(IEnumerable source, int depth)
            {
                var list = new List<object?>();

                try
                {
                    var visited = 0;
                    foreach (var element in source)
                    {
                        if (visited >= MaxElements || Spent)
                        {
                            list.Add(Truncated);
                            break;
                        }

                        visited++;
                        list.Add(Walk(element, depth + 1));
                    }
                }
                catch (Exception)
                {
                    list.Add(Truncated);
                }

                return list;
            }

            /// <summary>
            /// Reads tags: string pairs only, each key and value clipped, sensitive keys
            /// redacted, at most fifty tags kept.
            /// </summary>
            public Dictionary<string, string>? ReadTags(object? source)
            {
                if (source is null || !IsWalkable(source.GetType())
                    || !IsPairSequence(source.GetType())) return null;

                var map = new Dictionary<string, string>();

                try
                {
                    var collected = 0;
                    foreach (var item in (IEnumerable) source)
                    {
                        if (map.Count >= MaxTags) break;

                        // This caps the items read at two hundred, not the tag text length, so a
                        // source of mostly non-string pairs stops early.
                        if (++collected > MaxTagText) break;

                        if (!TryPair(item, out var key, out var value)) continue;

                        if (key is not string rawKey || value is not string rawValue) continue;
                        if (rawKey.Length > MaxKeyExamined) continue;

                        var cleanKey = Scrubber.WellFormed(rawKey);
                        // Two keys that clip to the same text collapse into one tag, the later
                        // winning.
                        map[Scrubber.ScrubClip(cleanKey, MaxTagText) ?? ""]
                            = Scrubber.IsSensitiveKey(cleanKey)
                                ? Redacted
                                : Scrubber.ScrubClip(rawValue, MaxTagText) ?? "";
                    }
                }
                catch (Exception)
                {
                    // What was read before the failure is kept.
                }

                return map.Count > 0 ? map : null;
            }

            /// <summary>
            /// Reads the fingerprint: up to ten string elements, each clipped.
            /// </summary>
            public List<string>? ReadFingerprint(object? source)
            {
                if (source is null || !IsWalkable(source.GetType())
                    || IsPairSequence(source.GetType())) return null;

                var list = new List<string>();

                try
                {
                    var collected = 0;
                    foreach (var item in (IEnumerable) source)
                    {
                        if (list.Count >= MaxFingerprints) break;
                        // At most a hundred items are read, so a long source of non-strings cannot
                        // be iterated fully.
                        if (++collected > MaxElements) break;
                        if (item is not string raw) continue;

                        list.Add(Scrubber.ScrubClip(raw, MaxFingerprintText) ?? "");
                    }
                }
                catch (Exception)
                {
                }

                return list.Count > 0 ? list : null;
            }

            /// <summary>
            /// Reads the key and value of a <c>DictionaryEntry</c> or a <c>KeyValuePair</c>;
            /// any other item is not a pair.
            /// </summary>
            private static bool TryPair(object? item, out object? key, out object? value)
            {
                key = value = null;

                if (item is DictionaryEntry pair)
                {
                    key = pair.Key;
                    value = pair.Value;

                    return true;
                }

                var type = item?.GetType();
                if (type is null || !type.IsGenericType
                    || type.GetGenericTypeDefinition() != typeof(KeyValuePair<,>)) return false;

                // Reflection reads Key and Value because the pair's generic arguments are unknown
                // here.
                key = type.GetProperty("Key")!.GetValue(item);
                value = type.GetProperty("Value")!.GetValue(item);

                return true;
            }
        }
    }
}
