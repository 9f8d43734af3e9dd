/*
 * Carries out the Director's actions through one NovaActorExecutor per actor, keyed by actorId.
 * Begin turns an ActionRequest into a NovaActionRequest. If the action is still running, Begin
 * records the request id with the Director's token and callback. Each actor's Completed event
 * reaches Done, which invokes that callback once and forgets the entry. Cancel forwards to the
 * actors by token.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CalmeTra.Episodes;
using UnityEngine;

namespace CalmeTra.Actions
{
    // The Director's actions done by the actors' bodies: one NovaActorExecutor per actor; a station is
    // the NovaActionTarget of that id (walk and run go to its approach, sit and read-ground take it).
    public sealed class NovaEpisodeExecutor : IActionExecutor
    {
        /// <summary>
        /// Links an actor request id (the key in running) back to the Director's token and
        /// callback.
        /// </summary>
        sealed class Running { public string token; public NovaActorExecutor actor; public Action<ActionResult> completed; }
        /// <summary>
        /// Passed as the duration of every request.
        /// </summary>
        public float seatSeconds = 3f;
        readonly Dictionary<string, NovaActorExecutor> actors;
        readonly Dictionary<string, Running> running = new Dictionary<string, Running>();

        public NovaEpisodeExecutor(IEnumerable<NovaActorExecutor> executors)
        {
            // Two executors with the same actorId make ToDictionary throw.
            actors = executors.ToDictionary(e => e.actorId);
            foreach (var e in actors.Values) e.Completed += Done;
        }

        public bool CanExecute(string actorId, string actionId, string stationId, out string reason)
        {
            if (actors.TryGetValue(actorId, out var actor)) return actor.CanExecute(actionId, stationId, out reason);
            reason = "Unknown actor"; return false;
        }

        public void Begin(ActionRequest request, Action<ActionResult> completed)
        {
            // An unknown actor throws here, so callers check CanExecute first.
            var actor = actors[request.actorId];
            // Searches the scene on each call for the first target with the station id. With no
            // target or no approach, the destination is the actor's current position.
            var target = UnityEngine.Object.FindObjectsByType<NovaActionTarget>(FindObjectsSortMode.None).FirstOrDefault(t => t.targetId == request.stationId);
            var handle = actor.Begin(new NovaActionRequest
            {
                actorId = request.actorId, actionId = request.actionId, targetId = request.stationId, episodeId = request.episodeId,
                destination = target && target.approach ? target.approach.position : actor.transform.position, duration = seatSeconds
            });
            // An action can end inside Begin: its handle then carries the result.
            if (handle.status == NovaActionStatus.Running) running[handle.requestId] = new Running { token = request.token, actor = actor, completed = completed };
            else completed(Result(handle.status, handle.reason));
        }

        void Done(NovaActionResult result)
        {
            // Ignores results it is not tracking. The entry is removed before the callback, so
            // each result is delivered once.
            if (!running.TryGetValue(result.requestId, out var r)) return;
            running.Remove(result.requestId);
            r.completed(Result(result.status, result.reason));
        }

        /// <summary>
        /// Every status other than Success becomes Failed.
        /// </summary>
        static ActionResult Result(NovaActionStatus status, string reason) => new ActionResult(status == NovaActionStatus.Success ? ActionStatus.Succeeded : ActionStatus.Failed, reason);

        public bool CanCancel(string token) => running.Values.Any(r => r.token == token);

        public void Cancel(string token, string reason)
        {
            // Copies the matches first, because actor.Cancel may raise Completed and Done then
            // removes entries during the loop.
            foreach (var entry in running.Where(e => e.Value.token == token).ToList()) entry.Value.actor.Cancel(entry.Key, reason);
        }
    }
}
