using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using CompanyPistol.Example;
using LethalLib.Modules;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace CompanyPistol.Tests
{
    public class LoadTests : LevelTest
    {
        // J1: the chainloader loads the plugin, its config is written, the bundle is read and the
        // pistol is registered.
        [Fact]
        public void ChainloaderLoadsThePluginAndRegistersThePistol()
        {
            Class1.PluginForThePistol plugin = Class1.PluginForThePistol.instance;
            Assert.NotNull(plugin);
            Assert.Same(plugin, Chainloader.PluginInfos["CompanyPistol"].Instance);
            string config = File.ReadAllText(Path.Combine(ConfigFolder, "CompanyPistol.cfg"));
            foreach (string key in new[] { "EquipSoundVolume = 0.3", "DrawSoundVolume = 1", "AnimPosX = 0", "AnimPosY", "AnimPosZ", "AnimRotX", "AnimRotY", "AnimRotZ" })
            {
                Assert.Contains(key, config);
            }
            Assert.Equal(2.5f, plugin.Reload.length);
            Assert.NotNull(plugin.SoundObjectBush.spawnPrefab.GetComponent<AudioSource>());
            Assert.NotNull(plugin.HitEffectPrefab.GetComponent<ParticleSystem>());

            Items.ShopItem shopItem = Assert.Single(Items.shopItems);
            Assert.Equal(60, shopItem.price);
            GrabbableObject script = shopItem.item.spawnPrefab.GetComponent<GrabbableObject>();
            Assert.Same(shopItem.item, script.itemProperties);
            Assert.Contains(shopItem.item.spawnPrefab, NetworkPrefabs.networkPrefabs);
        }

        // J1: a value edited in the .cfg is read on the next load.
        [Fact]
        public void AnEditedConfigValueIsReadOnTheNextLoad()
        {
            string path = Path.Combine(ConfigFolder, "CompanyPistol.cfg");
            File.WriteAllText(path, File.ReadAllText(path).Replace("EquipSoundVolume = 0.3", "EquipSoundVolume = 0.7"));
            Level.LoadMod(ConfigFolder);
            Assert.Equal(0.7f, Class1.PluginForThePistol.instance.EquipSoundVolume.Value);
        }

        // J1: a pistol whose static instance was lost finds the plugin again through PluginInfos.
        [Fact]
        public void APistolFindsTheLostPluginThroughPluginInfos()
        {
            Class1.PluginForThePistol loaded = Class1.PluginForThePistol.instance;
            Class1.PluginForThePistol.instance = null;
            Level.BuyPistol(Vector3.zero);
            Level.RunFrames(1);
            Assert.Same(loaded, Class1.PluginForThePistol.instance);
        }

        // Without the bundle beside the dll, the plugin logs an error and registers nothing.
        [Fact]
        public void AMissingBundleStopsTheLoad()
        {
            string bundle = Path.Combine(System.AppContext.BaseDirectory, "companypistol");
            string moved = bundle + ".moved";
            File.Move(bundle, moved);
            try
            {
                Level.LoadMod(ConfigFolder);
            }
            finally
            {
                File.Move(moved, bundle);
            }
            Assert.NotNull(Class1.PluginForThePistol.instance);
            Assert.Empty(Items.shopItems);
        }
    }
}
