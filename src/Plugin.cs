/*
 * Lets a host simulate a hanging cable, share its shape with the other players, and keep a
 * per-save choice of whether extraction needs a pull. BulbNetwork carries Photon events. Each
 * frame the host sends every bulb's cable pose to the others. Guests send begin, move and end grab
 * messages to the host, which checks the envelope and sender before handing them to the PullBulb
 * on the extraction point. LampCable keeps the cable nodes, drawing them straight when taut or
 * running a damped Verlet step when slack, and mirrors them into a LineRenderer and grab capsules.
 * Plugin installs the patches and network component and tracks the per-save choice, which the menu
 * patches load before a game starts.
 */
using System;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace ExtractionConfirmationButton
{
    internal sealed class BulbNetwork : MonoBehaviour, IOnEventCallback
    {
        private const byte EventCode = 179;
        /// <summary>
        /// Every event carries this value first, so OnEvent ignores events with the same code that
        /// do not use this envelope.
        /// </summary>
        private const int Protocol = 0x39545901;
        /// <summary>
        /// The integer values travel in the envelope, so every peer must use the same numbering.
        /// </summary>
        private enum Message { Pose = 0, Begin = 1, Move = 2, End = 3 }

        /// <summary>
        /// False in singleplayer and on the host; only a non-master client in a room counts as a
        /// guest.
        /// </summary>
        internal static bool IsGuest => PhotonNetwork.InRoom && !PhotonNetwork.IsMasterClient;

        private void OnEnable() => PhotonNetwork.AddCallbackTarget(this);
        private void OnDisable() => PhotonNetwork.RemoveCallbackTarget(this);

        private void Update()
        {
            // Only the master client broadcasts poses, and only while the feature is active for
            // this level.
            if (!PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient || Plugin.Instance?.UsesPullBulb != true) return;
            foreach (var bulb in PullBulb.All)
            {
                // Poses go unreliably because the next frame sends a fresh one; the Unity bool
                // test skips destroyed bulbs still listed in All.
                if (bulb && bulb.GetSnapshot(out object[] pose)) Send(Message.Pose, pose, ReceiverGroup.Others, false);
            }
        }

        /// <summary>
        /// Begin and End go reliably and Move unreliably, so only the frequent aim updates may be
        /// dropped.
        /// </summary>
        internal static void Begin(int pointId, int playerId, Vector3 hit, Vector3 aim)
            => Send(Message.Begin, new object[] { pointId, playerId, hit, aim }, ReceiverGroup.MasterClient, true);
        internal static void Move(int pointId, Vector3 aim)
            => Send(Message.Move, new object[] { pointId, aim }, ReceiverGroup.MasterClient, false);
        internal static void End(int pointId)
            => Send(Message.End, new object[] { pointId }, ReceiverGroup.MasterClient, true);

        /// <summary>
        /// Wraps the body as [Protocol, type, body]; outside a room nothing is sent, so
        /// singleplayer calls do nothing.
        /// </summary>
        private static void Send(Message type, object[] body, ReceiverGroup receivers, bool reliable)
        {
            if (!PhotonNetwork.InRoom) return;
            PhotonNetwork.RaiseEvent(EventCode, new object[] { Protocol, (int)type, body }, new RaiseEventOptions
            {
                Receivers = receivers
            }, reliable ? SendOptions.SendReliable : SendOptions.SendUnreliable);
        }

        public void OnEvent(EventData message)
        {
            if (!PhotonNetwork.InRoom || !SemiFunc.RunIsLevel() || message.Code != EventCode) return;
            object[] envelope = message.CustomData as object[];
            // Every field is type-checked before use, so a malformed payload is dropped silently;
            // body[0] is always the extraction point's view ID.
            if (envelope == null || envelope.Length != 3 || !(envelope[0] is int protocol) || protocol != Protocol
                || !(envelope[1] is int rawType) || !(envelope[2] is object[] body) || body.Length == 0
                || !(body[0] is int pointId))
                return;
            ExtractionPoint point = PhotonView.Find(pointId)?.GetComponent<ExtractionPoint>();
            // Covers both a null result from Find and a destroyed Unity object.
            if (!point) return;

            if (rawType == (int)Message.Pose)
            {
                // A pose is applied only on a guest and only when the current master sent it, so
                // no other client can drive the cable.
                if (IsGuest && message.Sender == PhotonNetwork.MasterClient?.ActorNumber) PullBulb.ReceiveSnapshot(point, body);
                return;
            }
            // Grab messages are handled only on the host, with the feature on and a PullBulb on
            // that point.
            if (!PhotonNetwork.IsMasterClient || Plugin.Instance?.UsesPullBulb != true || !point.TryGetComponent<PullBulb>(out PullBulb bulb)) return;

            switch ((Message)rawType)
            {
                case Message.Begin:
                    if (body.Length == 4 && body[1] is int playerId && body[2] is Vector3 hit && body[3] is Vector3 beginAim)
                    {
                        PhotonView view = PhotonView.Find(playerId);
                        // The player view must belong to the sender, so a client can begin a grab
                        // only with its own grabber.
                        if (view && view.Owner?.ActorNumber == message.Sender && view.TryGetComponent<PhysGrabber>(out PhysGrabber grabber))
                            bulb.BeginRemote(message.Sender, grabber, hit, beginAim);
                    }
                    break;
                case Message.Move:
                    // Move and End pass only the sender's actor number, the same key Begin passed.
                    if (body.Length == 2 && body[1] is Vector3 aim) bulb.MoveRemote(message.Sender, aim);
                    break;
                case Message.End:
                    if (body.Length == 1) bulb.EndRemote(message.Sender);
                    break;
            }
        }

    }

    internal sealed class LampCable
    {
        private const int Segments = 28;
        private const int SolverPasses = 12;

        private readonly LineRenderer line;
        /// <summary>
        /// Current and prior node positions for the Verlet step; the first and last nodes are
        /// pinned to anchor and socket.
        /// </summary>
        private readonly Vector3[] nodes = new Vector3[Segments + 1];
        private readonly Vector3[] previous = new Vector3[Segments + 1];
        private readonly CapsuleCollider[] grabSegments = new CapsuleCollider[Segments];
        private readonly float grabDiameter;
        private float previousStep;
        private bool grabbable;
        /// <summary>
        /// Three floats per node: 29 nodes give 87 values.
        /// </summary>
        internal const int SnapshotSize = (Segments + 1) * 3;

        internal LampCable(LineRenderer line, float grabDiameter)
        {
            this.line = line;
            this.grabDiameter = grabDiameter;
            line.positionCount = nodes.Length;
            // Each trigger starts disabled until SetGrabbable(true); Raycast below tests the
            // capsules one by one.
            int ignoreRaycast = LayerMask.NameToLayer("Ignore Raycast");
            for (int i = 0; i < Segments; i++)
            {
                GameObject trigger = new GameObject("Cable grab area") { layer = ignoreRaycast };
                trigger.transform.SetParent(line.transform, false);
                CapsuleCollider capsule = trigger.AddComponent<CapsuleCollider>();
                // Height is set later in UpdateGrabSegments, once node positions exist.
                capsule.radius = grabDiameter * 0.5f;
                capsule.isTrigger = true;
                capsule.enabled = false;
                grabSegments[i] = capsule;
            }
        }

        internal void SetGrabbable(bool value)
        {
            if (value == grabbable) return;
            grabbable = value;
            // Capsules are moved into place before being enabled, since they are not updated while
            // ungrabbable.
            if (value) UpdateGrabSegments();
            foreach (CapsuleCollider segment in grabSegments) segment.enabled = value;
        }

        /// <summary>
        /// Stores x, y, z per node in node order, the layout RenderSnapshot reads back.
        /// </summary>
        internal float[] Snapshot()
        {
            float[] data = new float[SnapshotSize];
            for (int i = 0; i < nodes.Length; i++)
            {
                data[i * 3] = nodes[i].x;
                data[i * 3 + 1] = nodes[i].y;
                data[i * 3 + 2] = nodes[i].z;
            }
            return data;
        }

        /// <summary>
        /// A blend of 1 snaps to the received pose and smaller values ease toward it; data shorter
        /// than SnapshotSize throws, and previous is left unchanged.
        /// </summary>
        internal void RenderSnapshot(float[] data, float blend)
        {
            for (int i = 0; i < nodes.Length; i++)
            {
                Vector3 target = new Vector3(data[i * 3], data[i * 3 + 1], data[i * 3 + 2]);
                nodes[i] = Vector3.Lerp(nodes[i], target, blend);
            }
            line.SetPositions(nodes);
            if (grabbable) UpdateGrabSegments();
        }

        internal bool IsNear(Vector3 target, float margin)
        {
            for (int i = 1; i < nodes.Length; i++)
            {
                Vector3 a = nodes[i - 1], b = nodes[i], segment = b - a;
                // Projects the target onto the segment, clamped to its ends; the floor avoids
                // dividing by zero for a collapsed segment.
                float blend = Mathf.Clamp01(Vector3.Dot(target - a, segment) / Mathf.Max(segment.sqrMagnitude, 0.0001f));
                // Squared distances are compared, so no square root is needed.
                if ((target - (a + segment * blend)).sqrMagnitude <= margin * margin) return true;
            }
            return false;
        }

        internal bool Raycast(Ray ray, float reach, out RaycastHit closest)
        {
            closest = default;
            if (!grabbable) return false;
            // An axis-aligned bounds test rejects most rays before any capsule is tested.
            Bounds bounds = line.bounds;
            // Expanding by the whole diameter keeps every capsule's radius inside the box.
            bounds.Expand(grabDiameter);
            if (!bounds.IntersectRay(ray, out float intersection) || intersection > reach) return false;
            bool hit = false;
            foreach (CapsuleCollider segment in grabSegments)
            {
                if (segment.Raycast(ray, out RaycastHit candidate, reach))
                {
                    closest = candidate;
                    // Shrinking reach lets only nearer hits replace the result, so closest ends as
                    // the nearest capsule.
                    reach = candidate.distance;
                    hit = true;
                }
            }
            return hit;
        }

        private void UpdateGrabSegments()
        {
            for (int i = 0; i < Segments; i++)
            {
                Vector3 a = nodes[i], b = nodes[i + 1], segment = b - a;
                CapsuleCollider capsule = grabSegments[i];
                // The capsule's Y axis points along the segment; height counts the rounded caps,
                // so adding one diameter lets neighbours meet at each node.
                capsule.transform.SetPositionAndRotation((a + b) * 0.5f, Quaternion.FromToRotation(Vector3.up, segment));
                capsule.height = segment.magnitude + grabDiameter;
            }
        }

        internal void Reset(Vector3 anchor, Vector3 socket)
        {
            // A zero previousStep makes the next step use a ratio of 1, and previous equal to
            // nodes gives zero starting velocity.
            previousStep = 0f;
            for (int n = 0; n <= Segments; n++)
            {
                float blend = n / (float)Segments;
                nodes[n] = previous[n] = Vector3.Lerp(anchor, socket, blend);
            }
            line.SetPositions(nodes);
        }

        internal Vector3 Update(Vector3 anchor, Vector3 socket, float deployedLength, float delta, bool reeling = false)
        {
            // Frame time is capped at 0.067 s so a long hitch cannot launch the cable.
            float frame = Mathf.Min(delta, 0.067f);
            float span = Vector3.Distance(anchor, socket);
            // Taut case: when the deployed length exceeds the span by at most 0.035, nodes are
            // laid along the straight line.
            if (deployedLength - span <= 0.035f)
            {
                // Fraction of the remaining gap closed this frame; at 1/60 s it is 1 -
                // exp(-0.117), about 0.11.
                float settle = 1f - Mathf.Exp(-7f * frame);
                Vector3 oldSocket = nodes[Segments];
                float keep = 0f;
                // While reeling, leftover sag offsets shrink by the unsettled part and by how much
                // the span shrank; a span of 1 against an old 2 halves them.
                if (reeling)
                    keep = (1f - settle) * Mathf.Clamp01(span / Mathf.Max(Vector3.Distance(anchor, oldSocket), 0.001f));
                nodes[0] = anchor;
                nodes[Segments] = socket;
                for (int n = 1; n < Segments; n++)
                {
                    float along = n / (float)Segments;
                    Vector3 straight = Vector3.Lerp(anchor, socket, along);
                    // previous matches nodes so that slack simulation resumes from rest.
                    nodes[n] = previous[n] = reeling
                        ? straight + (nodes[n] - Vector3.Lerp(anchor, oldSocket, along)) * keep
                        : Vector3.Lerp(nodes[n], straight, settle);
                }
                previousStep = 0f;
            }
            else SimulateSlack(anchor, socket, deployedLength / Segments, frame);
            line.SetPositions(nodes);
            if (grabbable) UpdateGrabSegments();
            // Returns the vector from the socket to the node next to it.
            return nodes[Segments - 1] - socket;
        }

        private void SimulateSlack(Vector3 anchor, Vector3 socket, float segmentLength, float frame)
        {
            // Substeps near 60 Hz: a capped 0.067 s frame gives ceil(4.02) = 5 steps of 0.0134 s.
            int steps = Mathf.Max(1, Mathf.CeilToInt(frame * 60f));
            float step = frame / steps;
            float damping = Mathf.Exp(-1.1f * step);
            Vector3 gravity = Vector3.down * 9.81f;
            for (int s = 0; s < steps; s++)
            {
                nodes[0] = anchor;
                nodes[Segments] = socket;
                if (step > 0f)
                {
                    // Scales the carried velocity when substep length changes, clamped to 0.5-2 so
                    // a sudden frame-time jump stays bounded.
                    float ratio = previousStep > 0f ? Mathf.Clamp(step / previousStep, 0.5f, 2f) : 1f;
                    for (int n = 1; n < Segments; n++)
                    {
                        Vector3 current = nodes[n];
                        // Verlet update: damped implied velocity plus gravity times step squared.
                        nodes[n] = current + (current - previous[n]) * (damping * ratio) + gravity * (step * step);
                        previous[n] = current;
                    }
                    previousStep = step;
                }
                // Alternating sweep direction keeps the length constraint from favouring one end.
                for (int pass = 0; pass < SolverPasses; pass++)
                {
                    bool forward = pass % 2 == 0;
                    for (int k = 0; k < Segments; k++)
                    {
                        int i = forward ? k : Segments - 1 - k;
                        Vector3 link = nodes[i + 1] - nodes[i];
                        float length = link.magnitude;
                        if (length < 0.0001f) continue;
                        // The correction is the link's whole excess length; inner pairs share it
                        // half each, and next to a pinned end the free node takes all of it.
                        Vector3 correction = link * ((length - segmentLength) / length);
                        if (i > 0) nodes[i] += correction * (i == Segments - 1 ? 1f : 0.5f);
                        if (i < Segments - 1) nodes[i + 1] -= correction * (i == 0 ? 1f : 0.5f);
                    }
                }
            }
        }
    }

    /// <summary>
    /// The plugin's metadata attribute; the class keeps the per-save choice and reports whether the
    /// bulb is in use.
    /// </summary>
    [BepInPlugin(Id, "Extraction Pull Bulb", Version)]
    public sealed class Plugin : BaseUnityPlugin
    {
        internal const string Id = "galsalin.extractionconfirmationbutton", Version = "0.4.0", ControlId = "9ty.modcontrol";
        internal static Plugin Instance;
        /// <summary>
        /// Reads StatsManager's private saveFileCurrent field, used by Update to learn the save
        /// name.
        /// </summary>
        private static readonly AccessTools.FieldRef<StatsManager, string> SaveName = AccessTools.FieldRefAccess<StatsManager, string>("saveFileCurrent");
        private Harmony harmony;
        private ConfigEntry<bool> defaultEnabled;
        /// <summary>
        /// enabledForSave is the active choice; pendingSaveChoice marks a choice made before the
        /// save had a name.
        /// </summary>
        private bool enabledForSave, pendingSaveChoice;

        private void Awake()
        {
            Instance = this;
            defaultEnabled = Config.Bind("General", "Enabled", true,
                "Require a pull to confirm extraction when there is no per-save choice.");
            enabledForSave = defaultEnabled.Value;
            harmony = new Harmony(Id);
            try
            {
                // If patching throws, patches are removed and Instance cleared, so the patch
                // prefixes and BulbNetwork checks see null and the network component is never
                // added.
                harmony.PatchAll(typeof(Plugin).Assembly);
                gameObject.AddComponent<BulbNetwork>();
                Logger.LogInfo("Extraction Pull Bulb " + Version + " loaded.");
            }
            catch (Exception exception)
            {
                harmony.UnpatchSelf();
                Instance = null;
                Logger.LogError("Patches could not be installed; vanilla behavior retained. " + exception);
            }
        }

        private void OnDestroy()
        {
            harmony?.UnpatchSelf();
            if (Instance == this) Instance = null;
        }

        public void LoadForLobby(string saveFileName)
        {
            // A pending choice is kept when no name is given, so the default does not overwrite
            // it.
            if (pendingSaveChoice && string.IsNullOrEmpty(saveFileName)) return;
            enabledForSave = GetChoiceForSave(saveFileName);
            pendingSaveChoice = false;
        }

        public bool GetChoiceForSave(string saveFileName)
        {
            // Without the plugin named by ControlId loaded, per-save entries are ignored and the
            // config default applies.
            if (!Chainloader.PluginInfos.ContainsKey(ControlId)) return defaultEnabled.Value;
            if (string.IsNullOrEmpty(saveFileName))
                return pendingSaveChoice ? enabledForSave : defaultEnabled.Value;

            // Binding with -1 creates the entry if missing; -1 falls back to the default, 1 means
            // on, any other value means off.
            int saved = Config.Bind("Save choices", saveFileName, -1,
                "1 = require confirmation, 0 = automatic. Delete this entry to ask again.").Value;
            return saved == -1 ? defaultEnabled.Value : saved == 1;
        }

        public void SetCombinedChoice(bool enabled, string saveFileName)
        {
            enabledForSave = enabled;
            // With no save name yet, the choice is remembered and written later by Update.
            if (string.IsNullOrEmpty(saveFileName)) pendingSaveChoice = true;
            else
            {
                Config.Bind("Save choices", saveFileName, -1,
                    "1 = require confirmation, 0 = automatic. Delete this entry to ask again.").Value = enabled ? 1 : 0;
                Config.Save();
            }
        }

        private void Update()
        {
            // Runs until a level has a save name, then writes the pending choice once and clears
            // the flag.
            if (!pendingSaveChoice || !StatsManager.instance || !SemiFunc.RunIsLevel()) return;
            var save = SaveName(StatsManager.instance);
            if (string.IsNullOrEmpty(save)) return;
            SetCombinedChoice(enabledForSave, save);
            pendingSaveChoice = false;
        }

        /// <summary>
        /// Always false on guests, since they only render poses the host sends.
        /// </summary>
        internal bool UsesPullBulb => enabledForSave && SemiFunc.RunIsLevel() && SemiFunc.IsMasterClientOrSingleplayer();

        internal void ReportPull(string message, bool warning = false)
        {
            if (warning) Logger.LogWarning(message);
            else Logger.LogInfo(message);
        }
    }

    /// <summary>
    /// The three prefixes run before the menu actions, so the choice for the selected save is
    /// loaded before the game starts.
    /// </summary>
    [HarmonyPatch(typeof(SemiFunc), nameof(SemiFunc.MenuActionSingleplayerGame))]
    internal static class SoloSaveChoicePatch
    {
        private static void Prefix(string saveFileName) => Plugin.Instance?.LoadForLobby(saveFileName);
    }

    [HarmonyPatch(typeof(SemiFunc), nameof(SemiFunc.MenuActionHostGame))]
    internal static class HostSaveChoicePatch
    {
        private static void Prefix(string saveFileName) => Plugin.Instance?.LoadForLobby(saveFileName);
    }

    [HarmonyPatch(typeof(SemiFunc), nameof(SemiFunc.MenuActionRandomMatchmaking))]
    internal static class MatchSaveChoicePatch
    {
        private static void Prefix(string saveFileName) => Plugin.Instance?.LoadForLobby(saveFileName);
    }

    /// <summary>
    /// Hangs the bulb over the point from its per-frame update; Install ignores repeated calls.
    /// </summary>
    [HarmonyPatch(typeof(ExtractionPoint), "Update")]
    internal static class PointInstallPatch
    {
        private static void Postfix(ExtractionPoint __instance) => PullBulb.Install(__instance);
    }

    /// <summary>
    /// A request for Success runs only when the bulb allows it; every other state goes through.
    /// </summary>
    [HarmonyPatch(typeof(ExtractionPoint), "StateSet")]
    internal static class PointSuccessPatch
    {
        private static bool Prefix(ExtractionPoint __instance, ExtractionPoint.State _state) =>
            _state != ExtractionPoint.State.Success || PullBulb.AllowSuccess(__instance);
    }

    /// <summary>
    /// Runs ahead of the grabber's per-frame grab check; false keeps the native check from running.
    /// </summary>
    [HarmonyPatch(typeof(PhysGrabber), "RayCheck")]
    internal static class GrabCheckPatch
    {
        private static bool Prefix(PhysGrabber __instance, ref bool _grab, LayerMask ___mask) =>
            PullBulb.CheckGrab(__instance, ref _grab, ___mask);
    }
}
