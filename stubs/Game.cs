/*
 * Stand-in for the game that the mod is loaded into (its own classes, in the global namespace),
 * which cannot be had here. It holds only the members that src/ calls, with plain behaviour: the
 * extraction point's state machine and haul rule, the local player's native grab, the menu
 * actions that start a run, and the singletons that show the game's hover text. The placeholder
 * asset under the start-room path stands in for the game's hanging-bulb art. GameInput and
 * ExtractionPoint.Activate are the start's ways in: what the player presses, and the point's
 * activation that the game does.
 */
using System;
using System.Runtime.CompilerServices;
using Photon.Pun;
using TMPro;
using UnityEngine;

public enum InputKey { Grab }

/// <summary>
/// The start's way in: the game's input as the example plays it, and whether a level runs.
/// </summary>
public static class GameInput
{
    internal static bool grabHeld, grabDown, level;

    /// <summary>
    /// Called once a frame: a press counts as down in the frame it begins.
    /// </summary>
    public static void SetGrab(bool held)
    {
        grabDown = held && !grabHeld;
        grabHeld = held;
    }

    /// <summary>
    /// The level's scene is loaded and running (or, with false, left for the menu).
    /// </summary>
    public static void SetLevel(bool running)
    {
        level = running;
        if (running && !Resources.Load<GameObject>(LampArt.Path)) Resources.Assets[LampArt.Path] = LampArt.Placeholder();
    }
}

/// <summary>
/// The start room's hanging-bulb art is missing here: a blank placeholder that holds a mesh of that
/// name with 41 vertices and a material, so that the mod's lookup of it succeeds.
/// </summary>
internal static class LampArt
{
    internal const string Path = "level/arctic/start room/start room - arctic - base entrance";

    internal static GameObject Placeholder()
    {
        var room = new GameObject("start room placeholder");
        room.SetActive(false);
        var bulb = new GameObject("Hanging Bulb");
        bulb.transform.SetParent(room.transform, false);
        bulb.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = "Hanging Bulb", vertexCount = 41 };
        bulb.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { name = "Hanging Bulb" };
        return room;
    }
}

public static class SemiFunc
{
    public static bool RunIsLevel() => GameInput.level;
    public static bool IsMasterClientOrSingleplayer() => !PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient;
    public static bool InputHold(InputKey key) => key == InputKey.Grab && GameInput.grabHeld;
    public static bool InputDown(InputKey key) => key == InputKey.Grab && GameInput.grabDown;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void MenuActionSingleplayerGame(string saveFileName) => StartRun(saveFileName);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void MenuActionHostGame(string saveFileName) => StartRun(saveFileName);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void MenuActionRandomMatchmaking(string saveFileName) => StartRun(saveFileName);

    /// <summary>
    /// A named save is loaded; an empty name starts a new save under a generated name.
    /// </summary>
    private static void StartRun(string saveFileName)
    {
        if (!StatsManager.instance) new GameObject("Stats Manager").AddComponent<StatsManager>();
        StatsManager.instance.Load(string.IsNullOrEmpty(saveFileName) ? "SAVE_" + DateTime.Now.ToString("yyyy_MM_dd_HH_mm_ss") : saveFileName);
        GameInput.level = false;
    }
}

public class StatsManager : MonoBehaviour
{
    public static StatsManager instance;
    private string saveFileCurrent;

    private void Awake() => instance = this;
    internal void Load(string saveFileName) => saveFileCurrent = saveFileName;
}

public class ExtractionPoint : MonoBehaviour
{
    public enum State { Idle, Active, Success, HaulGoalReachedDone, MiniGame, Unlocked, ExtractionPointSuccess }

    public int haulGoal;
    public Transform platform, extractionTube;
    public Component ceilingParticles;
    public TextMeshPro haulGoalScreen;
    private State currentState = State.Idle, stateNext;
    private bool isShop, settingState, haulGoalFetched;
    private int haulCurrent;
    private float tubeSlamDownEval;

    /// <summary>
    /// The start's way in: the point activated as the game does, with its goal fetched, the tube
    /// raised and the haul on the platform given.
    /// </summary>
    public void Activate(int goal, int haul)
    {
        haulGoal = goal;
        haulCurrent = haul;
        haulGoalFetched = true;
        tubeSlamDownEval = 1f;
        StateSet(State.Active);
    }

    /// <summary>
    /// A change is only marked here; the next Update applies it.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void StateSet(State _state)
    {
        stateNext = _state;
        settingState = true;
    }

