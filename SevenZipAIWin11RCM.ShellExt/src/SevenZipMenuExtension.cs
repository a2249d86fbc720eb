/*
 * Exposes 7-Zip's classic menu as Windows 11 explorer commands. SevenZipMenuRoot is the single
 * top-level "7-Zip" entry. GetTitle and GetState store the selected file-system paths, and
 * GetState reads 7-Zip's menu into a MenuNode tree, hiding the entry when nothing comes back.
 * EnumSubCommands gives the shell a MenuEnumerator, which wraps each node in a SevenZipMenuItem.
 * Items with children enumerate again, while a leaf's Invoke passes the saved paths and command
 * offset to SevenZipMenuBridge, which rebuilds 7-Zip's menu and runs the command.
 */
using System.Runtime.InteropServices;

namespace SevenZipAIWin11RCM.ShellExt;

/// <summary>
/// 右键菜单扩展 —— APPX(sparse package)里的包内 in-proc 激活对象。
///   SevenZipMenuRoot  仅进程内 COM 类：提供一个名为 "7-Zip" 的子菜单条目
///   SevenZipMenuItem   仅进程内 COM 类：完整的 7-Zip 子菜单条目
/// </summary>
[ComVisible(true)]
[Guid(RootClassId)]
[ClassInterface(ClassInterfaceType.None)]
public sealed class SevenZipMenuRoot : IExplorerCommand
{
    /// <summary>
    /// The class's CLSID, as the sparse package manifest names it.
    /// </summary>
    public const string RootClassId = "6F3A1B30-7C4D-4E71-9A55-0D1B2C3E4F10";

    /// <summary>
    /// Both fields start empty. GetTitle and GetState fill them, and EnumSubCommands reuses them
    /// later.
    /// </summary>
    private string[] _paths = Array.Empty<string>();
    private List<MenuNode> _nodes = new();

    /// <summary>
    /// A failed or empty read keeps the paths stored earlier. The title is always "7-Zip", returned
    /// as a CoTaskMem string for the caller to free.
    /// </summary>
    public int GetTitle(IShellItemArray? psiItemArray, out nint ppszName)
    {
        try
        {
            var paths = ShellPaths.Read(psiItemArray);
            if (paths.Length > 0)
                _paths = paths;
        }
        catch (Exception) { }
        ppszName = Marshal.StringToCoTaskMemUni("7-Zip");
        return ShellInterop.S_OK;
    }
    public int GetIcon(IShellItemArray? psiItemArray, out nint ppszIcon)
    {
        var directory = SevenZipLocator.FindDirectory();
        if (directory is null)
        {
            ppszIcon = nint.Zero;
            // No icon when 7-Zip cannot be found.
            return ShellInterop.E_FAIL;
        }
        // The icon is given as the path of 7zFM.exe, so the shell shows that file's icon.
        ppszIcon = Marshal.StringToCoTaskMemUni(Path.Combine(directory, "7zFM.exe"));
        return ShellInterop.S_OK;
    }
    public int GetToolTip(IShellItemArray? psiItemArray, out nint ppszInfotip)
    {
        ppszInfotip = nint.Zero;
        return ShellInterop.E_NOTIMPL;
    }
    public int GetCanonicalName(out Guid pguidCommandName)
    {
        pguidCommandName = Guid.Empty;
        return ShellInterop.S_OK;
    }
    /// <summary>
    /// Both the paths and the whole menu are read here, so a selection for which 7-Zip adds no
    /// items hides the entry. S_OK is returned even after an error, so the hidden state still takes
    /// effect.
    /// </summary>
    public int GetState(IShellItemArray? psiItemArray, int fOkToBeSlow, out int pCmdState)
    {
        try
        {
            _paths = ShellPaths.Read(psiItemArray);
            _nodes = SevenZipMenuBridge.ReadMenu(_paths);
            pCmdState = _nodes.Count == 0 ? ShellInterop.EcsHidden : ShellInterop.EcsEnabled;
        }
        catch (Exception ex)
        {
            System.Diagnostics.Trace.WriteLine("7zAIWin11RCM: GetState 失败 - " + ex);
            pCmdState = ShellInterop.EcsHidden; // 出错时隐藏，不影响其它菜单项
        }
        return ShellInterop.S_OK;
    }
    /// <summary>
    /// The root only opens its submenu, so invoking it directly always fails.
    /// </summary>
    public int Invoke(IShellItemArray? psiItemArray, nint pbc) => ShellInterop.E_FAIL;
    public int GetFlags(out int pFlags)
    {
        pFlags = ShellInterop.EcfHasSubCommands;
        return ShellInterop.S_OK;
    }
    public int EnumSubCommands(out nint ppEnum)
    {
        // The menu is rebuilt here when GetState left no nodes but some paths were stored, for
        // example by GetTitle. An empty result gives a null enumerator and E_FAIL.
        if (_nodes.Count == 0 && _paths.Length > 0)
            _nodes = SevenZipMenuBridge.ReadMenu(_paths);
        ppEnum = MenuEnumerator.Create(_nodes, _paths);
        return ppEnum != nint.Zero ? ShellInterop.S_OK : ShellInterop.E_FAIL;
    }
}

