/*
 * Lists the codecs an Ogg stream may carry; default is Unknown.
 */
namespace Calrenia.DN.Audio.Readers;

enum OggCodec
{
    Unknown,
    Vorbis,
    Opus,
    Flac,
}
