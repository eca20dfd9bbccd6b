// Stands in for StringSplitOptions.TrimEntries (.NET 5), which net48 and Mono lack: the option's value, and a
// Split(char, options) that honours it, since net48's own Split refuses the value as illegal.
using System;
using System.Linq;

namespace PipSetup;

internal static class TrimEntriesShim
{
    extension(StringSplitOptions)
    {
        public static StringSplitOptions TrimEntries => (StringSplitOptions)2;
    }

    public static string[] Split(this string text, char separator, StringSplitOptions options)
    {
        var parts = text.Split(separator).Select(p => (options & StringSplitOptions.TrimEntries) != 0 ? p.Trim() : p);
        return (options & StringSplitOptions.RemoveEmptyEntries) != 0 ? parts.Where(p => p.Length > 0).ToArray() : parts.ToArray();
    }
}
