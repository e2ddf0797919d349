using System.Reflection;

namespace Oblatix.ManicTime.Shared;

/// <summary>
/// The server's own assembly; its folder is the program's folder.
/// </summary>
public static class MainAssembly
{
    public static Assembly Current { get; } = typeof(MainAssembly).Assembly;
}
