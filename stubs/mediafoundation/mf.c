/*
 * Stand-in for Windows Media Foundation on Linux. Media Foundation is part of Windows and can't be
 * had here, so this small shared library exports the few functions and COM objects that the code
 * calls (MediaFoundationPcmReader for decoding, NAudio's MediaFoundationEncoder.EncodeToFlac for
 * FLAC encoding) and hands the real work to FFmpeg (decoding) and libFLAC (encoding). The build
 * copies it beside the program under each DLL name the code imports. On Windows the real Media
 * Foundation is used and this file is not built.
 */
#include <libavcodec/avcodec.h>
#include <libavformat/avformat.h>
#include <FLAC/stream_encoder.h>
#include <stdatomic.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

typedef int32_t HRESULT;
typedef struct { uint32_t a; uint16_t b, c; uint8_t d[8]; } GUID;

#define S_OK 0
#define E_NOTIMPL ((HRESULT)0x80004001)
#define E_NOINTERFACE ((HRESULT)0x80004002)
#define E_POINTER ((HRESULT)0x80004003)
#define E_FAIL ((HRESULT)0x80004005)
#define E_OUTOFMEMORY ((HRESULT)0x8007000E)
#define E_INVALIDARG ((HRESULT)0x80070057)
#define MF_E_INVALIDREQUEST ((HRESULT)0xC00D36B2)
#define MF_E_INVALIDMEDIATYPE ((HRESULT)0xC00D36B4)
#define MF_E_NO_MORE_TYPES ((HRESULT)0xC00D36B9)
#define MF_E_INVALIDTYPE ((HRESULT)0xC00D36BC)
#define MF_E_UNSUPPORTED_BYTESTREAM_TYPE ((HRESULT)0xC00D36C4)
#define MF_E_NOT_FOUND ((HRESULT)0xC00D36D5)
#define MF_E_ATTRIBUTENOTFOUND ((HRESULT)0xC00D36E6)

#define FIRST_AUDIO_STREAM 0xFFFFFFFDu
#define ALL_STREAMS 0xFFFFFFFEu
#define MEDIA_SOURCE 0xFFFFFFFFu
#define ENDOFSTREAM 0x2
#define VT_I8 20
#define VT_UI8 21
#define TICKS 10000000

#define AUDIO_BASE(tag) { tag, 0x0000, 0x0010, { 0x80, 0x00, 0x00, 0xAA, 0x00, 0x38, 0x9B, 0x71 } }
static const GUID IID_IUnknown = { 0, 0, 0, { 0xC0, 0, 0, 0, 0, 0, 0, 0x46 } };
static const GUID IID_IMFAttributes = { 0x2cd2d921, 0xc447, 0x44a7, { 0xa1, 0x3c, 0x4a, 0xda, 0xbf, 0xc2, 0x47, 0xe3 } };
static const GUID IID_IMFMediaType = { 0x44ae0fa8, 0xea31, 0x4109, { 0x8d, 0x2e, 0x4c, 0xae, 0x49, 0x97, 0xc5, 0x55 } };
static const GUID IID_IMFSample = { 0xc40a00f2, 0xb93a, 0x4d80, { 0xae, 0x8c, 0x5a, 0x1c, 0x63, 0x4f, 0x58, 0xe4 } };
static const GUID IID_IMFMediaBuffer = { 0x045fa593, 0x8799, 0x42b8, { 0xbc, 0x8d, 0x89, 0x68, 0xc6, 0x45, 0x35, 0x07 } };
static const GUID IID_IMFSourceReader = { 0x70ae66f2, 0xc809, 0x4e4f, { 0x89, 0x15, 0xbd, 0xcb, 0x40, 0x6b, 0x79, 0x93 } };
static const GUID IID_IMFAsyncResult = { 0xac6b7889, 0x0740, 0x4d51, { 0x86, 0x19, 0x90, 0x59, 0x94, 0xa5, 0x5c, 0xc6 } };
static const GUID IID_IMFAsyncCallback = { 0xa27003cf, 0x2354, 0x4f2a, { 0x8d, 0x6a, 0xab, 0x7c, 0xff, 0x15, 0x43, 0x7e } };
static const GUID IID_IMFCollection = { 0x5bc8a76b, 0x869a, 0x46a3, { 0x9b, 0x03, 0xfa, 0x21, 0x8a, 0x66, 0xae, 0xbe } };
static const GUID IID_IMFSinkWriter = { 0x3137f1cd, 0xfe5e, 0x4805, { 0xa5, 0xd8, 0xfb, 0x47, 0x74, 0x48, 0xcb, 0x3d } };

static const GUID MF_MT_MAJOR_TYPE = { 0x48eba18e, 0xf8c9, 0x4687, { 0xbf, 0x11, 0x0a, 0x74, 0xc9, 0xf9, 0x6a, 0x8f } };
static const GUID MF_MT_SUBTYPE = { 0xf7e34c9a, 0x42e8, 0x4714, { 0xb7, 0x4b, 0xcb, 0x29, 0xd7, 0x2c, 0x35, 0xe5 } };
static const GUID MF_MT_AUDIO_NUM_CHANNELS = { 0x37e48bf5, 0x645e, 0x4c5b, { 0x89, 0xde, 0xad, 0xa9, 0xe2, 0x9b, 0x69, 0x6a } };
static const GUID MF_MT_AUDIO_SAMPLES_PER_SECOND = { 0x5faeeae7, 0x0290, 0x4c31, { 0x9e, 0x8a, 0xc5, 0x34, 0xf6, 0x8d, 0x9d, 0xba } };
static const GUID MF_MT_AUDIO_BITS_PER_SAMPLE = { 0xf2deb57f, 0x40fa, 0x4764, { 0xaa, 0x33, 0xed, 0x4f, 0x2d, 0x1f, 0xf6, 0x69 } };
static const GUID MF_MT_AUDIO_AVG_BYTES_PER_SECOND = { 0x1aab75c8, 0xcfef, 0x451c, { 0xab, 0x95, 0xac, 0x03, 0x4b, 0x8e, 0x17, 0x31 } };
static const GUID MF_MT_AUDIO_BLOCK_ALIGNMENT = { 0x322de230, 0x9eeb, 0x43bd, { 0xab, 0x7a, 0xff, 0x41, 0x22, 0x51, 0x54, 0x1d } };
static const GUID MF_PD_DURATION = { 0x6c990d33, 0xbb8e, 0x477a, { 0x85, 0x98, 0x0d, 0x5d, 0x96, 0xfc, 0xd8, 0x8a } };
static const GUID MFMediaType_Audio = AUDIO_BASE(0x73647561);
static const GUID MFAudioFormat_Float = AUDIO_BASE(0x0003);
static const GUID MFAudioFormat_PCM = AUDIO_BASE(0x0001);
static const GUID MFAudioFormat_FLAC = AUDIO_BASE(0xF1AC);

