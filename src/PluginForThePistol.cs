/*
 * Everything happens in Awake, which BepInEx calls once. The static instance is set first and the
 * eight Config.Bind calls follow, and only then is the bundle opened. So a missing bundle leaves
 * the config bound and instance non-null, but nothing loaded or registered. The other public
 * fields are filled from the bundle by asset name and are read from outside through instance.
 * PistolScript is attached to the pistol's spawnPrefab before that prefab is handed to LethalLib,
 * so every copy spawned from it carries the script.
 */
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using CompanyPistol.Scripts;
using LethalLib.Modules;
using UnityEngine;

namespace Class1
{
    /// <summary>
    /// Starts the mod: binds the config entries PistolScript reads, loads the asset bundle beside
    /// the dll and registers the pistol as a network prefab and a shop item.
    /// </summary>
    [BepInPlugin(ModGuid, "Company Pistol", "1.0.0")]
    [BepInDependency("evaisa.lethallib")]
    public class PluginForThePistol : BaseUnityPlugin
    {
        /// <summary>
        /// ModGuid is used as the BepInPlugin GUID. BundleFileName must match the bundle file's
        /// name exactly, since it is joined straight onto the dll's folder.
        /// </summary>
        const string ModGuid = "CompanyPistol";
        const string BundleFileName = "companypistol";
        const int PistolPrice = 60;

        /// <summary>
        /// Null until Awake runs; the example host checks it to tell whether the plugin loaded.
        /// </summary>
        public static PluginForThePistol instance;

        public ConfigEntry<float> EquipSoundVolume;
        public ConfigEntry<float> DrawSoundVolume;
        public ConfigEntry<float> AnimPosX;
        public ConfigEntry<float> AnimPosY;
        public ConfigEntry<float> AnimPosZ;
        public ConfigEntry<float> AnimRotX;
        public ConfigEntry<float> AnimRotY;
        public ConfigEntry<float> AnimRotZ;

        /// <summary>
        /// Each stays null when the bundle has no asset of that name and type, since LoadAsset
        /// returns null rather than throwing.
        /// </summary>
        public Item SoundObjectRock;
        public Item SoundObjectMetal;
        public Item SoundObjectGravel;
        public Item SoundObjectWater;
        public Item SoundObjectWood;
        public Item SoundObjectUntagged;
        public Item SoundObjectGrass;
        public Item SoundObjectSnow;
        public Item SoundObjectBush;
        public Item SoundObjectReload;
        public AudioClip Shoot;
        public AudioClip Reload;
        public GameObject HitEffectPrefab;

        void Awake()
        {
            instance = this;
            // The defaults match PistolScript's fallbacks when an entry is missing.
            EquipSoundVolume = Config.Bind("Sound", "EquipSoundVolume", 0.3f, "Volume of the grab sound when the pistol is equipped after a pocket. 0 turns it off.");
            DrawSoundVolume = Config.Bind("Sound", "DrawSoundVolume", 1f, "Volume of the draw sound when the pistol reappears after a ladder or vehicle. 0 turns it off.");
            AnimPosX = Config.Bind("Viewmodel", "AnimPosX", 0f, "Offset of the animated model, in metres. F8 tunes it in game.");
            AnimPosY = Config.Bind("Viewmodel", "AnimPosY", 0f, "Offset of the animated model, in metres. F8 tunes it in game.");
            AnimPosZ = Config.Bind("Viewmodel", "AnimPosZ", 0f, "Offset of the animated model, in metres. F8 tunes it in game.");
            AnimRotX = Config.Bind("Viewmodel", "AnimRotX", 0f, "Rotation of the animated model, in degrees. F8 tunes it in game.");
            AnimRotY = Config.Bind("Viewmodel", "AnimRotY", 0f, "Rotation of the animated model, in degrees. F8 tunes it in game.");
            AnimRotZ = Config.Bind("Viewmodel", "AnimRotZ", 0f, "Rotation of the animated model, in degrees. F8 tunes it in game.");

            // Info.Location is the plugin dll's path, so the bundle is looked for beside it: a dll
            // at plugins/A/B.dll gives plugins/A/companypistol.
            string bundlePath = Path.Combine(Path.GetDirectoryName(Info.Location), BundleFileName);
            AssetBundle bundle = AssetBundle.LoadFromFile(bundlePath);
            if (bundle == null)
            {
                Logger.LogError("[CompanyPistol] The asset bundle was not found at " + bundlePath + "; the pistol is not loaded.");
                return;
            }

            Item pistol = bundle.LoadAsset<Item>("Pistol");
            PistolScript script = pistol.spawnPrefab.AddComponent<PistolScript>();
            // Set on the prefab itself, itemProperties is carried into each spawned copy and links
            // the script to the Item it belongs to.
            script.itemProperties = pistol;

            SoundObjectRock = bundle.LoadAsset<Item>("SoundObjectRock");
            SoundObjectMetal = bundle.LoadAsset<Item>("SoundObjectMetal");
            SoundObjectGravel = bundle.LoadAsset<Item>("SoundObjectGravel");
            SoundObjectWater = bundle.LoadAsset<Item>("SoundObjectWater");
            SoundObjectWood = bundle.LoadAsset<Item>("SoundObjectWood");
            SoundObjectUntagged = bundle.LoadAsset<Item>("SoundObjectUntagged");
            SoundObjectGrass = bundle.LoadAsset<Item>("SoundObjectGrass");
            SoundObjectSnow = bundle.LoadAsset<Item>("SoundObjectSnow");
            SoundObjectBush = bundle.LoadAsset<Item>("SoundObjectBush");
            SoundObjectReload = bundle.LoadAsset<Item>("SoundObjectReload");
            Shoot = bundle.LoadAsset<AudioClip>("Shoot");
            Reload = bundle.LoadAsset<AudioClip>("Reload");
            HitEffectPrefab = bundle.LoadAsset<GameObject>("HitEffect");

            // Both LethalLib calls get the same prefab, which already carries PistolScript, so the
            // network copies and the store purchase spawn with it.
            NetworkPrefabs.RegisterNetworkPrefab(pistol.spawnPrefab);
            Items.RegisterShopItem(pistol, PistolPrice);
            Logger.LogInfo("[CompanyPistol] Loaded: " + pistol.itemName + " is in the store for " + PistolPrice + " credits.");
        }
    }
}
