using System.Linq;
using CompanyPistol.Example;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace CompanyPistol.Tests
{
    public class FireTests : LevelTest
    {
        static string[] Played(PlayerControllerB player)
        {
            return player.itemAudio.played.Select(play => play.clip.name).ToArray();
        }

        // J2: the first grab is silent; an equip after a pocket plays grabSFX at EquipSoundVolume,
        // and 0 turns it off.
        [Fact]
        public void AnEquipAfterAPocketPlaysTheGrabSound()
        {
            StartWithPistol(false);
            Assert.DoesNotContain("Grab", Played(Player));

            Player.PocketHeldItem();
            Player.EquipHeldItem();
            AudioPlay grab = Assert.Single(Player.itemAudio.played, play => play.clip.name == "Grab");
            Assert.Equal(0.3f, grab.volume, 3);
            // A pick-up after a pocket and a drop is a first grab again.
            Player.PocketHeldItem();
            Player.GrabObject(Pistol);
            Assert.Single(Player.itemAudio.played, play => play.clip.name == "Grab");

            Class1.PluginForThePistol.instance.EquipSoundVolume.Value = 0f;
            Player.PocketHeldItem();
            Player.EquipHeldItem();
            Assert.Single(Player.itemAudio.played, play => play.clip.name == "Grab");
        }

        // J3: a left click as host plays the Shoot clip, the muzzle flash and the Fire trigger, and
        // the server's ray spawns the impact Item of the surface, removed after 5 s.
        [Fact]
        public void AShotPlaysItsEffectsAndSpawnsTheImpactOfTheSurface()
        {
            StartWithPistol(true);
            Box("Wall", 20f, "Concrete");
            Player.UseHeldItem();
            Level.RunFrames(1);

            Assert.Equal(new[] { "Shoot" }, Played(Player));
            Assert.Equal(1, Pistol.GetComponentsInChildren<ParticleSystem>().Single(flash => flash.name == "AnimatedMuzzleFlash").playCount);
            Assert.Contains("Fire", Pistol.GetComponentInChildren<Animator>().firedTriggers);
            AudioSource impact = UnityEngine.Object.FindObjectsOfType<AudioSource>().Single(source => source.name == "RockImpact(Clone)");
            Assert.True(Vector3.Distance(new Vector3(0f, 1.6f, 19.75f), impact.transform.position) < 0.001f);
            Assert.InRange(impact.pitch, 0.75f, 1.35f);
            Assert.True(impact.isPlaying);

            Level.RunFrames(97);
            Assert.True(impact != null);
            Level.RunFrames(4);
            Assert.True(impact == null);
        }

        // J3: 0.5 s between shots; a click inside the gap does nothing.
        [Fact]
        public void ShotsAreHalfASecondApart()
        {
            StartWithPistol(false);
            Player.UseHeldItem();
            Level.RunFrames(4);
            Player.UseHeldItem();
            Assert.Single(Played(Player));
            Level.RunFrames(7);
            Player.UseHeldItem();
            Assert.Equal(2, Played(Player).Length);
        }

        // TryGetImpact: tags in their order, then Bush or the Foliage layer, Puddle, and untagged
        // objects only by name or on layers 0 and 11.
        [Fact]
        public void TheSurfacePicksTheImpact()
        {
            (string tag, int layer, string name, string impact)[] surfaces =
            {
                ("Rock", 0, "Wall", "RockImpact(Clone)"),
                ("Catwalk", 10, "Wall", "MetalImpact(Clone)"),
                ("Gravel", 0, "Wall", "GravelImpact(Clone)"),
                ("Wood", 0, "Wall", "WoodImpact(Clone)"),
                ("Grass", 0, "Wall", "GrassImpact(Clone)"),
                ("Snow", 0, "Wall", "SnowImpact(Clone)"),
                ("Untagged", 10, "Leaves", "BushImpact(Clone)"),
                ("Puddle", 0, "Wall", "WaterImpact(Clone)"),
                ("Untagged", 4, "WaterTrigger", "WaterImpact(Clone)"),
                ("Untagged", 11, "Wall", "UntaggedImpact(Clone)"),
                ("Untagged", 19, "Wall", null)
            };
            foreach ((string tag, int layer, string name, string impact) in surfaces)
            {
                Level.LoadMod(ConfigFolder);
                StartWithPistol(false);
                Box(name, 10f, tag, layer);
                Shoot();
                Assert.Equal(impact == null ? new string[0] : new[] { impact }, Impacts());
            }
        }

        // J4: 8 damage to the first living player before the blocker, with the hit effect; a dead
        // player is passed over, and only one player is hurt a shot.
        [Fact]
        public void AShotHurtsTheFirstLivingPlayerBeforeTheBlocker()
        {
            PlayerControllerB dead = Level.BuildPlayer("Dead", new Vector3(0f, 0f, 5f), 1);
            dead.isPlayerDead = true;
            PlayerControllerB first = Level.BuildPlayer("First", new Vector3(0f, 0f, 10f), 2);
            PlayerControllerB second = Level.BuildPlayer("Second", new Vector3(0f, 0f, 12f), 3);
            StartWithPistol(false, dead, first, second);
            Shoot();
            Assert.Equal(new[] { 100, 92, 100 }, new[] { dead.health, first.health, second.health });
            Assert.Contains("HitEffect(Clone)", UnityEngine.Object.FindObjectsOfType<AudioSource>().Select(source => source.name));

            Box("Wall", 8f, "Concrete");
            Shoot();
            Assert.Equal(92, first.health);
        }

        // A soft surface does not block; a hit on a player's collider away from the body cylinder
        // does not count.
        [Fact]
        public void BushesDoNotBlockAndOnlyTheBodyCounts()
        {
            PlayerControllerB behind = Level.BuildPlayer("Behind", new Vector3(0f, 0f, 10f), 1);
            PlayerControllerB wide = Level.BuildPlayer("Wide", new Vector3(1.2f, 0f, 6f), 2);
            wide.GetComponent<BoxCollider>().size = new Vector3(4f, 2f, 1f);
            wide.gameObject.SetActive(false);
            StartWithPistol(false, behind, wide);
            Box("Bush", 5f, "Bush");
            Shoot();
            Assert.Equal(92, behind.health);
            Assert.Equal(new[] { "BushImpact(Clone)" }, Impacts());

            wide.gameObject.SetActive(true);
            Shoot();
            Assert.Equal(100, wide.health);
            Assert.Equal(84, behind.health);
        }

        // J8: eleven rounds; the last starts the reload 0.3 s later, with the Reload trigger and
        // clip; shots wait for its end and the magazine is full again.
        [Fact]
        public void TheEleventhRoundStartsTheReload()
        {
            StartWithPistol(true);
            for (int i = 0; i < 10; i++)
            {
                Shoot();
            }
            Assert.Equal("1 / 11", Hud());
            Player.UseHeldItem();
            Level.RunFrames(5);
            Assert.Equal("0 / 11", Hud());
            Level.RunFrames(2);
            Assert.Equal("RELOADING", Hud());
            Assert.Equal("Reload", Played(Player).Last());
            Assert.Contains("Reload", Pistol.GetComponentInChildren<Animator>().firedTriggers);

            Level.RunFrames(10);
            Player.UseHeldItem();
            Assert.Equal(11, Played(Player).Count(clip => clip == "Shoot"));
            Level.RunFrames(40);
            Assert.Equal("11 / 11", Hud());
            Shoot();
            Assert.Equal("10 / 11", Hud());
        }

        // J8: R reloads only with rounds spent, the cursor locked and the player not typing or in
        // the terminal.
        [Fact]
        public void TheReloadKeyFollowsItsRules()
        {
            StartWithPistol(false);
            PressR();
            Assert.Equal("11 / 11", Hud());
            Shoot();

            Player.isTypingChat = true;
            PressR();
            Player.isTypingChat = false;
            Player.inTerminalMenu = true;
            PressR();
            Player.inTerminalMenu = false;
            Cursor.lockState = CursorLockMode.None;
            PressR();
            Cursor.lockState = CursorLockMode.Locked;
            Level.RunFrames(1);
            Assert.Equal("10 / 11", Hud());

            PressR();
            Assert.Equal("RELOADING", Hud());
            Assert.Equal("Reload", Played(Player).Last());
        }

        // J8: without a Reload trigger the gun tilts about the holder's right axis instead, and
        // the tilt does not pile up from frame to frame.
        [Fact]
        public void WithoutAReloadTriggerTheGunTilts()
        {
            StartWithPistol(false);
            Pistol.GetComponentInChildren<Animator>().runtimeAnimatorController.triggers = new[] { "Fire", "Draw" };
            Shoot();
            PressR();
            Level.RunFrames(10);
            Assert.Equal(35f, Quaternion.Angle(Pistol.transform.rotation, Player.localItemHolder.rotation), 1);
            Level.RunFrames(40);
            Assert.Equal(0f, Quaternion.Angle(Pistol.transform.rotation, Player.localItemHolder.rotation), 1);
        }

        // J10: the crosshair and the count, red at 3 or fewer, orange RELOADING, shown only in the
        // local holder's hand with the cursor locked and not busy.
        [Fact]
        public void TheHudShowsTheCountOnlyInTheLocalHoldersHand()
        {
            StartWithPistol(false);
            Assert.Equal("11 / 11", Hud());
            Assert.Equal(10, GUI.Boxes.Count);
            Assert.Equal(Color.white, GUI.Labels.Last().color);
            for (int i = 0; i < 8; i++)
            {
                Shoot();
            }
            Assert.Equal("3 / 11", Hud());
            Assert.Equal(new Color(1f, 0.35f, 0.3f, 1f), GUI.Labels.Last().color);
            PressR();
            Assert.Equal(new Color(1f, 0.6f, 0.15f, 1f), GUI.Labels.Last().color);

            Cursor.lockState = CursorLockMode.None;
            Level.RunFrames(1);
            Assert.Empty(GUI.Labels);
            Cursor.lockState = CursorLockMode.Locked;
            Player.isClimbingLadder = true;
            Level.RunFrames(1);
            Assert.Empty(GUI.Labels);
            Player.isClimbingLadder = false;
            Player.PocketHeldItem();
            Level.RunFrames(1);
            Assert.Empty(GUI.Labels);
        }

        void PressR()
        {
            Keyboard.current.Press(Key.R);
            Level.RunFrames(1);
            Keyboard.current.Release(Key.R);
        }
    }
}