static int Same(const GUID *x, const GUID *y) { return memcmp(x, y, sizeof(GUID)) == 0; }

/* Calls slot `slot` of a COM object's vtable with the given function type. */
#define VCALL(object, slot, type) ((type)((*(void ***)(object))[slot]))
#define F(function) ((void *)(function))

/* ---- IUnknown, shared by every object here ---------------------------------------------------- */

typedef struct Object {
    void *const *vtbl;
    atomic_int refs;
    const GUID *const *iids;          /* the object's own interfaces, NULL-terminated */
    void (*destroy)(struct Object *); /* frees what the object holds, not the object itself */
} Object;

static uint32_t AddRef(Object *self) { return (uint32_t)atomic_fetch_add(&self->refs, 1) + 1; }

static uint32_t Release(Object *self) {
    int left = atomic_fetch_sub(&self->refs, 1) - 1;
    if (left == 0) {
        if (self->destroy) self->destroy(self);
        free(self);
    }
    return (uint32_t)left;
}

static HRESULT QueryInterface(Object *self, const GUID *iid, void **out) {
    if (!out) return E_POINTER;
    int found = Same(iid, &IID_IUnknown);
    for (const GUID *const *p = self->iids; !found && *p; p++) found = Same(iid, *p);
    if (!found) {
        *out = NULL;
        return E_NOINTERFACE;
    }
    AddRef(self);
    *out = self;
    return S_OK;
}

static HRESULT NotImpl(void) { return E_NOTIMPL; }
static HRESULT Ok(void) { return S_OK; }

static void *New(size_t size, void *const *vtbl, const GUID *const *iids, void (*destroy)(Object *)) {
    Object *object = calloc(1, size);
    if (!object) return NULL;
    object->vtbl = vtbl;
    atomic_init(&object->refs, 1);
    object->iids = iids;
    object->destroy = destroy;
    return object;
}

static void ReleaseForeign(void *object) {
    if (object) VCALL(object, 2, uint32_t (*)(void *))(object);
}

/* ---- IMFAttributes: UINT32, UINT64 and GUID values in a small store -------------------------- */

enum { U32, U64, GUIDV };
typedef struct { GUID key; int type; uint64_t value; GUID guid; } Item;
typedef struct { Object o; int count; Item items[24]; } Attributes;

static Item *Find(Attributes *a, const GUID *key) {
    for (int i = 0; i < a->count; i++)
        if (Same(&a->items[i].key, key)) return &a->items[i];
    return NULL;
}

static Item *Put(Attributes *a, const GUID *key, int type) {
    Item *item = Find(a, key);
    if (!item) {
        if (a->count == (int)(sizeof a->items / sizeof a->items[0])) return NULL;
        item = &a->items[a->count++];
        item->key = *key;
    }
    item->type = type;
    return item;
}

static HRESULT Get(Attributes *a, const GUID *key, int type, Item **out) {
    *out = Find(a, key);
    if (!*out) return MF_E_ATTRIBUTENOTFOUND;
    return (*out)->type == type ? S_OK : MF_E_INVALIDTYPE;
}

static HRESULT GetUINT32(Attributes *a, const GUID *key, uint32_t *value) {
    Item *item;
    HRESULT hr = Get(a, key, U32, &item);
    if (hr == S_OK) *value = (uint32_t)item->value;
    return hr;
}

static HRESULT GetUINT64(Attributes *a, const GUID *key, uint64_t *value) {
    Item *item;
    HRESULT hr = Get(a, key, U64, &item);
    if (hr == S_OK) *value = item->value;
    return hr;
}

static HRESULT GetGUID(Attributes *a, const GUID *key, GUID *value) {
    Item *item;
    HRESULT hr = Get(a, key, GUIDV, &item);
    if (hr == S_OK) *value = item->guid;
    return hr;
}

static HRESULT SetUINT32(Attributes *a, const GUID *key, uint32_t value) {
    Item *item = Put(a, key, U32);
    if (!item) return E_OUTOFMEMORY;
    item->value = value;
    return S_OK;
}

static HRESULT SetUINT64(Attributes *a, const GUID *key, uint64_t value) {
    Item *item = Put(a, key, U64);
    if (!item) return E_OUTOFMEMORY;
    item->value = value;
    return S_OK;
}

static HRESULT SetGUID(Attributes *a, const GUID *key, const GUID *value) {
    Item *item = Put(a, key, GUIDV);
    if (!item) return E_OUTOFMEMORY;
    item->guid = *value;
    return S_OK;
}

static HRESULT DeleteItem(Attributes *a, const GUID *key) {
    Item *item = Find(a, key);
    if (item) *item = a->items[--a->count];
    return S_OK;
}

static HRESULT DeleteAllItems(Attributes *a) {
    a->count = 0;
    return S_OK;
}

static HRESULT GetCount(Attributes *a, uint32_t *count) {
    *count = (uint32_t)a->count;
    return S_OK;
}

/* Reads a UINT32 that must be there; 0 when it is missing. */
static uint32_t U32Of(Attributes *a, const GUID *key) {
    uint32_t value = 0;
    GetUINT32(a, key, &value);
    return value;
}

