// Stand-in for the Windows registry (Microsoft.Win32.Registry), compiled only into the test
// project when it is not built on Windows, where the real registry throws
// PlatformNotSupportedException. It is an in-memory tree with the same full type names and only
// the members that the project's code calls. Not part of the shipped program.
namespace Microsoft.Win32;

public enum RegistryHive
{
    ClassesRoot,
    CurrentUser,
    LocalMachine,
}

public enum RegistryView
{
    Default,
    Registry64,
    Registry32,
}

public enum RegistryValueKind
{
    String,
}

public static class Registry
{
    public static readonly RegistryKey CurrentUser = new(new RegistryKey.Node(), true);
    public static readonly RegistryKey LocalMachine = new(new RegistryKey.Node(), true);

    /// <summary>Windows merges Software\Classes of the user over that of the machine.</summary>
    public static readonly RegistryKey ClassesRoot = new(null, false);
}

public sealed class RegistryKey : IDisposable
{
    internal sealed class Node
    {
        public readonly Dictionary<string, Node> Keys = new(StringComparer.OrdinalIgnoreCase);
        public readonly Dictionary<string, object> Values = new(StringComparer.OrdinalIgnoreCase);
    }

    private readonly Node? _node;
    private readonly bool _writable;

    internal RegistryKey(Node? node, bool writable)
    {
        _node = node;
        _writable = writable;
    }

    /// <summary>Both views show the same tree here.</summary>
    public static RegistryKey OpenBaseKey(RegistryHive hive, RegistryView view) => hive switch
    {
        RegistryHive.CurrentUser => Registry.CurrentUser,
        RegistryHive.LocalMachine => Registry.LocalMachine,
        _ => Registry.ClassesRoot,
    };

    public RegistryKey? OpenSubKey(string name) => OpenSubKey(name, false);

    public RegistryKey? OpenSubKey(string name, bool writable)
    {
        if (_node is null)
        {
            return Registry.CurrentUser.OpenSubKey(@"Software\Classes\" + name, writable)
                   ?? Registry.LocalMachine.OpenSubKey(@"Software\Classes\" + name, writable);
        }

        var node = _node;
        foreach (var part in Split(name))
        {
            if (!node.Keys.TryGetValue(part, out node)) return null;
        }
        return new RegistryKey(node, writable);
    }

    public RegistryKey CreateSubKey(string name, bool writable)
    {
        var node = WritableNode();
        foreach (var part in Split(name))
        {
            if (!node.Keys.TryGetValue(part, out var child)) node.Keys[part] = child = new Node();
            node = child;
        }
        return new RegistryKey(node, writable);
    }

    /// <summary>A null or empty name is the key's default value.</summary>
    public void SetValue(string? name, object value, RegistryValueKind valueKind) =>
        WritableNode().Values[name ?? string.Empty] = value;

    public object? GetValue(string? name) =>
        _node is not null && _node.Values.TryGetValue(name ?? string.Empty, out var value) ? value : null;

    public void DeleteSubKeyTree(string subkey, bool throwOnMissingSubKey)
    {
        var parts = Split(subkey);
        var parent = parts.Length == 1 ? this : OpenSubKey(string.Join('\\', parts[..^1]), true);
        if ((parent?.WritableNode().Keys.Remove(parts[^1]) ?? false) || !throwOnMissingSubKey) return;
        throw new ArgumentException("Cannot delete a subkey tree because the subkey does not exist.");
    }

    public void Dispose()
    {
    }

    private Node WritableNode()
    {
        if (_node is null || !_writable) throw new UnauthorizedAccessException("Cannot write to the registry key.");
        return _node;
    }

    private static string[] Split(string name) => name.Split('\\', StringSplitOptions.RemoveEmptyEntries);
}
