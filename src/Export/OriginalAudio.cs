/*
 * Decodes the first audio stream of a media file to interleaved float frames at
 * AudioSmoothing.Rate and serves reads at any frame position. OriginalAudio tracks how many frames
 * it has consumed: a read that goes backwards reopens the decoder, and one that goes forwards
 * decodes and discards the frames in between. The nested Decoder produces stereo from Media
 * Foundation samples. It adds silence for the first timestamp and drops the frames before
 * Mp4Finalizer.AudioStartSeconds, so frame 0 lines up with the file's audio start.
 */
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using Vortice.MediaFoundation;

namespace StageMaster.Export;

// The original audio is decoded on demand from the requested position instead of
// being decoded fully before output starts.
internal sealed class OriginalAudio : IDisposable {
  private readonly string _path;
  private Decoder? _decoder;
  private ISampleProvider? _source;
  /// <summary>
  /// Frame index of the next frame that _source will return.
  /// </summary>
  private long _position;
  private readonly float[] _skipBuffer = new float[8192];

  private OriginalAudio(string path) => _path = path;

  /// <summary>
  /// Returns null when Decoder.Open cannot select an audio stream.
  /// </summary>
  public static OriginalAudio? Open(string path) {
    var audio = new OriginalAudio(path);
    return audio.Restart() ? audio : null;
  }

  // Seeking back opens a new decoder from the start.
  private bool Restart() {
    _decoder?.Dispose();
    _decoder = Decoder.Open(_path);
    if (_decoder == null) return false;
    // Resampling is added only when the decoded rate differs from AudioSmoothing.Rate.
    _source = _decoder.WaveFormat.SampleRate == AudioSmoothing.Rate
      ? _decoder
      : new WdlResamplingSampleProvider(_decoder, AudioSmoothing.Rate);
    _position = 0;
    return true;
  }

  /// <summary>
  /// from is a frame index, while target holds interleaved samples; if the source ends early, the
  /// rest of target keeps what it held.
  /// </summary>
  public void Read(long from, Span<float> target) {
    if (from < _position) Restart();
    // Skipping forward decodes and discards the samples before the position.
    while (_position < from) {
      // With two channels, from = 10,000 at position 0 skips 4,096, then 4,096, then 1,808 frames.
      var skip = (int)Math.Min(_skipBuffer.Length / AudioSmoothing.Channels,
        from - _position) * AudioSmoothing.Channels;
      var read = _source!.Read(_skipBuffer.AsSpan(0, skip));
      if (read <= 0) return;
      _position += read / AudioSmoothing.Channels;
    }
    var filled = 0;
    while (filled < target.Length) {
      var read = _source!.Read(target[filled..]);
      if (read <= 0) return;
      filled += read;
      _position += read / AudioSmoothing.Channels;
    }
  }

  public void Dispose() => _decoder?.Dispose();

  // Converts to stereo: mono is duplicated, channels beyond the first two are dropped.
  public static float[] ToStereo(float[] samples, int channels) {
    // Returns the same array, not a copy, when no conversion is needed.
    if (channels == AudioSmoothing.Channels) return samples;
    var frames = samples.Length / channels;
    var stereo = new float[frames * AudioSmoothing.Channels];
    for (var frame = 0; frame < frames; frame++) {
      stereo[frame * AudioSmoothing.Channels] = samples[frame * channels];
      // With three channels, frame 1 takes samples 3 and 4; with one channel, sample 1 fills both
      // slots.
      stereo[frame * AudioSmoothing.Channels + 1] = samples[frame * channels + (channels > 1 ? 1 : 0)];
    }
    return stereo;
  }

  // Decodes the first audio stream to stereo IEEE float through Media Foundation.
  // The first sample's timestamp is filled with silence, and the frames before the
  // audio start are dropped.
  private sealed class Decoder : ISampleProvider, IDisposable {
    public WaveFormat WaveFormat { get; }
    private readonly IMFSourceReader _reader;
    private readonly int _channels;
    private float[] _pending = [];
    private int _pendingAt;
    private long _silence;  // frames of silence still to emit
    private long _discard; // frames still to drop
    private bool _first = true, _ended;

