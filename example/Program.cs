// The host's part for one machine: plays BepInEx and the game around the mod, on the Unity,
// Netcode, BepInEx, LethalLib and game stand-ins in stubs/.
using System;
using System.IO;
using System.Linq;
using BepInEx;
using GameNetcodeStuff;
using LethalLib.Modules;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

namespace CompanyPistol.Example
{
    public static class Program
    {
        /// <summary>
        /// Runs one scripted round in order: load the plugin, host, build the level, buy and grab
        /// the pistol, then fire at the enemy, fire at the wall and reload, printing the result
        /// after each step.
        /// </summary>
        public static void Main()
        {
            Level.LoadMod(Path.Combine(AppContext.BaseDirectory, "BepInEx", "config"));
            string configFile = Path.Combine(Paths.ConfigPath, "CompanyPistol.cfg");
            // instance is the first thing the plugin's Awake sets, so a non-null value shows Awake
            // ran even if the bundle was missing.
            Console.WriteLine("Plugin loaded: " + (Class1.PluginForThePistol.instance != null) + "; config written: " + File.Exists(configFile) + " (" + configFile + ")");

            // NetworkObject.Spawn throws unless a manager is listening, so the host starts before
            // any part of the level is built.
            NetworkManager network = Level.StartNetwork(true);
            Console.WriteLine("Hosting on 127.0.0.1:" + network.Port);

            // The level: the local player, a wall tagged Concrete and an enemy before it.
            PlayerControllerB player = Level.BuildPlayer("Player", Vector3.zero, 0);
            RoundManager round = Level.BuildManagers(player);
            Level.AddBox("Wall", new Vector3(0f, 5f, 20f), new Vector3(10f, 10f, 0.5f), 0).tag = "Concrete";
            // With the player at the origin, the enemy at z 10 stands between it and the wall at z
            // 20, so a shot along +z meets the enemy first.
            FlowermanAI enemy = Level.AddBox("Enemy", new Vector3(0f, 1f, 10f), new Vector3(1f, 2f, 1f), LayerMask.NameToLayer("Enemies")).AddComponent<FlowermanAI>();
            round.SpawnedEnemies.Add(enemy);

            Items.ShopItem shopItem = Items.shopItems.First();
            Console.WriteLine("Bought " + shopItem.item.itemName + " for " + shopItem.price + " credits.");
            GrabbableObject pistol = Level.BuyPistol(player.transform.position);
            // Start is sent only inside a frame, so frames run before the grab to start the
            // pistol's behaviours.
            Level.RunFrames(2);
            player.GrabObject(pistol);
            Cursor.lockState = CursorLockMode.Locked;
            Level.RunFrames(10);

            int hpBefore = enemy.enemyHP;
            player.UseHeldItem();
            // Coroutines, animators and delayed destroys advance only in RunFrame, so the results
            // are read after twelve frames.
            Level.RunFrames(12);
            Console.WriteLine("Shot at the enemy: HP " + hpBefore + " -> " + enemy.enemyHP + ", target " + (enemy.targetPlayer != null ? enemy.targetPlayer.name : "none"));

            // Aim over the enemy's head at the wall.
            player.gameplayCamera.transform.localRotation = Quaternion.Euler(-10f, 0f, 0f);
            player.UseHeldItem();
            Level.RunFrames(12);
            // Cloner names each copy with the suffix (Clone), so this finds spawned copies of
            // prefabs whose names end in Impact.
            foreach (AudioSource impact in UnityEngine.Object.FindObjectsOfType<AudioSource>().Where(source => source.name.EndsWith("Impact(Clone)")))
            {
                Console.WriteLine("Impact spawned: " + impact.name + " at " + impact.transform.position.ToString("F2"));
            }
            Console.WriteLine("HUD: " + string.Join(" | ", GUI.Labels.Select(label => label.text).Distinct()));

            // Each frame's key presses are cleared at its end, so R counts as pressed for one
            // frame before it is released.
            Keyboard.current.Press(Key.R);
            Level.RunFrames(1);
            Keyboard.current.Release(Key.R);
            Level.RunFrames(1);
            Console.WriteLine("HUD after R: " + string.Join(" | ", GUI.Labels.Select(label => label.text).Distinct()));

            foreach (AudioPlay play in player.itemAudio.played)
            {
                Console.WriteLine("Clip played on the player's item audio: " + play.clip.name + " at volume " + play.volume.ToString("F2") + ", t=" + play.time.ToString("F2") + " s");
            }
            network.Shutdown();
        }
    }
}
