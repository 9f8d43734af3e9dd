/*
 * Contracts for running creative episodes: an executor checks whether an actor may run an action
 * at a station, starts it with a completion callback and cancels it by token. A media adapter
 * reports its connection and the brief kinds it supports. Enums cover action, gathering and job
 * status.
 */
using System;
namespace CalmeTra.Episodes
{
    public enum ActionStatus
    {
        Running,
        Succeeded,
        Failed,
        Pending
    }
    public enum BriefKind
    {
        Gathering,
        Music,
        Video,
        Collaboration,
        BrandExample
    }
    public enum GatheringPhase
    {
        Preparing,
        Walking,
        Meeting,
        Cancelling,
        Completed,
        Failed,
        Cancelled
    }
    public interface IActionExecutor
    {
        bool CanExecute(string actorId, string actionId, string stationId, out string reason);
        /// <summary>
        /// The result arrives through the callback, so it may not be ready when Begin returns.
        /// </summary>
        void Begin(ActionRequest request, Action<ActionResult> completed);
        bool CanCancel(string token);
        void Cancel(string token, string reason);
    }
    public interface ICreativeMediaAdapter
    {
        bool IsConnected { get; }
        bool Supports(BriefKind kind);
    }
    public enum JobStatus
    {
        Rejected,
        Gathering,
        Performing,
        Completed,
        AwaitingMediaAdapter,
        Failed,
        Cancelled
    }
}
