using UnityEngine;

// The campus HUD inside the universe: where the player is on the campus, and the walk's note.
public sealed class NativeCampusNavigationHud : MonoBehaviour
{
    public NovaWalk owner;
    void OnGUI()
    {
        if (!owner || !owner.Navigation) return;
        GUI.Label(new Rect(16f, 16f, 480f, 28f), owner.Location);
        GUI.Label(new Rect(16f, 48f, 480f, 28f), owner.Note);
    }
}