[ComVisible(true)]
[Guid("6F3A1B31-7C4D-4E71-9A55-0D1B2C3E4F11")]
[ClassInterface(ClassInterfaceType.None)]
public sealed class SevenZipMenuItem : IExplorerCommand
{
    /// <summary>
    /// Each item holds its own node together with the selection paths, so a later Invoke does not
    /// depend on the root's current state.
    /// </summary>
    private readonly MenuNode _node;
    private readonly string[] _paths;

    public SevenZipMenuItem(MenuNode node, string[] paths)
    {
        _node = node;
        _paths = paths;
    }

    public int GetTitle(IShellItemArray? psiItemArray, out nint ppszName)
    {
        ppszName = Marshal.StringToCoTaskMemUni(_node.Text);
        return ShellInterop.S_OK;
    }
    public int GetIcon(IShellItemArray? psiItemArray, out nint ppszIcon)
    {
        var directory = SevenZipLocator.FindDirectory();
        if (directory is null)
        {
            ppszIcon = nint.Zero;
            return ShellInterop.E_FAIL;
        }
        ppszIcon = Marshal.StringToCoTaskMemUni(Path.Combine(directory, "7zFM.exe"));
        return ShellInterop.S_OK;
    }
    public int GetToolTip(IShellItemArray? psiItemArray, out nint ppszInfotip)
    {
        ppszInfotip = nint.Zero;
        return ShellInterop.E_NOTIMPL;
    }
    public int GetCanonicalName(out Guid pguidCommandName)
    {
        pguidCommandName = Guid.Empty;
        return ShellInterop.S_OK;
    }
    public int GetState(IShellItemArray? psiItemArray, int fOkToBeSlow, out int pCmdState)
    {
        pCmdState = ShellInterop.EcsEnabled;
        return ShellInterop.S_OK;
    }
    public int Invoke(IShellItemArray? psiItemArray, nint pbc)
    {
        try
        {
            // The bridge builds a new 7-Zip menu for _paths before sending _node.Id. Failures and
            // exceptions are both returned as E_FAIL.
            return SevenZipMenuBridge.Invoke(_paths, _node.Id)
                ? ShellInterop.S_OK
                : ShellInterop.E_FAIL;
        }
        catch (Exception ex)
        {
            System.Diagnostics.Trace.WriteLine("7zAIWin11RCM: Invoke 失败 - " + ex);
            return ShellInterop.E_FAIL;
        }
    }

    public int GetFlags(out int pFlags)
    {
        // Only nodes with children are shown as submenus; all others are plain commands.
        pFlags = _node.HasChildren ? ShellInterop.EcfHasSubCommands : ShellInterop.EcfDefault;
        return ShellInterop.S_OK;
    }
    public int EnumSubCommands(out nint ppEnum)
    {
        ppEnum = _node.HasChildren
            ? MenuEnumerator.Create(_node.Children, _paths)
            : nint.Zero;
        // A leaf has nothing to enumerate and reports E_NOTIMPL with a null pointer.
        return ppEnum != nint.Zero ? ShellInterop.S_OK : ShellInterop.E_NOTIMPL;
    }
}

