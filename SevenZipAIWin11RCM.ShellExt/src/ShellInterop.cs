/*
 * Declares the HRESULT codes, Explorer command flags and COM interfaces that the shell extension
 * implements or calls. The interface vtables are declared by hand. Every method is marked
 * PreserveSig, so a failure comes back as a negative int instead of an exception.
 * SevenZipCascadeMenu implements IShellExtInit and IContextMenu and also calls both on the inner
 * handler, forwarding its results unchanged. IExplorerCommand is declared for managed
 * implementation; the remaining interfaces are imports for calling into the shell.
 */
using System;
using System.Runtime.InteropServices;

namespace SevenZipAIWin11RCM.ShellExt;

/// <summary>
/// Hand-declared shell constants and COM interfaces, covering only the ABI vtables
/// the extension uses.
/// </summary>
internal static class ShellInterop
{
    /// <summary>
    /// Passed as sigdnName to IShellItem.GetDisplayName to ask for the item's file system path.
    /// </summary>
    public const uint SigdnFileSysPath = 0x80058000;
    /// <summary>
    /// Success codes are zero or positive, which is why the cascade menu treats only a result below
    /// zero from the inner QueryContextMenu as failure.
    /// </summary>
    public const int S_OK = 0;
    public const int S_FALSE = 1;
    public const int E_NOTIMPL = unchecked((int)0x80004001);
    public const int E_FAIL = unchecked((int)0x80004005);
    public const int E_INVALIDARG = unchecked((int)0x80070057);
    /// <summary>
    /// Values a GetState implementation writes to pCmdState to show the command as enabled, greyed
    /// out or absent.
    /// </summary>
    public const int EcsEnabled = 0;
    public const int EcsDisabled = 1;
    public const int EcsHidden = 2;
    /// <summary>
    /// Values for GetFlags. EcfHasSubCommands makes Explorer call EnumSubCommands and show the
    /// command as a submenu.
    /// </summary>
    public const int EcfDefault = 0;
    public const int EcfHasSubCommands = 1;
}

/// <summary>
/// Explorer calls Initialize before QueryContextMenu. The cascade menu repeats that order on the
/// inner handler, passing its own copies of the arguments.
/// </summary>
[Guid("000214E8-0000-0000-C000-000000000046")]
[ComImport]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IShellExtInit
{
    [PreserveSig]
    int Initialize(nint pidlFolder, nint pDataObj, nint hKeyProgID);
}

/// <summary>
/// The low 16 bits of a successful QueryContextMenu result hold the number of command IDs used. For
/// example, a result of 5 means IDs idCmdFirst through idCmdFirst+4 were taken, and the cascade
/// menu masks with 0xFFFF to read it.
/// </summary>
[Guid("000214E4-0000-0000-C000-000000000046")]
[ComImport]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IContextMenu
{
    [PreserveSig]
    int QueryContextMenu(nint hMenu, uint indexMenu, int idCmdFirst, int idCmdLast, uint uFlags);

    [PreserveSig]
    int InvokeCommand(nint pici);

    [PreserveSig]
    int GetCommandString(int idCmd, uint uType, nint pReserved, nint pszName, int cchMax);
}

/// <summary>
/// COM calls go by vtable slot, so all methods are declared in native order even if only some are
/// called. Omitting or reordering one would shift every later slot.
/// </summary>
[Guid("000214E6-0000-0000-C000-000000000046")]
[ComImport]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IShellFolder
{
    [PreserveSig]
    int ParseDisplayName(nint hwnd, nint pbc, [MarshalAs(UnmanagedType.LPWStr)] string pszDisplayName, ref uint pchEaten, out nint ppidl, ref uint pdwAttributes);

    [PreserveSig]
    int EnumObjects(nint hwnd, uint grfFlags, out nint ppenumIDList);

    [PreserveSig]
    int BindToObject(nint pidl, nint pbc, ref Guid riid, out nint ppv);

    [PreserveSig]
    int BindToStorage(nint pidl, nint pbc, ref Guid riid, out nint ppv);

    [PreserveSig]
    int CompareIDs(nint lParam, nint pidl1, nint pidl2);

    [PreserveSig]
    int CreateViewObject(nint hwndOwner, ref Guid riid, out nint ppv);

    [PreserveSig]
    int GetAttributesOf(uint cidl, nint apidl, ref uint rgfInOut);

    [PreserveSig]
    int GetUIObjectOf(nint hwndOwner, uint cidl, nint apidl, ref Guid riid, nint rgfReserved, out nint ppv);

    [PreserveSig]
    int GetDisplayNameOf(nint pidl, uint uFlags, nint lpName);

    [PreserveSig]
    int SetNameOf(nint hwnd, nint pidl, [MarshalAs(UnmanagedType.LPWStr)] string pszName, uint uFlags, out nint ppidlOut);
}

