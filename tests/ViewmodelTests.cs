using System.Linq;
using CompanyPistol.Example;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace CompanyPistol.Tests
{
    public class ViewmodelTests : LevelTest
    {
        Transform LiveCopy()
        {
            Animator animator = Pistol.GetComponentInChildren<Animator>();
            return animator != null ? animator.transform : null;
        }

        Renderer Part(string name)
        {
            return Pistol.GetComponentsInChildren<Renderer>(true).Single(renderer => renderer.name == name && renderer.gameObject.activeInHierarchy);
        }

        static void Tap(Key key)
        {
            Keyboard.current.Press(key);
            Level.RunFrames(1);
            Keyboard.current.Release(key);
        }

        static void Hold(int frames, params Key[] keys)
        {
            foreach (Key key in keys)
            {
                Keyboard.current.Press(key);
            }
            Level.RunFrames(frames);
            foreach (Key key in keys)
            {
                Keyboard.current.Release(key);
            }
        }

        // J11: after the pick-up delay the Animated template's copy and the custom hands replace the
        // static model and the player's arms, which come back when the gun is pocketed.
        [Fact]
        public void TheAnimatedCopyReplacesTheStaticModelInHand()
        {
            StartWithPistol(false);
            Player.PocketHeldItem();
            Level.RunFrames(1);
            Assert.Null(LiveCopy());
            Assert.True(Player.thisPlayerModelArms.enabled);

            Player.EquipHeldItem();
            Level.RunFrames(1);
            Assert.Null(LiveCopy());
            Level.RunFrames(3);
            Assert.Equal("AnimatedPistol (live)", LiveCopy().name);
            Assert.False(Part("PistolModel").enabled);
            Assert.True(Part("HandsModel").enabled);
            Assert.False(Player.thisPlayerModelArms.enabled);
            Assert.False(Pistol.GetComponentsInChildren<Animator>(true).First().gameObject.activeSelf);
        }

        /// <summary>
        /// Clicks inside a frame's Update, where the game handles its input.
        /// </summary>
        class Clicker : MonoBehaviour
        {
            public PlayerControllerB player;
            public bool click;

            void Update()
            {
                if (click)
                {
                    click = false;
                    player.UseHeldItem();
                }
            }
        }

        // J11: a shot inside the pick-up delay shows the copy at once with its Fire trigger, and
        // steady fire, which enters Fire again on every shot, keeps that copy.
        [Fact]
        public void AShotShowsTheCopyAtOnceAndSteadyFireKeepsIt()
        {
            StartWithPistol(false);
            Clicker clicker = new GameObject("Clicker").AddComponent<Clicker>();
            clicker.player = Player;
            Player.PocketHeldItem();
            Level.RunFrames(4);
            Player.EquipHeldItem();
            Level.RunFrames(1);
            clicker.click = true;
            Level.RunFrames(1);
            Transform copy = LiveCopy();
            Assert.Contains("Fire", copy.GetComponent<Animator>().firedTriggers);

            for (int i = 0; i < 9; i++)
            {
                Level.RunFrames(11);
                Player.UseHeldItem();
            }
            Assert.Same(copy, LiveCopy());
        }

        // J11: busy hides both models and gives the arms back; the gun reappears with the draw
        // sound at DrawSoundVolume.
        [Fact]
        public void BusyHidesTheGunAndItReappearsWithTheDrawSound()
        {
            StartWithPistol(false);
            Class1.PluginForThePistol.instance.DrawSoundVolume.Value = 0.8f;
            Player.isClimbingLadder = true;
            Level.RunFrames(1);
            Assert.Null(LiveCopy());
            Assert.False(Part("PistolModel").enabled);
            Assert.True(Player.thisPlayerModelArms.enabled);
            Assert.Empty(Player.itemAudio.played);

            Player.isClimbingLadder = false;
            Level.RunFrames(4);
            Assert.NotNull(LiveCopy());
            AudioPlay draw = Assert.Single(Player.itemAudio.played);
            Assert.Equal("Grab", draw.clip.name);
            Assert.Equal(0.8f, draw.volume, 3);
        }

        // J12: F8 starts tuning with its overlay; arrows and Page Up/Down move, Left Alt rotates,
        // Right Ctrl is fine, Backspace restores the defaults; F8 saves, and the saved offsets are
        // read again on the next load.
        [Fact]
        public void TuningMovesTheModelAndSavesItsOffsets()
        {
            StartWithPistol(false);
            Tap(Key.F8);
            Assert.StartsWith("VIEWMODEL TUNING", GUI.Labels.Last().text);
            Hold(20, Key.UpArrow);
            Tap(Key.Backspace);
            Assert.Equal(Vector3.zero, LiveCopy().localPosition);

            Hold(20, Key.RightArrow);
            Hold(20, Key.PageUp, Key.RightCtrl);
            Hold(10, Key.DownArrow, Key.LeftAlt);
            Assert.True(Vector3.Distance(new Vector3(0.15f, 0f, 0.03f), LiveCopy().localPosition) < 0.002f);
            Tap(Key.F8);
            Assert.DoesNotContain(GUI.Labels, label => label.text.StartsWith("VIEWMODEL"));
            Assert.Equal(0.15f, Class1.PluginForThePistol.instance.AnimPosX.Value, 2);
            Assert.Equal(-15f, Class1.PluginForThePistol.instance.AnimRotY.Value, 1);

            Level.LoadMod(ConfigFolder);
            StartWithPistol(false);
            Assert.True(Vector3.Distance(new Vector3(0.15f, 0f, 0.03f), LiveCopy().localPosition) < 0.002f);
            Assert.Equal(345f, LiveCopy().localEulerAngles.y, 1);
        }

        // J12: tuning also ends, and saves, when the gun leaves the hand.
        [Fact]
        public void TuningIsSavedWhenTheGunLeavesTheHand()
        {
            StartWithPistol(false);
            Tap(Key.F8);
            Hold(20, Key.LeftArrow);
            Player.PocketHeldItem();
            Level.RunFrames(1);
            Assert.Equal(-0.15f, Class1.PluginForThePistol.instance.AnimPosX.Value, 2);
        }
    }
}