[ComVisible(true)]
[Guid("6F3A1B32-7C4D-4E71-9A55-0D1B2C3E4F12")]
[ClassInterface(ClassInterfaceType.None)]
public sealed class MenuEnumerator : IEnumExplorerCommand
{
    private readonly List<MenuNode> _nodes;
    private readonly string[] _paths;
    /// <summary>
    /// _index is the position of the next node Next returns. It stays between 0 and the node count.
    /// </summary>
    private int _index;

    private MenuEnumerator(List<MenuNode> nodes, string[] paths)
    {
        _nodes = nodes;
        _paths = paths;
    }

    /// <summary>
    /// The nodes are copied into a new list and a COM interface pointer is returned. An empty list
    /// returns a null pointer, so callers report failure instead of showing an empty submenu.
    /// </summary>
    public static nint Create(IReadOnlyList<MenuNode> nodes, string[] paths)
    {
        if (nodes.Count == 0) return nint.Zero;
        var enumerator = new MenuEnumerator(nodes.ToList(), paths);
        return Marshal.GetComInterfaceForObject(enumerator, typeof(IEnumExplorerCommand));
    }

    /// <summary>
    /// Returns at most one command per call, whatever celt asks for, and pCeltFetched says how many
    /// were returned. S_FALSE with nothing fetched marks the end.
    /// </summary>
    public int Next(uint celt, out IExplorerCommand? pUICommand, out uint pCeltFetched)
    {
        if (_index >= _nodes.Count)
        {
            pUICommand = null;
            pCeltFetched = 0;
            return ShellInterop.S_FALSE;
        }
        pUICommand = new SevenZipMenuItem(_nodes[_index], _paths);
        _index++;
        pCeltFetched = 1;
        return ShellInterop.S_OK;
    }
    public int Skip(uint celt)
    {
        // The index is clamped: at index 3 with 5 nodes, celt 4 gives min(7, 5) = 5, so the result
        // is S_FALSE.
        _index = Math.Min(_index + (int)celt, _nodes.Count);
        return _index >= _nodes.Count ? ShellInterop.S_FALSE : ShellInterop.S_OK;
    }
    public int Reset()
    {
        _index = 0;
        return ShellInterop.S_OK;
    }
    public int Clone(out nint ppenum)
    {
        // The clone shares the node list and paths but keeps its own position from here on.
        var clone = new MenuEnumerator(_nodes, _paths) { _index = _index };
        ppenum = Marshal.GetComInterfaceForObject(clone, typeof(IEnumExplorerCommand));
        return ShellInterop.S_OK;
    }
}

/// <summary>
/// Converts a shell item array into file-system paths. Items that have no such path, or whose
/// lookup fails, are dropped, so the result can be shorter than the array or empty.
/// </summary>
internal static class ShellPaths
{
    public static string[] Read(IShellItemArray? itemArray)
    {
        if (itemArray is null) return Array.Empty<string>();
        if (itemArray.GetCount(out uint count) != 0 || count == 0) return Array.Empty<string>();
        var paths = new List<string>((int)count);
        for (uint i = 0; i < count; i++)
        {
            if (itemArray.GetItemAt(i, out var item) != 0 || item is null) continue;
            try
            {
                // Each item is released on every pass, and each returned string is freed even when
                // it turns out empty.
                if (item.GetDisplayName(ShellInterop.SigdnFileSysPath, out nint raw) != 0 || raw == nint.Zero)
                    continue;
                try
                {
                    var path = Marshal.PtrToStringUni(raw);
                    if (!string.IsNullOrEmpty(path)) paths.Add(path);
                }
                finally { Marshal.FreeCoTaskMem(raw); }
            }
            finally { Marshal.ReleaseComObject(item); }
        }
        return paths.ToArray();
    }
}
