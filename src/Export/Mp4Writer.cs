/*
 * Encodes video to an MP4 file through a Media Foundation sink writer: NV12 frames become H.264
 * and, when an audio reader is given, float samples become AAC. The constructor sets up both
 * streams and starts writing. Callers then pass frames in time order to WriteVideo and end with
 * Finish before Dispose. Before each frame, WriteAudioUntil writes every audio block that starts
 * at or before that frame's time, so the two streams stay interleaved.
 */
using Vortice.MediaFoundation;

namespace StageMaster.Export;

// H.264 MP4 writer with stereo AAC-LC audio (Vortice.MediaFoundation)
internal sealed class Mp4Writer : IDisposable {
  /// <summary>
  /// Fills the span with the next block's interleaved float samples, called once per block in write
  /// order.
  /// </summary>
  public delegate void AudioReader(Span<float> target);

  // H.264 encoder settings: unconstrained VBR at the mean bitrate, no B-frames.
  private static readonly Guid
    RateControlMode = new Guid("1c0608e9-370c-4710-8a58-cb6181c42423"),
    MeanBitRate = new Guid("f7222374-2144-4815-b550-a37f8e12ee52"),
    BPictureCount = new Guid("8d390aac-dc5c-4200-b57f-814d04babab2");
  private const uint UnconstrainedVbr = 2;

  private readonly IMFSinkWriter _writer;
  /// <summary>
  /// _audioStream stays -1 without an audio reader; it is then never used because _audioFrames is
  /// zero.
  /// </summary>
  private readonly int _videoStream, _audioStream = -1;

  // Silent frames written before the audio content.
  public const int AudioLeadFrames = 1024;
  // Frames read after the audio content.
  private const int AudioTailFrames = 9600;
  private readonly AudioReader? _audio;
  // AAC bitrates the encoder accepts, in bytes per second.
  private static readonly int[] AacBytesPerSecond = [12000, 16000, 20000, 24000];
  /// <summary>
  /// _total is the end time in 100-nanosecond units; _audioFrames counts lead, content and tail
  /// frames together.
  /// </summary>
  private readonly long _total, _audioFrames;
  private long _audioWritten;
  /// <summary>
  /// Reused block buffer: 9,600 floats hold one 4,800-frame block when AudioSmoothing.Channels is
  /// two.
  /// </summary>
  private readonly float[] _block = new float[AudioTailFrames];

  public Mp4Writer(string path, VideoFormat video, int bitrate,
      long total, AudioReader? audio, long contentFrames,
      int? audioBitrate) {
    _total = total;
    _audio = audio;
    // For example, 100,000 content frames give 1,024 + 100,000 + 9,600 = 110,624 frames.
    _audioFrames = audio == null
      ? 0 : AudioLeadFrames + contentFrames + AudioTailFrames;
    using var attrs = MediaFactory.MFCreateAttributes(3);
    // Hardware transforms are disabled.
    attrs.Set(SinkWriterAttributeKeys.ReadwriteEnableHardwareTransforms, 0);
    _writer = MediaFactory.MFCreateSinkWriterFromURL(path, null, attrs);

    using (var output = VideoType(video, VideoFormatGuids.H264)) {
      output.Set(MediaTypeAttributeKeys.AvgBitrate, (uint)bitrate);
      output.Set(MediaTypeAttributeKeys.Mpeg2Profile, 100);
      if (video.Rotation != 0)
        output.Set(MediaTypeAttributeKeys.VideoRotation, (uint)video.Rotation);
      _videoStream = _writer.AddStream(output);
    }
    // A stride equal to the width means NV12 rows are packed with no padding; the encoder
    // attributes are passed along with this type as encoding parameters.
    using (var input = VideoType(video, VideoFormatGuids.NV12)) {
      input.Set(MediaTypeAttributeKeys.DefaultStride, (uint)video.Width);
      using var encoder = MediaFactory.MFCreateAttributes(3);
      encoder.Set(RateControlMode, UnconstrainedVbr);
      encoder.Set(MeanBitRate, (uint)bitrate);
      encoder.Set(BPictureCount, 0);
      _writer.SetInputMediaType(_videoStream, input, encoder);
    }
    if (audio is not null) {
      // The default 256,000 bits is 32,000 bytes, which picks 24,000; 128,000 bits picks 16,000;
      // anything under 96,000 bits falls back to 12,000.
      var wantedBytes = (audioBitrate ?? 256_000) / 8;
      var perSecond = AacBytesPerSecond.LastOrDefault(b => b <= wantedBytes,
        AacBytesPerSecond[0]);
      using var output = AudioType(AudioFormatGuids.Aac);
      output.Set(MediaTypeAttributeKeys.AudioAvgBytesPerSecond, (uint)perSecond);
      _audioStream = _writer.AddStream(output);
      using var input = AudioType(AudioFormatGuids.Pcm);
      // 192,000 bytes per second over 4-byte frames is 48,000 frames per second.
      input.Set(MediaTypeAttributeKeys.AudioBlockAlignment, 4);
      input.Set(MediaTypeAttributeKeys.AudioAvgBytesPerSecond, 192_000);
      _writer.SetInputMediaType(_audioStream, input, null);
    }
    _writer.BeginWriting();
  }

