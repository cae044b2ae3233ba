using System;
using System.IO;
using System.Linq;
using CompanyPistol.Example;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CompanyPistol.Tests
{
    /// <summary>
    /// Each test starts from an empty scene with the plugin loaded by the chainloader and its config
    /// in a folder of its own.
    /// </summary>
    public abstract class LevelTest : IDisposable
    {
        protected readonly string ConfigFolder = Path.Combine(Path.GetTempPath(), "companypistol-tests", Guid.NewGuid().ToString("N"));
        protected NetworkManager Network;
        protected PlayerControllerB Player;
        protected RoundManager Round;
        protected GrabbableObject Pistol;

        protected LevelTest()
        {
            Level.LoadMod(ConfigFolder);
        }

        /// <summary>
        /// The local player at the origin facing +z with the pistol in hand, offline or as host;
        /// the other players join StartOfRound's list after it.
        /// </summary>
        protected void StartWithPistol(bool host, params PlayerControllerB[] others)
        {
            if (host)
            {
                Network = Level.StartNetwork(true);
            }
            Player = Level.BuildPlayer("Player", Vector3.zero, 0);
            Round = Level.BuildManagers(new[] { Player }.Concat(others).ToArray());
            Pistol = Level.BuyPistol(Vector3.zero);
            Level.RunFrames(1);
            Player.GrabObject(Pistol);
            Cursor.lockState = CursorLockMode.Locked;
            Level.RunFrames(4);
        }

        /// <summary>
        /// One click, then frames past the 0.5 s between shots.
        /// </summary>
        protected void Shoot()
        {
            Player.UseHeldItem();
            Level.RunFrames(11);
        }

        protected static GameObject Box(string name, float z, string tag = "Untagged", int layer = 0)
        {
            GameObject box = Level.AddBox(name, new Vector3(0f, 1f, z), new Vector3(2f, 4f, 0.5f), layer);
            box.tag = tag;
            return box;
        }

        protected static string[] Impacts()
        {
            return UnityEngine.Object.FindObjectsOfType<AudioSource>().Select(source => source.name).Where(name => name.EndsWith("(Clone)") && name != "HitEffect(Clone)").ToArray();
        }

        protected static string Hud()
        {
            return string.Join(" | ", GUI.Labels.Select(label => label.text).Distinct());
        }

        public void Dispose()
        {
            EngineHost.ResetScene();
        }
    }
}