#define ATTRIBUTE_METHODS                                                                          \
    F(QueryInterface), F(AddRef), F(Release),                                                      \
    F(NotImpl), F(NotImpl), F(NotImpl), F(NotImpl),             /* GetItem … Compare */           \
    F(GetUINT32), F(GetUINT64), F(NotImpl), F(GetGUID),         /* … GetDouble, GetGUID */        \
    F(NotImpl), F(NotImpl), F(NotImpl), F(NotImpl), F(NotImpl), F(NotImpl), F(NotImpl),           \
                                                                /* GetStringLength … GetUnknown */ \
    F(NotImpl), F(DeleteItem), F(DeleteAllItems), F(SetUINT32), F(SetUINT64), F(NotImpl),          \
    F(SetGUID), F(NotImpl), F(NotImpl), F(NotImpl),            /* SetItem … SetUnknown */        \
    F(Ok), F(Ok), F(GetCount), F(NotImpl), F(NotImpl)          /* LockStore … CopyAllItems */

static void *const AttributesVtbl[] = { ATTRIBUTE_METHODS };
static const GUID *const AttributesIids[] = { &IID_IMFAttributes, NULL };

/* IMFMediaType: the attributes, then GetMajorType … FreeRepresentation. */
static void *const MediaTypeVtbl[] = {
    ATTRIBUTE_METHODS, F(NotImpl), F(NotImpl), F(NotImpl), F(NotImpl), F(NotImpl),
};
static const GUID *const MediaTypeIids[] = { &IID_IMFAttributes, &IID_IMFMediaType, NULL };

static Attributes *NewMediaType(void) {
    return New(sizeof(Attributes), MediaTypeVtbl, MediaTypeIids, NULL);
}

/* An audio media type; subtype is the format tag on the audio base GUID. */
static Attributes *AudioType(uint32_t tag, uint32_t channels, uint32_t rate, uint32_t bits) {
    Attributes *type = NewMediaType();
    if (!type) return NULL;
    GUID subtype = AUDIO_BASE(tag);
    SetGUID(type, &MF_MT_MAJOR_TYPE, &MFMediaType_Audio);
    SetGUID(type, &MF_MT_SUBTYPE, &subtype);
    SetUINT32(type, &MF_MT_AUDIO_NUM_CHANNELS, channels);
    SetUINT32(type, &MF_MT_AUDIO_SAMPLES_PER_SECOND, rate);
    if (bits) {
        SetUINT32(type, &MF_MT_AUDIO_BITS_PER_SAMPLE, bits);
        SetUINT32(type, &MF_MT_AUDIO_BLOCK_ALIGNMENT, channels * bits / 8);
        SetUINT32(type, &MF_MT_AUDIO_AVG_BYTES_PER_SECOND, rate * channels * bits / 8);
    }
    return type;
}

/* ---- IMFMediaBuffer ---------------------------------------------------------------------------- */

typedef struct { Object o; uint8_t *data; uint32_t max, length; } Buffer;

static HRESULT BufferLock(Buffer *b, uint8_t **data, uint32_t *max, uint32_t *length) {
    if (!data) return E_POINTER;
    *data = b->data;
    if (max) *max = b->max;
    if (length) *length = b->length;
    return S_OK;
}

static HRESULT BufferGetLength(Buffer *b, uint32_t *length) {
    *length = b->length;
    return S_OK;
}

static HRESULT BufferSetLength(Buffer *b, uint32_t length) {
    if (length > b->max) return E_INVALIDARG;
    b->length = length;
    return S_OK;
}

static HRESULT BufferGetMax(Buffer *b, uint32_t *max) {
    *max = b->max;
    return S_OK;
}

static void BufferDestroy(Object *o) { free(((Buffer *)o)->data); }

static void *const BufferVtbl[] = {
    F(QueryInterface), F(AddRef), F(Release),
    F(BufferLock), F(Ok), F(BufferGetLength), F(BufferSetLength), F(BufferGetMax),
};
static const GUID *const BufferIids[] = { &IID_IMFMediaBuffer, NULL };

static Buffer *NewBuffer(uint32_t size) {
    Buffer *b = New(sizeof(Buffer), BufferVtbl, BufferIids, BufferDestroy);
    if (b && !(b->data = malloc(size ? size : 1))) {
        free(b);
        return NULL;
    }
    if (b) b->max = size;
    return b;
}

/* ---- IMFSample ------------------------------------------------------------------------------- */

typedef struct { Attributes a; int64_t time, duration; int count; Buffer *buffers[16]; } Sample;

static HRESULT SampleGetFlags(Sample *s, uint32_t *flags) {
    *flags = 0;
    return S_OK;
}

static HRESULT SampleGetTime(Sample *s, int64_t *time) {
    *time = s->time;
    return S_OK;
}

static HRESULT SampleSetTime(Sample *s, int64_t time) {
    s->time = time;
    return S_OK;
}

static HRESULT SampleGetDuration(Sample *s, int64_t *duration) {
    *duration = s->duration;
    return S_OK;
}

static HRESULT SampleSetDuration(Sample *s, int64_t duration) {
    s->duration = duration;
    return S_OK;
}

static HRESULT SampleGetBufferCount(Sample *s, uint32_t *count) {
    *count = (uint32_t)s->count;
    return S_OK;
}

static HRESULT SampleGetBuffer(Sample *s, uint32_t index, Buffer **out) {
    if (index >= (uint32_t)s->count) return E_INVALIDARG;
    AddRef(&s->buffers[index]->o);
    *out = s->buffers[index];
    return S_OK;
}

static HRESULT SampleAddBuffer(Sample *s, Buffer *b) {
    if (!b) return E_POINTER;
    if (s->count == (int)(sizeof s->buffers / sizeof s->buffers[0])) return E_OUTOFMEMORY;
    AddRef(&b->o);
    s->buffers[s->count++] = b;
    return S_OK;
}

