/*
 * Four pen sound choices; None is value zero, so it is the default.
 */
namespace EasyScreenRecorder.Models
{
    public enum PenSoundKind
    {
        None,
        Chalk,
        Felt,
        Soft
    }
}
