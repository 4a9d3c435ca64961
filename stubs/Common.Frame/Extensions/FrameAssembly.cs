// 替身: 代替制造商的 Common.Frame 框架中的程序集发现 / stand-in for the maker's Common.Frame framework: application assembly discovery
using System.Reflection;

namespace Common.Frame.Extensions;

/// <summary>
/// 应用程序集：名称以应用名开头的程序集，必要时主动加载 / the application assemblies: those whose name starts with the app name, loaded on demand
/// </summary>
internal static class FrameAssembly
{
    #region Field

    private static readonly object SyncRoot = new();

    private static string _name = "WELBEZO";

    #endregion

    #region Prop

    /// <summary>
    /// 应用名 / the app name (prefix of the application assembly names)
    /// </summary>
    internal static string Name
    {
        get => _name;
        set => _name = string.IsNullOrWhiteSpace(value) ? _name : value;
    }

    #endregion

    #region Method

    /// <summary>
    /// 加载并返回全部应用程序集 / loads and returns every application assembly: the loaded ones and those referenced by the entry,
    /// calling and application assemblies
    /// </summary>
    internal static IReadOnlyList<Assembly> Load(params Assembly?[] roots)
    {
        lock (SyncRoot)
        {
            var name = Name;
            var found = new Dictionary<string, Assembly>(StringComparer.OrdinalIgnoreCase);
            var pending = new Queue<Assembly>();

            void Add(Assembly? assembly)
            {
                var assemblyName = assembly?.GetName().Name;
                if (assembly is null || assembly.IsDynamic || assemblyName is null) return;
                if (IsApplication(assemblyName, name) && !found.TryAdd(assemblyName, assembly)) return;
                pending.Enqueue(assembly);
            }

            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies().Where(e => IsApplication(e.GetName().Name, name)))
            {
                Add(assembly);
            }

            Add(Assembly.GetEntryAssembly());
            foreach (var root in roots)
            {
                Add(root);
            }

            var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            while (pending.Count > 0)
            {
                var assembly = pending.Dequeue();
                if (!visited.Add(assembly.FullName ?? assembly.GetName().Name!)) continue;

                foreach (var reference in assembly.GetReferencedAssemblies())
                {
                    if (!IsApplication(reference.Name, name) || found.ContainsKey(reference.Name!)) continue;
                    Add(TryLoad(() => Assembly.Load(reference)));
                }
            }

            return [.. found.Values.OrderBy(e => e.GetName().Name, StringComparer.Ordinal)];
        }
    }

    private static bool IsApplication(string? assemblyName, string name) =>
        assemblyName is not null && assemblyName.StartsWith(name, StringComparison.OrdinalIgnoreCase);

    private static Assembly? TryLoad(Func<Assembly> load)
    {
        try
        {
            return load();
        }
        catch (Exception e) when (e is FileNotFoundException or FileLoadException or BadImageFormatException)
        {
            return null;
        }
    }

    #endregion
}