static HRESULT SampleRemoveAllBuffers(Sample *s) {
    while (s->count > 0) Release(&s->buffers[--s->count]->o);
    return S_OK;
}

static HRESULT SampleGetTotalLength(Sample *s, uint32_t *length) {
    *length = 0;
    for (int i = 0; i < s->count; i++) *length += s->buffers[i]->length;
    return S_OK;
}

/* One buffer with all the sample's bytes; several buffers are joined into one, as Media Foundation does. */
static HRESULT SampleContiguous(Sample *s, Buffer **out) {
    if (s->count == 1) return SampleGetBuffer(s, 0, out);
    uint32_t total;
    SampleGetTotalLength(s, &total);
    Buffer *joined = NewBuffer(total);
    if (!joined) return E_OUTOFMEMORY;
    for (int i = 0; i < s->count; i++) {
        memcpy(joined->data + joined->length, s->buffers[i]->data, s->buffers[i]->length);
        joined->length += s->buffers[i]->length;
    }
    SampleRemoveAllBuffers(s);
    SampleAddBuffer(s, joined);
    *out = joined;
    return S_OK;
}

static void SampleDestroy(Object *o) { SampleRemoveAllBuffers((Sample *)o); }

static void *const SampleVtbl[] = {
    ATTRIBUTE_METHODS,
    F(SampleGetFlags), F(Ok), F(SampleGetTime), F(SampleSetTime), F(SampleGetDuration), F(SampleSetDuration),
    F(SampleGetBufferCount), F(SampleGetBuffer), F(SampleContiguous), F(SampleAddBuffer), F(NotImpl),
    F(SampleRemoveAllBuffers), F(SampleGetTotalLength), F(NotImpl),
};
static const GUID *const SampleIids[] = { &IID_IMFAttributes, &IID_IMFSample, NULL };

static Sample *NewSample(void) { return New(sizeof(Sample), SampleVtbl, SampleIids, SampleDestroy); }

/* ---- IMFAsyncResult ------------------------------------------------------------------------------ */

typedef struct { Object o; void *object, *callback, *state; HRESULT status; } AsyncResult;

static HRESULT ResultGetState(AsyncResult *r, void **state) {
    if (!r->state) return E_POINTER;
    VCALL(r->state, 1, uint32_t (*)(void *))(r->state);
    *state = r->state;
    return S_OK;
}

static HRESULT ResultGetStatus(AsyncResult *r) { return r->status; }

static HRESULT ResultSetStatus(AsyncResult *r, HRESULT status) {
    r->status = status;
    return S_OK;
}

static HRESULT ResultGetObject(AsyncResult *r, void **object) {
    if (!r->object) return E_POINTER;
    VCALL(r->object, 1, uint32_t (*)(void *))(r->object);
    *object = r->object;
    return S_OK;
}

static void *ResultGetStateNoAddRef(AsyncResult *r) { return r->state; }

static void ResultDestroy(Object *o) {
    AsyncResult *r = (AsyncResult *)o;
    ReleaseForeign(r->object);
    ReleaseForeign(r->callback);
    ReleaseForeign(r->state);
}

static void *const ResultVtbl[] = {
    F(QueryInterface), F(AddRef), F(Release),
    F(ResultGetState), F(ResultGetStatus), F(ResultSetStatus), F(ResultGetObject), F(ResultGetStateNoAddRef),
};
static const GUID *const ResultIids[] = { &IID_IMFAsyncResult, NULL };

/* ---- IMFAsyncCallback that completes a BeginRead of the byte stream ------------------------------ */

typedef struct { Object o; void *stream; uint32_t read; HRESULT status; } ReadDone;

static HRESULT ReadDoneInvoke(ReadDone *done, void *result) {
    done->status = VCALL(done->stream, 11, HRESULT (*)(void *, void *, uint32_t *))(done->stream, result, &done->read);
    return S_OK;
}

static void *const ReadDoneVtbl[] = { F(QueryInterface), F(AddRef), F(Release), F(NotImpl), F(ReadDoneInvoke) };
static const GUID *const ReadDoneIids[] = { &IID_IMFAsyncCallback, NULL };

/* ---- IMFSourceReader over FFmpeg ----------------------------------------------------------------- */

typedef struct {
    Object o;
    void *stream; /* IMFByteStream, one reference held */
    ReadDone *done;
    AVIOContext *io;
    AVFormatContext *format;
    AVCodecContext *codec;
    AVPacket *packet;
    AVFrame *frame;
    int index, selected, decodeToFloat, ended, draining;
    int64_t next;   /* ticks of the next packet when a frame carries no time */
    int64_t origin; /* the stream time that plays at 0, after the samples an encoder put first */
} Reader;

/* FFmpeg reads the file only through the byte stream: BeginRead, completed through the callback. */
static int ReadPacket(void *opaque, uint8_t *data, int size) {
    Reader *r = opaque;
    r->done->read = 0;
    r->done->status = E_FAIL;
    HRESULT hr = VCALL(r->stream, 10, HRESULT (*)(void *, uint8_t *, uint32_t, void *, void *))(
        r->stream, data, (uint32_t)size, r->done, NULL);
    if (hr < 0 || r->done->status < 0) return AVERROR(EIO);
    return r->done->read > 0 ? (int)r->done->read : AVERROR_EOF;
}

static int64_t SeekPacket(void *opaque, int64_t offset, int whence) {
    Reader *r = opaque;
    int64_t length = 0, position = 0;
    if (VCALL(r->stream, 4, HRESULT (*)(void *, int64_t *))(r->stream, &length) < 0) return -1;
    switch (whence & ~AVSEEK_FORCE) {
    case AVSEEK_SIZE: return length;
    case SEEK_SET: position = offset; break;
    case SEEK_CUR:
        if (VCALL(r->stream, 6, HRESULT (*)(void *, int64_t *))(r->stream, &position) < 0) return -1;
        position += offset;
        break;
    case SEEK_END: position = length + offset; break;
    default: return -1;
    }
    return VCALL(r->stream, 7, HRESULT (*)(void *, int64_t))(r->stream, position) < 0 ? -1 : position;
}

