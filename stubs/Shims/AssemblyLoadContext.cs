// Stands in for System.Runtime.Loader.AssemblyLoadContext (.NET Core), which net48 and Mono lack: assemblies are
// loaded from bytes into the one AppDomain, and the context's Load answers what the domain cannot resolve by itself.
// Nothing is collectible, as nothing can be unloaded from an AppDomain.
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace System.Runtime.Loader;

internal class AssemblyLoadContext
{
    private readonly Dictionary<string, Assembly?> _resolved = new();

    protected AssemblyLoadContext(string? name, bool isCollectible)
    {
        Name = name;
        AppDomain.CurrentDomain.AssemblyResolve += (_, args) =>
        {
            lock (_resolved)
                return _resolved.TryGetValue(args.Name, out var known) ? known : _resolved[args.Name] = Load(new AssemblyName(args.Name));
        };
    }

    public string? Name { get; }

    protected virtual Assembly? Load(AssemblyName assemblyName) => null;

    public Assembly LoadFromStream(Stream assembly)
    {
        using var bytes = new MemoryStream();
        assembly.CopyTo(bytes);
        return Assembly.Load(bytes.ToArray());
    }
}
