/*
 * An exception tagged with an EngineErrorKind, so callers can branch on the failure type.
 */
namespace StageMaster.Audio
{
    public sealed class EngineException : Exception
    {
        public EngineErrorKind Kind { get; }
        public EngineException(EngineErrorKind kind, string message) : base(message)
        {
            Kind = kind;
        }
    }
}
