// The game's part around the mod, shared by the example and the tests: BepInEx loading the
// plugin, a small level with players, and the pistol bought from the store.
using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using LethalLib.Modules;
using Unity.Netcode;
using UnityEngine;

namespace CompanyPistol.Example
{
    public static class Level
    {
        public const float FrameSeconds = 0.05f;

        /// <summary>
        /// Starts from an empty scene and loads the plugins of CompanyPistol.dll with their config
        /// in configFolder.
        /// </summary>
        public static void LoadMod(string configFolder)
        {
            EngineHost.ResetScene();
            Chainloader.PluginInfos.Clear();
            Items.shopItems.Clear();
            NetworkPrefabs.networkPrefabs.Clear();
            Class1.PluginForThePistol.instance = null;
            Cursor.lockState = CursorLockMode.None;
            Paths.ConfigPath = configFolder;
            Chainloader.LoadPlugins(Path.Combine(AppContext.BaseDirectory, "CompanyPistol.dll"));
        }

        public static NetworkManager StartNetwork(bool host, int port = 0)
        {
            NetworkManager network = new GameObject("NetworkManager").AddComponent<NetworkManager>();
            network.Port = port;
            if (host)
            {
                network.StartHost();
            }
            else
            {
                network.StartClient();
            }
            return network;
        }

        /// <summary>
        /// The game's managers with these players; the first one is this machine's.
        /// </summary>
        public static RoundManager BuildManagers(params PlayerControllerB[] players)
        {
            new GameObject("GameNetworkManager").AddComponent<GameNetworkManager>().localPlayerController = players[0];
            new GameObject("StartOfRound").AddComponent<StartOfRound>().allPlayerScripts = players;
            return new GameObject("RoundManager").AddComponent<RoundManager>();
        }

        /// <summary>
        /// A player standing at position and facing +z, with a camera at eye height, item holders,
        /// item audio, first-person arms and a body collider.
        /// </summary>
        public static PlayerControllerB BuildPlayer(string name, Vector3 position, ulong clientId)
        {
            GameObject body = AddBox(name, position, new Vector3(1f, 2f, 1f), LayerMask.NameToLayer("Player"));
            body.GetComponent<BoxCollider>().center = new Vector3(0f, 1f, 0f);
            PlayerControllerB player = body.AddComponent<PlayerControllerB>();
            player.isPlayerControlled = true;
            player.actualClientId = clientId;
            player.itemAudio = body.AddComponent<AudioSource>();
            player.gameplayCamera = AddChild("Camera", body.transform, new Vector3(0f, 1.6f, 0f)).AddComponent<Camera>();
            player.localItemHolder = AddChild("LocalItemHolder", player.gameplayCamera.transform, new Vector3(0.3f, -0.3f, 0.5f)).transform;
            player.serverItemHolder = AddChild("ServerItemHolder", body.transform, new Vector3(0.4f, 1.2f, 0.3f)).transform;
            player.thisPlayerModelArms = AddChild("Arms", player.gameplayCamera.transform, Vector3.zero).AddComponent<Renderer>();
            return player;
        }

        public static GameObject AddBox(string name, Vector3 position, Vector3 size, int layer)
        {
            GameObject box = new GameObject(name);
            box.layer = layer;
            box.transform.position = position;
            box.AddComponent<BoxCollider>().size = size;
            return box;
        }

        static GameObject AddChild(string name, Transform parent, Vector3 localPosition)
        {
            GameObject child = new GameObject(name);
            child.transform.SetParent(parent, false);
            child.transform.localPosition = localPosition;
            return child;
        }

        /// <summary>
        /// Spawns the pistol that the plugin registered as a shop item, as a network object when a
        /// session is running.
        /// </summary>
        public static GrabbableObject BuyPistol(Vector3 position)
        {
            Items.ShopItem bought = Items.shopItems.First(shopItem => shopItem.item.itemName == "Company Pistol");
            GameObject pistol = UnityEngine.Object.Instantiate(bought.item.spawnPrefab, position, Quaternion.identity);
            if (NetworkManager.Singleton != null && NetworkManager.Singleton.IsListening)
            {
                pistol.GetComponent<NetworkObject>().Spawn();
            }
            return pistol.GetComponent<GrabbableObject>();
        }

        public static void RunFrames(int count)
        {
            for (int i = 0; i < count; i++)
            {
                EngineHost.RunFrame(FrameSeconds);
            }
        }
    }
}
