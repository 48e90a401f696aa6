/*
 * Converts parsed JSON track and segment definitions into engine FileSegment and AudioTrack
 * objects. Omitted optional numbers become 0, and fade and pan curve names are parsed through
 * FadeModeParser.
 */
using StageMaster.Audio;

namespace StageMaster.Server;

/// <summary>JSON 定義からエンジンの <see cref="FileSegment"/> / <see cref="AudioTrack"/> を組み立てる。</summary>
public static class TrackFactory
{
    public static FileSegment[] ToSegments(TrackJson def)
        => def.Segments.Select(ToSegment).ToArray();

    /// <summary>
    /// OutTime, InGainDb and OutGainDb are copied as given, without the 0 default the other
    /// optional fields get.
    /// </summary>
    public static FileSegment ToSegment(SegmentJson s) => new()
    {
        FilePath = s.File,
        InTime = s.In ?? 0,
        OutTime = s.Out,
        InGainDb = s.InGain,
        OutGainDb = s.OutGain,
        FadeInTime = s.FadeIn ?? 0,
        FadeOutTime = s.FadeOut ?? 0,
        PreTime = s.Pre ?? 0,
        PostTime = s.Post ?? 0,
    };

    public static AudioTrack Create(int id, TrackJson def)
    {
        var track = new AudioTrack(id)
        {
            GainDb = def.Gain ?? 0,
            ChannelMap = def.ChannelMap,
        };

        // Fade sets both directions. A specific FadeInCurve or FadeOutCurve applied afterwards
        // overrides only its own side.
        if (def.Fade is { } fade)
        {
            track.FadeInMode = FadeModeParser.Parse(fade);
            track.FadeOutMode = track.FadeInMode;
        }
        if (def.FadeInCurve is { } fi) track.FadeInMode = FadeModeParser.Parse(fi);
        if (def.FadeOutCurve is { } fo) track.FadeOutMode = FadeModeParser.Parse(fo);

        if (def.Pan is { } pan)
        {
            // A keyframe without its own gain holds the previous keyframe's; the first one gets 0 dB.
            float held = 0;
            track.PanKeyframes =
                [.. pan.Keyframes.Select(k => new PanKeyframe(k.Time, k.Lr, k.Fb, held = k.Gain ?? held))];
            track.PanCurveMode = FadeModeParser.Parse(pan.Curve);
            // JSON は 1 起点、エンジンは 0 起点。省略時の奥ペアはエンジンの 2,3。
            track.PanBackChannelStart = pan.BackChannelStart is { } sb ? sb - 1 : 2;
        }

        return track;
    }
}
