/*
 * Loads 7-Zip's classic context-menu handler in-process, both to read its menu as a MenuNode tree
 * and later to run one of its commands. Open builds a MenuSession for a selection: it turns the
 * paths into shell IDs and a data object, creates the handler from its registered CLSID,
 * initializes it and lets it fill a new popup menu. ReadMenu walks that menu into nodes. Invoke
 * opens a fresh session for the same paths and sends a stored command offset, so the two calls
 * rely on 7-Zip producing the same menu for the same selection. Disposing a session frees the
 * native resources it holds.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace SevenZipAIWin11RCM.ShellExt;

/// <summary>
/// 读取《当前 7-Zip 版本》对这一次右键的菜单定义，调用它的《回调》时也完全由
/// 7-Zip 自己这一侧重建上下文并执行命令。
/// </summary>
internal static class SevenZipMenuBridge
{
    /// <summary>
    /// An empty selection, or any failure inside Open, yields an empty list.
    /// </summary>
    public static List<MenuNode> ReadMenu(IReadOnlyList<string> paths)
    {
        var nodes = new List<MenuNode>();
        if (paths.Count == 0) return nodes;
        using var session = Open(paths);
        if (session is null) return nodes;

        nint menu = session.Menu;
        // When the handler's first item is a cascading submenu, that submenu's items are read
        // instead of the top level, so the wrapping cascade entry does not itself become a node.
        nint submenu = GetSubMenu(menu, 0);
        return ReadItems(submenu != nint.Zero ? submenu : menu);
    }

    public static bool Invoke(IReadOnlyList<string> paths, int id)
    {
        using var session = Open(paths);
        if (session?.ContextMenu is null) return false;

        var context = session.ContextMenu;
        // The command offset goes into lpVerb as a plain number, which is the integer form of a
        // verb. No window handle, parameters or directory are passed.
        var info = new CMINVOKECOMMANDINFO
        {
            cbSize = Marshal.SizeOf<CMINVOKECOMMANDINFO>(),
            fMask = 0,
            hwnd = nint.Zero,
            lpVerb = id,
            lpParameters = nint.Zero,
            lpDirectory = nint.Zero,
            nShow = 1,
            dwHotKey = 0,
            hIcon = nint.Zero,
        };
        // InvokeCommand takes a raw pointer, so the struct is copied into unmanaged memory of
        // cbSize bytes and freed whatever the call returns. Any non-negative HRESULT counts as
        // success.
        var ptr = Marshal.AllocHGlobal(info.cbSize);
        try
        {
            Marshal.StructureToPtr(info, ptr, false);
            return context.InvokeCommand(ptr) >= 0;
        }
        finally { Marshal.FreeHGlobal(ptr); }
    }

    /// <summary>
    /// Recursively turns a native menu into nodes. Items that GetMenuItemInfo cannot read are
    /// skipped, as are items whose text is blank.
    /// </summary>
    private static List<MenuNode> ReadItems(nint menu)
    {
        var nodes = new List<MenuNode>();
        int count = GetMenuItemCount(menu);
        // One buffer serves every item at this menu level. 1024 bytes hold 512 UTF-16 characters,
        // and cch = 511 leaves room for the terminator.
        var buffer = Marshal.AllocHGlobal(1024);
        try
        {
            for (int i = 0; i < count; i++)
            {
                // The struct is rebuilt on each pass because GetMenuItemInfo writes the actual
                // text length back into cch, which would otherwise shrink the buffer size given
                // for the next item.
                var info = new MENUITEMINFO
                {
                    cbSize = Marshal.SizeOf<MENUITEMINFO>(),
                    fMask = 0x2 | 0x4 | 0x40 | 0x100,
                    dwTypeData = buffer,
                    cch = 511,
                };
                if (!GetMenuItemInfo(menu, (uint)i, true, ref info)) continue;
                var text = Marshal.PtrToStringUni(buffer) ?? string.Empty;
                if (string.IsNullOrWhiteSpace(text)) continue;

                var submenu = GetSubMenu(menu, i);
                // For example, an item with wID 12 becomes Id 11, which is the offset Invoke later
                // passes back.
                var children = submenu != nint.Zero ? ReadItems(submenu) : new List<MenuNode>();
                // QueryContextMenu 以 idCmdFirst = 1 填充菜单，命令偏移 = wID - 1
                nodes.Add(new MenuNode(text, (int)info.wID - 1, children));
            }
        }
        finally { Marshal.FreeHGlobal(buffer); }
        return nodes;
    }

    [DllImport("shell32.dll", EntryPoint = "SHParseDisplayName", CharSet = CharSet.Unicode)]
    private static extern int SHParseDisplayName(string name, nint bindCtx, out nint pidl, uint sfgaoIn, out uint sfgaoOut);

    [DllImport("shell32.dll", EntryPoint = "SHBindToParent")]
    private static extern int SHBindToParent(nint pidl, ref Guid riid, out nint ppv, out nint ppidlLast);

    [DllImport("user32.dll", EntryPoint = "CreatePopupMenu")]
    private static extern nint CreatePopupMenu();

    [DllImport("user32.dll", EntryPoint = "DestroyMenu")]
    private static extern bool DestroyMenu(nint hMenu);

    [DllImport("user32.dll", EntryPoint = "GetSubMenu")]
    private static extern nint GetSubMenu(nint hMenu, int nPos);

    [DllImport("user32.dll", EntryPoint = "GetMenuItemCount")]
    private static extern int GetMenuItemCount(nint hMenu);

    [DllImport("user32.dll", EntryPoint = "GetMenuItemInfoW", CharSet = CharSet.Unicode)]
    private static extern bool GetMenuItemInfo(nint hMenu, uint item, bool byPosition, ref MENUITEMINFO info);

    private static readonly Guid IidShellFolder = new("000214E6-0000-0000-C000-000000000046");
    private static readonly Guid IidDataObject = new("0000010E-0000-0000-C000-000000000046");
    private static readonly Guid SevenZipHandlerFallback = new("23170F69-40C1-278A-1000-000100020000");

    private static MenuSession? Open(IReadOnlyList<string> paths)
    {
        if (paths.Count == 0) return null;
        // If the first path is a directory it is used itself; otherwise its parent directory is
        // used. This folder's ID is needed only for IShellExtInit.Initialize.
        var folder = Directory.Exists(paths[0]) ? paths[0] : Path.GetDirectoryName(paths[0]);
        if (string.IsNullOrEmpty(folder)) return null;

        var session = new MenuSession();
        try
        {
            if (SHParseDisplayName(folder, nint.Zero, out var folderPidl, 0, out _) != 0)
            {
                session.Dispose(); return null;
            }
            // Storing the ID in the session right away means every later early return frees it
            // through Dispose.
            session.FolderPidl = folderPidl;

            var pidls = new List<nint>();
            var children = new List<nint>();
            IShellFolder? parent = null;
            nint parentUnknown = nint.Zero;
            try
            {
                foreach (var path in paths)
                {
                    // Paths that fail to parse are skipped, so the selection handed to 7-Zip can
                    // be smaller than paths.
                    if (SHParseDisplayName(path, nint.Zero, out var pidl, 0, out _) != 0) continue;
                    pidls.Add(pidl);

                    var iid = IidShellFolder;
                    if (SHBindToParent(pidl, ref iid, out var folderIface, out var child) == 0)
                    {
                        // Only the first parent folder is kept and later asked for the data
                        // object. Parent folders from later bindings are released at once, but
                        // their child IDs still go into the same list.
                        if (parent is null)
                        {
                            parent = (IShellFolder)Marshal.GetObjectForIUnknown(folderIface);
                            parentUnknown = folderIface;
                        }
                        else Marshal.Release(folderIface);
                        children.Add(child);
                    }
                }

                if (parent is null || children.Count == 0) { session.Dispose(); return null; }

                // The child IDs point into the full pidls. That is why the pidls are freed only in
                // the outer finally, after GetUIObjectOf has built the data object.
                var pidlArray = Marshal.AllocHGlobal(nint.Size * children.Count);
                for (int i = 0; i < children.Count; i++)
                    Marshal.WriteIntPtr(pidlArray, i * nint.Size, children[i]);
                try
                {
                    var iid = IidDataObject;
                    if (parent.GetUIObjectOf(nint.Zero, (uint)children.Count, pidlArray, ref iid, nint.Zero, out var dataObject) != 0)
                    {
                        session.Dispose(); return null;
                    }
                    session.DataObject = dataObject;
                }
                finally { Marshal.FreeHGlobal(pidlArray); }
            }
            finally
            {
                if (parentUnknown != nint.Zero) Marshal.Release(parentUnknown);
                foreach (var pidl in pidls) Marshal.FreeCoTaskMem(pidl);
            }

            // The handler is created through COM from the CLSID found in the registry, and it must
            // expose both IShellExtInit and IContextMenu.
            var type = Type.GetTypeFromCLSID(SevenZipHandlerClsid);
            if (type is null) { session.Dispose(); return null; }
            var extObject = Activator.CreateInstance(type);
            var init = extObject as IShellExtInit;
            var context = extObject as IContextMenu;
            if (init is null || context is null) { session.Dispose(); return null; }
            init.Initialize(folderPidl, session.DataObject, nint.Zero);

            var menu = CreatePopupMenu();
            if (menu == nint.Zero) { session.Dispose(); return null; }
            session.Menu = menu;
            session.ContextMenu = context;
            // idCmdFirst 1 and idCmdLast 0x7FFF bound the IDs the handler may assign; ReadItems
            // subtracts the 1 back out.
            context.QueryContextMenu(menu, 0, 1, 0x7FFF, 0);
            return session;
        }
        catch (Exception ex)
        {
            // Any failure is traced and the partly built session disposed, so callers only ever
            // see null.
            System.Diagnostics.Trace.WriteLine("7zAIWin11RCM: 构建 7-Zip 菜单失败 - " + ex);
            session.Dispose();
            return null;
        }
    }

    /// <summary>
    /// Reads the default value of the 7-Zip handler key under *, Directory and Folder, in that
    /// order. The first value that parses as a GUID, with or without braces, wins; a read error
    /// moves on to the next root. If nothing parses, the built-in fallback CLSID is returned.
    /// </summary>
    private static Guid SevenZipHandlerClsid
    {
        get
        {
            foreach (var root in new[] { "*", "Directory", "Folder" })
            {
                try
                {
                    using var key = Registry.ClassesRoot.OpenSubKey($@"{root}\shellex\ContextMenuHandlers\7-Zip");
                    if (key?.GetValue(null) is string raw
                        && Guid.TryParse(raw.Trim().Trim('{', '}'), out var clsid))
                        return clsid;
                }
                catch (Exception) { }
            }
            return SevenZipHandlerFallback;
        }
    }

    /// <summary>
    /// Owns the native pieces of one open menu: the folder ID allocated by SHParseDisplayName, one
    /// reference on the data object, and the popup menu. Dispose frees each one and zeroes its
    /// field, so a second call does nothing more.
    /// </summary>
    private sealed class MenuSession : IDisposable
    {
        public nint FolderPidl { get; set; }
        public nint DataObject { get; set; }
        public nint Menu { get; set; }
        public IContextMenu? ContextMenu { get; set; }

        public void Dispose()
        {
            if (Menu != nint.Zero) { DestroyMenu(Menu); Menu = nint.Zero; }
            if (DataObject != nint.Zero) { Marshal.Release(DataObject); DataObject = nint.Zero; }
            if (FolderPidl != nint.Zero) { Marshal.FreeCoTaskMem(FolderPidl); FolderPidl = nint.Zero; }
        }
    }

    /// <summary>
    /// The field order and sizes must match the native structure, because cbSize is taken from this
    /// managed layout and the struct is copied as is into unmanaged memory.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct CMINVOKECOMMANDINFO
    {
        public int cbSize;
        public uint fMask;
        public nint hwnd;
        public nint lpVerb;
        public nint lpParameters;
        public nint lpDirectory;
        public int nShow;
        public uint dwHotKey;
        public nint hIcon;
    }

    /// <summary>
    /// hbmpItem is included so that cbSize covers the full native structure that GetMenuItemInfoW
    /// expects.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct MENUITEMINFO
    {
        public int cbSize;
        public uint fMask;
        public uint fType;
        public uint fState;
        public uint wID;
        public nint hSubMenu;
        public nint hbmpChecked;
        public nint hbmpUnchecked;
        public nint dwItemData;
        public nint dwTypeData;
        public uint cch;
        public nint hbmpItem;
    }
}
