using System;
using UnityEngine;

namespace CalmeTra.Actions
{
    // An actor's body measures (metres, metres per second), for an adult of standingHeight.
    [Serializable]
    public class NovaActorProfile
    {
        public float radius = .28f, standingHeight = 1.8f, crouchHeight = 1.2f, crawlHeight = .6f, stepHeight = .35f;
        public float jumpHeight = .5f, climbHeight = 1.25f, walkSpeed = 1.4f, runSpeed = 3.2f;
        public float Scale => standingHeight / 1.8f;
    }

    // Poses the actor's model from the executor's state: the gait cycle from the speed, and the
    // model's height for the posture it blends into.
    public class NovaActorRig
    {
        readonly Transform model;
        public float Gait { get; private set; }
        public NovaActorRig(Transform root, Transform model, bool external) { this.model = model; }
        public bool Ready => model;
        public void ResetContacts() { Gait = 0; }
        public void SampleBase(float speed, float deltaTime) { Gait = Mathf.Repeat(Gait + speed * deltaTime / 1.4f, 1f); }
        public void Apply(NovaActorExecutor executor)
        {
            if (!Ready) return;
            var p = executor.profile; var state = executor.VisualState;
            float height = state == NovaBodyState.Crawling ? p.crawlHeight : state == NovaBodyState.Crouched ? p.crouchHeight
                         : state == NovaBodyState.Sitting || state == NovaBodyState.Reading ? p.crouchHeight * .75f : p.standingHeight;
            model.localScale = new Vector3(1, Mathf.Lerp(1, height / p.standingHeight, executor.PostureWeight), 1);
        }
    }

    public class NovaActionRequest { public string actorId, actionId, targetId, episodeId; public Vector3[] route; public Vector3 destination; public float duration; }
    public class NovaActionHandle { public string requestId, reason; public NovaActionStatus status; }
    public class NovaActionResult { public string requestId, actorId, actionId, targetId, episodeId, reason; public NovaActionStatus status; }
}