static uint32_t NativeTag(enum AVCodecID id) {
    switch (id) {
    case AV_CODEC_ID_MP3: return 0x55;
    case AV_CODEC_ID_AAC: return 0x1610;
    case AV_CODEC_ID_WMAV1: return 0x160;
    case AV_CODEC_ID_WMAV2: return 0x161;
    case AV_CODEC_ID_WMAPRO: return 0x162;
    case AV_CODEC_ID_FLAC: return 0xF1AC;
    default: return 0;
    }
}

static HRESULT ReaderGetSelection(Reader *r, uint32_t stream, int32_t *selected) {
    *selected = r->selected;
    return S_OK;
}

static HRESULT ReaderSetSelection(Reader *r, uint32_t stream, int32_t selected) {
    if (stream != FIRST_AUDIO_STREAM && stream != ALL_STREAMS && stream != 0) return E_INVALIDARG;
    r->selected = selected != 0;
    return S_OK;
}

static HRESULT ReaderType(Reader *r, int decoded, Attributes **out) {
    uint32_t tag = decoded ? 3 : NativeTag(r->codec->codec_id);
    *out = AudioType(tag, (uint32_t)r->codec->ch_layout.nb_channels, (uint32_t)r->codec->sample_rate, decoded ? 32 : 0);
    return *out ? S_OK : E_OUTOFMEMORY;
}

static HRESULT ReaderGetNativeType(Reader *r, uint32_t stream, uint32_t index, Attributes **out) {
    if (index > 0) return MF_E_NO_MORE_TYPES;
    return ReaderType(r, 0, out);
}

static HRESULT ReaderGetCurrentType(Reader *r, uint32_t stream, Attributes **out) {
    return ReaderType(r, r->decodeToFloat, out);
}

/* Only float output at the native rate and channel count is offered. */
static HRESULT ReaderSetCurrentType(Reader *r, uint32_t stream, void *reserved, Attributes *type) {
    GUID subtype;
    if (!type || GetGUID(type, &MF_MT_SUBTYPE, &subtype) < 0 || !Same(&subtype, &MFAudioFormat_Float)
        || U32Of(type, &MF_MT_AUDIO_NUM_CHANNELS) != (uint32_t)r->codec->ch_layout.nb_channels
        || U32Of(type, &MF_MT_AUDIO_SAMPLES_PER_SECOND) != (uint32_t)r->codec->sample_rate)
        return MF_E_INVALIDMEDIATYPE;
    r->decodeToFloat = 1;
    return S_OK;
}

static HRESULT ReaderSetPosition(Reader *r, const GUID *format, const uint8_t *variant) {
    if (!variant || *(const uint16_t *)variant != VT_I8) return E_INVALIDARG;
    int64_t ticks = *(const int64_t *)(variant + 8);
    AVStream *st = r->format->streams[r->index];
    int64_t ts = av_rescale_q(ticks, (AVRational){ 1, TICKS }, st->time_base) + r->origin;
    if (av_seek_frame(r->format, r->index, ts, AVSEEK_FLAG_BACKWARD) < 0) return E_FAIL;
    avcodec_flush_buffers(r->codec);
    r->ended = r->draining = 0;
    r->next = ticks;
    return S_OK;
}

static float SampleAt(const AVFrame *f, int channel, int i) {
    int channels = f->ch_layout.nb_channels;
    int planar = av_sample_fmt_is_planar(f->format);
    int at = planar ? i : i * channels + channel;
    const uint8_t *data = f->extended_data[planar ? channel : 0];
    switch (av_get_packed_sample_fmt(f->format)) {
    case AV_SAMPLE_FMT_U8: return (((const uint8_t *)data)[at] - 128) / 128.0f;
    case AV_SAMPLE_FMT_S16: return ((const int16_t *)data)[at] / 32768.0f;
    case AV_SAMPLE_FMT_S32: return (float)(((const int32_t *)data)[at] / 2147483648.0);
    case AV_SAMPLE_FMT_FLT: return ((const float *)data)[at];
    case AV_SAMPLE_FMT_DBL: return (float)((const double *)data)[at];
    default: return 0;
    }
}

/* The next decoded packet as an IMFSample of interleaved float; 0 at the end, <0 on failure. */
static int Decode(Reader *r, Sample **out) {
    for (;;) {
        int ret = avcodec_receive_frame(r->codec, r->frame);
        if (ret == AVERROR_EOF) return 0;
        if (ret == 0) {
            AVFrame *f = r->frame;
            int channels = f->ch_layout.nb_channels, count = f->nb_samples;
            Sample *s = NewSample();
            Buffer *b = NewBuffer((uint32_t)(count * channels) * sizeof(float));
            if (!s || !b || SampleAddBuffer(s, b) < 0) {
                if (s) Release(&s->a.o);
                if (b) Release(&b->o);
                av_frame_unref(f);
                return -1;
            }
            float *pcm = (float *)b->data;
            for (int i = 0; i < count; i++)
                for (int c = 0; c < channels; c++) *pcm++ = SampleAt(f, c, i);
            b->length = b->max;
            Release(&b->o);

            AVStream *st = r->format->streams[r->index];
            int64_t pts = f->best_effort_timestamp;
            s->time = pts == AV_NOPTS_VALUE ? r->next : av_rescale_q(pts - r->origin, st->time_base, (AVRational){ 1, TICKS });
            s->duration = (int64_t)count * TICKS / f->sample_rate;
            r->next = s->time + s->duration;
            av_frame_unref(f);
            *out = s;
            return 1;
        }
        if (ret != AVERROR(EAGAIN)) return -1;

        /* The decoder wants more: the next packet of the audio stream, or the drain at the end. */
        if (r->draining) return 0;
        ret = av_read_frame(r->format, r->packet);
        if (ret < 0) {
            r->draining = 1;
            avcodec_send_packet(r->codec, NULL);
            continue;
        }
        if (r->packet->stream_index == r->index) {
            ret = avcodec_send_packet(r->codec, r->packet);
            /* A damaged packet is skipped, as a decoder conceals it. */
            if (ret < 0 && ret != AVERROR_INVALIDDATA && ret != AVERROR(EAGAIN)) {
                av_packet_unref(r->packet);
                return -1;
            }
        }
        av_packet_unref(r->packet);
    }
}

