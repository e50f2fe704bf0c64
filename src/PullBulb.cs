/*
 * Hangs a pull-cord lamp over each non-shop extraction point and runs it as a phase machine. On
 * the host, LateUpdate reads the point's private state through Harmony field references and lowers
 * the lamp out of the shaft. A player grabs the lamp or its cable and tugs; the lamp then either
 * retracts and drives the point into Success, or stays hanging and drives it into MiniGame.
 * CheckGrab raycasts against every registered bulb ahead of the native grab and starts a real
 * PhysGrabber grab on the bulb's collider. Guests hold replica bulbs built from host snapshots:
 * they interpolate the host's pose and send their tug aim through BulbNetwork while the host
 * simulates. The static Bulbs list and consumedGrab flag are shared by all instances, and each
 * bulb destroys the materials it created.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace ExtractionConfirmationButton
{
    internal sealed class PullBulb : MonoBehaviour
    {
        /// <summary>
        /// Read-only view of the shared registry, which holds every bulb whose visuals were built,
        /// host and replica alike.
        /// </summary>
        internal static IReadOnlyList<PullBulb> All => Bulbs;
        /// <summary>
        /// Reads private game fields by name, so the bulb can check the point's state, shop flag,
        /// pending state change, haul, tube position and player condition.
        /// </summary>
        private static readonly AccessTools.FieldRef<ExtractionPoint, ExtractionPoint.State> PointState =
            AccessTools.FieldRefAccess<ExtractionPoint, ExtractionPoint.State>("currentState");
        private static readonly AccessTools.FieldRef<ExtractionPoint, bool> IsShop =
            AccessTools.FieldRefAccess<ExtractionPoint, bool>("isShop");
        private static readonly AccessTools.FieldRef<ExtractionPoint, bool> SettingState =
            AccessTools.FieldRefAccess<ExtractionPoint, bool>("settingState");
        private static readonly AccessTools.FieldRef<ExtractionPoint, bool> GoalFetched =
            AccessTools.FieldRefAccess<ExtractionPoint, bool>("haulGoalFetched");
        private static readonly AccessTools.FieldRef<ExtractionPoint, int> Haul =
            AccessTools.FieldRefAccess<ExtractionPoint, int>("haulCurrent");
        private static readonly AccessTools.FieldRef<ExtractionPoint, float> TubeRaised =
            AccessTools.FieldRefAccess<ExtractionPoint, float>("tubeSlamDownEval");
        private static readonly AccessTools.FieldRef<PlayerAvatar, bool> PlayerDisabled =
            AccessTools.FieldRefAccess<PlayerAvatar, bool>("isDisabled");
        private static readonly AccessTools.FieldRef<PlayerAvatar, bool> PlayerDead =
            AccessTools.FieldRefAccess<PlayerAvatar, bool>("deadSet");
        private static readonly AccessTools.FieldRef<PlayerAvatar, bool> PlayerTumbling =
            AccessTools.FieldRefAccess<PlayerAvatar, bool>("isTumbling");
        private static readonly AccessTools.FieldRef<PhysGrabber, bool> ToggleGrab =
            AccessTools.FieldRefAccess<PhysGrabber, bool>("toggleGrab");
        private static readonly AccessTools.FieldRef<PhysGrabber, LayerMask> GrabMask =
            AccessTools.FieldRefAccess<PhysGrabber, LayerMask>("mask");
        /// <summary>
        /// Calls private game methods directly, so a bulb grab is a genuine native grab and state
        /// changes go through the point's own transition method.
        /// </summary>
        private static readonly Action<PhysGrabber, RaycastHit, PhysGrabObject> StartNativeGrab =
            AccessTools.MethodDelegate<Action<PhysGrabber, RaycastHit, PhysGrabObject>>(
                AccessTools.Method(typeof(PhysGrabber), "StartGrabbingPhysObject"));
        private static readonly Action<ExtractionPoint, ExtractionPoint.State> SetNativeState =
            AccessTools.MethodDelegate<Action<ExtractionPoint, ExtractionPoint.State>>(
                AccessTools.Method(typeof(ExtractionPoint), "StateSet"));
        /// <summary>
        /// A bulb is added only after BuildVisuals succeeds in Create, and it is removed in
        /// OnDestroy.
        /// </summary>
        private static readonly List<PullBulb> Bulbs = new List<PullBulb>();
        private static readonly Color AcceptedGlow = new Color(0.20f, 1.00f, 0.34f);
        private static readonly Color RejectedGlow = new Color(1.00f, 0.075f, 0.035f);
        /// <summary>
        /// Light colour for every phase that is neither accepting nor rejecting; WarmEmission is
        /// the matching bulb emission.
        /// </summary>
        private static readonly Color WaitingGlow = new Color(1.00f, 0.76f, 0.43f);
        private static readonly Color WarmEmission = new Color(1.00f, 0.62f, 0.22f);
        // The solid extraction arrow marks the one live target. Inactive bulbs still hang above the shaft and keep
        // a readable lamp, but a neutral tint keeps it from competing with that arrow.
        private static readonly Color UnlitTint = new Color(0.55f, 0.55f, 0.55f);
        /// <summary>
        /// Cached shader property IDs, written through a MaterialPropertyBlock in ApplyGlowColors.
        /// </summary>
        private static readonly int Tint = Shader.PropertyToID("_Color");
        private static readonly int Emission = Shader.PropertyToID("_EmissionColor");
        /// <summary>
        /// The colours actually applied right now; UpdateGlow eases these toward the phase's target
        /// colours each frame.
        /// </summary>
        private Color shownTint = Color.white;
        private Color shownEmission = WarmEmission;
        private Color shownLight = WaitingGlow;
        /// <summary>
        /// Shared by all bulbs: set when a press lands on a bulb and cleared only once the grab
        /// button is up, so a held button cannot also start a native grab after the bulb lets go.
        /// </summary>
        private static bool consumedGrab;
        /// <summary>
        /// Cached across all bulbs after the first successful load in SetLampModel.
        /// </summary>
        private static Mesh nativeBulb;
        private static Material nativeSurface;
        private const float AcceptanceFlashTime = 0.26f;
        /// <summary>
        /// Pull distance in metres at which the target tension reaches 1; pulls under 0.025 m count
        /// as zero.
        /// </summary>
        private const float PullTravel = 0.2f;
        /// <summary>
        /// Tension gained per second toward its target; reaching the 0.95 trigger from zero takes
        /// about 0.3 s of sustained full pull (0.95 / 3.2).
        /// </summary>
        private const float TensionRate = 3.2f;
        /// <summary>
        /// Extra cable length allowed at full tension; it scales with tension squared.
        /// </summary>
        private const float CableStretch = 0.24f;
        private const float GlassCenterBelowSocket = 0.22f;
        private const float GlassRadius = 0.085f;
        /// <summary>
        /// The cable is anchored this far above the shaft opening, and its resting length runs from
        /// that anchor down to the rest position.
        /// </summary>
        private const float CableAnchorRise = 10f;
        private const float BulbGrabWidth = 0.28f;
        /// <summary>
        /// Every material this bulb creates, destroyed in OnDestroy.
        /// </summary>
        private readonly List<Material> ownedMaterials = new List<Material>();
        private ExtractionPoint point;
        private GameObject visuals;
        private Transform lamp;
        private LampCable cable;
        private Light glow;
        private MeshRenderer bulbRenderer;
        private MaterialPropertyBlock bulbColors;
        private BoxCollider lampHitbox;
        private PullLampGrip cableGrip;
        private Phase phase = Phase.Hidden;
        /// <summary>
        /// Socket position when hanging still below the shaft; all swing offsets are relative to
        /// it.
        /// </summary>
        private Vector3 restPosition;
        private Vector3 shaftOpening;
        /// <summary>
        /// Fixed top end of the cable, CableAnchorRise above the shaft opening.
        /// </summary>
        private Vector3 shaftAnchor;
        private Vector3 retractionStart;
        private Vector3 tugDirection;
        /// <summary>
        /// Pendulum state for the socket, relative to restPosition, integrated by StepSwing.
        /// </summary>
        private Vector3 swingOffset;
        private Vector3 swingVelocity;
        /// <summary>
        /// Local grabber currently holding the bulb, and the collider transform it grabbed; the two
        /// are cleared together.
        /// </summary>
        private PhysGrabber puller;
        private Transform heldTarget;
        /// <summary>
        /// Grab-plane point at the moment the tug began; each frame's tug is measured as the
        /// current aim minus this point.
        /// </summary>
        private Vector3 initialAimPoint;
        private Vector3 handOffset;
        /// <summary>
        /// Previous frame's socket and a smoothed socket velocity, which CarryReleaseMomentum hands
        /// to the swing when the hold ends.
        /// </summary>
        private Vector3 lastHeldSocket;
        private Vector3 heldVelocity;
        private float cableLength;
        private float tension;
        /// <summary>
        /// Height by which grabbable props under the lamp are pushing it up; settleSpeed is its
        /// current fall speed as it drops back.
        /// </summary>
        private float supportLift;
        private float settleSpeed;
        private float elapsed;
        private float loweringTime;
        private float retractionTime;
        /// <summary>
        /// Reused buffer for the support sphere cast; hits past 24 are dropped.
        /// </summary>
        private readonly RaycastHit[] supportHits = new RaycastHit[24];
        /// <summary>
        /// Becomes true once PlaceAtShaft has computed the shaft geometry; a point that is already
        /// done but never placed keeps no visible bulb.
        /// </summary>
        private bool placed;
        /// <summary>
        /// Mirrors HaulGoalReachedDone on the host. A finished bulb hangs unlit and tugging it
        /// builds no tension.
        /// </summary>
        private bool finished;
        /// <summary>
        /// True on guests, whose bulb only renders host snapshots and forwards input.
        /// </summary>
        private bool replica;
        private bool replicaCanGrab;
        /// <summary>
        /// Guest side: set once a host snapshot names this player as the puller.
        /// </summary>
        private bool guestAcknowledged;
        /// <summary>
        /// Host side: actor number of the guest tugging, or 0 when none. Guest side: copied from
        /// the snapshot.
        /// </summary>
        private int remoteActor;
        private PhysGrabber remoteGrabber;
        private Vector3 remoteAim;
        /// <summary>
        /// On the host, the time of the remote puller's last input; on a guest, the time of the
        /// last snapshot.
        /// </summary>
        private float lastRemoteInput;
        /// <summary>
        /// Throttles host snapshots and guest Move messages.
        /// </summary>
        private float nextNetworkTime;
        private float guestGrabStarted;
        private Vector3 replicaPosition;
        private Quaternion replicaRotation;
        /// <summary>
        /// Latest cable state from the host, or null when the host bulb is hidden.
        /// </summary>
        private float[] replicaCable;

        /// <summary>
        /// Phases are sent over the network as ints, and ReceiveSnapshot accepts only Hidden
        /// through Dropping, so members must stay in this order with Dropping last.
        /// </summary>
        private enum Phase
        {
            /// <summary>
            /// Not placed yet; LateUpdate computes the shaft geometry and then lowers the lamp.
            /// </summary>
            Hidden,
            Ready,
            Held,
            /// <summary>
            /// Green flash after an accepted pull, lasting AcceptanceFlashTime before retraction
            /// starts.
            /// </summary>
            AcceptedFlash,
            Retracting,
            /// <summary>
            /// Retraction playing backward after the quota was lost mid-retraction; it ends in
            /// RejectPending.
            /// </summary>
            Returning,
            /// <summary>
            /// Hidden in the shaft, pushing the point into Success until the point leaves Active.
            /// </summary>
            AwaitingResult,
            /// <summary>
            /// Retracted after a success; the lamp lowers again without re-placing.
            /// </summary>
            Stowed,
            /// <summary>
            /// Hanging red while pushing the point into MiniGame.
            /// </summary>
            RejectPending,
            Rejected,
            /// <summary>
            /// Sliding from the stowed socket down to the hanging position.
            /// </summary>
            Dropping
        }

        /// <summary>
        /// 0 when the point has no PhotonView; snapshot and Begin callers treat 0 as no network
        /// identity.
        /// </summary>
        private int ViewId => point.GetComponent<PhotonView>()?.ViewID ?? 0;
        private bool ReadyToGrab => replica ? replicaCanGrab : phase == Phase.Ready;

        /// <summary>
        /// Does nothing when the feature is off, on shop points, or when a bulb already exists, so
        /// repeated calls are harmless.
        /// </summary>
        internal static void Install(ExtractionPoint point)
        {
            if (Plugin.Instance?.UsesPullBulb != true || IsShop(point) || point.GetComponent<PullBulb>())
            {
                return;
            }
            Create(point, false);
        }

        /// <summary>
        /// The bulb is registered only after its visuals are built; if building throws, the
        /// component is destroyed, the failure is reported and null is returned.
        /// </summary>
        private static PullBulb Create(ExtractionPoint point, bool replica)
        {
            var bulb = point.gameObject.AddComponent<PullBulb>();
            bulb.point = point;
            bulb.replica = replica;
            try
            {
                bulb.BuildVisuals();
                Bulbs.Add(bulb);
                return bulb;
            }
            catch (Exception exception)
            {
                Destroy(bulb);
                Plugin.Instance?.ReportPull(
                    $"Could not create the pull bulb in {point.name}: {exception.Message}", true);
                return null;
            }
        }

        /// <summary>
        /// Host only. Returns false while throttled, unplaced or without a view. Sends every 0.05 s
        /// while the bulb is visible and either unfinished, not Ready, or still swinging faster
        /// than 0.1 m/s; otherwise every 0.4 s. For example, a finished, still, Ready bulb sends
        /// only 2.5 times a second.
        /// </summary>
        internal bool GetSnapshot(out object[] pose)
        {
            pose = Array.Empty<object>();
            if (replica || !placed || !point || !visuals || Time.unscaledTime < nextNetworkTime)
            {
                return false;
            }
            var view = ViewId;
            if (view == 0)
            {
                return false;
            }
            var active = visuals.activeInHierarchy;
            nextNetworkTime = Time.unscaledTime +
                (active && (!finished || phase != Phase.Ready || swingVelocity.sqrMagnitude > 0.01f)
                    ? 0.05f : 0.4f);
            // Nine entries in exactly the order ReceiveSnapshot checks; a hidden bulb sends an
            // empty cable array.
            pose = new object[] {
                view, active, phase == Phase.Ready, (int)phase, finished, remoteActor,
                lamp.position, lamp.rotation, active ? cable.Snapshot() : Array.Empty<float>()
            };
            return true;
        }

        /// <summary>
        /// Guest side. Malformed data is ignored. The first enabled snapshot creates a replica. A
        /// non-replica bulb on the same point is never overwritten, so a host ignores these.
        /// </summary>
        internal static void ReceiveSnapshot(ExtractionPoint point, object[] data)
        {
            // An enabled snapshot must carry exactly SnapshotSize cable floats; a disabled one may
            // carry any length.
            if (data.Length != 9 || !(data[1] is bool enabled) || !(data[2] is bool awaitingGrab) ||
                !(data[3] is int state) || state < (int)Phase.Hidden || state > (int)Phase.Dropping ||
                !(data[4] is bool finishedState) || !(data[5] is int remoteActorState) ||
                !(data[6] is Vector3 socketPosition) || !(data[7] is Quaternion rotation) ||
                !(data[8] is float[] cableState) || (enabled && cableState.Length != LampCable.SnapshotSize))
            {
                return;
            }
            var bulb = point.GetComponent<PullBulb>();
            if (!bulb && enabled && !IsShop(point))
            {
                bulb = Create(point, true);
            }
            if (!bulb || !bulb.replica || !bulb.visuals)
            {
                return;
            }
            bulb.replicaCanGrab = enabled && awaitingGrab;
            bulb.phase = (Phase)state;
            bulb.finished = finishedState;
            bulb.remoteActor = remoteActorState;
            bulb.replicaPosition = socketPosition;
            bulb.replicaRotation = rotation;
            bulb.replicaCable = enabled ? cableState : null;
            // Also serves as snapshot freshness: RenderReplica hides the replica after 2 s without
            // one.
            bulb.lastRemoteInput = Time.unscaledTime;
            // When the replica becomes visible again, pose and cable snap to the snapshot instead
            // of interpolating from a stale pose.
            if (enabled && !bulb.visuals.activeSelf)
            {
                bulb.lamp.SetPositionAndRotation(socketPosition, rotation);
                bulb.cable.RenderSnapshot(cableState, 1f);
            }
            if (bulb.visuals.activeSelf != enabled)
            {
                bulb.visuals.SetActive(enabled);
            }
            // Colliders stay enabled while a local guest pull is in progress, even if the host no
            // longer offers the grab.
            bulb.SetGrabEnabled(bulb.replicaCanGrab || (enabled && bulb.puller));
        }

        /// <summary>
        /// True when the feature is off, on shop points, or with no built bulb. Otherwise true only
        /// while the bulb is AwaitingResult and the haul still meets the goal, which is the phase
        /// in which LateUpdate itself requests Success.
        /// </summary>
        internal static bool AllowSuccess(ExtractionPoint point)
        {
            if (Plugin.Instance?.UsesPullBulb != true || IsShop(point))
            {
                return true;
            }
            var bulb = point.GetComponent<PullBulb>();
            return !bulb || !bulb.visuals ||
                bulb.phase == Phase.AwaitingResult && HasQuota(point);
        }

        /// <summary>
        /// Requires the goal to be fetched; for example, haul 5000 against goal 5000 passes, while
        /// any haul before the goal is fetched fails.
        /// </summary>
        private static bool HasQuota(ExtractionPoint point) =>
            GoalFetched(point) && Haul(point) >= point.haulGoal;

        /// <summary>
        /// A missing avatar counts as unable to pull.
        /// </summary>
        private static bool PlayerCanPull(PhysGrabber grabber)
        {
            var avatar = grabber.playerAvatar;
            return avatar && !PlayerDisabled(avatar) && !PlayerDead(avatar) && !PlayerTumbling(avatar);
        }

        /// <summary>
        /// Returning true lets the native grab continue; returning false suppresses it because a
        /// bulb is targeted. It also runs on guests when the local feature flag is off. When a bulb
        /// grab already consumed this press, the ref grab flag is cleared.
        /// </summary>
        internal static bool CheckGrab(PhysGrabber grabber, ref bool grab, LayerMask mask)
        {
            if ((Plugin.Instance?.UsesPullBulb != true && !BulbNetwork.IsGuest) ||
                grabber.grabbed || !grabber.isLocal || !PlayerCanPull(grabber) ||
                !grabber.playerAvatar.localCamera)
            {
                return true;
            }
            var held = SemiFunc.InputHold(InputKey.Grab);
            if (!held)
            {
                consumedGrab = false;
            }
            if (consumedGrab)
            {
                grab = false;
            }
            var eye = grabber.playerAvatar.localCamera.GetOverrideTransform();
            var ray = new Ray(eye.position, eye.forward);
            PullBulb target = null;
            var hit = new RaycastHit();
            var distance = grabber.grabRange;
            // Keeps the nearest hit across every bulb's lamp box and cable. Each hit shortens
            // distance, so later candidates must be closer to win.
            foreach (var bulb in Bulbs)
            {
                if (!bulb || !bulb.ReadyToGrab)
                {
                    continue;
                }
                // Skipped while the point is mid-transition, so a grab cannot race a state change.
                if (!bulb.point || !bulb.visuals || SettingState(bulb.point))
                {
                    continue;
                }
                var pointState = PointState(bulb.point);
                if (pointState != ExtractionPoint.State.Active &&
                    pointState != ExtractionPoint.State.HaulGoalReachedDone)
                {
                    continue;
                }
                if (bulb.lampHitbox.Raycast(ray, out var lampHit, distance))
                {
                    target = bulb;
                    hit = lampHit;
                    distance = lampHit.distance;
                }
                if (bulb.cable.Raycast(ray, distance, out var cableHit))
                {
                    target = bulb;
                    hit = cableHit;
                    distance = cableHit.distance;
                }
            }
            // Any solid object of the grabber's mask in front of the nearest bulb hit hands the
            // frame back to the native grab.
            if (!target || Physics.Raycast(ray, distance, mask, QueryTriggerInteraction.Ignore))
            {
                return true;
            }
            if (Aim.instance)
            {
                Aim.instance.SetState(Aim.State.Hover);
            }
            if (ItemInfoUI.instance)
            {
                ItemInfoUI.instance.ItemInfoText(
                    null, target.finished ? "Grab bulb" : "Grab and tug down or back", false);
            }
            // A grab starts on a fresh press, or while the button is held and grab is still set.
            // consumedGrab is set even if TakeHold then fails.
            if (grab && (held || SemiFunc.InputDown(InputKey.Grab)))
            {
                consumedGrab = true;
                target.TakeHold(grabber, eye, hit);
            }
            return false;
        }

        /// <summary>
        /// For cable hits, cableGrip is pointed at the struck cable collider before the native grab
        /// starts. The hold is recorded only if the grabber actually ended up on that transform.
        /// </summary>
        private void TakeHold(PhysGrabber grabber, Transform eye, RaycastHit hit)
        {
            var targetTransform = hit.collider.transform;
            if (hit.collider != lampHitbox)
            {
                cableGrip.colliderTransform = targetTransform;
            }
            StartNativeGrab(grabber, hit, null);
            if (!grabber.grabbed ||
                grabber.grabbedObjectTransform != targetTransform)
            {
                return;
            }
            puller = grabber;
            heldTarget = targetTransform;
            // A guest does not simulate; it asks the host to begin, with the hit point and current
            // aim, and waits for a snapshot naming it.
            if (replica)
            {
                guestAcknowledged = false;
                guestGrabStarted = Time.unscaledTime;
                nextNetworkTime = guestGrabStarted;
                BulbNetwork.Begin(ViewId, grabber.photonView.ViewID,
                    hit.point, grabber.physGrabPointPlane.position);
                return;
            }
            StartTug(eye.position, grabber.physGrabPointPlane.position);
        }

        /// <summary>
        /// tugDirection is horizontal from the rest position toward the puller's eye, so tugging
        /// back means toward the player. If the eye is straight above, it becomes zero and only
        /// downward pulls count.
        /// </summary>
        private void StartTug(Vector3 eyePosition, Vector3 aim)
        {
            phase = Phase.Held;
            initialAimPoint = aim;
            tugDirection =
                Vector3.ProjectOnPlane(eyePosition - restPosition, Vector3.up).normalized;
            tension = 0f;
            handOffset = Vector3.zero;
            // supportLift is removed so the velocity estimate tracks the socket, not prop pushes.
            lastHeldSocket = lamp.position - Vector3.up * supportLift;
            heldVelocity = swingVelocity;
        }

        /// <summary>
        /// A remote pull stays valid while its grabber can pull and input arrived within 0.75 s; a
        /// local pull stays valid while this bulb is still held. Otherwise momentum carries into
        /// the swing and the bulb returns to Ready.
        /// </summary>
        private void AnimateHeldPull()
        {
            bool valid;
            if (remoteActor != 0)
            {
                valid = remoteGrabber && PlayerCanPull(remoteGrabber) &&
                    Time.unscaledTime - lastRemoteInput < 0.75f;
                if (valid)
                {
                    AnimateTug(remoteAim - initialAimPoint);
                    return;
                }
            }
            else
            {
                valid = puller && IsHoldingPull(puller) && PlayerCanPull(puller);
                if (valid)
                {
                    AnimateTug(puller.physGrabPointPlane.position - initialAimPoint);
                    return;
                }
            }
            CarryReleaseMomentum();
            ReleaseHold();
            Arm();
        }

        /// <summary>
        /// pull takes whichever is larger, downward travel or travel along tugDirection. For
        /// example, 0.1 m down gives target (0.1 − 0.025) / 0.175 ≈ 0.43. The frame step is capped
        /// at 0.05 s so a hitch cannot jump tension.
        /// </summary>
        private void AnimateTug(Vector3 movement)
        {
            var pull = Mathf.Max(-movement.y, Vector3.Dot(movement, tugDirection));
            var target = Mathf.InverseLerp(0.025f, PullTravel, pull);
            tension = finished ? 0f :
                Mathf.MoveTowards(tension, target,
                    Mathf.Min(Time.deltaTime, 0.05f) * TensionRate);
            StepSwing();
            var tensionSquared = tension * tension;
            // At low tension the lamp follows at 55% of the hand's movement; at full tension it
            // overshoots to 125%.
            var targetOffset = movement * Mathf.Lerp(0.55f, 1.25f, tensionSquared);
            // Exponential smoothing independent of frame rate, at rate 18 per second.
            handOffset = Vector3.Lerp(handOffset, targetOffset,
                1f - Mathf.Exp(-18f * Time.deltaTime));
            var handSocket = HangingSocket() + handOffset;
            // Keeps the socket within the cable's reach from the anchor; for example, an 11 m
            // cable at full tension allows 11.24 m.
            SetPose(shaftAnchor +
                Vector3.ClampMagnitude(handSocket - shaftAnchor, cableLength + CableStretch * tensionSquared));
            // Socket velocity is measured from actual frame-to-frame motion and capped at 2.8 m/s.
            var observedSocket = lamp.position - Vector3.up * supportLift;
            var frameTime = Mathf.Max(Time.deltaTime, 0.001f);
            var observedVelocity =
                Vector3.ClampMagnitude((observedSocket - lastHeldSocket) / frameTime, 2.8f);
            heldVelocity = Vector3.Lerp(heldVelocity, observedVelocity,
                1f - Mathf.Exp(-14f * frameTime));
            lastHeldSocket = observedSocket;
            if (finished)
            {
                return;
            }
            // Only the player who holds the bulb here sees the prompt; a guest's tug shows none.
            if (remoteActor == 0 && ItemInfoUI.instance)
            {
                ItemInfoUI.instance.ItemInfoText(
                    null, "Tug down or back", false);
            }
            // Only a near-full tension of 0.95 completes the pull.
            if (tension < 0.95f)
            {
                return;
            }
            CarryReleaseMomentum();
            ReleaseHold();
            // The quota is judged at the moment of the pull: met gives the accept flash, missed
            // gives RejectPending. Either way the bulb stops accepting grabs.
            phase = HasQuota(point) ? Phase.AcceptedFlash : Phase.RejectPending;
            SetGrabEnabled(false);
            elapsed = 0f;
        }

        /// <summary>
        /// Turns the current socket position into swing state so that HangingSocket reproduces the
        /// same point next frame. The vertical part subtracts the pendulum rise that HangingSocket
        /// adds back.
        /// </summary>
        private void CarryReleaseMomentum()
        {
            var offset = lamp.position - Vector3.up * supportLift - restPosition;
            var lateral = Vector3.ClampMagnitude(Vector3.ProjectOnPlane(offset, Vector3.up), cableLength);
            swingOffset = lateral + Vector3.up * (offset.y - CableRise(lateral));
            swingVelocity = heldVelocity;
        }

        /// <summary>
        /// The native grab is released only if the grabber still holds this bulb and the game
        /// singletons exist; the hold and remote fields are always cleared.
        /// </summary>
        private void ReleaseHold()
        {
            if (puller && IsHoldingPull(puller) && PlayerController.instance && GameDirector.instance)
            {
                ToggleGrab(puller) = false;
                puller.ReleaseObject(-1, 0.16f);
            }
            puller = null;
            heldTarget = null;
            remoteActor = 0;
            remoteGrabber = null;
        }

        /// <summary>
        /// Host validation of a guest's request. The bulb must be Ready, visible, with no pending
        /// state change and the point Active or done. The aim must be within 0.6 m of the hit. The
        /// hit must be within grabRange + 0.65 of the guest's eye (4.65 m for a range of 4), within
        /// 0.6 m of the lamp or 0.24 m of the cable, and unobstructed to 0.12 m short of it. A
        /// rejection is silent, leaving remoteActor at 0.
        /// </summary>
        internal void BeginRemote(int actor, PhysGrabber grabber, Vector3 hit, Vector3 aim)
        {
            if (replica || phase != Phase.Ready || !visuals || !visuals.activeInHierarchy ||
                !PlayerCanPull(grabber) || SettingState(point))
            {
                return;
            }
            var pointState = PointState(point);
            if (pointState != ExtractionPoint.State.Active &&
                pointState != ExtractionPoint.State.HaulGoalReachedDone)
            {
                return;
            }
            var vision = grabber.playerAvatar.PlayerVisionTarget.VisionTransform;
            if (!vision || (aim - hit).sqrMagnitude > 0.36f)
            {
                return;
            }
            var toTarget = hit - vision.position;
            var distance = toTarget.magnitude;
            if (distance <= 0.01f || distance > grabber.grabRange + 0.65f ||
                ((hit - lamp.position).sqrMagnitude > 0.36f && !cable.IsNear(hit, 0.24f)) ||
                Physics.Raycast(vision.position, toTarget / distance,
                    Mathf.Max(0f, distance - 0.12f), GrabMask(grabber),
                    QueryTriggerInteraction.Ignore))
            {
                return;
            }
            remoteActor = actor;
            remoteGrabber = grabber;
            remoteAim = aim;
            lastRemoteInput = Time.unscaledTime;
            StartTug(vision.position, aim);
        }

        /// <summary>
        /// Accepts aims only from the current puller, within grabRange + 1.5 of its avatar,
        /// compared squared (5.5 m, i.e. 30.25, for a range of 4).
        /// </summary>
        internal void MoveRemote(int actor, Vector3 aim)
        {
            if (actor == remoteActor && remoteGrabber &&
                (aim - remoteGrabber.playerAvatar.transform.position).sqrMagnitude <=
                Mathf.Pow(remoteGrabber.grabRange + 1.5f, 2f))
            {
                remoteAim = aim;
                lastRemoteInput = Time.unscaledTime;
            }
        }

        /// <summary>
        /// Marks input as stale, so the next AnimateHeldPull drops the pull.
        /// </summary>
        internal void EndRemote(int actor)
        {
            if (actor == remoteActor)
            {
                lastRemoteInput = float.NegativeInfinity;
            }
        }

        /// <summary>
        /// Hides the replica once this client is no longer a guest or 2 s pass without a snapshot.
        /// Otherwise it eases pose and cable toward the snapshot at rate 28 and manages the local
        /// guest's pull.
        /// </summary>
        private void RenderReplica()
        {
            if (!BulbNetwork.IsGuest || Time.unscaledTime - lastRemoteInput > 2f)
            {
                replicaCanGrab = false;
                visuals.SetActive(false);
                ReleaseHold();
                return;
            }
            if (replicaCable != null && visuals.activeSelf)
            {
                var amount = 1f - Mathf.Exp(-28f * Time.deltaTime);
                lamp.SetPositionAndRotation(
                    Vector3.Lerp(lamp.position, replicaPosition, amount),
                    Quaternion.Slerp(lamp.rotation, replicaRotation, amount));
                cable.RenderSnapshot(replicaCable, amount);
                UpdateGlow();
            }
            if (!puller)
            {
                return;
            }
            // The host acknowledges the guest's Begin by naming this player as remoteActor in its
            // snapshots.
            var ownsBegin = remoteActor == PhotonNetwork.LocalPlayer.ActorNumber;
            // The pull ends when the grab is gone or the player cannot pull. It also ends when the
            // host stops naming this player, either after naming it once or 0.9 s after the grab
            // began without any naming.
            if (!IsHoldingPull(puller) || !PlayerCanPull(puller) ||
                (!ownsBegin && (guestAcknowledged || Time.unscaledTime - guestGrabStarted > 0.9f)))
            {
                BulbNetwork.End(ViewId);
                ReleaseHold();
                SetGrabEnabled(replicaCanGrab);
                return;
            }
            guestAcknowledged |= ownsBegin;
            // Aim updates go out at most every 0.05 s.
            if (Time.unscaledTime >= nextNetworkTime)
            {
                nextNetworkTime = Time.unscaledTime + 0.05f;
                BulbNetwork.Move(ViewId, puller.physGrabPointPlane.position);
            }
        }

        private bool IsHoldingPull(PhysGrabber grabber) =>
            grabber.grabbed && heldTarget != null && grabber.grabbedObjectTransform == heldTarget;

        /// <summary>
        /// Host phase machine, driven by the point's private state; the order of these early checks
        /// decides which phase wins.
        /// </summary>
        private void LateUpdate()
        {
            if (!point || !visuals)
            {
                return;
            }
            if (replica)
            {
                RenderReplica();
                return;
            }
            var pointState = PointState(point);
            // While the point sits in MiniGame after a reject, the bulb stays red and hanging; it
            // re-arms only once the state moves on.
            if (pointState == ExtractionPoint.State.MiniGame &&
                (phase == Phase.RejectPending || phase == Phase.Rejected))
            {
                phase = Phase.Rejected;
                AnimateHanging();
                UpdateGlow();
                return;
            }
            var available = pointState == ExtractionPoint.State.HaulGoalReachedDone;
            // Leaving Active means the Success request took effect, so the bulb is stowed and
            // later re-lowering skips PlaceAtShaft.
            if (phase == Phase.AwaitingResult &&
                pointState != ExtractionPoint.State.Active)
            {
                phase = Phase.Stowed;
            }
            // In any other state, a pull is dropped back to Ready and grabbing is disabled; in
            // Unlocked and ExtractionPointSuccess the bulb is hidden.
            if (!available && pointState != ExtractionPoint.State.Active)
            {
                if (phase == Phase.Held)
                {
                    CarryReleaseMomentum();
                    ReleaseHold();
                    phase = Phase.Ready;
                }
                if (lampHitbox.enabled)
                {
                    SetGrabEnabled(false);
                }
                if (visuals.activeSelf && (pointState == ExtractionPoint.State.Unlocked ||
                    pointState == ExtractionPoint.State.ExtractionPointSuccess))
                {
                    visuals.SetActive(false);
                }
                return;
            }
            if (available && !placed)
            {
                return;
            }
            finished = available;
            // A new lowering waits until the tube has fully risen and, unless the point is already
            // done, until the goal is fetched.
            if ((phase == Phase.Hidden || phase == Phase.Stowed) &&
                (TubeRaised(point) < 1f || (!available && !GoalFetched(point))))
            {
                return;
            }
            // Losing the quota turns a pending accept into a reject and plays an in-progress
            // retraction backward.
            if (!HasQuota(point) && !available)
            {
                if (phase == Phase.AcceptedFlash)
                {
                    phase = Phase.RejectPending;
                }
                else if (phase == Phase.Retracting || phase == Phase.AwaitingResult)
                {
                    phase = Phase.Returning;
                    visuals.SetActive(true);
                }
            }
            switch (phase)
            {
                case Phase.Hidden:
                case Phase.Stowed:
                    if (phase == Phase.Hidden)
                    {
                        PlaceAtShaft();
                    }
                    // Clears the swing so the lamp drops from rest.
                    tugDirection = swingOffset = swingVelocity = Vector3.zero;
                    BeginLowering();
                    break;
                case Phase.Ready:
                    AnimateHanging();
                    if (!visuals.activeSelf)
                    {
                        visuals.SetActive(true);
                    }
                    if (!lampHitbox.enabled)
                    {
                        SetGrabEnabled(true);
                    }
                    break;
                case Phase.Held:
                    AnimateHeldPull();
                    break;
                case Phase.AcceptedFlash:
                    AnimateHanging();
                    elapsed += Time.deltaTime;
                    if (elapsed >= AcceptanceFlashTime)
                    {
                        BeginRetraction();
                    }
                    break;
                case Phase.Retracting:
                case Phase.Returning:
                    AnimateRetraction();
                    break;
                // Requests Success every frame until the point reports a pending change;
                // AllowSuccess passes because the phase is AwaitingResult.
                case Phase.AwaitingResult:
                    if (!SettingState(point))
                    {
                        SetNativeState(point, ExtractionPoint.State.Success);
                    }
                    break;
                // MiniGame is requested here; the early branch above then moves the bulb into
                // Rejected.
                case Phase.RejectPending:
                    AnimateHanging();
                    if (!SettingState(point))
                    {
                        SetNativeState(point, ExtractionPoint.State.MiniGame);
                    }
                    break;
                case Phase.Rejected:
                    Arm();
                    break;
                case Phase.Dropping:
                    if (!visuals.activeSelf)
                    {
                        visuals.SetActive(true);
                    }
                    AnimateLowering();
                    break;
            }
            UpdateGlow();
        }

        /// <summary>
        /// The shaft opening comes from the ceiling particles, or 2 m above the tube. The rest
        /// socket sits 0.25 m above the haul display, and the opening is kept at least 0.45 m above
        /// it. For example, rest y 3.5 with opening y 5 gives an anchor at 15, an 11.5 m cable and
        /// a lowering time of 1.5 / 5.2 ≈ 0.29 s, clamped to 0.65 s.
        /// </summary>
        private void PlaceAtShaft()
        {
            shaftOpening = point.ceilingParticles
                ? point.ceilingParticles.transform.position
                : point.extractionTube.position + Vector3.up * 2f;
            var topSocket = HaulDisplayTop() + 0.25f;
            restPosition = new Vector3(shaftOpening.x, topSocket, shaftOpening.z);
            shaftOpening.y = Mathf.Max(shaftOpening.y, restPosition.y + 0.45f);
            shaftAnchor = shaftOpening + Vector3.up * CableAnchorRise;
            cableLength = shaftAnchor.y - restPosition.y;
            loweringTime = Mathf.Clamp((shaftOpening.y - restPosition.y) / 5.2f, 0.65f, 1.05f);
            placed = true;
            Plugin.Instance?.ReportPull(
                $"Pull bulb placed in {point.GetComponentInParent<Module>()?.name ?? point.name} at " +
                $"{topSocket - point.platform.position.y:F2} m with a {cableLength:F2} m shaft cable.", false);
        }

        /// <summary>
        /// Uses the top of the first child mesh named "small screen plane"; otherwise 0.26 m above
        /// the haul goal screen, or 3.45 m above the platform.
        /// </summary>
        private float HaulDisplayTop()
        {
            foreach (var filter in point.platform.GetComponentsInChildren<MeshFilter>(true))
            {
                if (filter.sharedMesh && filter.sharedMesh.name == "small screen plane" &&
                    filter.TryGetComponent(out MeshRenderer renderer))
                {
                    return renderer.bounds.max.y;
                }
            }
            return point.haulGoalScreen
                ? point.haulGoalScreen.transform.position.y + 0.26f
                : point.platform.position.y + 3.45f;
        }

        /// <summary>
        /// Returns the bulb to a grabbable hang at the current swing position.
        /// </summary>
        private void Arm()
        {
            phase = Phase.Ready;
            SetPose(HangingSocket());
            visuals.SetActive(true);
            SetGrabEnabled(true);
        }

        /// <summary>
        /// The lamp trigger and the cable colliders are always switched together.
        /// </summary>
        private void SetGrabEnabled(bool value)
        {
            lampHitbox.enabled = value;
            cable.SetGrabbable(value);
        }

        private Vector3 StowedSocket => shaftOpening + Vector3.up * 0.35f;
        private Vector3 RetractedSocket => shaftAnchor - Vector3.up * 0.5f;

        /// <summary>
        /// Retraction lasts distance / 8 seconds, clamped to 1.4–2.1 s; for example, 12 m gives 1.5
        /// s.
        /// </summary>
        private void BeginRetraction()
        {
            phase = Phase.Retracting;
            elapsed = 0f;
            retractionStart = lamp.position;
            retractionTime = Mathf.Clamp(
                Vector3.Distance(retractionStart, RetractedSocket) / 8f, 1.4f, 2.1f);
        }

        /// <summary>
        /// elapsed is the retraction clock, advanced by this frame's capped step; returning runs it
        /// back at double speed. opening is the fraction of vertical travel at which the socket
        /// reaches the shaft opening, at least 0.12. Sideways travel toward the anchor finishes by
        /// that fraction.
        /// </summary>
        private void AnimateRetraction()
        {
            var returning = phase == Phase.Returning;
            var step = Mathf.Min(Time.deltaTime, 0.05f);
            elapsed = Mathf.Clamp(
                elapsed + (returning ? -2f * step : step), 0f, retractionTime);
            var opening = Mathf.Max(0.12f, Mathf.InverseLerp(
                retractionStart.y, RetractedSocket.y, shaftOpening.y));
            var progress = RetractionTravel(elapsed / retractionTime, opening);
            var socketPosition = Vector3.Lerp(retractionStart, RetractedSocket, progress);
            var lateralProgress = Mathf.SmoothStep(
                0f, 1f, Mathf.InverseLerp(0f, opening, progress));
            socketPosition.x = Mathf.Lerp(retractionStart.x, shaftAnchor.x, lateralProgress);
            socketPosition.z = Mathf.Lerp(retractionStart.z, shaftAnchor.z, lateralProgress);
            SetPose(socketPosition, true);
            // Running back to zero re-enters RejectPending; finishing forward hides the lamp in
            // the shaft and starts AwaitingResult.
            if (returning)
            {
                if (elapsed <= 0f)
                {
                    phase = Phase.RejectPending;
                }
            }
            else if (elapsed >= retractionTime)
            {
                phase = Phase.AwaitingResult;
                visuals.SetActive(false);
            }
        }

        /// <summary>
        /// Three eased segments with pauses between them: progress 0–0.21 covers 36% of opening,
        /// 0.27–0.47 another 35%, and 0.53–1 the rest, reaching exactly 1. For example, with
        /// opening 0.2 the stages end at 0.072, 0.142 and 1.
        /// </summary>
        private static float RetractionTravel(float progress, float opening)
        {
            var beforeOpening = opening * 0.36f;
            var throughOpening = opening * 0.35f;
            var beforeMouth = Mathf.SmoothStep(
                0f, beforeOpening, Mathf.InverseLerp(0f, 0.21f, progress));
            var atMouth = Mathf.SmoothStep(
                0f, throughOpening, Mathf.InverseLerp(0.27f, 0.47f, progress));
            var aboveMouth = Mathf.SmoothStep(
                0f, 1f - beforeOpening - throughOpening, Mathf.InverseLerp(0.53f, 1f, progress));
            return beforeMouth + atMouth + aboveMouth;
        }

        /// <summary>
        /// Starts from the stowed socket with the cable reset between anchor and socket, and with
        /// grabbing off until Arm.
        /// </summary>
        private void BeginLowering()
        {
            phase = Phase.Dropping;
            elapsed = 0f;
            supportLift = 0f;
            settleSpeed = 0f;
            SetGrabEnabled(false);
            cable.Reset(shaftAnchor, StowedSocket);
            SetPose(StowedSocket);
            visuals.SetActive(true);
        }

        /// <summary>
        /// eased = a(1.6 − 0.6a) starts fast and slows near the end; for example, a = 0.5 gives
        /// 0.65. On arrival a 2.5 m/s downward kick makes the lamp bob before it is armed.
        /// </summary>
        private void AnimateLowering()
        {
            elapsed += Time.deltaTime;
            StepSwing();
            var amount = Mathf.Clamp01(elapsed / loweringTime);
            var eased = amount * (1.6f - 0.6f * amount);
            SetPose(Vector3.Lerp(StowedSocket, HangingSocket(), eased));
            if (amount >= 1f)
            {
                swingVelocity -= Vector3.up * 2.5f;
                Arm();
            }
        }

        private void AnimateHanging()
        {
            StepSwing();
            SetPose(HangingSocket());
        }

        /// <summary>
        /// Damped pendulum sideways, with stiffness g / cableLength and damping 0.72. Vertically it
        /// falls freely above rest and meets a stiff spring (26, damping 3.4) below, floored at
        /// 0.46 m. The step is capped at 0.05 s.
        /// </summary>
        private void StepSwing()
        {
            var step = Mathf.Min(Time.deltaTime, 0.05f);
            var acceleration = -(9.81f / cableLength) * swingOffset - 0.72f * swingVelocity;
            acceleration.y = swingOffset.y > 0f
                ? -9.81f - 0.35f * swingVelocity.y
                : -26f * swingOffset.y - 3.4f * swingVelocity.y;
            swingVelocity += acceleration * step;
            swingOffset += swingVelocity * step;
            if (swingOffset.y < -0.46f)
            {
                swingOffset.y = -0.46f;
                swingVelocity.y = Mathf.Max(0f, swingVelocity.y);
            }
        }

        /// <summary>
        /// Height gained by a pendulum of cableLength swung sideways; for example, L = 10 and 1 m
        /// sideways gives 10 − √99 ≈ 0.05 m.
        /// </summary>
        private float CableRise(Vector3 sideways) => cableLength -
            Mathf.Sqrt(Mathf.Max(0f, cableLength * cableLength - sideways.sqrMagnitude));

        private Vector3 HangingSocket()
        {
            var sideways = Vector3.ClampMagnitude(
                Vector3.ProjectOnPlane(swingOffset, Vector3.up), cableLength);
            return restPosition + sideways + Vector3.up * (CableRise(sideways) + swingOffset.y);
        }

        /// <summary>
        /// Except while reeling, props below can lift the socket. A dropping or reeling cable uses
        /// the actual anchor distance as its length; otherwise it uses the rest length. The lamp
        /// tilts toward the cable's returned direction minus its swing velocity, with the lean
        /// clamped to 0.55.
        /// </summary>
        private void SetPose(Vector3 socketPosition, bool reeling = false)
        {
            if (!reeling)
            {
                socketPosition.y += MeasureSupportLift(socketPosition);
            }
            var length = phase == Phase.Dropping || reeling
                ? Vector3.Distance(shaftAnchor, socketPosition)
                : cableLength;
            var cableDirection = cable.Update(
                shaftAnchor, socketPosition, length, Time.deltaTime, reeling);
            cableDirection.y = Mathf.Max(cableDirection.y, 0.35f);
            var lampAxis =
                cableDirection.normalized - swingVelocity * GlassCenterBelowSocket;
            var lean = Vector3.ClampMagnitude(
                Vector3.ProjectOnPlane(lampAxis, Vector3.up), 0.55f);
            lamp.SetPositionAndRotation(socketPosition,
                Quaternion.FromToRotation(Vector3.up, Vector3.up + lean) * transform.rotation);
        }

        /// <summary>
        /// Casts a glass-sized sphere down from just under the shaft opening to the glass centre.
        /// Only hits on grabbable rigidbodies facing mostly upward (normal.y at least 0.5) count,
        /// and the lift never pushes the glass above 0.16 m under the opening.
        /// </summary>
        private float MeasureSupportLift(Vector3 socket)
        {
            // The glass center sits 22cm below the clip.
            var opening = shaftOpening.y - 0.14f;
            var distance = opening - (socket.y - GlassCenterBelowSocket);
            var requiredLift = 0f;
            if (distance > 0f)
            {
                var origin = new Vector3(socket.x, opening, socket.z);
                var count = Physics.SphereCastNonAlloc(
                    origin, GlassRadius, Vector3.down, supportHits,
                    distance, ~4, QueryTriggerInteraction.Ignore);
                for (var index = 0; index < count; index++)
                {
                    var hit = supportHits[index];
                    var body = hit.rigidbody;
                    if (!body || hit.normal.y < 0.5f || !body.GetComponentInParent<PhysGrabObject>())
                    {
                        continue;
                    }
                    var surface = Mathf.Min(
                        opening - hit.distance + GlassCenterBelowSocket, shaftOpening.y - 0.16f);
                    requiredLift = Mathf.Max(requiredLift, surface - socket.y);
                }
            }
            // Lift rises instantly to meet a prop, but drops back with gravity-accelerated speed.
            if (requiredLift >= supportLift)
            {
                supportLift = requiredLift;
                settleSpeed = 0f;
                return supportLift;
            }
            var step = Mathf.Min(Time.deltaTime, 0.05f);
            settleSpeed += 9.81f * step;
            supportLift = Mathf.Max(requiredLift, supportLift - settleSpeed * step);
            return supportLift;
        }

        /// <summary>
        /// Finished bulbs snap to the grey tint with no emission and the light off. Otherwise
        /// colours ease at rate 20: green while accepting and retracting, red while returning or
        /// rejected, warm otherwise.
        /// </summary>
        private void UpdateGlow()
        {
            var lit = !finished;
            var litChanged = glow.enabled != lit;
            var tint = finished ? UnlitTint : Color.white;
            var lightColor = WaitingGlow;
            var emission = WarmEmission;
            if (finished)
            {
                emission = Color.black;
            }
            else if (phase == Phase.AcceptedFlash || phase == Phase.Retracting || phase == Phase.AwaitingResult)
            {
                lightColor = AcceptedGlow;
                emission = AcceptedGlow * 1.8f;
            }
            else if (phase == Phase.Returning || phase == Phase.RejectPending || phase == Phase.Rejected)
            {
                lightColor = RejectedGlow;
                emission = RejectedGlow * 1.8f;
            }
            var approach = finished ? 1f : 1f - Mathf.Exp(-20f * Time.deltaTime);
            var nextTint = Color.Lerp(shownTint, tint, approach);
            var nextEmission = Color.Lerp(shownEmission, emission, approach);
            var nextLight = Color.Lerp(shownLight, lightColor, approach);
            // Skips the property block write once the colours have converged.
            if (!litChanged && nextTint == shownTint && nextEmission == shownEmission && nextLight == shownLight)
            {
                return;
            }
            shownTint = nextTint;
            shownEmission = nextEmission;
            shownLight = nextLight;
            if (litChanged)
            {
                glow.enabled = lit;
            }
            ApplyGlowColors();
        }

        private void ApplyGlowColors()
        {
            bulbColors.SetColor(Tint, shownTint);
            bulbColors.SetColor(Emission, shownEmission);
            bulbRenderer.SetPropertyBlock(bulbColors);
            glow.color = shownLight;
        }

        /// <summary>
        /// Visuals start inactive until lowering or a snapshot shows them. The lamp trigger starts
        /// disabled, so nothing is grabbable until armed.
        /// </summary>
        private void BuildVisuals()
        {
            visuals = new GameObject("Extraction Pull Bulb");
            visuals.transform.SetParent(transform, false);
            visuals.SetActive(false);

            var renderer = visuals.AddComponent<LineRenderer>();
            renderer.useWorldSpace = true;
            renderer.widthMultiplier = 0.022f;
            renderer.numCapVertices = 2;
            renderer.sharedMaterial = NewMaterial("Sprites/Default", new Color(0.035f, 0.035f, 0.04f));
            cableGrip = visuals.AddComponent<PullLampGrip>();
            cableGrip.hoverText = "Grab and tug down or back";
            cable = new LampCable(renderer, 0.14f);

            lamp = new GameObject("Bulb and socket").transform;
            lamp.SetParent(visuals.transform, false);
            SetLampModel(lamp.gameObject);
            bulbColors = new MaterialPropertyBlock();
            glow = lamp.gameObject.AddComponent<Light>();
            glow.type = LightType.Point;
            glow.range = 2.3f;
            glow.intensity = 0.65f;
            ApplyGlowColors();
            lampHitbox = NewTrigger(lamp, "Bulb grab area");
            lampHitbox.center = new Vector3(0f, -0.15f, 0f);
            lampHitbox.size = new Vector3(BulbGrabWidth, 0.38f, BulbGrabWidth);
            var lampGrip = lampHitbox.gameObject.AddComponent<PullLampGrip>();
            lampGrip.colliderTransform = lampHitbox.transform;
            lampGrip.hoverText = "Grab and tug down or back";
        }

        /// <summary>
        /// The game's hanging bulb mesh is looked up once, by name and a vertex count of 41, and
        /// cached for all bulbs. Each bulb gets its own emissive copy of the material. If the
        /// lookup fails, primitives stand in.
        /// </summary>
        private void SetLampModel(GameObject holder)
        {
            if (!nativeBulb || !nativeSurface)
            {
                var hanger = Resources.Load<GameObject>(
                    "level/arctic/start room/start room - arctic - base entrance");
                if (hanger)
                {
                    var part = Array.Find(hanger.GetComponentsInChildren<MeshFilter>(true), m =>
                        m.sharedMesh && m.sharedMesh.name == "Hanging Bulb" && m.sharedMesh.vertexCount == 41);
                    if (part)
                    {
                        nativeBulb = part.sharedMesh;
                        nativeSurface = part.GetComponent<MeshRenderer>()?.sharedMaterial;
                    }
                }
            }
            if (nativeBulb && nativeSurface)
            {
                var surface = new Material(nativeSurface);
                ownedMaterials.Add(surface);
                surface.EnableKeyword("_EMISSION");
                holder.AddComponent<MeshFilter>().sharedMesh = nativeBulb;
                bulbRenderer = holder.AddComponent<MeshRenderer>();
                bulbRenderer.sharedMaterial = surface;
                return;
            }
            Plugin.Instance?.ReportPull(
                "The native hanging bulb could not be loaded. Using the built-in pull fixture.", true);
            var fallback = NewMaterial("Standard", new Color(1.00f, 0.80f, 0.46f));
            fallback.EnableKeyword("_EMISSION");
            AddPrimitive(PrimitiveType.Cylinder, new Vector3(0f, -0.05f, 0f),
                new Vector3(0.10f, 0.05f, 0.10f),
                NewMaterial("Standard", new Color(0.22f, 0.19f, 0.14f)));
            bulbRenderer = AddPrimitive(PrimitiveType.Sphere, new Vector3(0f, -0.195f, 0f),
                new Vector3(0.16f, 0.22f, 0.16f), fallback);
        }

        /// <summary>
        /// Every material made here is tracked so OnDestroy frees it.
        /// </summary>
        private Material NewMaterial(string shader, Color color)
        {
            var material = new Material(Shader.Find(shader)) { color = color };
            ownedMaterials.Add(material);
            return material;
        }

        /// <summary>
        /// The primitive's collider is disabled before Destroy, because Destroy only takes effect
        /// at frame end; until then it could still block raycasts.
        /// </summary>
        private MeshRenderer AddPrimitive(PrimitiveType shape, Vector3 position, Vector3 scale, Material material)
        {
            var part = GameObject.CreatePrimitive(shape);
            part.transform.SetParent(lamp, false);
            part.transform.localPosition = position;
            part.transform.localScale = scale;
            var collider = part.GetComponent<Collider>();
            collider.enabled = false;
            Destroy(collider);
            var renderer = part.GetComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            return renderer;
        }

        /// <summary>
        /// Disabled trigger on the Ignore Raycast layer; SetGrabEnabled switches it on.
        /// </summary>
        private static BoxCollider NewTrigger(Transform parent, string name)
        {
            var holder = new GameObject(name) { layer = LayerMask.NameToLayer("Ignore Raycast") };
            holder.transform.SetParent(parent, false);
            var collider = holder.AddComponent<BoxCollider>();
            collider.isTrigger = true;
            collider.enabled = false;
            return collider;
        }

        /// <summary>
        /// Frees only this bulb's own objects; the cached shared mesh and material are kept. Once
        /// the last bulb is gone, the shared grab flag is reset.
        /// </summary>
        private void OnDestroy()
        {
            ReleaseHold();
            Bulbs.Remove(this);
            if (Bulbs.Count == 0)
            {
                consumedGrab = false;
            }
            if (visuals)
            {
                Destroy(visuals);
            }
            foreach (var material in ownedMaterials)
            {
                Destroy(material);
            }
        }
    }
}
