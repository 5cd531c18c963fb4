/*
 * Lets managed code read an event's type, extended type, status and value from a raw Media
 * Foundation event pointer.
 */
using System.Runtime.InteropServices;

namespace AlvaTo.ScreenShare.Worker.Encoding.MediaFoundation;

[ComImport]
[Guid("DF598932-F10C-4E39-BBA2-C308F101DAA3")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IMFMediaEvent
{
    // IMFMediaEvent derives from IMFAttributes: its 30 methods come first in the native vtable.
    // They are declared only to hold those slots and are never called here.
    void GetItem();
    void GetItemType();
    void CompareItem();
    void Compare();
    void GetUINT32();
    void GetUINT64();
    void GetDouble();
    void GetGUID();
    void GetStringLength();
    void GetString();
    void GetAllocatedString();
    void GetBlobSize();
    void GetBlob();
    void GetAllocatedBlob();
    void GetUnknown();
    void SetItem();
    void DeleteItem();
    void DeleteAllItems();
    void SetUINT32();
    void SetUINT64();
    void SetDouble();
    void SetGUID();
    void SetString();
    void SetBlob();
    void SetUnknown();
    void LockStore();
    void UnlockStore();
    void GetCount();
    void GetItemByIndex();
    void CopyAllItems();

    /// <summary>
    /// COM binds by slot, not name; the underscore keeps this apart from object.GetType.
    /// </summary>
    [PreserveSig]
    int GetType_(out uint pmet);

    [PreserveSig]
    int GetExtendedType(out Guid pguidExtendedType);

    /// <summary>
    /// phrStatus is the HRESULT carried by the event, separate from this call's own return code.
    /// </summary>
    [PreserveSig]
    int GetStatus(out int phrStatus);

    /// <summary>
    /// Writes into caller-supplied PROPVARIANT memory passed as a raw pointer.
    /// </summary>
    [PreserveSig]
    int GetValue(nint pvValue);

    [PreserveSig]
    int SetValue(nint pvValue);
}