static HRESULT ReaderReadSample(Reader *r, uint32_t stream, uint32_t control, uint32_t *actual,
                                uint32_t *flags, int64_t *timestamp, Sample **sample) {
    if (actual) *actual = 0;
    if (flags) *flags = 0;
    if (timestamp) *timestamp = 0;
    if (sample) *sample = NULL;
    if (!sample || !flags) return E_POINTER;
    if (!r->selected) return MF_E_INVALIDREQUEST;
    if (!r->ended) {
        int got = Decode(r, sample);
        if (got < 0) return E_FAIL;
        if (got > 0) {
            if (timestamp) *timestamp = (*sample)->time;
            return S_OK;
        }
        r->ended = 1;
    }
    *flags = ENDOFSTREAM;
    if (timestamp) *timestamp = r->next;
    return S_OK;
}

static HRESULT ReaderFlush(Reader *r, uint32_t stream) {
    avcodec_flush_buffers(r->codec);
    return S_OK;
}

static HRESULT ReaderGetPresentationAttribute(Reader *r, uint32_t stream, const GUID *key, uint8_t *variant) {
    if (stream != MEDIA_SOURCE || !Same(key, &MF_PD_DURATION)) return MF_E_ATTRIBUTENOTFOUND;
    AVStream *st = r->format->streams[r->index];
    int64_t ticks = st->duration > 0 ? av_rescale_q(st->duration - r->origin, st->time_base, (AVRational){ 1, TICKS })
                  : r->format->duration > 0 ? r->format->duration * (TICKS / AV_TIME_BASE) : 0;
    if (ticks <= 0) return MF_E_ATTRIBUTENOTFOUND;
    memset(variant, 0, 24);
    *(uint16_t *)variant = VT_UI8;
    *(int64_t *)(variant + 8) = ticks;
    return S_OK;
}

static void ReaderDestroy(Object *o) {
    Reader *r = (Reader *)o;
    avcodec_free_context(&r->codec);
    avformat_close_input(&r->format);
    if (r->io) av_freep(&r->io->buffer);
    avio_context_free(&r->io);
    av_packet_free(&r->packet);
    av_frame_free(&r->frame);
    if (r->done) Release(&r->done->o);
    ReleaseForeign(r->stream);
}

static void *const ReaderVtbl[] = {
    F(QueryInterface), F(AddRef), F(Release),
    F(ReaderGetSelection), F(ReaderSetSelection), F(ReaderGetNativeType), F(ReaderGetCurrentType),
    F(ReaderSetCurrentType), F(ReaderSetPosition), F(ReaderReadSample), F(ReaderFlush), F(NotImpl),
    F(ReaderGetPresentationAttribute),
};
static const GUID *const ReaderIids[] = { &IID_IMFSourceReader, NULL };

/* ---- IMFCollection ------------------------------------------------------------------------------- */

typedef struct { Object o; int count; Object **items; } Collection;

static HRESULT CollectionCount(Collection *c, uint32_t *count) {
    *count = (uint32_t)c->count;
    return S_OK;
}

static HRESULT CollectionGet(Collection *c, uint32_t index, Object **out) {
    if (index >= (uint32_t)c->count) return E_INVALIDARG;
    AddRef(c->items[index]);
    *out = c->items[index];
    return S_OK;
}

static void CollectionDestroy(Object *o) {
    Collection *c = (Collection *)o;
    for (int i = 0; i < c->count; i++) Release(c->items[i]);
    free(c->items);
}

static void *const CollectionVtbl[] = {
    F(QueryInterface), F(AddRef), F(Release),
    F(CollectionCount), F(CollectionGet), F(NotImpl), F(NotImpl), F(NotImpl), F(NotImpl),
};
static const GUID *const CollectionIids[] = { &IID_IMFCollection, NULL };

/* ---- IMFSinkWriter that encodes 16- or 24-bit PCM to a FLAC file with libFLAC ------------------------ */

typedef struct {
    Object o;
    char *path;
    uint32_t channels, rate, bits;
    FLAC__StreamEncoder *encoder;
    FLAC__int32 *pcm;
    size_t room;
} Writer;

static HRESULT WriterAddStream(Writer *w, Attributes *type, uint32_t *index) {
    GUID subtype;
    if (!type || GetGUID(type, &MF_MT_SUBTYPE, &subtype) < 0 || !Same(&subtype, &MFAudioFormat_FLAC)) return MF_E_INVALIDMEDIATYPE;
    w->channels = U32Of(type, &MF_MT_AUDIO_NUM_CHANNELS);
    w->rate = U32Of(type, &MF_MT_AUDIO_SAMPLES_PER_SECOND);
    *index = 0;
    return S_OK;
}

static HRESULT WriterSetInputType(Writer *w, uint32_t index, Attributes *type, void *parameters) {
    GUID subtype;
    if (index != 0 || !type || GetGUID(type, &MF_MT_SUBTYPE, &subtype) < 0 || !Same(&subtype, &MFAudioFormat_PCM)) return MF_E_INVALIDMEDIATYPE;
    uint32_t bits = U32Of(type, &MF_MT_AUDIO_BITS_PER_SAMPLE);
    if ((bits != 16 && bits != 24) || U32Of(type, &MF_MT_AUDIO_NUM_CHANNELS) != w->channels
        || U32Of(type, &MF_MT_AUDIO_SAMPLES_PER_SECOND) != w->rate)
        return MF_E_INVALIDMEDIATYPE;
    w->bits = bits;
    return S_OK;
}

