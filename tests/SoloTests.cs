/*
 * Singleplayer: the lamp over the extraction point, the tug that confirms it, and the rules
 * that the jobs rest on.
 */
using HarmonyLib;
using UnityEngine;
using Xunit;
using State = ExtractionPoint.State;

namespace ExtractionConfirmationButton.Tests
{
    public sealed class SoloTests : Scene
    {
        /// <summary>
        /// This private tension of the lamp is sampled on every frame of a tug below.
        /// </summary>
        private static readonly AccessTools.FieldRef<PullBulb, float> Tension = AccessTools.FieldRefAccess<PullBulb, float>("tension");

        [Fact]
        public void WithTheHaulMetTheLampHoldsThePointUntilAFullTugSendsItToSuccess()
        {
            var level = Start(3500);
            // Two more seconds with the haul met leave the point Active, because the lamp keeps it
            // from finishing until it is tugged.
            Frames(2f);
            Assert.Equal(State.Active, StateOf(level));
            Assert.True(Tug(level, 0.3f));
            Assert.Equal(State.Success, StateOf(level));
            Assert.False(level.Lamp.activeSelf);
        }

        [Fact]
        public void WithTheHaulShortTheTugSendsThePointToMiniGameAndTheLampRearmsAfter()
        {
            // A haul of 2000 falls short, unlike the 3500 used elsewhere, so the same tug leads to
            // MiniGame instead of Success.
            var level = Start(2000);
            Assert.True(Tug(level, 0.3f));
            Assert.Equal(State.MiniGame, StateOf(level));
            Assert.False(Ready(level));
            // Putting the point back to Active must switch the grab area on again within half a
            // second.
            SetState(level.Point, State.Active);
            Frames(0.5f);
            Assert.True(Ready(level));
        }

        [Fact]
        public void OnAPointAlreadyDoneTheLampHangsUnlitAndATugBuildsNoTension()
        {
            var level = Start(3500);
            SetState(level.Point, State.HaulGoalReachedDone);
            Frames(0.5f);
            Assert.False(Socket(level).GetComponent<Light>().enabled);
            var bulb = level.Point.GetComponent<PullBulb>();
            float most = 0f;
            // The tug still gets hold, but the highest tension seen on any frame stays 0 and the
            // state is unchanged.
            Assert.True(Tug(level, 0.3f, () => most = Mathf.Max(most, Tension(bulb))));
            Assert.Equal(0f, most);
            Assert.Equal(State.HaulGoalReachedDone, StateOf(level));
        }

        [Fact]
        public void AShopPointGetsNoLampAndGoesToSuccessByItself()
        {
            var level = Start(3500, shop: true);
            Assert.Null(level.Lamp);
            Assert.Equal(State.Success, StateOf(level));
        }

        [Fact]
        public void AWeakTugNeverConfirms()
        {
            var level = Start(3500);
            // A five-centimetre tug gets hold yet leaves the point Active.
            Assert.True(Tug(level, 0.05f));
            Assert.Equal(State.Active, StateOf(level));
        }

        [Fact]
        public void OnlyAGrabbablePropUnderTheLampLiftsIt()
        {
            var level = Start(3500);
            // Three seconds let the lamp settle before its resting height is taken.
            Frames(3f);
            float resting = Socket(level).position.y;
            var crate = new GameObject("Crate");
            // The 0.4 m crate is centred 0.4 m under the socket, so its top lies 0.2 m below it.
            crate.transform.position = new Vector3(0f, resting - 0.4f, 0f);
            crate.AddComponent<BoxCollider>().size = new Vector3(0.4f, 0.4f, 0.4f);
            crate.AddComponent<Rigidbody>();
            Frames(0.5f);
            // With only a rigidbody, the crate moves the lamp no more than 3 cm.
            Assert.Equal(resting, Socket(level).position.y, 0.03f);
            crate.AddComponent<PhysGrabObject>();
            Frames(0.5f);
            // Once the crate is grabbable, the socket must rise 6 to 16 cm above rest.
            Assert.InRange(Socket(level).position.y, resting + 0.06f, resting + 0.16f);
        }

        [Fact]
        public void ASolidObjectInFrontOfTheLampHandsTheGrabToTheNativeCheck()
        {
            var level = Start(3500);
            var crate = new GameObject("Crate");
            // Placed halfway between eye and socket, the crate blocks the line of sight to the
            // lamp.
            crate.transform.position = (level.Eye.position + Socket(level).position) * 0.5f;
            crate.AddComponent<BoxCollider>().size = new Vector3(0.3f, 0.3f, 0.3f);
            crate.AddComponent<PhysGrabObject>();
            // On every frame the player holds either nothing or the crate, never the lamp, and the
            // point stays Active.
            Tug(level, 0.3f, () => Assert.True(!level.Local.grabbed || level.Local.grabbedObjectTransform == crate.transform));
            Assert.Equal(State.Active, StateOf(level));
        }
    }
}