    private Decoder(IMFSourceReader reader, int rate, int channels, long discard) {
      _reader = reader; _channels = channels; _discard = discard;
      // The format reports the stream's own rate with AudioSmoothing.Channels channels, since
      // Decode converts every sample through ToStereo.
      WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(rate, AudioSmoothing.Channels);
    }

    public static Decoder? Open(string path) {
      var reader = MediaFactory.MFCreateSourceReaderFromURL(path);
      try {
        reader.SetStreamSelection(SourceReaderIndex.AllStreams, false);
        reader.SetStreamSelection(SourceReaderIndex.FirstAudioStream, true);
      } catch (SharpGen.Runtime.SharpGenException) {
        reader.Dispose();
        return null;
      }
      using (var requested = MediaFactory.MFCreateMediaType()) {
        requested.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Audio);
        requested.Set(MediaTypeAttributeKeys.Subtype, AudioFormatGuids.Float);
        reader.SetCurrentMediaType(SourceReaderIndex.FirstAudioStream, requested);
      }
      // The type is read back because rate and channel count come from the stream, not from the
      // request.
      using var current = reader.GetCurrentMediaType(SourceReaderIndex.FirstAudioStream);
      var rate = (int)current.GetUInt32(MediaTypeAttributeKeys.AudioSamplesPerSecond);
      var channels = (int)current.GetUInt32(MediaTypeAttributeKeys.AudioNumChannels);
      var discard = (long)Math.Round(Mp4Finalizer.AudioStartSeconds(path) * rate);
      return new Decoder(reader, rate, channels, discard);
    }

    public int Read(Span<float> buffer) {
      var filled = 0;
      // The loop works in whole stereo frames, so an odd last slot stays empty. It takes silence
      // first, then pending decoded data, then decodes more.
      while (filled + 1 < buffer.Length) {
        if (_silence > 0) {
          var frames = (int)Math.Min(_silence, (buffer.Length - filled) / 2);
          buffer.Slice(filled, frames * 2).Clear();
          _silence -= frames;
          filled += frames * 2;
          // Drop runs after every fill, so filled stays zero while _discard is positive. For
          // example, 500 silent frames against a discard of 1,022 leave 522 frames to drop from
          // decoded data.
          Drop(buffer, ref filled);
        } else if (_pendingAt < _pending.Length) {
          var take = Math.Min(_pending.Length - _pendingAt, (buffer.Length - filled) & ~1);
          _pending.AsSpan(_pendingAt, take).CopyTo(buffer[filled..]);
          _pendingAt += take;
          filled += take;
          Drop(buffer, ref filled);
        } else if (_ended) {
          break;
        } else Decode();
      }
      // Zero means the stream has ended.
      return filled;
    }

    // Removes the frames that precede the audio start.
    private void Drop(Span<float> buffer, ref int filled) {
      if (_discard <= 0) return;
      var drop = (int)Math.Min(_discard, filled / 2) * 2;
      buffer[drop..filled].CopyTo(buffer);
      filled -= drop;
      _discard -= drop / 2;
    }

    private void Decode() {
      using var sample = _reader.ReadSample(SourceReaderIndex.FirstAudioStream, 0,
        out _, out var flags, out var time);
      if ((flags & SourceReaderFlag.Endofstream) != 0) _ended = true;
      // A null sample changes no state; Read then tries again or stops on _ended.
      if (sample is null) return;
      // The first timestamp becomes leading silence.
      if (_first) {
        // A first timestamp of 1,000,000 (0.1 s) at 48,000 Hz gives 4,800 silent frames; a
        // negative timestamp gives none.
        _silence = Math.Max(0, (long)Math.Round(time / 1e7 * WaveFormat.SampleRate));
        _first = false;
      }
      using var buffer = sample.ConvertToContiguousBuffer();
      buffer.Lock(out var data, out _, out var length);
      // length is in bytes, so dividing by four gives the float count.
      var floats = new float[length / sizeof(float)];
      System.Runtime.InteropServices.Marshal.Copy(data, floats, 0, floats.Length);
      buffer.Unlock();
      _pending = ToStereo(floats, _channels);
      _pendingAt = 0;
    }

    public void Dispose() => _reader.Dispose();
  }
}