static HRESULT WriterBegin(Writer *w) {
    if (!w->bits || w->encoder) return MF_E_INVALIDREQUEST;
    w->encoder = FLAC__stream_encoder_new();
    if (!w->encoder) return E_OUTOFMEMORY;
    FLAC__stream_encoder_set_channels(w->encoder, w->channels);
    FLAC__stream_encoder_set_bits_per_sample(w->encoder, w->bits);
    FLAC__stream_encoder_set_sample_rate(w->encoder, w->rate);
    FLAC__stream_encoder_set_compression_level(w->encoder, 5);
    if (FLAC__stream_encoder_init_file(w->encoder, w->path, NULL, NULL) != FLAC__STREAM_ENCODER_INIT_STATUS_OK) {
        FLAC__stream_encoder_delete(w->encoder);
        w->encoder = NULL;
        return E_FAIL;
    }
    return S_OK;
}

static HRESULT WriterWriteSample(Writer *w, uint32_t index, Sample *s) {
    if (!w->encoder) return MF_E_INVALIDREQUEST;
    uint32_t width = w->bits / 8;
    for (int i = 0; i < s->count; i++) {
        Buffer *b = s->buffers[i];
        size_t values = b->length / width;
        if (values > w->room) {
            FLAC__int32 *grown = realloc(w->pcm, values * sizeof *grown);
            if (!grown) return E_OUTOFMEMORY;
            w->pcm = grown;
            w->room = values;
        }
        const uint8_t *p = b->data;
        for (size_t v = 0; v < values; v++, p += width)
            w->pcm[v] = width == 2 ? (int16_t)(p[0] | p[1] << 8) : (int32_t)((uint32_t)(p[0] | p[1] << 8 | p[2] << 16) << 8) >> 8;
        if (!FLAC__stream_encoder_process_interleaved(w->encoder, w->pcm, (uint32_t)(values / w->channels))) return E_FAIL;
    }
    return S_OK;
}

/* Finishing writes the STREAMINFO with the sample count and MD5 back at the start of the file. */
static HRESULT WriterFinalize(Writer *w) {
    if (!w->encoder) return MF_E_INVALIDREQUEST;
    FLAC__bool ok = FLAC__stream_encoder_finish(w->encoder);
    FLAC__stream_encoder_delete(w->encoder);
    w->encoder = NULL;
    return ok ? S_OK : E_FAIL;
}

static void WriterDestroy(Object *o) {
    Writer *w = (Writer *)o;
    if (w->encoder) WriterFinalize(w);
    free(w->pcm);
    free(w->path);
}

static void *const WriterVtbl[] = {
    F(QueryInterface), F(AddRef), F(Release),
    F(WriterAddStream), F(WriterSetInputType), F(WriterBegin), F(WriterWriteSample),
    F(Ok), F(NotImpl), F(Ok), F(Ok), F(WriterFinalize), F(NotImpl), F(NotImpl),
};
static const GUID *const WriterIids[] = { &IID_IMFSinkWriter, NULL };

/* ---- Exports ------------------------------------------------------------------------------------------ */

/* FFmpeg keeps its warnings (such as gapless trimming notes) to itself; errors still show. */
HRESULT MFStartup(uint32_t version, uint32_t flags) {
    av_log_set_level(AV_LOG_ERROR);
    return S_OK;
}

HRESULT MFShutdown(void) { return S_OK; }

HRESULT PropVariantClear(uint8_t *variant) {
    if (variant) memset(variant, 0, 24);
    return S_OK;
}

HRESULT MFCreateMediaType(void **out) {
    if (!out) return E_POINTER;
    return (*out = NewMediaType()) ? S_OK : E_OUTOFMEMORY;
}

HRESULT MFCreateAttributes(void **out, uint32_t size) {
    if (!out) return E_POINTER;
    return (*out = New(sizeof(Attributes), AttributesVtbl, AttributesIids, NULL)) ? S_OK : E_OUTOFMEMORY;
}

HRESULT MFCreateSample(void **out) {
    if (!out) return E_POINTER;
    return (*out = NewSample()) ? S_OK : E_OUTOFMEMORY;
}

HRESULT MFCreateMemoryBuffer(uint32_t size, void **out) {
    if (!out) return E_POINTER;
    return (*out = NewBuffer(size)) ? S_OK : E_OUTOFMEMORY;
}

HRESULT MFCreateAsyncResult(void *object, void *callback, void *state, void **out) {
    if (!out) return E_POINTER;
    AsyncResult *r = New(sizeof(AsyncResult), ResultVtbl, ResultIids, ResultDestroy);
    if (!r) return E_OUTOFMEMORY;
    void *held[] = { object, callback, state };
    for (int i = 0; i < 3; i++)
        if (held[i]) VCALL(held[i], 1, uint32_t (*)(void *))(held[i]);
    r->object = object;
    r->callback = callback;
    r->state = state;
    *out = r;
    return S_OK;
}

/* Calls the callback's Invoke at once, on the calling thread. */
HRESULT MFInvokeCallback(AsyncResult *r) {
    if (!r || !r->callback) return E_POINTER;
    return VCALL(r->callback, 4, HRESULT (*)(void *, void *))(r->callback, r);
}

