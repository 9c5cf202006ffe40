/*
 * Declares source-generated COM bindings for the Windows IPersist and IPersistFile interfaces, so
 * managed code can load or save a COM object's state through a file path.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.Marshalling;

namespace InsurgenceInstaller.Windows.Interop;

[GeneratedComInterface]
[Guid("0000010C-0000-0000-C000-000000000046")]
public partial interface IPersist
{
    void GetClassID(out Guid pClassID);
}

[GeneratedComInterface]
[Guid("0000010B-0000-0000-C000-000000000046")]
public partial interface IPersistFile : IPersist
{
    /// <summary>
    /// PreserveSig hands back the raw HRESULT, so a caller can tell S_OK (0) from S_FALSE (1)
    /// rather than seeing both as plain success.
    /// </summary>
    [PreserveSig]
    int IsDirty();
    void Load([MarshalAs(UnmanagedType.LPWStr)] string pszFileName, uint dwMode);
    void Save([MarshalAs(UnmanagedType.LPWStr)] string? pszFileName, [MarshalAs(UnmanagedType.Bool)] bool fRemember);
    void SaveCompleted([MarshalAs(UnmanagedType.LPWStr)] string? pszFileName);
}
