/*
 * Contracts for actor actions: a bridge that starts door or lift traversals for an actor, polls
 * them for completion or cancels them, plus action-status and body-posture enums.
 */
namespace CalmeTra.Actions
{
    public interface INovaTraversalBridge
    {
        bool BeginDoor(string actorId, string targetId);
        bool BeginLift(string actorId, string targetId, int floor);
        bool IsTraversalComplete(string actorId);
        void CancelTraversal(string actorId);
    }
    public enum NovaActionStatus
    {
        Running,
        Success,
        Failure,
        Cancelled
    }
    public enum NovaBodyState
    {
        Walking,
        Crouched,
        Crawling,
        Airborne,
        Approaching,
        Climbing,
        Sitting,
        Reading,
        Rising
    }
}