/* Sets the media type from a WAVEFORMATEX (or WAVEFORMATEXTENSIBLE, whose subformat names the format). */
HRESULT MFInitMediaTypeFromWaveFormatEx(Attributes *type, const uint8_t *format, uint32_t size) {
    if (!type || !format || size < 16) return E_INVALIDARG;
    uint16_t tag, channels, align, bits, extra = 0;
    uint32_t rate, average;
    memcpy(&tag, format, 2);
    memcpy(&channels, format + 2, 2);
    memcpy(&rate, format + 4, 4);
    memcpy(&average, format + 8, 4);
    memcpy(&align, format + 12, 2);
    memcpy(&bits, format + 14, 2);
    if (size >= 18) memcpy(&extra, format + 16, 2);
    if (tag == 0xFFFE && size >= 40 && extra >= 22) memcpy(&tag, format + 24, 2);
    GUID subtype = AUDIO_BASE(tag);
    DeleteAllItems(type);
    SetGUID(type, &MF_MT_MAJOR_TYPE, &MFMediaType_Audio);
    SetGUID(type, &MF_MT_SUBTYPE, &subtype);
    SetUINT32(type, &MF_MT_AUDIO_NUM_CHANNELS, channels);
    SetUINT32(type, &MF_MT_AUDIO_SAMPLES_PER_SECOND, rate);
    SetUINT32(type, &MF_MT_AUDIO_AVG_BYTES_PER_SECOND, average);
    SetUINT32(type, &MF_MT_AUDIO_BLOCK_ALIGNMENT, align);
    SetUINT32(type, &MF_MT_AUDIO_BITS_PER_SAMPLE, bits);
    return S_OK;
}

/* The FLAC output types: each usual rate with 1 to 8 channels at 16 and 24 bits. */
HRESULT MFTranscodeGetAudioOutputAvailableTypes(const GUID *subtype, uint32_t flags, void *config, void **out) {
    static const uint32_t rates[] = { 8000, 11025, 16000, 22050, 32000, 44100, 48000, 88200, 96000, 176400, 192000 };
    if (!out) return E_POINTER;
    if (!Same(subtype, &MFAudioFormat_FLAC)) return MF_E_NOT_FOUND;
    Collection *c = New(sizeof(Collection), CollectionVtbl, CollectionIids, CollectionDestroy);
    int total = (int)(sizeof rates / sizeof rates[0]) * 8 * 2;
    if (!c || !(c->items = calloc((size_t)total, sizeof *c->items))) {
        free(c);
        return E_OUTOFMEMORY;
    }
    for (size_t r = 0; r < sizeof rates / sizeof rates[0]; r++)
        for (uint32_t channels = 1; channels <= 8; channels++)
            for (uint32_t bits = 16; bits <= 24; bits += 8) {
                Attributes *type = AudioType(0xF1AC, channels, rates[r], bits);
                if (!type) {
                    Release(&c->o);
                    return E_OUTOFMEMORY;
                }
                c->items[c->count++] = &type->o;
            }
    *out = c;
    return S_OK;
}

/* A writer to the file at a UTF-16 path; writing to a byte stream is not offered. */
HRESULT MFCreateSinkWriterFromURL(const uint16_t *url, void *stream, void *attributes, void **out) {
    if (!out) return E_POINTER;
    if (!url) return E_NOTIMPL;
    size_t length = 0;
    while (url[length]) length++;
    char *path = malloc(length * 3 + 1), *p = path;
    if (!path) return E_OUTOFMEMORY;
    for (size_t i = 0; i < length; i++) {
        uint32_t c = url[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < length) c = 0x10000 + ((c - 0xD800) << 10) + (url[++i] - 0xDC00);
        if (c < 0x80) *p++ = (char)c;
        else if (c < 0x800) { *p++ = (char)(0xC0 | c >> 6); *p++ = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) { *p++ = (char)(0xE0 | c >> 12); *p++ = (char)(0x80 | (c >> 6 & 0x3F)); *p++ = (char)(0x80 | (c & 0x3F)); }
        else { *p++ = (char)(0xF0 | c >> 18); *p++ = (char)(0x80 | (c >> 12 & 0x3F)); *p++ = (char)(0x80 | (c >> 6 & 0x3F)); *p++ = (char)(0x80 | (c & 0x3F)); }
    }
    *p = 0;
    Writer *w = New(sizeof(Writer), WriterVtbl, WriterIids, WriterDestroy);
    if (!w) {
        free(path);
        return E_OUTOFMEMORY;
    }
    w->path = path;
    *out = w;
    return S_OK;
}

HRESULT MFCreateSourceReaderFromByteStream(void *stream, void *attributes, void **out) {
    if (!stream || !out) return E_POINTER;
    *out = NULL;
    Reader *r = New(sizeof(Reader), ReaderVtbl, ReaderIids, ReaderDestroy);
    if (!r) return E_OUTOFMEMORY;
    VCALL(stream, 1, uint32_t (*)(void *))(stream);
    r->stream = stream;
    r->done = New(sizeof(ReadDone), ReadDoneVtbl, ReadDoneIids, NULL);
    r->packet = av_packet_alloc();
    r->frame = av_frame_alloc();
    uint8_t *buffer = av_malloc(1 << 16);
    r->io = buffer ? avio_alloc_context(buffer, 1 << 16, 0, r, ReadPacket, NULL, SeekPacket) : NULL;
    r->format = avformat_alloc_context();
    if (!r->done || !r->packet || !r->frame || !r->io || !r->format) {
        if (!r->io) av_free(buffer);
        Release(&r->o);
        return E_OUTOFMEMORY;
    }
    r->done->stream = stream;
    r->format->pb = r->io;

    HRESULT hr = MF_E_UNSUPPORTED_BYTESTREAM_TYPE;
    const AVCodec *decoder = NULL;
    if (avformat_open_input(&r->format, NULL, NULL, NULL) < 0) goto fail;
    if (avformat_find_stream_info(r->format, NULL) < 0) goto fail;
    r->index = av_find_best_stream(r->format, AVMEDIA_TYPE_AUDIO, -1, -1, &decoder, 0);
    if (r->index < 0 || !decoder || !(r->codec = avcodec_alloc_context3(decoder))) goto fail;
    if (avcodec_parameters_to_context(r->codec, r->format->streams[r->index]->codecpar) < 0
        || avcodec_open2(r->codec, decoder, NULL) < 0)
        goto fail;
    int64_t start = r->format->streams[r->index]->start_time;
    r->origin = start == AV_NOPTS_VALUE ? 0 : start;
    r->selected = 1;
    *out = r;
    return S_OK;

fail:
    Release(&r->o);
    return hr;
}
