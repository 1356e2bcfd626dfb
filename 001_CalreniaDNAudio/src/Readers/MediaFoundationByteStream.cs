/*
 * Presents a .NET Stream to Media Foundation as a read-only, seekable byte stream. Every access to
 * the stream goes through Use, which holds the lock, answers MF_E_SHUTDOWN once Detach has cleared
 * the stream, and turns IO, not-supported, disposed and argument exceptions into failing HRESULTs.
 * Asynchronous reads are done synchronously. BeginRead reads, stores the count in _pending under
 * the async result pointer, then invokes the callback, and EndRead removes and returns that count.
 * Writing and setting the length return E_NOTIMPL, and Close reports success without touching the
 * stream.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.Marshalling;
using System.Threading;

namespace Calrenia.DN.Audio.Readers;

/// <summary>
/// Read-only, seekable IMFByteStream over the file stream that Media Foundation's source reader
/// reads. After <see cref="Detach"/> no call touches the stream.
/// </summary>
[GeneratedComClass]
internal sealed unsafe partial class MediaFoundationByteStream : IMFByteStream {

    private const int E_FAIL = unchecked((int)0x80004005);
    private const int E_NOTIMPL = unchecked((int)0x80004001);
    private const int E_INVALIDARG = unchecked((int)0x80070057);
    private const int MF_E_SHUTDOWN = unchecked((int)0xC00D3E85);
    private const int MFBYTESTREAM_IS_READABLE = 0x1;
    private const int MFBYTESTREAM_IS_SEEKABLE = 0x4;

    /// <summary>
    /// Detach and Use share this lock, so Detach waits for a running call to finish and no call
    /// starts on the stream after it.
    /// </summary>
    private readonly Lock _gate = new();
    /// <summary>
    /// Guarded by its own lock, not _gate; an entry lives from BeginRead until the matching EndRead
    /// removes it.
    /// </summary>
    private readonly Dictionary<nint, int> _pending = [];   // counts read, by async result
    private Stream? _stream;

    public MediaFoundationByteStream(Stream stream) {
        _stream = stream;
    }

    /// <summary>From now on every call answers MF_E_SHUTDOWN instead of touching the stream.</summary>
    public void Detach() {
        using var _ = _gate.EnterScope();
        _stream = null;
    }

    public int GetCapabilities(out int capabilities) {
        // Reported as constants, so they are unchanged even after Detach.
        capabilities = MFBYTESTREAM_IS_READABLE | MFBYTESTREAM_IS_SEEKABLE;
        return 0;
    }

    public int GetLength(out long length) {
        long value = 0;
        // On failure the captured value stays 0, so the out value is 0 alongside the failing
        // HRESULT.
        var hr = Use(stream => value = stream.Length);
        length = value;
        return hr;
    }

    public int SetLength(long length) => E_NOTIMPL;

    public int GetCurrentPosition(out long position) {
        long value = 0;
        var hr = Use(stream => value = stream.Position);
        position = value;
        return hr;
    }

    /// <summary>
    /// A negative position is refused before the stream is touched.
    /// </summary>
    public int SetCurrentPosition(long position)
        => position < 0 ? E_INVALIDARG : Use(stream => stream.Position = position);

    public int IsEndOfStream(out int endOfStream) {
        var value = 0;
        // Reports 1 when the position is at or past the length, for example position 500 with
        // length 500.
        var hr = Use(stream => value = stream.Position >= stream.Length ? 1 : 0);
        endOfStream = value;
        return hr;
    }

    public int Read(nint buffer, int count, out int read) {
        var value = 0;
        // ReadAtLeast keeps reading until count bytes arrive or the stream ends, so fewer than
        // count only means the end; asking 4096 with 1000 left gives 1000. A negative count makes
        // the Span constructor throw an ArgumentException, which Use turns into an HRESULT.
        var hr = Use(stream => value = stream.ReadAtLeast(new Span<byte>((void*)buffer, count), count, throwOnEndOfStream: false));
        read = value;
        return hr;
    }

    /// <summary>
    /// Reads at once, then completes through an async result handed to the callback; EndRead
    /// gives the count for that result.
    /// </summary>
    public int BeginRead(nint buffer, int count, nint callback, nint state) {
        // A failed read returns here, before any async result exists, so the callback is never
        // invoked.
        var hr = Read(buffer, count, out var read);
        if(hr < 0) {
            return hr;
        }
        hr = MediaFoundationInterop.MFCreateAsyncResult(IntPtr.Zero, callback, state, out var result);
        if(hr < 0) {
            return hr;
        }
        // The count is stored before the callback is invoked, so EndRead called from that callback
        // finds it.
        lock(_pending) {
            _pending[result] = read;
        }
        hr = MediaFoundationInterop.MFInvokeCallback(result);
        // Drops the reference that MFCreateAsyncResult returned to this method.
        Marshal.Release(result);
        return hr;
    }

    public int EndRead(nint result, out int read) {
        lock(_pending) {
            // Remove makes each result answerable once; an unknown or already ended result gets
            // E_INVALIDARG with read set to 0.
            if(_pending.Remove(result, out read)) {
                return 0;
            }
        }
        return E_INVALIDARG;
    }

    public int Write(nint buffer, int count, out int written) {
        written = 0;
        return E_NOTIMPL;
    }

    public int BeginWrite(nint buffer, int count, nint callback, nint state) => E_NOTIMPL;

    public int EndWrite(nint result, out int written) {
        written = 0;
        return E_NOTIMPL;
    }

    public int Seek(int origin, long offset, int flags, out long position) {
        long value = 0;
        // Origin 1 maps to Current and any other value to Begin; flags are not used.
        var hr = Use(stream => value = stream.Seek(offset, origin == 1 ? SeekOrigin.Current : SeekOrigin.Begin));
        position = value;
        return hr;
    }

    public int Flush() => Use(stream => stream.Flush());

    /// <summary>
    /// Neither detaches nor disposes; the stream stays usable until Detach.
    /// </summary>
    public int Close() => 0;

    /// <summary>Runs an action on the stream under the lock; a detached or failing stream gives a failing HRESULT.</summary>
    private int Use(Action<Stream> action) {
        using var _ = _gate.EnterScope();
        if(_stream is not { } stream) {
            return MF_E_SHUTDOWN;
        }
        try {
            action(stream);
            return 0;
        } catch(Exception ex) when(ex is IOException or NotSupportedException or ObjectDisposedException or ArgumentException) {
            // An exception carrying a negative HResult passes it through, otherwise E_FAIL; other
            // exception types are not caught here.
            return ex.HResult < 0 ? ex.HResult : E_FAIL;
        }
    }
}
