/*
 * Plays the game's part for the start and the tests: builds a level with one extraction point and
 * the players standing in front of it, activates the point as the game does, runs frames, and plays
 * the local player, who aims at the hanging lamp once it is ready, grabs it, looks down to tug and
 * lets go.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Photon.Pun;
using Photon.Realtime;
using TMPro;
using UnityEngine;

namespace ExtractionConfirmationButton.Example
{
    public sealed class Level
    {
        public const int PointView = 10;
        public ExtractionPoint Point { get; private set; }
        public PhysGrabber Local { get; private set; }
        public Transform Eye => Local.playerAvatar.localCamera.transform;
        /// <summary>
        /// The object that holds the lamp and its cable, once the mod has hung one.
        /// </summary>
        public GameObject Lamp => Point.GetComponentsInChildren<LineRenderer>(true).FirstOrDefault()?.gameObject;

        /// <summary>
        /// Every player stands in the same place on every side: actor 1 in front of the point, actor
        /// 2 beside it; each has its PhysGrabber and a view owned by its actor. Actor 0 is the
        /// singleplayer.
        /// </summary>
        public static Level Build(int localActor, params int[] actors)
        {
            var level = new GameObject("Level");
            level.AddComponent<Aim>();
            level.AddComponent<ItemInfoUI>();
            level.AddComponent<PlayerController>();
            level.AddComponent<GameDirector>();
            if (!StatsManager.instance) level.AddComponent<StatsManager>();
            var built = new Level { Point = BuildPoint() };
            foreach (int actor in actors.DefaultIfEmpty(localActor))
            {
                PhysGrabber grabber = BuildPlayer(actor, actor == 2 ? new Vector3(1.5f, 0f, 2f) : new Vector3(0f, 0f, 2.5f));
                grabber.isLocal = actor == localActor;
                if (grabber.isLocal) built.Local = grabber;
            }
            GameInput.SetLevel(true);
            return built;
        }

        private static ExtractionPoint BuildPoint()
        {
            var module = new GameObject("Module Extraction");
            module.AddComponent<Module>();
            var holder = new GameObject("Extraction Point");
            holder.transform.SetParent(module.transform, false);
            var point = holder.AddComponent<ExtractionPoint>();
            point.platform = Part(holder, "Platform", Vector3.zero);
            point.extractionTube = Part(holder, "Tube", new Vector3(0f, 3f, 0f));
            point.ceilingParticles = Part(holder, "Ceiling Particles", new Vector3(0f, 5f, 0f));
            point.haulGoalScreen = Part(holder, "Haul Goal Screen", new Vector3(0f, 2.5f, 0.8f)).gameObject.AddComponent<TextMeshPro>();
            holder.AddComponent<PhotonView>().ViewID = PointView;
            return point;
        }

        private static PhysGrabber BuildPlayer(int actor, Vector3 standing)
        {
            var body = new GameObject("Player " + actor);
            body.transform.position = standing;
            var avatar = body.AddComponent<PlayerAvatar>();
            Transform head = Part(body, "Camera", new Vector3(0f, 1.6f, 0f));
            avatar.localCamera = head.gameObject.AddComponent<PlayerLocalCamera>();
            avatar.PlayerVisionTarget = head.gameObject.AddComponent<PlayerVisionTarget>();
            avatar.PlayerVisionTarget.VisionTransform = head;
            var grabber = body.AddComponent<PhysGrabber>();
            grabber.playerAvatar = avatar;
            grabber.physGrabPointPlane = Part(body, "Grab Point", Vector3.zero);
            grabber.photonView = body.AddComponent<PhotonView>();
            grabber.photonView.ViewID = 1000 * actor + 1;
            grabber.photonView.Owner = new Player(actor);
            return grabber;
        }

        private static Transform Part(GameObject parent, string name, Vector3 localPosition)
        {
            var part = new GameObject(name).transform;
            part.SetParent(parent.transform, false);
            part.localPosition = localPosition;
            return part;
        }

        public void Look(Vector3 target) => Eye.rotation = Quaternion.FromToRotation(Vector3.forward, target - Eye.position);

        /// <summary>
        /// Runs frames of 1/60 s until done says so or the seconds run out; in real time, each frame
        /// waits for its turn on the clock, so two processes keep step.
        /// </summary>
        public static void Run(float seconds, bool realTime, Func<bool> done)
        {
            var clock = Stopwatch.StartNew();
            for (int frame = 1; frame <= seconds * 60f && !done(); frame++)
            {
                EngineLoop.Step(1f / 60f);
                if (realTime) Thread.Sleep(Math.Max(0, (int)(frame * 1000 / 60 - clock.ElapsedMilliseconds)));
            }
        }
    }

    /// <summary>
    /// The local player: once the lamp hangs ready it aims at the lamp, holds grab, looks down to
    /// move the grab point down by the tug distance over half a second, holds a second and lets go.
    /// </summary>
    public sealed class Tugger
    {
        private readonly Level level;
        private readonly float tug;
        private Vector3 grabPoint;
        private bool pressed;
        private float held;
        private int waited;

        public Tugger(Level level, float tug)
        {
            this.level = level;
            this.tug = tug;
        }

        public bool Done { get; private set; }

        /// <summary>
        /// Called once before each frame; only the lamp's grab area that is switched on counts as ready.
        /// </summary>
        public void Play()
        {
            if (!pressed)
            {
                BoxCollider lamp = level.Point.GetComponentsInChildren<BoxCollider>(false).FirstOrDefault(area => area.enabled);
                if (lamp == null) return;
                level.Look(lamp.transform.position + Vector3.down * 0.15f);
                pressed = true;
            }
            else if (held > 0f || level.Local.grabbed)
            {
                if (held == 0f) grabPoint = level.Local.physGrabPointPlane.position;
                held += 1f / 60f;
                level.Look(grabPoint + Vector3.down * (tug * Mathf.Clamp01(held / 0.5f)));
                Done |= held > 1.5f;
            }
            else Done |= ++waited > 60;
            GameInput.SetGrab(pressed && !Done);
        }
    }
}
