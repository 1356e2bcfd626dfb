using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.Marshalling;
using System.Runtime.Versioning;

namespace Calrenia.DN.Audio.Readers;

#pragma warning disable SYSLIB1096

[GeneratedComInterface(StringMarshalling = StringMarshalling.Utf16)]
[Guid("c40a00f2-b93a-4d80-ae8c-5a1c634f58e4")]
partial interface IMFSample : IMFAttributes {
    [PreserveSig] int GetSampleFlags(out int flags);
    [PreserveSig] int SetSampleFlags(int flags);
    [PreserveSig] int GetSampleTime(out long time);
    [PreserveSig] int SetSampleTime(long time);
    [PreserveSig] int GetSampleDuration(out long duration);
    [PreserveSig] int SetSampleDuration(long duration);
    [PreserveSig] int GetBufferCount(out int count);
    [PreserveSig] int GetBufferByIndex(int index, out nint buffer);
    [PreserveSig] int ConvertToContiguousBuffer(out nint buffer);
}

[GeneratedComInterface(StringMarshalling = StringMarshalling.Utf16)]
[Guid("44ae0fa8-ea31-4109-8d2e-4cae4997c555")]
partial interface IMFMediaType : IMFAttributes {
}

#pragma warning restore SYSLIB1096

/// <summary>
/// Minimalan ručni sloj nad Media Foundation-om: samo ono sto Source Reader
/// treba, bez pune BCL omotacke biblioteke koja se za to ne bi koristila.
/// </summary>
[SupportedOSPlatform("windows")]
internal static unsafe class MediaFoundationInterop {

    /// <summary>
    /// Only negative HRESULTs are failures. Success codes such as S_FALSE pass through.
    /// </summary>
    internal static void Check(int hr) {
        if(hr < 0) {
            Marshal.ThrowExceptionForHR(hr);
        }
    }

    /// <summary>
    /// Takes over the reference that an out parameter handed over: the wrapper holds its own, so
    /// the raw one is released here.
    /// </summary>
    internal static T Wrap<T>(nint raw) where T : class {
        var wrapper = (T)Com.GetOrCreateObjectForComInstance(raw, CreateObjectFlags.UniqueInstance);
        Marshal.Release(raw);
        return wrapper;
    }

    /// <summary>
    /// FinalRelease drops the wrapper's COM reference immediately instead of waiting for
    /// finalization. Null or non-COM values are ignored.
    /// </summary>
    internal static void Release(object? instance) {
        if(instance is ComObject comObject) {
            comObject.FinalRelease();
        }
    }

    internal const int MFSTARTUP_FULL = 0;
    internal const uint MF_SDK_VERSION = 2;
    internal const uint MF_API_VERSION = 112;
    /// <summary>
    /// The version is packed with the SDK number in the high 16 bits and the API number in the low
    /// 16 bits: (2 &lt;&lt; 16) | 112 = 0x20070.
    /// </summary>
    internal const uint MF_VERSION     = (MF_SDK_VERSION << 16) | MF_API_VERSION;

    internal const int MF_E_INVALIDMEDIATYPE        = unchecked((int)0xC00D36B4);
    internal const int MF_E_ATTRIBUTENOTFOUND       = unchecked((int)0xC00D36E6);

    internal const int FirstAudioStream = unchecked((int)0xFFFFFFFD); // MF_SOURCE_READER_FIRST_AUDIO_STREAM
    internal const int AllStreams = unchecked((int)0xFFFFFFFE); // MF_SOURCE_READER_ALL_STREAMS
    internal const int MediaSource = unchecked((int)0xFFFFFFFF); // MF_SOURCE_READER_MEDIASOURCE

    internal const int MF_SOURCE_READERF_ENDOFSTREAM = 0x2;
    internal const int MF_SOURCE_READERF_CURRENTMEDIATYPECHANGED = 0x20;
    // Sve zastavice osim NEWSTREAM, NATIVEMEDIATYPECHANGED, STREAMTICK i ALLEFFECTSREMOVED.
    internal const int ReadErrorMask = ~(0x4 | 0x10 | 0x100 | 0x200);

    internal static readonly Guid MajorType        = new("48EBA18E-F8C9-4687-BF11-0A74C9F96A8F"); // MF_MT_MAJOR_TYPE
    internal static readonly Guid SubType          = new("F7E34C9A-42E8-4714-B74B-CB29D72C35E5"); // MF_MT_SUBTYPE
    internal static readonly Guid /* MFMediaType_Audio — 73647561-0000-0010-8000-00AA00389B71 */
                             AudioMajorType     = new(0x73647561, 0x0000, 0x0010, 0x80, 0x00, 0x00, 0xAA, 0x00, 0x38, 0x9B, 0x71);
    internal static readonly Guid AudioChannels    = new("37E48BF5-645E-4C5B-89DE-ADA9E29B696A"); // MF_MT_AUDIO_NUM_CHANNELS
    internal static readonly Guid AudioSampleRate  = new("5FAEEAE7-0290-4C31-9E8A-C534F68D9DBA"); // MF_MT_AUDIO_SAMPLES_PER_SECOND
    /// <summary>
    /// The audio subtype GUIDs share the base ...-0000-0010-8000-00AA00389B71, with the format tag
    /// in the first field: 3 for IEEE float.
    /// </summary>
    internal static readonly Guid FloatFormat      = new(0x00000003, 0x0000, 0x0010, 0x80, 0x00, 0x00, 0xAA, 0x00, 0x38, 0x9B, 0x71);
    internal static readonly Guid /* MF_PD_DURATION — {6c990d33-bb8e-477a-8598-0d5d96fcd88a} */
                             DurationKey        = new(0x6C990D33, 0xBB8E, 0x477A, 0x85, 0x98, 0x0D, 0x5D, 0x96, 0xFC, 0xD8, 0x8A);
    internal static readonly Guid AacFormat     = new(0x00001610, 0x0000, 0x0010, 0x80, 0x00, 0x00, 0xAA, 0x00, 0x38, 0x9B, 0x71);
    internal static readonly Guid ByteStreamId = new("AD4C1B00-4BF7-422F-9175-756693D9130D"); // IID_IMFByteStream
    internal static readonly StrategyBasedComWrappers Com = new();

    internal static void Startup() {
        // MFStartup succeeds at most once per process, even with readers created concurrently: a
        // second caller waits for the first, and a failed call is tried again. It is never paired
        // with a shutdown here.
        lock(_startupGate) {
            if(_startup == 0) {
                Check(MFStartup(MF_VERSION, MFSTARTUP_FULL));
                _startup = 1;
            }
        }
    }

    [DllImport("Mfreadwrite.dll", ExactSpelling = true)]
    internal static extern int MFCreateSourceReaderFromByteStream(IntPtr stream, IntPtr attributes, out nint reader);

    [DllImport("mfplat.dll", ExactSpelling = true)]
    internal static extern int MFStartup(uint version, int flags);

    [DllImport("mfplat.dll", ExactSpelling = true)]
    internal static extern int MFCreateMediaType(out nint mediaType);

    [DllImport("mfplat.dll", ExactSpelling = true)]
    internal static extern int MFCreateAsyncResult(nint unknownObject, nint callback, nint state, out nint asyncResult);

    [DllImport("mfplat.dll", ExactSpelling = true)]
    internal static extern int MFInvokeCallback(nint asyncResult);

    [DllImport("ole32.dll", ExactSpelling = true)]
    internal static extern int PropVariantClear(nint prop);

    private static int _startup;
    private static readonly object _startupGate = new();
}
