using System.Collections.Concurrent;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Ui;

namespace Oblatix.ManicTime.Shared.Mediator;

/// <summary>
/// Finds the request types marked with UiRequestAttribute in the loaded assemblies, by type name.
/// </summary>
public class RequestTypeCache
{
    private readonly ConcurrentDictionary<string, Type?> _types = new();

    public Type? GetType(string requestName) =>
        _types.GetOrAdd(requestName, name => AppDomain.CurrentDomain.GetAssemblies()
            .Where(assembly => !assembly.IsDynamic)
            .SelectMany(assembly => assembly.GetExportedTypes())
            .FirstOrDefault(type => type.Name == name && type.GetCustomAttribute<UiRequestAttribute>(false) != null));
}
