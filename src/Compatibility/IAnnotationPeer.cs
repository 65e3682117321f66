/*
 * Exposes a peer's current annotation snapshot and an event for its changes.
 */
namespace SoldeLin.Compatibility;

public interface IAnnotationPeer
{
    AnnotationSnapshot AnnotationState { get; }
    event Action AnnotationChanged;
}