/// <summary>
/// GetDisplayName returns a COM-allocated string that the caller frees with Marshal.FreeCoTaskMem.
/// </summary>
[Guid("43826D1E-E718-42EE-BC55-A1E261C37BFE")]
[ComImport]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IShellItem
{
    [PreserveSig]
    int BindToHandler(nint pbc, ref Guid bhid, ref Guid riid, out nint ppv);

    [PreserveSig]
    int GetParent(out IShellItem ppsi);

    [PreserveSig]
    int GetDisplayName(uint sigdnName, out nint ppszName);

    [PreserveSig]
    int GetAttributes(uint sfgaoMask, out uint psfgaoAttribs);

    [PreserveSig]
    int Compare(IShellItem psi, uint hint, out int piOrder);
}

/// <summary>
/// Items are read by calling GetCount and then GetItemAt for each index from 0 to count minus one.
/// </summary>
[Guid("B63EA76D-1F85-456F-A19C-48159EFA858B")]
[ComImport]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IShellItemArray
{
    [PreserveSig]
    int BindToHandler(nint pbc, ref Guid bhid, ref Guid riid, out nint ppv);

    [PreserveSig]
    int GetPropertyStore(int flags, ref Guid riid, out nint ppv);

    [PreserveSig]
    int GetPropertyDescriptionList(nint keyType, ref Guid riid, out nint ppv);

    [PreserveSig]
    int GetAttributes(int attribFlags, int sfgaoMask, out int psfgaoAttribs);

    [PreserveSig]
    int GetCount(out uint pdwNumItems);

    [PreserveSig]
    int GetItemAt(uint dwIndex, out IShellItem ppsi);

    [PreserveSig]
    int EnumItems(out nint ppenumShellItems);
}

/// <summary>
/// Not ComImport: managed classes implement this interface for Explorer to call. Strings returned
/// through the out pointers must be COM-allocated, because the caller frees them.
/// </summary>
[Guid("A08CE4D0-FA25-44AB-B57C-C7B1C323E0B9")]
[ComVisible(true)]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IExplorerCommand
{
    [return: MarshalAs(UnmanagedType.Error)]
    [PreserveSig]
    int GetTitle(IShellItemArray psiItemArray, out nint ppszName);

    [return: MarshalAs(UnmanagedType.Error)]
    [PreserveSig]
    int GetIcon(IShellItemArray psiItemArray, out nint ppszIcon);

    [return: MarshalAs(UnmanagedType.Error)]
    [PreserveSig]
    int GetToolTip(IShellItemArray psiItemArray, out nint ppszInfotip);

    [return: MarshalAs(UnmanagedType.Error)]
    [PreserveSig]
    int GetCanonicalName(out Guid pguidCommandName);

    [return: MarshalAs(UnmanagedType.Error)]
    [PreserveSig]
    int GetState(IShellItemArray psiItemArray, int fOkToBeSlow, out int pCmdState);

    [return: MarshalAs(UnmanagedType.Error)]
    [PreserveSig]
    int Invoke(IShellItemArray psiItemArray, nint pbc);

    [return: MarshalAs(UnmanagedType.Error)]
    [PreserveSig]
    int GetFlags(out int pFlags);

    [return: MarshalAs(UnmanagedType.Error)]
    [PreserveSig]
    int EnumSubCommands(out nint ppEnum);
}

/// <summary>
/// As with other COM enumerators, Next returns S_FALSE when it fetches fewer than celt items, and
/// pCeltFetched gives the actual number.
/// </summary>
[Guid("A88826F8-186F-4987-AADE-EA0CEF8FBFE8")]
[ComImport]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IEnumExplorerCommand
{
    [return: MarshalAs(UnmanagedType.Error)]
    [PreserveSig]
    int Next(uint celt, out IExplorerCommand pUICommand, out uint pCeltFetched);

    [return: MarshalAs(UnmanagedType.Error)]
    [PreserveSig]
    int Skip(uint celt);

    [return: MarshalAs(UnmanagedType.Error)]
    [PreserveSig]
    int Reset();

    [return: MarshalAs(UnmanagedType.Error)]
    [PreserveSig]
    int Clone(out nint ppenum);
}
