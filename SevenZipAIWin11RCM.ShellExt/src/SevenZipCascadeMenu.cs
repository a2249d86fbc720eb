using System;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace SevenZipAIWin11RCM.ShellExt;

/// <summary>
/// COM converter that takes an inner IContextMenu and repackages its items as a single
/// cascading "7-Zip" submenu, so they occupy one slot in the parent menu.
/// The inner is 7-Zip's own handler (whatever CLSID the registry names for it, so 7-Zip
/// updates don't require a reinstall and an absent 7-Zip simply adds no item).
/// InvokeCommand/GetCommandString forward to the inner; the inner's command IDs already
/// sit inside our range because the inner is handed the real ID range.
/// </summary>
[ComVisible(true)]
[Guid(ClassId)]
[ClassInterface(ClassInterfaceType.None)]
public sealed class SevenZipCascadeMenu : IShellExtInit, IContextMenu
{
    public const string ClassId = "6F2B7C51-9E4A-4E3D-9C2B-5A7E1F0D3C48";

    private static readonly Guid SevenZipHandlerFallback = new("23170F69-40C1-278A-1000-000100020000"); // used only if the handler can't be resolved from the registry
    private static Guid? _sevenZipHandler;

    private IntPtr _pidlFolder;
    private IntPtr _dataObject;
    private IntPtr _hKeyProgId;
    private IContextMenu? _inner;

