/*
 * Failure categories carried by EngineException, from in/out points to devices.
 */
namespace StageMaster.Audio;

public enum EngineErrorKind
{
    InvalidInPoint,
    InvalidOutPoint,
    InOutReversed,
    FadesTooLong,
    FileReadFailed,
    BufferCreationFailed,
    DeviceUnavailable,
}
