/*
 * Declares a source-generated COM binding for the Windows shell link interface, which reads and
 * writes a shortcut's target, arguments, working directory, description, hotkey and icon; the
 * generator assigns vtable slots in declaration order, so the method order must match the native
 * interface.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.Marshalling;

namespace InsurgenceInstaller.Windows.Interop;

[GeneratedComInterface]
[Guid("000214F9-0000-0000-C000-000000000046")]
public partial interface IShellLinkW
{
    /// <summary>
    /// Getters write into a caller-allocated buffer of cch UTF-16 characters passed as a raw
    /// pointer, and return the HRESULT instead of throwing on failure.
    /// </summary>
    [PreserveSig]
    int GetPath(nint pszFile, int cch, nint pfd, uint fFlags);
    void GetIDList(out IntPtr ppidl);
    [PreserveSig]
    int SetIDList(nint pidl);
    [PreserveSig]
    int GetDescription(nint pszName, int cch);
    void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string pszName);
    [PreserveSig]
    int GetWorkingDirectory(nint pszDir, int cch);
    void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string pszDir);
    [PreserveSig]
    int GetArguments(nint pszArgs, int cch);
    void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string pszArgs);
    void GetHotkey(out ushort pwHotkey);
    void SetHotkey(ushort wHotkey);
    void GetShowCmd(out int piShowCmd);
    void SetShowCmd(int iShowCmd);
    void GetIconLocation(nint pszIconPath, int cch, out int piIcon);
    void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string pszIconPath, int iIcon);
    [PreserveSig]
    int SetRelativePath(nint pszPathRel, uint dwReserved);
    [PreserveSig]
    int Resolve(nint hwnd, uint fFlags);
    void SetPath([MarshalAs(UnmanagedType.LPWStr)] string pszFile);
}