    public SevenZipCascadeMenu()
    {
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern IntPtr CreatePopupMenu();
    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool DestroyMenu(IntPtr hMenu);
    [DllImport("user32.dll", SetLastError = true)]
    private static extern IntPtr GetSubMenu(IntPtr hMenu, int nPos);
    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RemoveMenu(IntPtr hMenu, uint uPosition, uint uFlags);
    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool InsertMenu(IntPtr hMenu, uint uPosition, uint uFlags, nint uIDNewItem, string lpNewItem);
    [DllImport("shell32.dll")]
    private static extern IntPtr ILClone(IntPtr pidl);
    [DllImport("shell32.dll")]
    private static extern void ILFree(IntPtr pidl);
    [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
    private static extern int RegOpenKeyEx(IntPtr hKey, string? lpSubKey, int ulOptions, int samDesired, out IntPtr phkResult);
    [DllImport("advapi32.dll")]
    private static extern int RegCloseKey(IntPtr hKey);
    private const int KeyRead = 0x20019;
    private const uint MfByPosition = 0x00000400;
    private const uint MfPopup = 0x00000010;
    private const uint MfString = 0x00000000;
    private const string MenuTitle = "7-Zip";

    public int Initialize(nint pidlFolder, nint pDataObj, nint hKeyProgID)
    {
        // The host frees its folder ID list and closes its key once this call returns, so the
        // inner, which is initialized later, gets our own copies; the finalizer frees them.
        _pidlFolder = pidlFolder != nint.Zero ? ILClone(pidlFolder) : nint.Zero;
        _hKeyProgId = hKeyProgID != nint.Zero && RegOpenKeyEx(hKeyProgID, null, 0, KeyRead, out var key) == 0 ? key : nint.Zero;

        if (pDataObj != nint.Zero)
        {
            _dataObject = pDataObj;
            // The pointer outlives this call, so a reference is taken here; the finalizer releases
            // it.
            Marshal.AddRef(_dataObject);
        }

        return ShellInterop.S_OK;
    }

    public int QueryContextMenu(nint hMenu, uint indexMenu, int idCmdFirst, int idCmdLast, uint uFlags)
    {
        // Bit 1 is CMF_DEFAULTONLY, meaning the host wants only the default verb, so no submenu is
        // added. An inverted ID range leaves no IDs to hand out.
        if ((uFlags & 1) != 0 || hMenu == IntPtr.Zero || idCmdLast < idCmdFirst)
        {
            return ShellInterop.S_OK;
        }

        var inner = TryCreateInner();
        if (inner is null)
        {
            return ShellInterop.S_OK;
        }

        IntPtr newMenu = CreatePopupMenu();
        if (newMenu == IntPtr.Zero)
        {
            return ShellInterop.S_OK;
        }

        uint count;
        try
        {
            // The inner gets our whole ID range, so its command IDs come back through
            // InvokeCommand with no remapping.
            var result = inner.QueryContextMenu(newMenu, 0, idCmdFirst, idCmdLast, uFlags);
            if (result < 0)
            {
                DestroyMenu(newMenu);
                return result;
            }
            // On success the low word of the HRESULT is how many IDs were used. For example,
            // 0x00000005 means 5, and that count is passed on unchanged.
            count = (uint)(result & 0xFFFF);
        }
        catch (Exception)
        {
            DestroyMenu(newMenu);
            return ShellInterop.S_OK;
        }

        if (count == 0)
        {
            DestroyMenu(newMenu);
            return ShellInterop.S_OK;
        }

        // 7-Zip's QueryContextMenu returns a single popup item whose HMENU is the submenu
        // we want. Fold it: remove the wrapper item, then insert the inner popup as ours.
        var innerPopup = GetSubMenu(newMenu, 0);
        // If item 0 is not a popup, GetSubMenu returns zero and the whole new menu becomes our
        // submenu.
        if (innerPopup != IntPtr.Zero)
        {
            // RemoveMenu detaches the popup without destroying it, so destroying the wrapper
            // leaves innerPopup alive.
            RemoveMenu(newMenu, 0, MfByPosition);
            DestroyMenu(newMenu);
            newMenu = innerPopup;
        }

        if (!InsertMenu(hMenu, indexMenu, MfPopup | MfByPosition, newMenu, MenuTitle))
        {
            // The menu never got attached, so nothing else will free it.
            DestroyMenu(newMenu);
            return ShellInterop.S_OK;
        }

        // Once attached, the submenu belongs to the host menu, which destroys it with itself.
        return (int)count;
    }

    public int InvokeCommand(nint pici)
    {
        // _inner is set only when QueryContextMenu created it; before that there is nothing to
        // run.
        if (_inner is null)
        {
            return ShellInterop.E_FAIL;
        }
        return _inner.InvokeCommand(pici);
    }

    public int GetCommandString(int idCmd, uint uType, nint pReserved, nint pszName, int cchMax)
    {
        if (_inner is null)
        {
            return ShellInterop.E_NOTIMPL;
        }
        return _inner.GetCommandString(idCmd, uType, pReserved, pszName, cchMax);
    }

    /// <summary>
    /// Creates the inner once and reuses it. It is given the folder, data object and key the host
    /// passed to Initialize, and its Initialize result is ignored.
    /// </summary>
    private IContextMenu? TryCreateInner()
    {
        if (_inner is not null)
        {
            return _inner;
        }
        try
        {
            var type = Type.GetTypeFromCLSID(SevenZipHandlerClsid);
            if (type is null)
            {
                return null;
            }

            var instance = Activator.CreateInstance(type);
            if (instance is null)
            {
                return null;
            }

            if (instance is IShellExtInit init)
            {
                // This must come before QueryContextMenu, since the inner builds its items from
                // the selection.
                init.Initialize(_pidlFolder, _dataObject, _hKeyProgId);
            }

            if (instance is not IContextMenu inner)
            {
                return null;
            }

            _inner = inner;
            return inner;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Resolved once per process. The "*" scope is checked before Directory and Folder, and the
    /// first parseable CLSID wins. The fallback is cached too, so the registry is not read again in
    /// this process.
    /// </summary>
    private static Guid SevenZipHandlerClsid
    {
        get
        {
            if (_sevenZipHandler.HasValue)
            {
                return _sevenZipHandler.Value;
            }

            foreach (var scope in new[] { "*", "Directory", "Folder" })
            {
                var clsid = ReadHandlerClsid($"{scope}\\shellex\\ContextMenuHandlers\\7-Zip");
                if (clsid.HasValue)
                {
                    _sevenZipHandler = clsid.Value;
                    return clsid.Value;
                }
            }

            _sevenZipHandler = SevenZipHandlerFallback;
            return SevenZipHandlerFallback;
        }
    }

    private static Guid? ReadHandlerClsid(string path)
    {
        try
        {
            using var key = Registry.ClassesRoot.OpenSubKey(path);
            var raw = key?.GetValue(string.Empty) as string;
            if (string.IsNullOrWhiteSpace(raw))
            {
                return null;
            }

            // Braces are trimmed so both braced and bare forms parse; any other text gives null.
            return Guid.TryParse(raw.Trim().Trim('{', '}'), out var clsid) ? clsid : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Releases the reference and frees the copies taken in Initialize.
    /// </summary>
    ~SevenZipCascadeMenu()
    {
        ILFree(_pidlFolder);
        if (_hKeyProgId != IntPtr.Zero)
        {
            RegCloseKey(_hKeyProgId);
        }

        if (_dataObject != IntPtr.Zero)
        {
            Marshal.Release(_dataObject);
            _dataObject = IntPtr.Zero;
        }
    }
}
