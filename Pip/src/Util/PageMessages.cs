using System.Collections.Generic;

namespace Pip.Util;

// The messages the windows post to their pages, serialized as JSON objects with these property names.
internal sealed record MascotMessage<T>(T type);

internal sealed record KeyValueMessage<T1, T2>(T1 type, T2 value);

internal sealed record VelocityMessage<T1, T2, T3>(T1 type, T2 vx, T3 vy);

internal sealed record MascotStateMessage<T1, T2>(T1 type, T2 state);

internal sealed record MascotMoodMessage<T1, T2>(T1 type, T2 mood);

/// <summary>
/// A culture with its strings, as Localizer keeps them; written under the same keys LoadStrings reads back.
/// </summary>
internal sealed class SavedCulture<T1, T2> : Dictionary<string, object?>
{
    public SavedCulture(T1 culture, T2 strings)
    {
        this[Messages.ao()] = culture;
        this[Messages.aO()] = strings;
    }
}
