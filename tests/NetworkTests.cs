/*
 * Multiplayer: the host's lamp reaches a guest as a replica, and a guest tugs through the host.
 * The jobs run one role here and the other as the example's process; the rules deliver events to
 * the plugin's network component as the Photon stand-in does.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using ExitGames.Client.Photon;
using ExtractionConfirmationButton.Example;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Xunit;

namespace ExtractionConfirmationButton.Tests
{
    public sealed class NetworkTests : Scene
    {
        /// <summary>
        /// Every envelope starts with this value; the guest test shows that one led by another
        /// number is dropped.
        /// </summary>
        private const int Protocol = 0x39545901;
        /// <summary>
        /// The host sets this private field to the sender of a begin it accepts, and it reads 0
        /// while none has been accepted.
        /// </summary>
        private static readonly AccessTools.FieldRef<PullBulb, int> RemoteActor = AccessTools.FieldRefAccess<PullBulb, int>("remoteActor");

        [Fact]
        public void TheHostsPoseBuildsAReplicaThatFollowsItAndHidesTwoSecondsAfterPosesStop()
        {
            int port = FreePort();
            using Process host = Example("host", "--port", port.ToString(), "--haul", "0");
            Program.Load(null, "");
            PhotonNetwork.JoinRoom(port);
            Level level = Level.Build(2, 1, 2);
            level.Point.Activate(Program.Goal, 0);
            // The test waits up to 20 seconds for the replica lamp to appear from the host's
            // poses. It then runs three more seconds on a condition never met, so the replica
            // keeps following.
            Level.Run(20f, true, () => level.Lamp && level.Lamp.activeSelf);
            Level.Run(3f, true, () => false);
            Assert.True(level.Lamp.activeSelf);
            // The socket must sit within 5 cm of the host's pose at (0, 3.01, 0).
            Assert.True(Vector3.Distance(Socket(level).position, new Vector3(0f, 3.01f, 0f)) < 0.05f);
            host.Kill();
            host.WaitForExit();
            float stopped = Time.unscaledTime;
            Level.Run(5f, true, () => !level.Lamp.activeSelf);
            // The window around two seconds allows for frame steps and for a last pose still in
            // flight when the host died.
            Assert.InRange(Time.unscaledTime - stopped, 1.9f, 2.6f);
        }

        [Fact]
        public void AGuestsTugThroughTheHostDrivesThePointToSuccess()
        {
            int port = FreePort();
            PhotonNetwork.HostRoom(port);
            Level level = Start(3500, host: true);
            using Process guest = Example("guest", "--port", port.ToString(), "--tug", "0.3");
            var bulb = level.Point.GetComponent<PullBulb>();
            bool tugged = false;
            Level.Run(40f, true, () =>
            {
                // The flag is latched, because the host only needs to have driven actor 2's tug on
                // some frame before success.
                tugged |= RemoteActor(bulb) == 2;
                return StateOf(level) == ExtractionPoint.State.Success;
            });
            Assert.True(tugged);
            Assert.Equal(ExtractionPoint.State.Success, StateOf(level));
            Assert.True(guest.WaitForExit(30000));
            Assert.Contains("The host acknowledges the grab.", guest.StandardOutput.ReadToEnd());
        }

        [Fact]
        public void AGuestDropsMalformedEnvelopesAndPosesNotFromTheMaster()
        {
            // A bare listener plays the host, so nothing reaches the guest except the events
            // injected below. The accepted client keeps the connection after the listener stops.
            var room = new TcpListener(IPAddress.Loopback, 0);
            room.Start();
            Plugin plugin = Program.Load(null, "");
            PhotonNetwork.JoinRoom(((IPEndPoint)room.LocalEndpoint).Port);
            using TcpClient host = room.AcceptTcpClient();
            room.Stop();
            Level level = Level.Build(2, 1, 2);
            level.Point.Activate(Program.Goal, 0);
            var network = plugin.GetComponent<IOnEventCallback>();
            // The pose holds nine values, and its last is the cable array; shortCable differs only
            // in that array's length.
            object[] pose = { Level.PointView, true, true, 1, false, 0, new Vector3(0f, 3f, 0f), Quaternion.identity, new float[87] };
            object[] shortCable = (object[])pose.Clone();
            shortCable[8] = new float[10];
            // Even from the master (sender 1), each of these is dropped: null, a pose with no
            // envelope, the wrong protocol value, no payload, an empty payload and a short cable.
            foreach (object envelope in new object[] { null, pose, new object[] { 1, 0, pose }, new object[] { Protocol, 0 },
                new object[] { Protocol, 0, Array.Empty<object>() }, new object[] { Protocol, 0, shortCable } })
            {
                network.OnEvent(new EventData { Code = 179, Sender = 1, CustomData = envelope });
            }
            // A well-formed envelope from actor 3, who is not the master, is also dropped, so no
            // lamp exists until sender 1 sends the same envelope.
            network.OnEvent(new EventData { Code = 179, Sender = 3, CustomData = new object[] { Protocol, 0, pose } });
            Assert.Null(level.Lamp);
            network.OnEvent(new EventData { Code = 179, Sender = 1, CustomData = new object[] { Protocol, 0, pose } });
            Assert.True(level.Lamp.activeSelf);
        }

        [Fact]
        public void TheHostIgnoresABeginWithAnotherPlayersViewOrOutOfReach()
        {
            PhotonNetwork.HostRoom(FreePort());
            Level level = Start(3500, host: true);
            var bulb = level.Point.GetComponent<PullBulb>();
            var network = Plugin.Instance.GetComponent<IOnEventCallback>();
            Vector3 lamp = Socket(level).position, cableTop = lamp + Vector3.up * 6f;
            // Each begin names view 2001, which belongs to actor 2 under Photon's actor × 1000 +
            // index numbering, and passes the same point as both hit positions.
            void Begin(int sender, Vector3 hit) => network.OnEvent(new EventData
            {
                Code = 179, Sender = sender, CustomData = new object[] { Protocol, 1, new object[] { Level.PointView, 2001, hit, hit } }
            });
            // Actor 3 begins on actor 2's view, and actor 2 begins six metres up the cable, out of
            // reach; neither begin is taken.
            Begin(3, lamp);
            Begin(2, cableTop);
            Assert.Equal(0, RemoteActor(bulb));
            Begin(2, lamp);
            Assert.Equal(2, RemoteActor(bulb));
        }

        private Process Example(params string[] arguments)
        {
            // Example.dll runs through dotnet from the test's temporary folder, with standard
            // output redirected so tests can read what it prints.
            var start = new ProcessStartInfo("dotnet") { WorkingDirectory = ConfigFolder, RedirectStandardOutput = true };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Example.dll"));
            foreach (string argument in arguments) start.ArgumentList.Add(argument);
            return Process.Start(start);
        }
    }
}
