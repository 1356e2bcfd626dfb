/*
 * Declares Windows Media Foundation COM interfaces for the COM source generator, which builds
 * managed wrappers that call through each native object's vtable. Each method maps to a fixed slot
 * by its position after the IUnknown slots, so adding, removing or reordering a declaration sends
 * every later call to the wrong native function. Every method is PreserveSig, so a failure comes
 * back as an int HRESULT for the caller to check instead of being thrown. Pointers travel as raw
 * nint values, so the caller handles their lifetime and reference counts.
 */
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.Marshalling;

namespace Calrenia.DN.Audio.Readers;

[GeneratedComInterface(StringMarshalling = StringMarshalling.Utf16)]
[Guid("2cd2d921-c447-44a7-a13c-4adabfc247e3")]
internal partial interface IMFAttributes
{
    /// <summary>
    /// value is a raw pointer to a PROPVARIANT supplied by the caller, and nothing here marshals or
    /// clears it.
    /// </summary>
    [PreserveSig] int GetItem(in Guid key, nint value);
    [PreserveSig] int GetItemType(in Guid key, out int type);
    [PreserveSig] int CompareItem(in Guid key, nint value, out int result);
    [PreserveSig] int Compare(nint theirs, int matchType, out int result);
    [PreserveSig] int GetUINT32(in Guid key, out int value);
    [PreserveSig] int GetUINT64(in Guid key, out long value);
    [PreserveSig] int GetDouble(in Guid key, out double value);
    [PreserveSig] int GetGUID(in Guid key, out Guid value);
    [PreserveSig] int GetStringLength(in Guid key, out int length);
    /// <summary>
    /// size counts UTF-16 characters including the terminator, while GetStringLength reports the
    /// length without it.
    /// </summary>
    [PreserveSig] int GetString(in Guid key, nint value, int size, out int length);
    /// <summary>
    /// The returned string memory is allocated natively and must be freed with CoTaskMemFree by the
    /// caller, as must the blob from GetAllocatedBlob.
    /// </summary>
    [PreserveSig] int GetAllocatedString(in Guid key, out nint value, out int length);
    [PreserveSig] int GetBlobSize(in Guid key, out int size);
    [PreserveSig] int GetBlob(in Guid key, nint buffer, int size, out int blobSize);
    [PreserveSig] int GetAllocatedBlob(in Guid key, out nint buffer, out int size);
    [PreserveSig] int GetUnknown(in Guid key, in Guid iid, out nint value);
    [PreserveSig] int SetItem(in Guid key, nint value);
    [PreserveSig] int DeleteItem(in Guid key);
    [PreserveSig] int DeleteAllItems();
    [PreserveSig] int SetUINT32(in Guid key, int value);
    [PreserveSig] int SetUINT64(in Guid key, long value);
    [PreserveSig] int SetDouble(in Guid key, double value);
    [PreserveSig] int SetGUID(in Guid key, in Guid value);
    /// <summary>
    /// SetString is the only string parameter here, which is why just this interface declares
    /// UTF-16 string marshalling.
    /// </summary>
    [PreserveSig] int SetString(in Guid key, string value);
    [PreserveSig] int SetBlob(in Guid key, nint buffer, int size);
    [PreserveSig] int SetUnknown(in Guid key, nint value);
    /// <summary>
    /// Each LockStore call must be balanced by UnlockStore.
    /// </summary>
    [PreserveSig] int LockStore();
    [PreserveSig] int UnlockStore();
    [PreserveSig] int GetCount(out int count);
    /// <summary>
    /// index runs from 0 to the GetCount result minus one.
    /// </summary>
    [PreserveSig] int GetItemByIndex(int index, out Guid key, nint value);
    [PreserveSig] int CopyAllItems(nint destination);
}

[GeneratedComInterface]
[Guid("ad4c1b00-4bf7-422f-9175-756693d9130d")]
internal partial interface IMFByteStream
{
    [PreserveSig] int GetCapabilities(out int capabilities);
    [PreserveSig] int GetLength(out long length);
    [PreserveSig] int SetLength(long length);
    [PreserveSig] int GetCurrentPosition(out long position);
    [PreserveSig] int SetCurrentPosition(long position);
    [PreserveSig] int IsEndOfStream(out int endOfStream);
    /// <summary>
    /// count and read are in bytes, and read is 0 at the end of the stream.
    /// </summary>
    [PreserveSig] int Read(nint buffer, int count, out int read);
    [PreserveSig] int BeginRead(nint buffer, int count, nint callback, nint state);
    [PreserveSig] int EndRead(nint result, out int read);
    [PreserveSig] int Write(nint buffer, int count, out int written);
    [PreserveSig] int BeginWrite(nint buffer, int count, nint callback, nint state);
    [PreserveSig] int EndWrite(nint result, out int written);
    [PreserveSig] int Seek(int origin, long offset, int flags, out long position);
    [PreserveSig] int Flush();
    [PreserveSig] int Close();
}

[GeneratedComInterface]
[Guid("70ae66f2-c809-4e4f-8915-bdcb406b7993")]
internal partial interface IMFSourceReader
{
    [PreserveSig] int GetStreamSelection(int streamIndex, out int selected);
    [PreserveSig] int SetStreamSelection(int streamIndex, int selected);
    [PreserveSig] int GetNativeMediaType(int streamIndex, int mediaTypeIndex, out nint mediaType);
    [PreserveSig] int GetCurrentMediaType(int streamIndex, out nint mediaType);
    [PreserveSig] int SetCurrentMediaType(int streamIndex, nint reserved, nint mediaType);
    [PreserveSig] int SetCurrentPosition(in Guid timeFormat, nint position);
    /// <summary>
    /// sample can come back as zero even when the call succeeds, so check streamFlags before using
    /// it.
    /// </summary>
    [PreserveSig] int ReadSample(int streamIndex, int controlFlags, out int actualStreamIndex, out int streamFlags, out long timestamp, out nint sample);
    [PreserveSig] int Flush(int streamIndex);
    [PreserveSig] int GetServiceForStream(int streamIndex, in Guid service, in Guid iid, out nint value);
    [PreserveSig] int GetPresentationAttribute(int streamIndex, in Guid attribute, nint value);
}

[GeneratedComInterface]
[Guid("045fa593-8799-42b8-bc8d-8968c6453507")]
internal partial interface IMFMediaBuffer
{
    /// <summary>
    /// The pointer is valid only until the matching Unlock; maxLength is the capacity and
    /// currentLength is the number of valid bytes.
    /// </summary>
    [PreserveSig] int Lock(out nint buffer, out int maxLength, out int currentLength);
    [PreserveSig] int Unlock();
    [PreserveSig] int GetCurrentLength(out int length);
    [PreserveSig] int SetCurrentLength(int length);
    [PreserveSig] int GetMaxLength(out int length);
}

[GeneratedComInterface]
[Guid("ac6b7889-0740-4d51-8619-905994a55cc6")]
internal partial interface IMFAsyncResult
{
    [PreserveSig] int GetState(out nint state);
    /// <summary>
    /// Returns the HRESULT of the finished asynchronous operation, not of this call.
    /// </summary>
    [PreserveSig] int GetStatus();
    [PreserveSig] int SetStatus(int status);
    [PreserveSig] int GetObject(out nint value);
    /// <summary>
    /// Returns the state pointer directly without adding a reference, so the caller must not
    /// release it.
    /// </summary>
    [PreserveSig] nint GetStateNoAddRef();
}
