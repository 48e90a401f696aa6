/*
 * Carries one frame's bytes together with its width and height.
 */
namespace StageMaster.Export;

public sealed record Nv12Frame(byte[] Data, int Width, int Height);