    private void Update()
    {
        if (settingState)
        {
            Console.WriteLine($"[Game] {name}: {currentState} -> {stateNext}");
            currentState = stateNext;
            settingState = false;
        }
        else if (SemiFunc.IsMasterClientOrSingleplayer() && currentState == State.Active && haulGoalFetched && haulCurrent >= haulGoal)
        {
            StateSet(State.Success);
        }
    }
}

public class PhysGrabObject : MonoBehaviour
{
}

public class Module : MonoBehaviour
{
}

/// <summary>
/// A fixed grab target: the native grab holds colliderTransform.
/// </summary>
public class StaticGrabObject : MonoBehaviour
{
    public Transform colliderTransform;
}

public class PlayerLocalCamera : MonoBehaviour
{
    public Transform GetOverrideTransform() => transform;
}

public class PlayerVisionTarget : MonoBehaviour
{
    public Transform VisionTransform;
}

public class PlayerAvatar : MonoBehaviour
{
    public PlayerLocalCamera localCamera;
    public PlayerVisionTarget PlayerVisionTarget;
    private bool isDisabled, deadSet, isTumbling;
}

public class PhysGrabber : MonoBehaviour
{
    public bool grabbed, isLocal;
    public PlayerAvatar playerAvatar;
    public float grabRange = 4f;
    public Transform grabbedObjectTransform, physGrabPointPlane;
    public PhotonView photonView;
    private bool toggleGrab;
    private LayerMask mask = ~(1 << 2);
    private float grabDistance;

    /// <summary>
    /// The local player's grab: a held grab's point follows the camera at the grab distance, letting
    /// go releases, and the per-frame check looks for something to grab.
    /// </summary>
    private void Update()
    {
        if (!isLocal) return;
        if (grabbed && !SemiFunc.InputHold(InputKey.Grab) && !toggleGrab) ReleaseObject(-1, 0f);
        if (grabbed)
        {
            Transform eye = playerAvatar.localCamera.GetOverrideTransform();
            physGrabPointPlane.position = eye.position + eye.forward * grabDistance;
        }
        RayCheck(SemiFunc.InputHold(InputKey.Grab));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RayCheck(bool _grab)
    {
        if (grabbed || !_grab) return;
        Transform eye = playerAvatar.localCamera.GetOverrideTransform();
        var ray = new Ray(eye.position, eye.forward);
        if (!Physics.Raycast(ray, out RaycastHit hit, grabRange, mask, QueryTriggerInteraction.Ignore)) return;
        PhysGrabObject target = hit.collider.GetComponentInParent<PhysGrabObject>();
        if (target) StartGrabbingPhysObject(hit, target);
    }

    /// <summary>
    /// With no object given, the static grab target among the struck collider's parents is held.
    /// </summary>
    private void StartGrabbingPhysObject(RaycastHit hit, PhysGrabObject obj)
    {
        Transform target = obj ? obj.transform : hit.collider.GetComponentInParent<StaticGrabObject>()?.colliderTransform;
        if (!target) return;
        grabbed = true;
        grabbedObjectTransform = target;
        grabDistance = hit.distance;
        physGrabPointPlane.position = hit.point;
        Console.WriteLine($"[Game] {name} grabs {target.name}");
    }

    public void ReleaseObject(int photonViewId, float disableTimer)
    {
        if (!grabbed) return;
        Console.WriteLine($"[Game] {name} releases {grabbedObjectTransform?.name}");
        grabbed = false;
        grabbedObjectTransform = null;
    }
}

public class Aim : MonoBehaviour
{
    public enum State { Default, Hover }

    public static Aim instance;
    private State state;

    private void Awake() => instance = this;
    public void SetState(State newState) => state = newState;
}

public class ItemInfoUI : MonoBehaviour
{
    public static ItemInfoUI instance;
    private string shown;

    private void Awake() => instance = this;

    /// <summary>
    /// Shows the text (printed here when it changes); the item is what the text is about.
    /// </summary>
    public void ItemInfoText(object item, string message, bool enemy)
    {
        if (message == shown) return;
        shown = message;
        Console.WriteLine($"[Game] shows \"{message}\"");
    }
}

public class PlayerController : MonoBehaviour
{
    public static PlayerController instance;
    private void Awake() => instance = this;
}

public class GameDirector : MonoBehaviour
{
    public static GameDirector instance;
    private void Awake() => instance = this;
}