  /// <summary>
  /// Audio goes first so that every audio block starting at or before this frame's time precedes
  /// the frame in the file.
  /// </summary>
  public void WriteVideo(byte[] data, long time, long duration) {
    WriteAudioUntil(time);
    Write(_videoStream, data, time, duration);
  }

  public void Finish() {
    // Passing _total makes WriteAudioUntil flush all remaining audio before the writer finalizes.
    WriteAudioUntil(_total);
    _writer.Finalize();
  }

  // Writes audio blocks up to the given time; at the total time the rest is written.
  private void WriteAudioUntil(long time) {
    while (_audioWritten < _audioFrames &&
        (time >= _total || _audioWritten * 10_000_000L / AudioSmoothing.Rate <= time)) {
      var lead = _audioWritten < AudioLeadFrames;
      // The first block is the silent lead, ending exactly at AudioLeadFrames; later blocks hold
      // 4,800 frames, and the last is cut to what remains.
      var count = (int)Math.Min(lead ? AudioLeadFrames - _audioWritten : 4_800,
        _audioFrames - _audioWritten);
      var block = _block.AsSpan(0, count * AudioSmoothing.Channels);
      if (lead) block.Clear();
      else _audio!(block);
      // float to s16le
      var bytes = new byte[count * AudioSmoothing.Channels * sizeof(short)];
      var pcm = System.Runtime.InteropServices.MemoryMarshal.Cast<byte, short>(bytes.AsSpan());
      // Clamping keeps out-of-range floats from wrapping: 1.5 scales to 49,150 and becomes 32,767.
      for (var i = 0; i < count * AudioSmoothing.Channels; i++)
        pcm[i] = (short)Math.Clamp(MathF.Round(block[i] * 32_767), short.MinValue, short.MaxValue);
      // Start and end come from cumulative frame counts, so rounding in the integer division never
      // adds up to drift.
      var time100ns = _audioWritten * 10_000_000L / AudioSmoothing.Rate;
      var end100ns = (_audioWritten + count) * 10_000_000L / AudioSmoothing.Rate;
      Write(_audioStream, bytes, time100ns, end100ns - time100ns);
      _audioWritten += count;
    }
  }

  private static IMFMediaType VideoType(VideoFormat video, Guid subtype) {
    var type = MediaFactory.MFCreateMediaType();
    type.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Video);
    type.Set(MediaTypeAttributeKeys.Subtype, subtype);
    // Width goes in the high 32 bits and height in the low bits, so 1920x1080 becomes (1920 << 32)
    // | 1080.
    type.Set(MediaTypeAttributeKeys.FrameSize,
      ((ulong)video.Width << 32) | (uint)video.Height);
    type.Set(MediaTypeAttributeKeys.FrameRate,
      ((ulong)video.FrameRateNumerator << 32) | video.FrameRateDenominator);
    type.Set(MediaTypeAttributeKeys.PixelAspectRatio, (1UL << 32) | 1);
    type.Set(MediaTypeAttributeKeys.InterlaceMode, 2);
    foreach (var (key, value) in video.ColorAttributes)
      type.Set(key, value);
    return type;
  }

  private static IMFMediaType AudioType(Guid subtype) {
    var type = MediaFactory.MFCreateMediaType();
    type.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Audio);
    type.Set(MediaTypeAttributeKeys.Subtype, subtype);
    type.Set(MediaTypeAttributeKeys.AudioSamplesPerSecond, AudioSmoothing.Rate);
    type.Set(MediaTypeAttributeKeys.AudioNumChannels, (uint)AudioSmoothing.Channels);
    type.Set(MediaTypeAttributeKeys.AudioBitsPerSample, 16);
    return type;
  }

  private void Write(int stream, byte[] data, long time, long duration) {
    using var buffer = MediaFactory.MFCreateMemoryBuffer(data.Length);
    buffer.Lock(out var target, out _, out _);
    System.Runtime.InteropServices.Marshal.Copy(data, 0, target, data.Length);
    buffer.Unlock();
    // CurrentLength tells the writer how many bytes of the buffer hold data.
    buffer.CurrentLength = data.Length;
    using var sample = MediaFactory.MFCreateSample();
    sample.AddBuffer(buffer);
    sample.SampleTime = time;
    sample.SampleDuration = duration;
    _writer.WriteSample(stream, sample);
  }

  public void Dispose() => _writer.Dispose();
}
