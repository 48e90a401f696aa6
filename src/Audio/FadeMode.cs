/*
 * Lists the three fade modes: Linear, SlowIn and SlowOut.
 */
namespace StageMaster.Audio;

public enum FadeMode
{
    Linear,
    SlowIn,
    SlowOut,
}
