using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;

namespace TALNENIX.Monitor;

/// <summary>
/// Reads up to five lines either side of a stack line from the file on disk. This is
/// best-effort and never fatal. A missing file, a missing line or a line past the end of
/// the file leaves the result empty. Loaded files are cached.
/// </summary>
internal static class SourceContext
{
    internal const int Lines = 5;

    // A file larger than the byte cap is treated like a missing one. The cache is cleared
    // once it holds the maximum number of files.
    private const long MaxFileBytes = 1_000_000;
    private const int MaxCachedFiles = 50;

    private static readonly ConcurrentDictionary<string, string[]?> Cache = new(StringComparer.Ordinal);

    /// <summary>
    /// Never throws. Returns false when the line could not be read.
    /// </summary>
    /// <param name="pre">The lines BEFORE the stack line — empty when the line is the first of its file. Non-null when <c>true</c>.</param>
    /// <param name="current">The line itself. Non-null when <c>true</c>.</param>
    /// <param name="post">The lines AFTER the stack line. Non-null when <c>true</c>.</param>
    public static bool TryRead(
        string? file,
        int line,
        out List<string>? pre,
        out string? current,
        out List<string>? post)
    {
        pre = post = null;
        current = null;

        // Stack line numbers start at one; zero or less means no line was recorded.
        if (string.IsNullOrEmpty(file) || line < 1) return false;

        var all = Load(file);

        // An unread or oversized file is cached as null and reported the same as a missing line.
        if (all is null || line > all.Length) return false;

        var index = line - 1;
        current = all[index];

        pre = new List<string>();
        // For line 3, index 2 gives pre of lines 1 and 2 only.
        for (var i = Math.Max(0, index - Lines); i < index; i++)
        {
            pre.Add(all[i]);
        }

        post = new List<string>();
        for (var i = index + 1; i < all.Length && i <= index + Lines; i++)
        {
            post.Add(all[i]);
        }

        return true;
    }

    private static string[]? Load(string file)
    {
        // A cached null is returned too, so a missing file is not looked up again until the cache
        // is cleared.
        if (Cache.TryGetValue(file, out var cached))
        {
            return cached;
        }

        string[]? loaded = null;

        try
        {
            var info = new FileInfo(file);

            if (info.Exists && info.Length <= MaxFileBytes)
            {
                loaded = File.ReadAllLines(file);
            }
        }
        catch
        {
            // Best-effort: a file that cannot be read gives the same result as a missing one.
        }

        // Clearing the whole cache is simpler than eviction; under concurrent callers the count is
        // approximate and can briefly exceed the limit.
        if (Cache.Count >= MaxCachedFiles)
        {
            Cache.Clear();
        }

        Cache[file] = loaded;

        return loaded;
    }

    // Clears the file cache.
    internal static void Reset() => Cache.Clear();
}
