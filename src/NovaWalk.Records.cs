/*
 * Serializable record types nested in NovaWalk describe the controller's input data and result
 * receipts. NativeCalmeTraEntry builds the scene at startup: it creates a tagged main camera and a
 * NovaWalk controller, fills the controller with instantiated copies of its prefab fields, turns
 * on universe navigation, and attaches a navigation HUD and an episode pilot bootstrap. The
 * bootstrap waits until the controller is assigned and reports ready, then runs the physical
 * pilot. NovaCollisionProbe passes controller hits to the walk, and NovaEvidence wraps file writes
 * so that failures log one warning and are otherwise ignored.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public partial class NovaWalk : MonoBehaviour
{
    private partial class WalkCase
    {
    }
    [Serializable]
    private class CampusReceipt
    {
        public bool passed;
        public int villas;
        public int cases;
        public int failedCases;
        /// <summary>
        /// One entry per walk case; failedCases is kept as a separate count alongside this array.
        /// </summary>
        public WalkCase[] results;
    }
    [Serializable]
    private class ControlReceipt
    {
        public bool passed;
        public bool grounded;
        public float rightTurnDegrees;
        public float turnTranslation;
        public float cameraBehindDot;
        public float cameraHeight;
        public float forwardMetres;
        public float backwardMetres;
        public float backwardHeadingError;
        public float leftReturnError;
    }
    [Serializable]
    private class Receipt
    {
        public string status;
        public string device;
        public string position;
        public int colliders;
        public int openDoors;
        public float fps;
        public bool grounded;
        public string[] checks;
    }
    [Serializable]
    private class IntegrationData
    {
        public string[] replacement_objects;
        public ObjectMove[] object_moves;
    }
    [Serializable]
    private class ObjectMove
    {
        public string name;
        public float[] positionUnity;
        public float rotationY;
        public bool keepRotation;
    }
    [Serializable]
    private class StudioData
    {
        public Footprint[] serviceFootprints;
    }
    [Serializable]
    private class Footprint
    {
        public string name;
        public float[] rect;
    }
    [Serializable]
    private class NightReceipt
    {
        public bool passed;
        public bool night;
        public int pathSources;
        public int activePathSources;
        public int villaInteriorSources;
        public int activeVillaSources;
        public int mainRoomSources;
        public int activeVillaInteriors;
        public int studioRealSources;
    }
    [Serializable]
    public class CampusStart
    {
        public string id;
        public string title;
        public string description;
        /// <summary>
        /// Position and yaw together give the pose a start entry places the player at.
        /// </summary>
        public Vector3 position;
        public float yaw;
    }
    [Serializable]
    private class CampusStarts
    {
        public int schema;
        public CampusStart[] starts;
    }
    [Serializable]
    private class NavigationReceipt
    {
        public bool passed;
        public string[] checks;
        public string[] admittedStarts;
        public Vector3 boundsCenter;
        public Vector3 boundsSize;
        public float playerDrift;
        public float headingDrift;
        public float overviewCameraTravel;
        public float zoomRatio;
    }
    [Serializable]
    public class UserScenarioStep
    {
        public string action;
        /// <summary>
        /// These field initialisers act as defaults, so a step created without explicit values
        /// moves 2 metres or lasts 5 seconds.
        /// </summary>
        public float metres=2f;
        public float seconds=5f;
    }
    [Serializable]
    public class UserScenarioPlan
    {
        /// <summary>
        /// Format tag and version default to this plan's own identity when a plan is constructed
        /// empty.
        /// </summary>
        public string format="garrito-user-scenario";
        public int version=1;
        /// <summary>
        /// Starts as an empty array rather than null, so code can iterate steps without a null
        /// check.
        /// </summary>
        public UserScenarioStep[] steps=new UserScenarioStep[0];
    }
    [Serializable]
    private class UserScenarioReceipt
    {
        public bool passed;
        public string[] checks;
        public float movedMetres;
        public bool mediaExportImplemented;
    }
}
public sealed class NativeCalmeTraEntry : MonoBehaviour
{
    public GameObject house, avatar, barista, landscape, studioEquipment, coastalTerrain, exitParts, walkingRepairs, hillScenery, outdoorFixtures, accessRoads, staticVehicles, seaplanePier, relocatedPlantings, expandedTerrain, yachtMarina, marineActors, airportTerminal, airportVehicles, airportJets, airportPalms, airportRoad, airportValley, golfSpur, lawnRepair, shoreRepair;
    public GameObject[] villas;
    public GameObject[] demoActors;
    public NovaWalk Walk { get; private set; }
    void Awake(){
        // The MainCamera tag lets Camera.main find this camera.
        new GameObject("Main Camera",typeof(Camera),typeof(AudioListener)).tag="MainCamera";
        NovaWalk walk=new GameObject("CalmeTra walk controller").AddComponent<NovaWalk>();
        Walk=walk;
        // Each prefab is cloned with Instantiate, so the controller works on scene copies and
        // never modifies the prefab assets.
        walk.house=Instantiate(house); walk.avatar=Instantiate(avatar); walk.barista=Instantiate(barista);
        walk.landscape=Instantiate(landscape); walk.studioEquipment=Instantiate(studioEquipment); walk.coastalTerrain=Instantiate(coastalTerrain);
        walk.exitParts=Instantiate(exitParts); walk.walkingRepairs=Instantiate(walkingRepairs); walk.hillScenery=Instantiate(hillScenery);
        walk.outdoorFixtures=Instantiate(outdoorFixtures); walk.accessRoads=Instantiate(accessRoads); walk.staticVehicles=Instantiate(staticVehicles);
        walk.seaplanePier=Instantiate(seaplanePier); walk.relocatedPlantings=Instantiate(relocatedPlantings); walk.expandedTerrain=Instantiate(expandedTerrain);
        walk.yachtMarina=Instantiate(yachtMarina); walk.marineActors=Instantiate(marineActors); walk.airportTerminal=Instantiate(airportTerminal);
        walk.airportVehicles=Instantiate(airportVehicles); walk.airportJets=Instantiate(airportJets); walk.airportPalms=Instantiate(airportPalms);
        walk.airportRoad=Instantiate(airportRoad); walk.airportValley=Instantiate(airportValley); walk.golfSpur=Instantiate(golfSpur);
        walk.lawnRepair=Instantiate(lawnRepair); walk.shoreRepair=Instantiate(shoreRepair);
        // Array.ConvertAll throws if villas or demoActors is null, so both arrays must be assigned
        // even when empty.
        walk.villaBuildings=Array.ConvertAll(villas,p=>Instantiate(p));
        walk.demoActors=Array.ConvertAll(demoActors,p=>Instantiate(p));
        // output is cleared before navigation is enabled, so that step runs with no output set.
        walk.output=null;
        walk.EnableUniverseNavigation();
        // The HUD and the pilot bootstrap receive the controller only after it is fully populated.
        gameObject.AddComponent<NativeCampusNavigationHud>().owner=walk;
        new GameObject("CalmeTra producer composition").AddComponent<NovaEpisodePilotBootstrap>().owner=walk;
    }
    void OnGUI(){
        Matrix4x4 previous=GUI.matrix;
        // Scales the GUI with screen height, clamped to 1 to 1.5; a 1080-pixel-high screen gives
        // 1.2.
        float scale=Mathf.Clamp(Screen.height/900f,1f,1.5f);
        GUI.matrix=Matrix4x4.Scale(Vector3.one*scale);
        // The x position is computed in scaled space: at width 1920 and scale 1.2, 1920/1.2=1600,
        // minus 150 gives 1450, so the 134-wide button ends 16 units from the right edge.
        if(GUI.Button(new Rect(Screen.width/scale-150f,16f,134f,38f),"← Fame")) Garrito.Universe.NativeNavigation.Go("NativeFame");
        // Restores the matrix so later GUI drawing is not scaled.
        GUI.matrix=previous;
    }
}
/// <summary>
/// Unity calls OnControllerColliderHit only on an object whose CharacterController hits something
/// while moving; owner must be assigned before any hit, or the forward throws.
/// </summary>
public class NovaCollisionProbe : MonoBehaviour { public NovaWalk owner; void OnControllerColliderHit(ControllerColliderHit hit) {owner.RecordTravelContact(hit);} }
public class NovaEpisodePilotBootstrap : MonoBehaviour
{
    public NovaWalk owner;
    IEnumerator Start()
    {
        // With the --integration-qa argument the pilot never runs.
        if(Array.IndexOf(Environment.GetCommandLineArgs(),"--integration-qa")>=0)yield break;
        while(owner==null || !owner.EpisodePilotReady)yield return null;
        // Yielding the nested coroutine holds Start until the pilot finishes.
        yield return owner.RunEpisodePhysicalPilot();
    }
}
public static class NovaEvidence
{
    /// <summary>
    /// Shared across all calls: after the first failure, later failures are silent.
    /// </summary>
    static bool warned;
    /// <summary>
    /// Any exception from the action is caught and only its type name is logged, so a failed write
    /// never stops the caller.
    /// </summary>
    static void Attempt(Action a){try{a();}catch(Exception e){if(!warned){warned=true;Debug.LogWarning("CalmeTra optional diagnostics unavailable: "+e.GetType().Name);}}}
    public static void CreateDirectory(string p){Attempt(() => Directory.CreateDirectory(p));}
    public static void WriteAllText(string p,string t){Attempt(() => File.WriteAllText(p,t));}
    public static void WriteAllText(string dir,string file,string t){Attempt(() => File.WriteAllText(Path.Combine(dir,file),t));}
    public static void WriteAllLines(string p,IEnumerable<string> t){Attempt(() => File.WriteAllLines(p,t));}
    public static void Copy(string a,string b,bool overwrite){Attempt(() => File.Copy(a,b,overwrite));}
}
