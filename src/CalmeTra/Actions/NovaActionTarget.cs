using UnityEngine;

namespace CalmeTra.Actions
{
    // A place an actor sits or reads at: where it stands to approach, where its pelvis rests, the
    // collider it rests on; one actor holds it at a time.
    public class NovaActionTarget : MonoBehaviour
    {
        public string targetId;
        public Transform approach, seatPelvis;
        public Collider support;
        public string Occupant { get; private set; }
        public bool Reserve(string actorId)
        {
            if (Occupant != null && Occupant != actorId) return false;
            Occupant = actorId; return true;
        }
        public void Release(string actorId) { if (Occupant == actorId) Occupant = null; }
    }
}
