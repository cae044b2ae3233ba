using BepInEx.Configuration;
using BepInEx.Bootstrap;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using GameNetcodeStuff;
using LethalLib.Modules;
using Unity.Collections;
using UnityEngine.InputSystem;
using Unity.Netcode;
using UnityEngine;

namespace CompanyPistol.Scripts
{
    class PistolScript : PhysicsProp
    {
        /// <summary>
        /// Impact items copied from the plugin by LoadSoundItems; GetImpactItem picks one per
        /// ImpactType, and SpawnImpactLocal instantiates its spawnPrefab at the hit point with the
        /// shot's pitch.
        /// </summary>
        Item RockSound;
        Item MetalSound;
        Item GravelSound;
        Item WaterSound;
        Item WoodSound;
        Item UntaggedSound;
        Item GrassSound;
        Item SnowSound;
        Item BushSound;
        Item ReloadSound;
        /// <summary>
        /// Client-side fire gate. It starts false, so the gun cannot fire before GrabItem sets it;
        /// each shot clears it and WaitForShotDelay sets it back 0.5 s later.
        /// </summary>
        bool canShoot;

        /// <summary>
        /// Both serverAmmo and displayAmmo start at this value, every reload refills them to it,
        /// and the HUD prints it as the second figure ("7 / 11").
        /// </summary>
        const int MagazineSize = 11;
        const float ReloadTiltDegrees = 35f;
        /// <summary>
        /// Reload length used by GetReloadDuration when the plugin has no reload clip.
        /// </summary>
        const float FallbackReloadSeconds = 2.3f;
        /// <summary>
        /// Pause between the last round and the automatic reload. The server adds it to
        /// serverReloadEndTime, and each client waits this long before StartReloadVisuals, so the
        /// two timelines start together.
        /// </summary>
        const float AutoReloadDelay = 0.3f;

        /// <summary>
        /// The nested component that forwards Update and LateUpdate to this pistol; created on
        /// demand by EnsureTiltApplier.
        /// </summary>
        ReloadTiltApplier tiltApplier;
        /// <summary>
        /// Set when the Reload trigger reached an Animator, either at once or later through
        /// SendPendingTrigger; ApplyReloadTilt then does nothing, so the scripted tilt never stacks
        /// on the animation.
        /// </summary>
        bool reloadUsesAnimation;
        /// <summary>
        /// Server-only end of the current reload. Until it passes, ResolveShot drops shots and
        /// HandleReloadRequest refuses a manual reload. It is separate from reloadEndTime, which
        /// only drives the visuals on each machine.
        /// </summary>
        float serverReloadEndTime;

        // Equip/draw sounds
        bool wasPocketedBefore;
        /// <summary>
        /// Set while the gun is held but hidden by a busy state; when it shows again
        /// UpdateHandsAndArms queues pendingDrawSound, which plays once the animated model is
        /// visible.
        /// </summary>
        bool wasHiddenByBusy;
        bool pendingDrawSound;
        /// <summary>
        /// Static, so LogSoundDiagnostics writes at most four reports per session across all
        /// pistols.
        /// </summary>
        static int soundDiagCount;

        // Network messages
        const string ShotMessageName = "CompanyPistol.Shot";
        /// <summary>
        /// Message names are registered by RegisterMessageHandlers; each payload starts with the
        /// pistol's NetworkObjectId so the static handlers can find the instance.
        /// </summary>
        const string FxMessageName = "CompanyPistol.Fx";
        const string DamageMessageName = "CompanyPistol.Damage";
        const string ReloadRequestMessageName = "CompanyPistol.ReloadRequest";
        const string ReloadFxMessageName = "CompanyPistol.ReloadFx";
        /// <summary>
        /// The CustomMessagingManager that already has the handlers. A new network session brings a
        /// new manager instance, which no longer matches, so registration runs again for it.
        /// </summary>
        static CustomMessagingManager registeredMessenger;

        const bool PlayersCanDamagePlayers = true;
        /// <summary>
        /// Health removed from a player per body hit, passed to DamagePlayerFromShot either
        /// directly or inside a damage message.
        /// </summary>
        const int PlayerShotDamage = 8;
        /// <summary>
        /// Keeps the warning in EnsurePluginInstance to a single time per session.
        /// </summary>
        static bool pluginDiagLogged;

        /// <summary>
        /// Sent over the network as an int in the effects message and cast back on arrival, so
        /// sender and receiver must share this order; None means there is no surface effect.
        /// </summary>
        enum ImpactType
        {
            None,
            Rock,
            Metal,
            Gravel,
            Wood,
            Grass,
            Snow,
            Bush,
            Water,
            Untagged
        }

        /// <summary>
        /// Per-shot results beyond the surface and character impacts. BroadcastShotEffects writes
        /// them field by field, bools as ints, and OnFxMessage rebuilds the struct in the same
        /// order.
        /// </summary>
        struct ShotExtras
        {
            public bool hitVehicle;
            public Vector3 vehiclePoint;
            public Quaternion vehicleRotation;
            public int ammoLeft;
            public bool startReload;
            public bool igniteHood;
        }

        // Player body approximation in the player's local space: a cylinder of
        // 0.8 m radius from 0.3 m below to 2.4 m above the player's position.
        const float BodyRadius = 0.8f;
        /// <summary>
        /// Used by IsInsideBody as the vertical limits relative to the player's position.
        /// </summary>
        const float BodyBottom = -0.3f;
        const float BodyTop = 2.4f;
        /// <summary>
        /// Metres the client-reported camera position may differ from the server's view of that
        /// camera and still be used as the ray origin; beyond that, HandleShotRequest fires from
        /// the server position.
        /// </summary>
        const float MaxOriginDrift = 8f;
        // Shortest gap the server accepts between two shot requests; the client
        // fires at most every 0.5 s, the rest leaves room for network jitter.
        const float MinServerShotInterval = 0.25f;

        /// <summary>
        /// Reflection flags for game members that may be private, public or inherited as instance
        /// members.
        /// </summary>
        const BindingFlags AnyInstance = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
        /// <summary>
        /// Static "already logged" flags so each reflection dump appears once per session.
        /// </summary>
        static bool cruiserApiLogged;

        // RadMech behaviour states: 0 dormant, 1 active
        const int RadMechInactiveState = 0;
        const int RadMechActiveState = 1;

        // Cruiser health: our own shots are counted so the car dies after twelve of them.
        const int ShotsToExplodeCruiser = 12;
        /// <summary>
        /// With twelve shots to explode, the hood starts burning from shot 12 - 5 = 7 and burns
        /// through shot 11; shot 12 destroys the car instead.
        /// </summary>
        const int HoodFireShotsRemaining = 5;
        /// <summary>
        /// Used as the starting health when carHP cannot be read (ReadIntField gives int.MinValue)
        /// or is not positive.
        /// </summary>
        const int FallbackCruiserHp = 50;

        /// <summary>
        /// Shot counts keyed by the VehicleController's instance ID. Being static, the counts are
        /// shared by every pistol on this machine; DamageCruiser removes the entry when it destroys
        /// the car.
        /// </summary>
        static readonly Dictionary<int, int> cruiserShots = new Dictionary<int, int>();
        /// <summary>
        /// Health seen on the first hit, kept so that every later shot does the same twelfth.
        /// </summary>
        static readonly Dictionary<int, int> cruiserMaxHp = new Dictionary<int, int>();
        /// <summary>
        /// Bool fields on PlayerControllerB that hide the gun and block input while any is true;
        /// names missing from the game are skipped when busyFields is built.
        /// </summary>
        static readonly string[] BusyFlagNames =
        {
            "inVehicleAnimation", "inSpecialInteractAnimation", "isClimbingLadder", "isSittingInVehicle", "inShockingMinigame"
        };
        static bool hoodFireApiLogged;
        /// <summary>
        /// Cruisers already set alight on this machine, so repeated hood shots start the fire only
        /// once; IgniteHood takes an ID back out when nothing could be lit.
        /// </summary>
        static readonly HashSet<int> ignitedCruisers = new HashSet<int>();
        static bool radMechApiLogged;

        /// <summary>
        /// Cached Animator, valid only while gunAnimatorSearched is true; showing or hiding the
        /// animated model clears both so the next lookup searches again.
        /// </summary>
        Animator gunAnimator;
        bool gunAnimatorSearched;
        /// <summary>
        /// Null until FindModels or FindHands sets it; FindHands only searches while it is null,
        /// and with an animated model the list comes from the live instance instead.
        /// </summary>
        Renderer[] handRenderers;
        /// <summary>
        /// The local player's first-person arms, read by reflection once and disabled while this
        /// gun is in hand; vanillaArmsHidden records that this script disabled them, so
        /// RestoreVanillaArms only turns back on what it turned off.
        /// </summary>
        Renderer vanillaArms;
        bool vanillaArmsSearched;
        bool vanillaArmsHidden;
        /// <summary>
        /// A trigger asked for while the Animator was inactive, with the time it was asked;
        /// SendPendingTrigger sends it if the Animator becomes active within one second, and drops
        /// it otherwise.
        /// </summary>
        string pendingTrigger;
        float pendingTriggerTime;
        /// <summary>
        /// Caps WarnAnim at eight warnings per pistol.
        /// </summary>
        int animWarnings;

        // Animated model template (in the prefab, with the Animator) and its live instance
        Transform animatedTemplate;
        /// <summary>
        /// The live clone of animatedTemplate, or null while no animated model is shown.
        /// </summary>
        Transform animatedRoot;
        bool modelsSearched;
        /// <summary>
        /// Whether UpdateModelVisibility has switched off the static renderers, so they are
        /// switched back on only once when no longer needed.
        /// </summary>
        bool staticHidden;
        /// <summary>
        /// Every renderer outside the animated template except particle renderers, filled by
        /// FindModels.
        /// </summary>
        Renderer[] staticRenderers = new Renderer[0];
        Renderer[] animatedRenderers = new Renderer[0];
        /// <summary>
        /// Each animated renderer's enabled state at instantiation; RestoreAnimatedRenderers turns
        /// back on only the ones that started on.
        /// </summary>
        bool[] animatedRendererOn = new bool[0];
        /// <summary>
        /// Static reflection caches for the player's item holder transforms, looked up once per
        /// session by IsInPlayersHand.
        /// </summary>
        static FieldInfo localHolderField;
        static FieldInfo serverHolderField;
        static bool holderFieldsSearched;
        /// <summary>
        /// Null until the first IsLocalPlayerBusy call builds it; empty if none of the flag names
        /// exist.
        /// </summary>
        static FieldInfo[] busyFields;

        /// <summary>
        /// Animator state watch for WatchAnimatorStuck; watchedNormalizedTime starts at -1 so the
        /// first sample always counts as progress.
        /// </summary>
        int defaultStateHash;
        int watchedStateHash;
        float watchedStateSince;
        float watchedNormalizedTime = -1f;
        float watchedNormalizedSince;

        /// <summary>
        /// Time the gun became "mine" (held in hand, not busy), or -1 while it is not;
        /// PickupShowDelay is measured from it.
        /// </summary>
        float mineSince = -1f;
        /// <summary>
        /// -1 not yet known, 0 no "Draw" trigger, 1 has one; cached by PickupShowDelay.
        /// </summary>
        int hasDrawTrigger = -1;
        const float PickupShowDelayNoDraw = 0.25f;
        const float PickupShowDelayWithDraw = 0.1f;
        /// <summary>
        /// The template's local pose; ApplyAnimatedOffsets adds the config offsets on top of it.
        /// </summary>
        Quaternion animBaseRot = Quaternion.identity;
        Vector3 animBasePos;
        static bool placementLogged;

        // Live tuning of the animated model (F8 toggles, saves on exit)
        static Vector3 tunePos;
        static Vector3 tuneRot;
        /// <summary>
        /// While true, ShowAnimatedModel keeps the edited offsets instead of reloading them from
        /// config, so unsaved tuning survives a rebuild of the model.
        /// </summary>
        bool tuning;
        /// <summary>
        /// Cached by GetSparkMaterial after the first successful search.
        /// </summary>
        Material sparkMaterial;

        bool isReloading
        {
            // reloadEndTime starts at -100, so a new pistol is not reloading.
            get { return Time.time < reloadEndTime; }
        }

        public override void GrabItem()
        {
            // A grab resets canShoot, so a gun dropped during the 0.5 s shot delay fires again at
            // once when picked up.
            base.GrabItem();
            EnsurePluginInstance();
            canShoot = true;
            // A pick-up is a first grab, whatever a previous holder did with the gun.
            wasPocketedBefore = false;
            // The impact items are refreshed and the per-frame helper added here as well as at
            // spawn, since visibility, reload and tuning all run from that helper.
            LoadSoundItems();
            EnsureTiltApplier();
        }

        static float GetDrawSoundVolume()
        {
            // Config volume for the draw sound, or full volume when the plugin or its entry is
            // missing.
            var plugin = Class1.PluginForThePistol.instance;
            return (plugin != null && plugin.DrawSoundVolume != null) ? plugin.DrawSoundVolume.Value : 1f;
        }

        void PlayGrabSound(float volume)
        {
            // Plays only on the machine of the player holding the gun, through that player's item
            // audio; a volume of 0 or less plays nothing, so a config value of 0 turns the sound
            // off.
            var local = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
            if (volume <= 0f || local == null || playerHeldBy != local || itemProperties == null) return;
            AudioClip clip = itemProperties.grabSFX;
            if (clip != null && local.itemAudio != null) local.itemAudio.PlayOneShot(clip, volume);
        }

        public override void PocketItem()
        {
            // Marks the next EquipItem as taking the gun back out of a pocket.
            base.PocketItem();
            wasPocketedBefore = true;
        }

        public override void EquipItem()
        {
            base.EquipItem();
            // A fresh grab clears the flag in GrabItem, so the equip sound plays only when
            // switching back to a pocketed gun; 0.3 is the volume when the config entry is
            // missing.
            if (!wasPocketedBefore) return;
            wasPocketedBefore = false;
            var plugin = Class1.PluginForThePistol.instance;
            PlayGrabSound(plugin != null && plugin.EquipSoundVolume != null ? plugin.EquipSoundVolume.Value : 0.3f);
        }

        void LoadSoundItems()
        {
            // Returns without touching the fields while the plugin instance is missing;
            // SpawnImpactLocal calls this again when RockSound is still null.
            var plugin = Class1.PluginForThePistol.instance;
            if (plugin == null) return;
            RockSound = plugin.SoundObjectRock;
            MetalSound = plugin.SoundObjectMetal;
            GravelSound = plugin.SoundObjectGravel;
            WaterSound = plugin.SoundObjectWater;
            WoodSound = plugin.SoundObjectWood;
            UntaggedSound = plugin.SoundObjectUntagged;
            GrassSound = plugin.SoundObjectGrass;
            SnowSound = plugin.SoundObjectSnow;
            BushSound = plugin.SoundObjectBush;
            ReloadSound = plugin.SoundObjectReload;
        }

        public override void ItemActivate(bool used, bool buttonDown = true)
        {
            base.ItemActivate(used, buttonDown);
            EnsurePluginInstance();

            // Only a press counts, not the release; isReloading is the local visual reload, the
            // server checks its own.
            if (!buttonDown || !canShoot || playerHeldBy == null || isReloading)
            {
                return;
            }

            // Clearing canShoot before starting the 0.5 s coroutine limits this client to two
            // shots per second; the server allows down to 0.25 s to absorb jitter.
            canShoot = false;
            StartCoroutine(WaitForShotDelay());
            // Feedback plays on any machine where ItemActivate runs, before the holder check, with
            // ClaimShotFeedback preventing a second copy when the server's effect message arrives.
            PlayShotFeedbackOnce();

            var local = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
            // Only the holding client goes on to predict ammo and send the request; with no local
            // player the shot is still resolved.
            if (local != null && playerHeldBy != local)
            {
                return;
            }

            // A prediction for the HUD, clamped at 0; the ammoLeft the server sends back
            // overwrites it.
            displayAmmo = Mathf.Max(0, displayAmmo - 1);
            Vector3 localOrigin = playerHeldBy.gameplayCamera.transform.position;
            Vector3 localDirection = playerHeldBy.gameplayCamera.transform.forward.normalized;

            if (NetworkManager.Singleton != null && NetworkManager.Singleton.IsListening)
            {
                // Multiplayer: the server resolves the shot, spawns server-only effects
                // (AI reactions, turret berserk) and broadcasts the visuals to everyone.
                SendShotRequest(localOrigin, localDirection);
            }
            else
            {
                // No network: resolved at once as client 0, which GetPlayer maps to the first
                // player slot.
                ResolveShot(0, localOrigin, localDirection);
            }
        }

        bool ClaimShotFeedback()
        {
            // At most one claim per 0.4 s. Example: ItemActivate plays the shot at t = 5.00 and
            // the server's effects arrive at 5.15; 0.15 < 0.4 so the effects do not play the
            // gunshot again. Real shots are at least 0.5 s apart, so none of them is suppressed.
            if (Time.time - lastShotFeedbackTime < 0.4f)
            {
                return false;
            }
            lastShotFeedbackTime = Time.time;
            return true;
        }

        void PlayShotFeedbackOnce()
        {
            if (ClaimShotFeedback())
            {
                PlayLocalMuzzleAndGunshot();
            }
        }

        void LogSoundDiagnostics()
        {
            // The first four shots in the session log the clip, audio source and listener state.
            if (soundDiagCount >= 4) return;
            soundDiagCount++;
            var plugin = Class1.PluginForThePistol.instance;
            AudioSource held = playerHeldBy != null ? playerHeldBy.itemAudio : null;
            Debug.Log("[CompanyPistol] Shot sound check: plugin=" + (plugin != null)
                + ", Shoot clip=" + (plugin != null && plugin.Shoot != null ? plugin.Shoot.name + " (" + plugin.Shoot.length.ToString("F2") + "s, loadState " + plugin.Shoot.loadState + ")" : "NULL")
                + ", Reload clip=" + (plugin != null && plugin.Reload != null ? plugin.Reload.name : "NULL")
                + ", itemAudio=" + (held != null
                    ? "ok active=" + held.isActiveAndEnabled + " mute=" + held.mute + " volume=" + held.volume.ToString("F2")
                      + " mixer=" + (held.outputAudioMixerGroup != null ? held.outputAudioMixerGroup.name : "none")
                    : "NULL")
                + ", AudioListener.volume=" + AudioListener.volume.ToString("F2")
                + ", AudioListener.pause=" + AudioListener.pause);
        }

        void PlayLocalMuzzleAndGunshot()
        {
            LogSoundDiagnostics();
            // Plays through the holder's item audio; without a holder or plugin only the flash and
            // the Fire trigger run, and TriggerGunAnimation does nothing unless the local player
            // holds the gun.
            if (playerHeldBy != null && playerHeldBy.itemAudio != null && Class1.PluginForThePistol.instance != null)
            {
                playerHeldBy.itemAudio.PlayOneShot(Class1.PluginForThePistol.instance.Shoot);
            }
            PlayMuzzleFlash();
            TriggerGunAnimation("Fire");
        }

        public override void Start()
        {
            base.Start();
            // FindModels deactivates the animated template before it is ever seen, so only the
            // static model shows until a local holder triggers the swap.
            EnsurePluginInstance();
            FindModels();
        }

        static void EnsurePluginInstance()
        {
            // Recovers the static plugin instance when it is null: first from BepInEx's
            // Chainloader plugin list by exact type, then with FindObjectOfType, and stores
            // whatever is found.
            if (Class1.PluginForThePistol.instance != null)
            {
                return;
            }

            Class1.PluginForThePistol recovered = null;
            var scanned = "";
            try
            {
                foreach (var entry in Chainloader.PluginInfos)
                {
                    var info = entry.Value;
                    if (info == null || info.Instance == null) continue;
                    var instanceType = info.Instance.GetType();
                    // A plugin whose type has this name but is not the same Type comes from
                    // another loaded assembly; the note records its path so the warning shows both
                    // copies.
                    if (instanceType.Name == "PluginForThePistol")
                        scanned += "[" + entry.Key + " type from " + instanceType.Assembly.Location + " same type=" + (instanceType == typeof(Class1.PluginForThePistol)) + "] ";
                    if (info.Instance is Class1.PluginForThePistol)
                    {
                        recovered = (Class1.PluginForThePistol)info.Instance;
                    }
                }
            }
            catch (Exception scanEx)
            {
                scanned += "chainloader lookup failed: " + scanEx.Message + " ";
            }
            // Fallback when the plugin list gave no instance or could not be read.
            if (recovered == null)
            {
                recovered = UnityEngine.Object.FindObjectOfType<Class1.PluginForThePistol>();
            }
            if (recovered != null)
            {
                Class1.PluginForThePistol.instance = recovered;
            }

            // The diagnosis runs once per session, whether or not the instance was recovered, and
            // lists every loaded assembly whose name contains "CompanyPistol" with its version and
            // path.
            if (!pluginDiagLogged)
            {
                pluginDiagLogged = true;
                var loaded = new StringBuilder();
                foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    if (asm.GetName().Name.IndexOf("CompanyPistol", StringComparison.OrdinalIgnoreCase) < 0)
                    {
                        continue;
                    }
                    string location;
                    // Location can throw for some assemblies, so a failure reads as "?" instead of
                    // aborting the report.
                    try { location = asm.Location; } catch { location = "?"; }
                    loaded.Append(asm.GetName().Name).Append(" ").Append(asm.GetName().Version).Append(" @ ").Append(location).Append("; ");
                }
                Debug.LogWarning("[CompanyPistol] PluginForThePistol.instance was null. Recovered="
                    + (recovered != null) + ". " + scanned + "Loaded CompanyPistol assemblies: " + loaded);
            }
        }

        public override void OnNetworkSpawn()
        {
            base.OnNetworkSpawn();
            EnsurePluginInstance();
            // Safe to call for every pistol; RegisterMessageHandlers returns at once when this
            // manager already has the handlers.
            RegisterMessageHandlers();
            EnsureTiltApplier();
        }

        static void RegisterMessageHandlers()
        {
            NetworkManager manager = NetworkManager.Singleton;
            // No manager or messaging yet means nothing to register now; the send paths try again
            // later.
            if (manager == null || manager.CustomMessagingManager == null || registeredMessenger == manager.CustomMessagingManager)
            {
                return;
            }

            // The handlers are static, so one registration serves every pistol; each handler finds
            // its pistol from the ID in the payload.
            manager.CustomMessagingManager.RegisterNamedMessageHandler(ShotMessageName, OnShotMessage);
            manager.CustomMessagingManager.RegisterNamedMessageHandler(FxMessageName, OnFxMessage);
            manager.CustomMessagingManager.RegisterNamedMessageHandler(DamageMessageName, OnDamageMessage);
            manager.CustomMessagingManager.RegisterNamedMessageHandler(ReloadRequestMessageName, OnReloadRequestMessage);
            manager.CustomMessagingManager.RegisterNamedMessageHandler(ReloadFxMessageName, OnReloadFxMessage);
            registeredMessenger = manager.CustomMessagingManager;
            Debug.Log("[CompanyPistol] Network message handlers registered.");
        }

        static PistolScript FindPistol(ulong networkObjectId)
        {
            NetworkManager manager = NetworkManager.Singleton;
            // Null for an unknown or despawned ID, for example when the pistol despawned before a
            // message for it arrived.
            if (manager == null || manager.SpawnManager == null)
            {
                return null;
            }

            NetworkObject networkObject;
            if (!manager.SpawnManager.SpawnedObjects.TryGetValue(networkObjectId, out networkObject) || networkObject == null)
            {
                return null;
            }

            return networkObject.GetComponent<PistolScript>();
        }

        void SendShotRequest(Vector3 origin, Vector3 direction)
        {
            NetworkManager manager = NetworkManager.Singleton;
            // The host resolves its own shot directly as client 0 instead of messaging itself.
            if (manager.IsServer)
            {
                HandleShotRequest(0, origin, direction);
                return;
            }

            RegisterMessageHandlers();
            ulong pistolId = NetworkObjectId;
            // 8 bytes of ID plus two 12-byte vectors, 32 in all, fit the 64-byte buffer; the write
            // order must match the reads in OnShotMessage. Client ID 0 is the server.
            using (FastBufferWriter writer = new FastBufferWriter(64, Allocator.Temp))
            {
                writer.WriteValueSafe(pistolId);
                writer.WriteValueSafe(origin);
                writer.WriteValueSafe(direction);
                manager.CustomMessagingManager.SendNamedMessage(ShotMessageName, 0, writer, NetworkDelivery.Reliable);
            }
        }

        static void OnShotMessage(ulong senderClientId, FastBufferReader reader)
        {
            ulong pistolId;
            // The shooter is the sender ID given by the transport, not a value in the payload;
            // HandleShotRequest then checks that this client really holds the pistol.
            reader.ReadValueSafe(out pistolId);
            Vector3 origin;
            reader.ReadValueSafe(out origin);
            Vector3 direction;
            reader.ReadValueSafe(out direction);

            PistolScript pistol = FindPistol(pistolId);
            if (pistol == null)
            {
                Debug.LogWarning("[CompanyPistol] Shot request from client " + senderClientId + " for unknown pistol object " + pistolId + ".");
                return;
            }

            pistol.HandleShotRequest(senderClientId, origin, direction);
        }

        void BroadcastShotEffects(ulong shooterId, Vector3 shooterPosition, Vector3 impactPoint, Quaternion impactRotation, int impactType, bool hasImpact, bool hitCharacter, Vector3 characterImpactPoint, Quaternion characterImpactRotation, float pitch, ShotExtras extras)
        {
            // The host plays the effects itself first, then sends them to each other client;
            // client 0 is skipped because that is the host.
            PlayShotEffects(shooterId, shooterPosition, impactPoint, impactRotation, impactType, hasImpact, hitCharacter, characterImpactPoint, characterImpactRotation, pitch, extras);

            NetworkManager manager = NetworkManager.Singleton;
            if (manager == null || manager.CustomMessagingManager == null)
            {
                return;
            }

            ulong pistolId = NetworkObjectId;
            // Bools travel as ints, and OnFxMessage compares them with 0 to turn them back into
            // bools.
            int hasImpactValue = hasImpact ? 1 : 0;
            int hitCharacterValue = hitCharacter ? 1 : 0;
            int hitVehicle = extras.hitVehicle ? 1 : 0;
            int startReload = extras.startReload ? 1 : 0;
            int igniteHood = extras.igniteHood ? 1 : 0;
            foreach (ulong clientId in manager.ConnectedClientsIds)
            {
                if (clientId == 0)
                {
                    continue;
                }

                // One writer per client. The payload is 144 bytes (two ulongs, four vectors, three
                // quaternions, seven ints and one float), inside the 256-byte buffer; the order
                // must mirror OnFxMessage exactly.
                using (FastBufferWriter writer = new FastBufferWriter(256, Allocator.Temp))
                {
                    writer.WriteValueSafe(pistolId);
                    writer.WriteValueSafe(shooterId);
                    writer.WriteValueSafe(shooterPosition);
                    writer.WriteValueSafe(impactPoint);
                    writer.WriteValueSafe(impactRotation);
                    writer.WriteValueSafe(impactType);
                    writer.WriteValueSafe(hasImpactValue);
                    writer.WriteValueSafe(hitCharacterValue);
                    writer.WriteValueSafe(characterImpactPoint);
                    writer.WriteValueSafe(characterImpactRotation);
                    writer.WriteValueSafe(pitch);
                    writer.WriteValueSafe(hitVehicle);
                    writer.WriteValueSafe(extras.vehiclePoint);
                    writer.WriteValueSafe(extras.vehicleRotation);
                    writer.WriteValueSafe(extras.ammoLeft);
                    writer.WriteValueSafe(startReload);
                    writer.WriteValueSafe(igniteHood);
                    manager.CustomMessagingManager.SendNamedMessage(FxMessageName, clientId, writer, NetworkDelivery.Reliable);
                }
            }
        }

        static void OnFxMessage(ulong senderClientId, FastBufferReader reader)
        {
            ulong pistolId;
            // Reads every field before looking up the pistol, in exactly the order
            // BroadcastShotEffects wrote them.
            reader.ReadValueSafe(out pistolId);
            ulong shooterId;
            reader.ReadValueSafe(out shooterId);
            Vector3 shooterPosition;
            reader.ReadValueSafe(out shooterPosition);
            Vector3 impactPoint;
            reader.ReadValueSafe(out impactPoint);
            Quaternion impactRotation;
            reader.ReadValueSafe(out impactRotation);
            int impactType;
            reader.ReadValueSafe(out impactType);
            int hasImpact;
            reader.ReadValueSafe(out hasImpact);
            int hitCharacter;
            reader.ReadValueSafe(out hitCharacter);
            Vector3 characterImpactPoint;
            reader.ReadValueSafe(out characterImpactPoint);
            Quaternion characterImpactRotation;
            reader.ReadValueSafe(out characterImpactRotation);
            float pitch;
            reader.ReadValueSafe(out pitch);
            int hitVehicle;
            reader.ReadValueSafe(out hitVehicle);
            Vector3 vehiclePoint;
            reader.ReadValueSafe(out vehiclePoint);
            Quaternion vehicleRotation;
            reader.ReadValueSafe(out vehicleRotation);
            int ammoLeft;
            reader.ReadValueSafe(out ammoLeft);
            int startReload;
            reader.ReadValueSafe(out startReload);
            int igniteHood;
            reader.ReadValueSafe(out igniteHood);

            PistolScript pistol = FindPistol(pistolId);
            if (pistol == null)
            {
                return;
            }

            ShotExtras extras = new ShotExtras { hitVehicle = hitVehicle != 0, vehiclePoint = vehiclePoint, vehicleRotation = vehicleRotation, ammoLeft = ammoLeft, startReload = startReload != 0, igniteHood = igniteHood != 0 };
            pistol.PlayShotEffects(shooterId, shooterPosition, impactPoint, impactRotation, impactType, hasImpact != 0, hitCharacter != 0, characterImpactPoint, characterImpactRotation, pitch, extras);
        }

        // Players get a cylinder check in their own local space.
        static bool IsInsideBody(PlayerControllerB target, Vector3 point)
        {
            // The offset is taken in world axes without rotating it; for an upright cylinder the
            // yaw makes no difference. Example: target at the origin, point (0.5, 1.2, 0.3):
            // radial √0.34 ≈ 0.58 ≤ 0.8 and 1.2 lies within -0.3..2.4, so it is on the body; at
            // height 2.6 it would not be.
            Vector3 local = point - target.transform.position;
            float radial = new Vector2(local.x, local.z).magnitude;
            return radial <= BodyRadius && local.y >= BodyBottom && local.y <= BodyTop;
        }

        bool ResolvePlayerHit(PlayerControllerB shooter, RaycastHit[] sortedHits, float blockDistance, Vector3 direction, ref Vector3 characterImpactPoint, ref Quaternion characterImpactRotation)
        {
            // Walks the distance-sorted hits up to the first blocking surface. The 1 cm tolerance
            // keeps a player whose own collider is the blocker. Triggers, the shooter, and dead or
            // uncontrolled players are skipped. The first valid body hit is damaged and returned,
            // so one shot hurts at most one player.
            foreach (RaycastHit rayHit in sortedHits)
            {
                if (rayHit.distance > blockDistance + 0.01f)
                {
                    break;
                }
                if (rayHit.collider == null || rayHit.collider.isTrigger)
                {
                    continue;
                }
                PlayerControllerB target = rayHit.collider.GetComponentInParent<PlayerControllerB>();
                if (target == null || target == shooter || target.isPlayerDead || !target.isPlayerControlled)
                {
                    continue;
                }
                // Only a point on the body counts as a hit.
                if (!IsInsideBody(target, rayHit.point))
                {
                    Debug.Log("[CompanyPistol] Ignored a hit on '" + rayHit.collider.name + "' of player " + target.actualClientId + ": the point is not on the body.");
                    continue;
                }
                DamagePlayerFromShot(target, PlayerShotDamage);
                characterImpactPoint = rayHit.point;
                characterImpactRotation = GetBloodRotation(rayHit, direction);
                return true;
            }
            return false;
        }

        static void DamagePlayerFromShot(PlayerControllerB target, int damage)
        {
            NetworkManager manager = NetworkManager.Singleton;
            // Damage is applied here when there is no network or when the target is this machine's
            // own player; any other player gets a message sent to its own client.
            bool applyDirectly = manager == null || !manager.IsListening || target.actualClientId == manager.LocalClientId;

            // Damage belongs to the owning client, so remote players get a message.
            if (applyDirectly)
            {
                target.DamagePlayer(damage, true, true, CauseOfDeath.Gunshots);
            }
            else
            {
                // A 16-byte buffer for the single 4-byte damage value.
                using (FastBufferWriter writer = new FastBufferWriter(16, Allocator.Temp))
                {
                    writer.WriteValueSafe(damage);
                    manager.CustomMessagingManager.SendNamedMessage(DamageMessageName, target.actualClientId, writer, NetworkDelivery.Reliable);
                }
            }
        }

        static void OnDamageMessage(ulong senderClientId, FastBufferReader reader)
        {
            int damage;
            // The value is read before the checks; only messages from client 0 (the server) are
            // accepted, and a dead or missing local player takes nothing.
            reader.ReadValueSafe(out damage);
            if (senderClientId != 0)
            {
                return;
            }
            PlayerControllerB local = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
            if (local == null || local.isPlayerDead)
            {
                return;
            }
            local.DamagePlayer(damage, true, true, CauseOfDeath.Gunshots);
        }

        void HandleShotRequest(ulong shooterId, Vector3 clientOrigin, Vector3 direction)
        {
            PlayerControllerB shooter = GetPlayer(shooterId);
            // The requester must be the player currently holding this pistol.
            if (shooter == null || shooter.gameplayCamera == null || playerHeldBy != shooter)
            {
                return;
            }
            // Example: accepted at t = 20.00, the next request at 20.20 is dropped (0.20 < 0.25),
            // and one at 20.50 is resolved.
            if (Time.time - lastServerShotTime < MinServerShotInterval)
            {
                return;
            }
            lastServerShotTime = Time.time;

            Vector3 trueOrigin = shooter.gameplayCamera.transform.position;
            float drift = Vector3.Distance(clientOrigin, trueOrigin);
            // Example: the client reports a position 0.3 m from the server's view of its camera,
            // so the client origin is used; at 9 m the server position is used instead.
            Vector3 origin = drift <= MaxOriginDrift ? clientOrigin : trueOrigin;
            // A near-zero direction (length under 0.01) is replaced with the camera's forward so
            // Raycast never gets a zero vector.
            direction = direction.sqrMagnitude > 0.0001f ? direction.normalized : shooter.gameplayCamera.transform.forward;
            Debug.Log("[CompanyPistol] Shot from client " + shooterId + ": origin drift " + drift.ToString("F2") + "m, using " + (drift <= MaxOriginDrift ? "client" : "server") + " origin.");
            ResolveShot(shooterId, origin, direction);
        }

        void ResolveShot(ulong shooterId, Vector3 origin, Vector3 direction)
        {
            NetworkManager manager = NetworkManager.Singleton;
            // Shots are only decided where the server runs or where there is no network.
            if (manager != null && manager.IsListening && !manager.IsServer)
            {
                Debug.LogError("[CompanyPistol] ResolveShot was called on a client; ignoring.");
                return;
            }
            PlayerControllerB shooter = GetPlayer(shooterId);
            if (shooter == null)
            {
                return;
            }
            // Shots fired before the reload ends cost nothing and change nothing here.
            if (Time.time < serverReloadEndTime)
            {
                return;   // a reload is already scheduled; firing again is not possible yet
            }

            // Example: serverAmmo 1 becomes 0, so startReload is set, serverAmmo refills to 11 at
            // once, and with a 2.5 s reload clip (2.3 s reload) shots are refused until now + 0.3
            // + 2.3 = now + 2.6 s.
            serverAmmo = serverAmmo - 1;
            bool startReload = serverAmmo <= 0;
            if (startReload)
            {
                serverAmmo = MagazineSize;
                serverReloadEndTime = Time.time + AutoReloadDelay + GetReloadDuration();
            }

            // Mouth dogs hear the gunshot.
            AttractMouthDogs(shooter);

            // RaycastAll returns hits in no fixed order; sorting by distance makes every later
            // walk nearest-first and lets blockDistance cut them off.
            RaycastHit[] hits = Physics.RaycastAll(origin, direction, 350f);
            Array.Sort(hits, delegate (RaycastHit a, RaycastHit b) { return a.distance.CompareTo(b.distance); });

            // The impact is the nearest blocking surface, or the farthest soft one
            // when nothing blocks the shot.
            ImpactType anyImpactType = ImpactType.None;
            Vector3 anyPoint = Vector3.zero;
            Quaternion anyRotation = Quaternion.identity;
            bool hasAnyImpact = false;
            float blockDistance = float.PositiveInfinity;
            string blockerInfo = "nothing";
            // Each recognised surface overwrites the impact, and the first blocking one ends the
            // walk; blockDistance stays infinite when nothing blocks, so players and the cruiser
            // behind only bushes can still be hit.
            foreach (RaycastHit rayHit in hits)
            {
                ImpactType impactType;
                bool blocks;
                if (TryGetImpact(rayHit, out impactType, out blocks))
                {
                    anyImpactType = impactType;
                    anyPoint = rayHit.point;
                    anyRotation = rayHit.transform.rotation;
                    hasAnyImpact = true;
                    if (blocks)
                    {
                        blockDistance = rayHit.distance;
                        blockerInfo = "'" + rayHit.transform.name + "' (tag " + rayHit.transform.tag + ", layer " + rayHit.transform.gameObject.layer + ")";
                        break;
                    }
                }
            }

            ShotExtras extras = default(ShotExtras);
            extras.ammoLeft = serverAmmo;
            extras.startReload = startReload;
            // The cruiser is only hit when it lies before the blocker; the damage also decides
            // whether the hood should burn.
            extras.hitVehicle = ResolveVehicleHit(shooter, hits, blockDistance, blockerInfo, direction, out extras.vehiclePoint, out extras.vehicleRotation, out extras.igniteHood);
            WakeRadMechFromShot(hits, blockDistance);

            // Enemies and map hazards are handled on the server only.
            // Players take damage and show a hit effect as well.
            Vector3 characterImpactPoint = Vector3.zero;
            Quaternion characterImpactRotation = Quaternion.identity;
            // The enemy and hazard check uses its own masked raycasts, not the sorted hits; a
            // player hit afterwards overwrites the character impact point.
            bool hitCharacter = ResolveEnemyAndHazardHit(shooter, origin, direction, ref characterImpactPoint, ref characterImpactRotation);
            if (ResolvePlayerHit(shooter, hits, blockDistance, direction, ref characterImpactPoint, ref characterImpactRotation))
            {
                hitCharacter = true;
            }

            if (NetworkManager.Singleton != null && NetworkManager.Singleton.IsListening)
            {
                // The pitch is chosen once here and sent to everyone, so every client hears the
                // impact at the same pitch.
                BroadcastShotEffects(shooterId, shooter.transform.position, anyPoint, anyRotation, (int)anyImpactType, hasAnyImpact,
                    hitCharacter, characterImpactPoint, characterImpactRotation,
                    UnityEngine.Random.Range(0.75f, 1.35f), extras);
            }
            else
            {
                PlayShotEffects(shooterId, shooter.transform.position, anyPoint, anyRotation, (int)anyImpactType, hasAnyImpact,
                    hitCharacter, characterImpactPoint, characterImpactRotation,
                    UnityEngine.Random.Range(0.75f, 1.35f), extras);
            }
        }

        static float GetReloadDuration()
        {
            // Reload length follows the reload sound
            AudioClip clip = Class1.PluginForThePistol.instance != null ? Class1.PluginForThePistol.instance.Reload : null;
            // Example: a 2.0 s clip gives 1.8 s; a 1.2 s clip gives 1.0, raised to 1.3; a 7 s clip
            // is capped at 5.8; with no clip the reload lasts 2.3 s.
            return clip != null ? Mathf.Clamp(clip.length - 0.2f, 1.3f, 5.8f) : FallbackReloadSeconds;
        }

        static Quaternion GetBloodRotation(RaycastHit hit, Vector3 shotDirection)
        {
            // The effect faces along the surface normal; a zero normal falls back to pointing back
            // along the shot.
            Vector3 normal = hit.normal;
            if (normal.sqrMagnitude < 0.0001f)
            {
                normal = -shotDirection;
            }
            return Quaternion.LookRotation(normal.normalized);
        }

        bool ResolveVehicleHit(PlayerControllerB shooter, RaycastHit[] sortedHits, float blockDistance, string blockerInfo, Vector3 direction, out Vector3 hitPoint, out Quaternion hitRotation, out bool igniteHood)
        {
            hitPoint = Vector3.zero;
            hitRotation = Quaternion.identity;
            igniteHood = false;
            // The first hit that belongs to a VehicleController decides; if it lies more than 1 cm
            // beyond the blocker the shot is logged as blocked and the car takes nothing. The
            // tolerance lets the car's own tagged collider be both the blocker and the target.
            foreach (RaycastHit rayHit in sortedHits)
            {
                if (rayHit.transform == null)
                {
                    continue;
                }
                VehicleController vehicle = rayHit.transform.GetComponentInParent<VehicleController>();
                if (vehicle == null)
                {
                    continue;
                }
                if (rayHit.distance > blockDistance + 0.01f)
                {
                    Debug.Log("[CompanyPistol] Shot at the cruiser was blocked by " + blockerInfo + " at " + blockDistance.ToString("F2") + "m (cruiser at " + rayHit.distance.ToString("F2") + "m).");
                    return false;
                }
                igniteHood = DamageCruiser(vehicle, shooter, rayHit.point);
                hitPoint = rayHit.point;
                hitRotation = GetBloodRotation(rayHit, direction);
                return true;
            }
            return false;
        }

        // Returns whether the hood should start burning.
        bool DamageCruiser(VehicleController vehicle, PlayerControllerB shooter, Vector3 hitPoint)
        {
            // Health and the destroyed flag are read by reflection, because the names checked here
            // may not exist in every build of the game.
            Type type = typeof(VehicleController);
            LogCruiserApiOnce(type);

            int beforeHp = ReadIntField(vehicle, "carHP");
            bool usedGameMethod = false;
            int shooterObjectId = shooter.gameObject.GetInstanceID();

            // Count pistol shots on this cruiser, and remember its starting health
            // the first time we see it.
            int vehicleId = vehicle.GetInstanceID();
            int shots;
            // An unseen car reads 0 from TryGetValue, so its first hit counts as shot 1.
            cruiserShots.TryGetValue(vehicleId, out shots);
            shots++;
            cruiserShots[vehicleId] = shots;
            int maxHp;
            if (!cruiserMaxHp.TryGetValue(vehicleId, out maxHp))
            {
                maxHp = beforeHp > 0 ? beforeHp : FallbackCruiserHp;
                cruiserMaxHp[vehicleId] = maxHp;
            }

            // Each shot takes a twelfth of the health; from the twelfth shot on it
            // takes at least all that is left.
            int damage = Mathf.Max(1, maxHp / ShotsToExplodeCruiser);
            bool finalShot = shots >= ShotsToExplodeCruiser;
            if (finalShot)
            {
                // When carHP could not be read (int.MinValue) the final shot deals maxHp instead.
                damage = Mathf.Max(damage, beforeHp > 0 ? beforeHp : maxHp);
            }

            // Use the game's own damage method when it exists
            MethodInfo dealMethod = type.GetMethod("DealPermanentDamage", AnyInstance);
            // BuildArgs fills whatever parameters this method has; an exception from it is logged
            // and the fallback below runs.
            if (dealMethod != null)
            {
                try
                {
                    dealMethod.Invoke(vehicle, BuildArgs(dealMethod, damage, hitPoint));
                    usedGameMethod = true;
                }
                catch (Exception ex)
                {
                    Debug.LogWarning("[CompanyPistol] DealPermanentDamage failed: " + ex.Message);
                }
            }
            if (!usedGameMethod)
            {
                // Fallback: the game's damage RPC, and if carHP reads the same right after, the
                // field is lowered by hand; beforeHp not being int.MinValue proves the field
                // exists.
                vehicle.DealDamageClientRpc(damage, shooterObjectId);

                int afterHp = ReadIntField(vehicle, "carHP");
                // Fall back to a direct decrement if the RPC did not change anything.
                if (beforeHp != int.MinValue && afterHp == beforeHp)
                {
                    WriteIntField(vehicle, "carHP", beforeHp - damage);
                }
            }

            int carHp = ReadIntField(vehicle, "carHP");
            bool carDestroyed = ReadBoolField(vehicle, "carDestroyed");
            Debug.Log("[CompanyPistol] Cruiser hit " + shots + "/" + ShotsToExplodeCruiser
                + ": damage " + damage
                + ", carHP " + beforeHp + " -> " + carHp
                + ", destroyed=" + carDestroyed + ", usedDealPermanentDamage=" + usedGameMethod);

            // Twelve shots, or HP at or below 0 without a destroyed car: clamp HP
            // at 0 and destroy the car.
            bool mustExplode = shots >= ShotsToExplodeCruiser
                || (carHp != int.MinValue && carHp <= 0);
            if (mustExplode && !carDestroyed)
            {
                // Forces 0 when the twelfth shot did not bring HP that low, then forgets the
                // counts so a new car under a reused ID starts fresh.
                if (carHp > 0)
                {
                    WriteIntField(vehicle, "carHP", 0);
                }
                cruiserShots.Remove(vehicleId);
                cruiserMaxHp.Remove(vehicleId);
                // Only a parameterless DestroyCar is looked up, so it can be invoked with no
                // arguments.
                MethodInfo destroyMethod = type.GetMethod("DestroyCar", AnyInstance, null, Type.EmptyTypes, null);
                if (destroyMethod != null)
                {
                    try
                    {
                        destroyMethod.Invoke(vehicle, null);
                    }
                    catch (Exception ex)
                    {
                        Debug.LogWarning("[CompanyPistol] DestroyCar failed: " + ex.Message);
                    }
                }
                else
                {
                    Debug.LogWarning("[CompanyPistol] Cruiser is at 0 HP but no parameterless DestroyCar() method was found.");
                }
            }

            // The hood burns over the last five shots before the car explodes.
            return !mustExplode && shots >= ShotsToExplodeCruiser - HoodFireShotsRemaining;
        }

        // Matching method parameters are filled in from what is known here.
        static object[] BuildArgs(MethodInfo method, int damage, Vector3 hitPoint)
        {
            // The first int parameter gets the damage, every Vector3 gets the hit point, others
            // get their declared default, or zero or null. Example: (int, Vector3, bool) becomes
            // [damage, hitPoint, false].
            ParameterInfo[] parameters = method.GetParameters();
            object[] args = new object[parameters.Length];
            for (int i = 0; i < parameters.Length; i++)
            {
                Type type = parameters[i].ParameterType;
                if (i == 0 && type == typeof(int))
                {
                    args[i] = damage;
                }
                else if (type == typeof(Vector3))
                {
                    args[i] = hitPoint;
                }
                else if (parameters[i].HasDefaultValue)
                {
                    args[i] = parameters[i].DefaultValue;
                }
                else
                {
                    args[i] = type.IsValueType ? Activator.CreateInstance(type) : null;
                }
            }
            return args;
        }

        static int ReadIntField(object target, string name)
        {
            // int.MinValue marks a missing field or one that is not an int; callers test for it
            // before using the value.
            FieldInfo field = target.GetType().GetField(name, AnyInstance);
            if (field != null && field.FieldType == typeof(int))
            {
                return (int)field.GetValue(target);
            }
            return int.MinValue;
        }

        static void WriteIntField(object target, string name, int value)
        {
            // Does nothing when the field is missing or not an int.
            FieldInfo field = target.GetType().GetField(name, AnyInstance);
            if (field != null && field.FieldType == typeof(int))
            {
                field.SetValue(target, value);
            }
        }

        static bool ReadBoolField(object target, string name)
        {
            // A missing field, or one that is not a bool, reads as false.
            FieldInfo field = target.GetType().GetField(name, AnyInstance);
            return field != null && field.FieldType == typeof(bool) && (bool)field.GetValue(target);
        }

        // Writes out every member that looks health related, once per session.
        // The log shows which of these names actually exist in this game build.
        static void LogCruiserApiOnce(Type type)
        {
            // Logs once per session the declared members whose lowercase names contain damage,
            // destroy, hp, health, explo, fire or dead.
            if (cruiserApiLogged)
            {
                return;
            }
            cruiserApiLogged = true;

            StringBuilder text = new StringBuilder();
            text.Append("[CompanyPistol] VehicleController members: ");
            foreach (MemberInfo member in type.GetMembers(BindingFlags.DeclaredOnly | AnyInstance))
            {
                string lower = member.Name.ToLowerInvariant();
                bool interesting = lower.Contains("damage") || lower.Contains("destroy") || lower.Contains("hp")
                    || lower.Contains("health") || lower.Contains("explo") || lower.Contains("fire") || lower.Contains("dead");
                if (interesting)
                {
                    text.Append(member.MemberType).Append(' ').Append(member.Name).Append("; ");
                }
            }
            Debug.Log(text.ToString());
        }

        // Bees and their hive get no hit effect.
        static bool IsBeeTarget(EnemyAI enemy, Transform hitTransform)
        {
            // A bee target is found by enemy type, by a bee component above the hit transform, or
            // by a root object name containing "locust", "bee" or "hive" in any case; such targets
            // still react to the shot but show no hit effect.
            if (enemy is RedLocustBees || enemy is DocileLocustBeesAI)
            {
                return true;
            }
            if (hitTransform != null)
            {
                if (hitTransform.GetComponentInParent<RedLocustBees>() != null
                    || hitTransform.GetComponentInParent<DocileLocustBeesAI>() != null)
                {
                    return true;
                }
                string rootName = hitTransform.root.name.ToLowerInvariant();
                if (rootName.Contains("locust") || rootName.Contains("bee") || rootName.Contains("hive"))
                {
                    return true;
                }
            }
            return false;
        }

        void AttractMouthDogs(PlayerControllerB shooter)
        {
            // Every living MouthDogAI hears a noise at the shooter's position. Example: a dog 10 m
            // away gets 20 as the second argument; one 0.3 m away gets 0.6, raised to 1.
            if (RoundManager.Instance == null || RoundManager.Instance.SpawnedEnemies == null)
            {
                return;
            }
            Vector3 shooterPosition = shooter.transform.position;
            foreach (EnemyAI enemyAi in RoundManager.Instance.SpawnedEnemies)
            {
                MouthDogAI mouthDog = enemyAi as MouthDogAI;
                if (mouthDog == null || mouthDog.isEnemyDead)
                {
                    continue;
                }
                float distance = Vector3.Distance(mouthDog.transform.position, shooterPosition);
                mouthDog.DetectNoise(shooterPosition, Mathf.Max(1f, distance * 2f));
            }
        }

        bool TryGetImpact(RaycastHit rayHit, out ImpactType impactType, out bool blocksPlayer)
        {
            // Maps the hit object's tag to an ImpactType and says whether the surface stops the
            // shot. Unknown tags return false: no effect and no blocking, so the ray passes
            // through. Only bushes do not block. Tags are tested before the layer 10 check, so a
            // tagged surface on that layer keeps its tag's type.
            impactType = ImpactType.None;
            blocksPlayer = false;

            if (rayHit.transform == null)
            {
                return false;
            }

            GameObject hitObject = rayHit.transform.gameObject;
            string tag = hitObject.tag;

            if (tag == "Concrete" || tag == "Rock")
            {
                impactType = ImpactType.Rock;
                blocksPlayer = true;
                return true;
            }
            if (tag == "Metal" || tag == "Aluminum" || tag == "Catwalk")
            {
                impactType = ImpactType.Metal;
                blocksPlayer = true;
                return true;
            }
            if (tag == "Gravel")
            {
                impactType = ImpactType.Gravel;
                blocksPlayer = true;
                return true;
            }
            if (tag == "Wood")
            {
                impactType = ImpactType.Wood;
                blocksPlayer = true;
                return true;
            }
            if (tag == "Grass")
            {
                impactType = ImpactType.Grass;
                blocksPlayer = true;
                return true;
            }
            if (tag == "Snow")
            {
                impactType = ImpactType.Snow;
                blocksPlayer = true;
                return true;
            }
            if (tag == "Bush" || hitObject.layer == 10)
            {
                impactType = ImpactType.Bush;
                blocksPlayer = false;
                return true;
            }
            if (tag == "Puddle")
            {
                impactType = ImpactType.Water;
                blocksPlayer = true;
                return true;
            }
            if (tag == "Untagged")
            {
                // Among untagged objects, one named "WaterTrigger" counts as water, and only those
                // on layers 0 or 11 are an impact.
                if (hitObject.name == "WaterTrigger")
                {
                    impactType = ImpactType.Water;
                    blocksPlayer = true;
                    return true;
                }
                // Untagged objects on layer 0 or 11 stop the shot.
                if (hitObject.layer == 11 || hitObject.layer == 0)
                {
                    impactType = ImpactType.Untagged;
                    blocksPlayer = true;
                    return true;
                }
            }

            return false;
        }

        bool ResolveEnemyAndHazardHit(PlayerControllerB shooter,
            Vector3 origin, Vector3 direction,
            ref Vector3 characterImpactPoint, ref Quaternion characterImpactRotation)
        {
            bool hit = false;
            // A single nearest hit on the Enemies layer at unlimited range; this ray is not cut
            // off by blockDistance or by the main ray's 350 m.
            int enemyMask = 1 << LayerMask.NameToLayer("Enemies");
            RaycastHit enemyHit;
            if (Physics.Raycast(origin, direction, out enemyHit, float.PositiveInfinity, enemyMask))
            {
                EnemyAI enemy = enemyHit.transform.GetComponentInParent<EnemyAI>();
                if (enemy != null && !enemy.isEnemyDead)
                {
                    // Every living enemy hit reacts, bees included; only non-bee targets produce
                    // the character effect.
                    ApplyEnemyBehavior(enemy, shooter);
                    if (!IsBeeTarget(enemy, enemyHit.transform))
                    {
                        characterImpactPoint = enemyHit.point;
                        characterImpactRotation = GetBloodRotation(enemyHit, direction);
                        hit = true;
                    }
                }
            }

            // Landmines are pressed and exploded; turrets go berserk.
            int mapMask = 1 << LayerMask.NameToLayer("MapHazards");
            RaycastHit hazardHit;
            if (Physics.Raycast(origin, direction, out hazardHit, float.PositiveInfinity, mapMask))
            {
                // The nearest map hazard: a landmine is pressed and exploded, otherwise a turret
                // goes berserk toward the shooter; the mine is checked first.
                Landmine mine = hazardHit.transform.GetComponentInParent<Landmine>();
                Turret turret = hazardHit.transform.GetComponentInParent<Turret>();
                if (mine != null)
                {
                    mine.PressMineClientRpc();
                    mine.ExplodeMineClientRpc();
                }
                else if (turret != null)
                {
                    turret.EnterBerserkModeClientRpc(shooter.gameObject.GetInstanceID());
                }
            }

            return hit;
        }

        void ApplyEnemyBehavior(EnemyAI enemy, PlayerControllerB shooter)
        {
            // Picks the first matching type and returns, so a subclass of a type tested earlier
            // takes that earlier branch. Most types take HitEnemy(1, shooter) plus targeting; some
            // only retarget without a hit, DoublewingAI is killed outright, and any type not
            // listed gets only HitEnemy(1, shooter).
            CaveDwellerAI babyDweller = enemy as CaveDwellerAI;
            if (babyDweller != null)
            {
                babyDweller.HitEnemy(1, shooter);
                babyDweller.TurnIntoAdultClientRpc();
                return;
            }

            FlowermanAI bracken = enemy as FlowermanAI;
            if (bracken != null)
            {
                bracken.HitEnemy(1, shooter);
                bracken.TargetClosestPlayer(1.5f, false, 70f, false, false, true);
                return;
            }

            HoarderBugAI hoarder = enemy as HoarderBugAI;
            if (hoarder != null)
            {
                hoarder.HitEnemy(1, shooter);
                hoarder.TargetClosestPlayer(1.5f, false, 70f, false, false, true);
                return;
            }

            RadMechAI radMech = enemy as RadMechAI;
            if (radMech != null)
            {
                // The mech is woken before it is made to target the shooter and is hit.
                WakeRadMech(radMech);
                radMech.PlayerIsTargetable(shooter, false, true, true);
                radMech.HitEnemy(1, shooter);
                return;
            }

            MouthDogAI mouthDog = enemy as MouthDogAI;
            if (mouthDog != null)
            {
                mouthDog.HitEnemy(1, shooter);
                mouthDog.targetPlayer = shooter;
                mouthDog.movingTowardsTargetPlayer = true;
                return;
            }

            NutcrackerEnemyAI nutcracker = enemy as NutcrackerEnemyAI;
            if (nutcracker != null)
            {
                nutcracker.HitEnemy(1, shooter);
                nutcracker.targetPlayer = shooter;
                nutcracker.TargetClosestPlayer(1.5f, false, 360f, false, false, true);
                return;
            }

            SandSpiderAI spider = enemy as SandSpiderAI;
            if (spider != null)
            {
                spider.HitEnemy(1, shooter);
                return;
            }

            SpringManAI coilhead = enemy as SpringManAI;
            if (coilhead != null)
            {
                coilhead.targetPlayer = shooter;
                coilhead.movingTowardsTargetPlayer = true;
                return;
            }

            DocileLocustBeesAI beehive = enemy as DocileLocustBeesAI;
            if (beehive != null)
            {
                beehive.targetPlayer = shooter;
                return;
            }

            MaskedPlayerEnemy masked = enemy as MaskedPlayerEnemy;
            if (masked != null)
            {
                masked.HitEnemy(1, shooter);
                masked.targetPlayer = shooter;
                return;
            }

            CrawlerAI thumper = enemy as CrawlerAI;
            if (thumper != null)
            {
                thumper.HitEnemy(1, shooter);
                thumper.BeginChasingPlayerClientRpc(shooter.gameObject.GetInstanceID());
                return;
            }

            JesterAI jester = enemy as JesterAI;
            if (jester != null)
            {
                jester.targetPlayer = shooter;
                return;
            }

            PufferAI pufferAI = enemy as PufferAI;
            if (pufferAI != null)
            {
                pufferAI.HitEnemy(1, shooter);
                pufferAI.BitePlayerClientRpc(0);
                return;
            }

            DoublewingAI doublewing = enemy as DoublewingAI;
            if (doublewing != null)
            {
                doublewing.KillEnemy(false);
                return;
            }

            enemy.HitEnemy(1, shooter);
        }

        void PlayShotEffects(ulong shooterId, Vector3 shooterPosition, Vector3 impactPoint, Quaternion impactRotation, int impactType, bool hasImpact, bool hitCharacter, Vector3 characterImpactPoint, Quaternion characterImpactRotation, float pitch, ShotExtras extras)
        {
            // Ammo display and reload visuals run on every client (host included)
            // from the figures the server computed, so they never drift apart.
            if (extras.startReload)
            {
                // The server has already refilled its count; the client shows 0 and starts the
                // reload visuals 0.3 s later, unless they are already scheduled or running,
                // matching the server's delay.
                displayAmmo = 0;
                if (scheduledReloadAt < 0f && !isReloading)
                {
                    scheduledReloadAt = Time.time + AutoReloadDelay;
                }
            }
            else
            {
                // Clamped to 0..11, so the HUD never shows a value outside the magazine size.
                displayAmmo = Mathf.Clamp(extras.ammoLeft, 0, MagazineSize);
            }

            NetworkManager manager = NetworkManager.Singleton;
            bool ownShot = manager != null && shooterId == manager.LocalClientId;
            // The shooter's own client already played its feedback in ItemActivate; for other
            // shooters ClaimShotFeedback still drops a second copy when ItemActivate also ran
            // here.
            if (!ownShot && ClaimShotFeedback())
            {
                PlayRemoteGunshot(shooterPosition);
                PlayRemoteMuzzleFlash();
            }

            if (hasImpact)
            {
                SpawnImpactLocal(impactPoint, impactRotation, (ImpactType)impactType, hasImpact, pitch);
            }

            if (hitCharacter)
            {
                SpawnCharacterHitEffect(characterImpactPoint, characterImpactRotation);
            }

            if (extras.hitVehicle)
            {
                SpawnVehicleHitEffect(extras.vehiclePoint, extras.vehicleRotation, pitch);
            }
            if (extras.igniteHood)
            {
                // IgniteHood finds the car nearest to the hit; ignitedCruisers stops shots 8 to 11
                // from lighting the same car again.
                IgniteHood(extras.vehiclePoint);
            }
        }

        void EnsureTiltApplier()
        {
            // Adds the helper component once and points it here; without an animated template,
            // custom hand renderers start hidden until UpdateHandsAndArms shows them after the
            // pickup delay.
            if (tiltApplier != null)
            {
                return;
            }
            tiltApplier = GetComponent<ReloadTiltApplier>();
            if (tiltApplier == null)
            {
                tiltApplier = gameObject.AddComponent<ReloadTiltApplier>();
            }
            tiltApplier.owner = this;
            FindModels();
            FindHands();
            if (animatedTemplate == null)
            {
                foreach (Renderer renderer in handRenderers)
                {
                    if (renderer != null)
                    {
                        renderer.enabled = false;
                    }
                }
            }
        }

        /// <summary>
        /// The high execution order runs this component's Update and LateUpdate after scripts with
        /// the default order, so the tilt is applied on top of the hand placement instead of being
        /// overwritten by it.
        /// </summary>
        [DefaultExecutionOrder(1000)]
        class ReloadTiltApplier : MonoBehaviour
        {
            public PistolScript owner;

            void LateUpdate()
            {
                if (owner == null)
                {
                    return;
                }
                // Visibility is settled before the tilt, so the tilt acts on the model that is
                // actually shown this frame.
                owner.UpdateHandsAndArms();
                owner.ApplyReloadTilt();
            }

            void Update()
            {
                if (owner == null)
                {
                    return;
                }
                // The scheduled reload is handled before input, so an R press in the same frame
                // sees isReloading already true.
                owner.TickScheduledReload();
                owner.PollReloadInput();
                owner.PollTuneInput();
            }

            void OnDisable()
            {
                // Puts the player's own arms back if the pistol is disabled or destroyed while
                // they are hidden.
                if (owner != null)
                {
                    owner.RestoreVanillaArms();
                }
            }

            void OnDestroy()
            {
                if (owner != null)
                {
                    owner.RestoreVanillaArms();
                }
            }
        }

        void TickScheduledReload()
        {
            // The schedule is cleared before starting, so a reload runs once per schedule.
            if (scheduledReloadAt >= 0f && Time.time >= scheduledReloadAt)
            {
                scheduledReloadAt = -1f;
                StartReloadVisuals();
            }
        }

        void StartReloadVisuals()
        {
            // Client-side reload: clears any schedule, ignores a reload that is already running,
            // fills the HUD count at once (the HUD still shows RELOADING until reloadEndTime), and
            // times the reload to the clip.
            scheduledReloadAt = -1f;
            if (isReloading)
            {
                return;
            }
            reloadStartTime = Time.time;
            reloadEndTime = Time.time + GetReloadDuration();
            displayAmmo = MagazineSize;
            EnsureTiltApplier();
            // False when the Animator is missing, inactive or has no "Reload" trigger;
            // ApplyReloadTilt then tilts the gun instead, unless a pending trigger fires later.
            reloadUsesAnimation = TriggerGunAnimation("Reload");
            AudioClip reloadClip = Class1.PluginForThePistol.instance != null ? Class1.PluginForThePistol.instance.Reload : null;
            if (reloadClip == null)
            {
                return;
            }
            // Plays through the holder's item audio, or at the gun's position when nobody holds
            // it.
            if (playerHeldBy != null && playerHeldBy.itemAudio != null)
            {
                playerHeldBy.itemAudio.PlayOneShot(reloadClip);
            }
            else
            {
                AudioSource.PlayClipAtPoint(reloadClip, transform.position);
            }
        }

        void ApplyReloadTilt()
        {
            // Only for reloads without an animation, while held. Example with a 2.3 s reload: at
            // 0.1 s the blend is SmoothStep(0.5) = 0.5, about 17.5°; mid-reload 35°; at 2.2 s (0.1
            // s left, 0.4 of the fade) about 0.35, roughly 12°.
            if (reloadUsesAnimation || !isReloading || !isHeld || playerHeldBy == null)
            {
                return;
            }
            // Runs in LateUpdate, after the gun has been placed in the hand.
            float duration = Mathf.Max(0.5f, reloadEndTime - reloadStartTime);
            float elapsed = Time.time - reloadStartTime;
            float blend = 1f;
            if (elapsed < 0.2f)
            {
                blend = Mathf.SmoothStep(0f, 1f, elapsed / 0.2f);
            }
            else if (elapsed > duration - 0.25f)
            {
                blend = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((duration - elapsed) / 0.25f));
            }
            // The rotation turns about the holder's right axis through the gun's own position, so
            // the gun pitches in place.
            transform.RotateAround(transform.position, playerHeldBy.transform.right, ReloadTiltDegrees * blend);
        }

        Animator GetGunAnimator()
        {
            // Searches again when the cached Animator was destroyed. With a template, only the
            // live instance's Animator counts (null while none is shown); without one, any child
            // Animator does.
            if (!gunAnimatorSearched || gunAnimator == null)
            {
                gunAnimatorSearched = true;
                FindModels();
                if (animatedTemplate != null)
                {
                    gunAnimator = animatedRoot != null ? animatedRoot.GetComponentInChildren<Animator>(true) : null;
                }
                else
                {
                    gunAnimator = GetComponentInChildren<Animator>(true);
                }
                if (gunAnimator != null)
                {
                    // Keep animating even when the gun is off screen.
                    gunAnimator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                    // Root motion off keeps clips from moving the model away from its placed pose.
                    gunAnimator.applyRootMotion = false;
                }
            }
            return gunAnimator;
        }

        void WarnAnim(string message)
        {
            // Post-increment: warnings are logged while the count is 0..7, eight in all.
            if (animWarnings++ < 8)
            {
                Debug.LogWarning("[CompanyPistol] " + message);
            }
        }

        // Sets a trigger only if the controller has a Trigger parameter of that name
        bool SetAnimatorTrigger(Animator animator, string trigger)
        {
            // Returns whether the controller has a Trigger parameter of this name, so callers know
            // whether the animation will run.
            foreach (AnimatorControllerParameter parameter in animator.parameters)
            {
                if (parameter.type == AnimatorControllerParameterType.Trigger && parameter.name == trigger)
                {
                    animator.ResetTrigger(trigger);
                    animator.SetTrigger(trigger);
                    return true;
                }
            }
            WarnAnim("The Animator Controller has no Trigger parameter named '" + trigger + "'.");
            return false;
        }

        bool TriggerGunAnimation(string trigger)
        {
            // Besides holding the gun, the local player must not be pocketing it, dead or busy
            // before the animated model is shown early.
            PlayerControllerB local = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
            if (local == null || playerHeldBy != local)
            {
                return false;   // every client animates its own copy of the gun
            }
            FindModels();
            if (animatedTemplate != null && animatedRoot == null && !isPocketed && !local.isPlayerDead && !IsLocalPlayerBusy())
            {
                // Show the animated gun now instead of waiting for the pick-up delay.
                if (mineSince >= 0f)
                {
                    // Moves mineSince back so the pickup delay counts as over. Example: picked up
                    // at 3.00 with a 0.25 s delay, fired at 3.05: mineSince becomes min(3.00,
                    // 2.80) = 2.80. A negative mineSince is left alone; UpdateHandsAndArms then
                    // treats the existing live model as done.
                    mineSince = Mathf.Min(mineSince, Time.time - PickupShowDelay);
                }
                // No Draw trigger here, so a Fire or Reload starts without a draw motion first.
                ShowAnimatedModel(false);
            }
            Animator animator = GetGunAnimator();
            if (animator == null)
            {
                WarnAnim("No Animator found under the pistol; animation '" + trigger + "' skipped.");
                return false;
            }
            if (animator.runtimeAnimatorController == null)
            {
                WarnAnim("The pistol's Animator has no Animator Controller assigned; animation '" + trigger + "' skipped.");
                return false;
            }
            // A trigger for an inactive Animator is kept and sent once it is active.
            if (!animator.isActiveAndEnabled)
            {
                // The trigger is kept with its time, for SendPendingTrigger to send within one
                // second.
                pendingTrigger = trigger;
                pendingTriggerTime = Time.time;
                return false;
            }
            return SetAnimatorTrigger(animator, trigger);
        }

        void SendPendingTrigger(bool mine)
        {
            if (pendingTrigger == null)
            {
                return;
            }
            // A pending trigger is dropped when the gun is not ready in hand or after one second;
            // otherwise it waits until the Animator is active, and a sent Reload marks the reload
            // as animated so the tilt stops.
            if (!mine || Time.time - pendingTriggerTime > 1.0f)
            {
                pendingTrigger = null;
            }
            else if (gunAnimator != null && gunAnimator.isActiveAndEnabled)
            {
                string trigger = pendingTrigger;
                pendingTrigger = null;
                if (SetAnimatorTrigger(gunAnimator, trigger) && trigger == "Reload")
                {
                    reloadUsesAnimation = true;
                }
            }
        }

        bool IsHeldByLocalPlayerRaw()
        {
            PlayerControllerB local = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
            // All conditions at once: local holder, held, not pocketed, alive and parented to one
            // of the player's item holders; busy states are left to IsHeldByLocalPlayer.
            return local != null && playerHeldBy == local && isHeld && !isPocketed && !local.isPlayerDead && IsInPlayersHand(local);
        }

        bool IsInPlayersHand(PlayerControllerB local)
        {
            // Both holder fields are looked up once per session; when neither exists, the gun is
            // taken to be in the hand; when it has no parent, it is not.
            if (!holderFieldsSearched)
            {
                holderFieldsSearched = true;
                localHolderField = typeof(PlayerControllerB).GetField("localItemHolder", AnyInstance);
                serverHolderField = typeof(PlayerControllerB).GetField("serverItemHolder", AnyInstance);
                Debug.Log("[CompanyPistol] Item holder fields: localItemHolder=" + (localHolderField != null) + ", serverItemHolder=" + (serverHolderField != null));
            }
            if (localHolderField == null && serverHolderField == null)
            {
                return true;   // fields not found: assume it is in the hand
            }
            Transform parent = parentObject;
            if (parent == null)
            {
                return false;
            }
            Transform localHolder = localHolderField != null ? localHolderField.GetValue(local) as Transform : null;
            Transform serverHolder = serverHolderField != null ? serverHolderField.GetValue(local) as Transform : null;
            return parent == localHolder || parent == serverHolder;
        }

        bool IsHeldByLocalPlayer()
        {
            // Held as above and not busy; the tuning keys and the muzzle flash choice rely on
            // this.
            return IsHeldByLocalPlayerRaw() && !IsLocalPlayerBusy();
        }

        // True while the local player has any of the busy flags in BusyFlagNames set,
        // such as climbing a ladder or sitting in a vehicle.
        bool IsLocalPlayerBusy()
        {
            PlayerControllerB local = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
            if (local == null)
            {
                return false;
            }
            // Built on first use: only the listed names that exist as bool fields are kept. The
            // log also lists other bool fields whose names mention vehicle, ladder, interact, seat
            // or driv, to show which flags exist; those are not used.
            if (busyFields == null)
            {
                var found = new List<FieldInfo>();
                var busySummary = new StringBuilder("[CompanyPistol] Hide-while-busy flags found on PlayerControllerB: ");
                foreach (string name in BusyFlagNames)
                {
                    FieldInfo field = typeof(PlayerControllerB).GetField(name, AnyInstance);
                    if (field != null && field.FieldType == typeof(bool))
                    {
                        found.Add(field);
                        busySummary.Append(name).Append(' ');
                    }
                }

                var candidates = new StringBuilder();
                foreach (FieldInfo field in typeof(PlayerControllerB).GetFields(AnyInstance))
                {
                    string name = field.Name.ToLowerInvariant();
                    bool interesting = name.Contains("vehicle") || name.Contains("ladder") || name.Contains("interact")
                        || name.Contains("seat") || name.Contains("driv");
                    if (field.FieldType == typeof(bool) && interesting && !found.Contains(field))
                    {
                        candidates.Append(field.Name).Append(' ');
                    }
                }
                Debug.Log(busySummary + "| other candidates (not used): " + candidates);

                busyFields = found.ToArray();
            }
            // Any single true flag makes the player busy; an empty list means never busy.
            foreach (FieldInfo field in busyFields)
            {
                if ((bool)field.GetValue(local))
                {
                    return true;
                }
            }
            return false;
        }

        void FindModels()
        {
            // Runs once per pistol. The first descendant whose name starts with "Animated" in any
            // case becomes the template and is switched off for good; only clones of it are ever
            // shown.
            if (modelsSearched)
            {
                return;
            }
            modelsSearched = true;

            foreach (Transform child in GetComponentsInChildren<Transform>(true))
            {
                if (child != transform && child.name.StartsWith("Animated", StringComparison.OrdinalIgnoreCase))
                {
                    animatedTemplate = child;
                    break;
                }
            }
            if (animatedTemplate == null)
            {
                return;
            }
            animatedTemplate.gameObject.SetActive(false);
            // An empty, non-null hand list stops FindHands from collecting hands from the static
            // model; with a template, hands come only from the live clone.
            handRenderers = new Renderer[0];
            List<Renderer> outsideAnimatedModel = new List<Renderer>();
            foreach (Renderer renderer in GetComponentsInChildren<Renderer>(true))
            {
                // Particle renderers are left out, so hiding the static model never hides the
                // muzzle flash.
                if (renderer is ParticleSystemRenderer || renderer.transform.IsChildOf(animatedTemplate))
                {
                    continue;
                }
                outsideAnimatedModel.Add(renderer);
            }
            staticRenderers = outsideAnimatedModel.ToArray();

            // The base pose is taken before any offset is applied; the offsets are always added to
            // this pose, never to an already offset one.
            animBasePos = animatedTemplate.localPosition;
            animBaseRot = animatedTemplate.localRotation;
            LoadOffsetsFromConfig();
            Debug.Log("[CompanyPistol] Animated model template '" + animatedTemplate.name + "' found; " + staticRenderers.Length + " renderer(s) belong to the static model.");
        }

        void RestoreAnimatedRenderers()
        {
            for (int i = 0; i < animatedRenderers.Length; i++)
            {
                if (animatedRenderers[i] != null && animatedRendererOn[i] && !animatedRenderers[i].enabled)
                {
                    animatedRenderers[i].enabled = true;
                }
            }
        }

        void ShowAnimatedModel(bool sendDraw)
        {
            // Any earlier clone is destroyed first, so there is at most one live instance.
            HideAnimatedModel();
            if (animatedTemplate == null)
            {
                return;
            }

            // Cloned under the template's parent with the template's local transform, so it sits
            // exactly where the template was authored before the offsets move it.
            GameObject instance = UnityEngine.Object.Instantiate(animatedTemplate.gameObject, animatedTemplate.parent);
            instance.name = animatedTemplate.name + " (live)";
            instance.transform.localPosition = animatedTemplate.localPosition;
            instance.transform.localRotation = animatedTemplate.localRotation;
            instance.transform.localScale = animatedTemplate.localScale;
            instance.SetActive(true);

            animatedRoot = instance.transform;
            if (!tuning)
            {
                LoadOffsetsFromConfig();
            }
            ApplyAnimatedOffsets();
            if (!placementLogged)
            {
                placementLogged = true;
                Debug.Log("[CompanyPistol] Animated model placement: template local position " + animBasePos.ToString("F3") + " + config offset " + tunePos.ToString("F3") + "; template local rotation " + animBaseRot.eulerAngles.ToString("F1") + " then config rotation " + tuneRot.ToString("F1"));
            }
            animatedRenderers = instance.GetComponentsInChildren<Renderer>(true);
            // Records which renderers start enabled, for RestoreAnimatedRenderers.
            animatedRendererOn = new bool[animatedRenderers.Length];
            for (int i = 0; i < animatedRenderers.Length; i++)
            {
                animatedRendererOn[i] = animatedRenderers[i].enabled;
            }
            List<Renderer> handList = new List<Renderer>();
            foreach (Transform child in instance.GetComponentsInChildren<Transform>(true))
            {
                if (!child.name.StartsWith("Hands", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                handList.AddRange(child.GetComponentsInChildren<Renderer>(true));
            }
            handRenderers = handList.ToArray();
            // The Animator cache is cleared so GetGunAnimator finds the clone's Animator, not the
            // destroyed one.
            gunAnimator = null;
            gunAnimatorSearched = false;
            Animator animator = GetGunAnimator();
            // Pose the fresh instance at once and remember its default state.
            if (animator == null || !animator.isActiveAndEnabled || animator.runtimeAnimatorController == null)
            {
                return;
            }
            // Update(0) poses the clone at once, so the first rendered frame is not in its bind
            // pose, and gives the default state to WatchAnimatorStuck.
            animator.speed = 1f;
            animator.Update(0f);
            defaultStateHash = animator.GetCurrentAnimatorStateInfo(0).shortNameHash;
            watchedStateHash = defaultStateHash;
            watchedStateSince = Time.time;
            watchedNormalizedTime = -1f;
            watchedNormalizedSince = Time.time;
            if (!sendDraw)
            {
                return;
            }
            // With sendDraw, the "Draw" trigger is set only if it exists, and the Animator updates
            // again so the draw starts in the same frame.
            foreach (AnimatorControllerParameter parameter in animator.parameters)
            {
                if (parameter.type == AnimatorControllerParameterType.Trigger && parameter.name == "Draw")
                {
                    animator.SetTrigger("Draw");
                    animator.Update(0f);
                    break;
                }
            }
        }

        void HideAnimatedModel()
        {
            // Deactivated before Destroy because Destroy only takes effect at the end of the
            // frame; the model vanishes at once.
            if (animatedRoot != null)
            {
                animatedRoot.gameObject.SetActive(false);
                UnityEngine.Object.Destroy(animatedRoot.gameObject);
            }
            animatedRoot = null;
            gunAnimator = null;
            gunAnimatorSearched = false;
            // A pending trigger belonged to the destroyed Animator, so it is dropped; the hand
            // list is only cleared when the hands came from the clone.
            pendingTrigger = null;
            animatedRenderers = new Renderer[0];
            animatedRendererOn = new bool[0];
            if (animatedTemplate != null)
            {
                handRenderers = new Renderer[0];
            }
        }

        // Rebuilds the animated gun when its Animator stalls: normalized time not
        // moving for 2 s, or a state other than the default one held for 4 s.
        void WatchAnimatorStuck()
        {
            // Example: Fire ends at normalized time 0.95 and the next shot restarts it at 0.05,
            // which counts as a restart and resets the state timer. A frozen time with speed above
            // 0 and a clip longer than 0.02 s for over 2 s, or a non-default state outside a
            // transition for over 4 s, rebuilds the model.
            Animator animator = gunAnimator;
            if (animator == null || !animator.isActiveAndEnabled || animator.runtimeAnimatorController == null)
            {
                return;
            }
            AnimatorStateInfo info = animator.GetCurrentAnimatorStateInfo(0);
            int hash = info.shortNameHash;
            // A state entered again, as Fire is on every shot, starts over at a lower normalized
            // time, which begins a new stay in that state.
            bool restarted = info.normalizedTime < watchedNormalizedTime;
            if (!Mathf.Approximately(info.normalizedTime, watchedNormalizedTime))
            {
                watchedNormalizedTime = info.normalizedTime;
                watchedNormalizedSince = Time.time;
            }
            else if (animator.speed > 0f && info.length > 0.02f && Time.time - watchedNormalizedSince > 2f)
            {
                Debug.LogWarning("[CompanyPistol] The gun Animator stopped advancing (state " + hash + ", normalizedTime " + info.normalizedTime.ToString("F2") + "); creating a fresh animated model.");
                ShowAnimatedModel(false);
                return;
            }
            if (hash != watchedStateHash || restarted)
            {
                watchedStateHash = hash;
                watchedStateSince = Time.time;
            }
            else if (hash != defaultStateHash && !animator.IsInTransition(0) && Time.time - watchedStateSince > 4f)
            {
                Debug.LogWarning("[CompanyPistol] The gun animation was stuck in one state for 4 s; creating a fresh animated model.");
                ShowAnimatedModel(false);
            }
        }

        // How long the gun must be in the hand before the animated model shows:
        // shorter when the controller has a "Draw" trigger.
        float PickupShowDelay
        {
            get
            {
                // The result is cached only after an Animator with a controller was found; until
                // then the longer 0.25 s delay is returned and the check repeats. The Animator is
                // the live clone's when one is shown, else the inactive template's.
                if (hasDrawTrigger < 0)
                {
                    FindModels();
                    Animator animator = animatedTemplate != null
                        ? (animatedRoot != null ? GetGunAnimator() : animatedTemplate.GetComponentInChildren<Animator>(true))
                        : GetGunAnimator();
                    if (animator == null || animator.runtimeAnimatorController == null)
                    {
                        return PickupShowDelayNoDraw;
                    }
                    hasDrawTrigger = 0;
                    foreach (AnimatorControllerParameter parameter in animator.parameters)
                    {
                        if (parameter.type == AnimatorControllerParameterType.Trigger && parameter.name == "Draw")
                        {
                            hasDrawTrigger = 1;
                            break;
                        }
                    }
                }
                return hasDrawTrigger == 1 ? PickupShowDelayWithDraw : PickupShowDelayNoDraw;
            }
        }

        void UpdateModelVisibility(bool mine, bool showAnimated, bool hideAll = false)
        {
            // Creates or destroys the live clone to match showAnimated (a new clone gets the Draw
            // trigger). Example after a pickup: mine at once, so the static model hides, but
            // nothing animated shows until the delay ends.
            if (animatedTemplate == null)
            {
                return;
            }
            if (showAnimated && animatedRoot == null)
            {
                ShowAnimatedModel(true);
            }
            else if (!showAnimated && animatedRoot != null)
            {
                HideAnimatedModel();
            }
            if (showAnimated)
            {
                RestoreAnimatedRenderers();
            }
            // Static renderers hide whenever the gun is the local player's, or hideAll is set for
            // a busy state, and come back only once afterwards, not while pocketed.
            if (mine || hideAll)
            {
                foreach (Renderer renderer in staticRenderers)
                {
                    if (renderer != null && renderer.enabled)
                    {
                        renderer.enabled = false;
                    }
                }
                staticHidden = true;
            }
            else if (staticHidden)
            {
                staticHidden = false;
                if (!isPocketed)
                {
                    foreach (Renderer renderer in staticRenderers)
                    {
                        if (renderer != null)
                        {
                            renderer.enabled = true;
                        }
                    }
                }
            }
        }

        void PlayMuzzleFlash()
        {
            // Without a template, the first child particle system is the muzzle flash.
            FindModels();
            if (animatedTemplate == null)
            {
                ParticleSystem flash = GetComponentInChildren<ParticleSystem>();
                if (flash != null)
                {
                    flash.Play();
                }
                return;
            }
            // Only the systems belonging to the model we are showing.
            bool mine = IsHeldByLocalPlayer();
            // A local holder whose clone is not yet shown gets no flash, so the static model never
            // flashes for the holder.
            if (mine && animatedRoot == null)
            {
                return;   // animated model not shown yet
            }
            bool wantAnimated = mine && animatedRoot != null;
            // Only active systems are listed, which leaves out the inactive template; the local
            // holder flashes the clone's systems, everyone else the static model's.
            foreach (ParticleSystem flash in GetComponentsInChildren<ParticleSystem>(false))
            {
                bool inAnimated = animatedRoot != null && flash.transform.IsChildOf(animatedRoot);
                if (inAnimated == wantAnimated)
                {
                    flash.Play(true);
                }
            }
        }

        void FindHands()
        {
            // Runs once, while the list is still null; it collects renderers under every
            // descendant whose name starts with "Hands", ignoring case.
            if (handRenderers != null)
            {
                return;
            }
            List<Renderer> found = new List<Renderer>();
            foreach (Transform child in GetComponentsInChildren<Transform>(true))
            {
                if (child == transform || !child.name.StartsWith("Hands", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                found.AddRange(child.GetComponentsInChildren<Renderer>(true));
            }
            handRenderers = found.ToArray();
            if (handRenderers.Length > 0)
            {
                Debug.Log("[CompanyPistol] Found " + handRenderers.Length + " custom hand renderer(s).");
            }
        }

        void UpdateHandsAndArms()
        {
            FindModels();
            FindHands();
            PlayerControllerB local = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
            // heldByMe ignores busy states; mine includes them, and busyHide is the difference: in
            // hand but busy.
            bool heldByMe = IsHeldByLocalPlayerRaw();
            // Busy states (ladder, vehicle) hide the gun.
            bool mine = heldByMe && !IsLocalPlayerBusy();
            bool busyHide = heldByMe && !mine;

            // The gun only appears once it has been in the hand a moment.
            if (!mine)
            {
                // Any frame not "mine" resets the pickup delay, so the delay starts over after a
                // pocket or busy state.
                mineSince = -1f;
            }
            else if (mineSince < 0f)
            {
                mineSince = Time.time;
            }
            // delayFinished drives the animated model, the custom hands and the pending trigger
            // together, so all three appear in the same frame.
            // A copy that TriggerGunAnimation showed early also ends the delay, since its moved-back
            // mineSince can fall a rounding error short of it.
            bool delayFinished = mine && (animatedRoot != null || Time.time - mineSince >= PickupShowDelay);
            UpdateModelVisibility(mine, delayFinished, busyHide);
            if (busyHide)
            {
                wasHiddenByBusy = true;
            }
            else if (mine && wasHiddenByBusy)
            {
                // The draw sound follows the reappearance of the gun.
                wasHiddenByBusy = false;
                pendingDrawSound = true;
            }
            // Once the gun leaves the local player's hand, no draw sound is owed.
            if (!heldByMe)
            {
                wasHiddenByBusy = false;
                pendingDrawSound = false;
            }
            // The draw sound waits until the animated model is on screen.
            if (pendingDrawSound && delayFinished && animatedRoot != null)
            {
                pendingDrawSound = false;
                PlayGrabSound(GetDrawSoundVolume());
            }

            // The stuck watch only runs while a clone exists.
            if (animatedRoot != null)
            {
                WatchAnimatorStuck();
            }

            SendPendingTrigger(delayFinished);

            // Without custom hands or an animated model, the game's arms are left as they are.
            if (handRenderers.Length == 0 && animatedTemplate == null)
            {
                // No custom hands and no animated model: the game's own arms stay.
                return;
            }

            foreach (Renderer renderer in handRenderers)
            {
                // Hands follow delayFinished, so they appear in the same frame as the clone.
                if (renderer != null && renderer.enabled != delayFinished)
                {
                    renderer.enabled = delayFinished;
                }
            }

            // When the gun is no longer "mine", the arms come back; while it is, they are hidden
            // from the first frame, even during the pickup delay.
            if (!mine)
            {
                RestoreVanillaArms();
                return;
            }

            if (!vanillaArmsSearched)
            {
                // The arms renderer is read once per pistol from the local player at that moment.
                vanillaArmsSearched = true;
                FieldInfo field = typeof(PlayerControllerB).GetField("thisPlayerModelArms", AnyInstance);
                vanillaArms = field != null ? field.GetValue(local) as Renderer : null;
                if (vanillaArms == null)
                {
                    Debug.LogWarning("[CompanyPistol] Could not find the player's first-person arms renderer (thisPlayerModelArms); the vanilla arms stay visible.");
                }
            }
            if (vanillaArms != null && vanillaArms.enabled)
            {
                vanillaArms.enabled = false;
                vanillaArmsHidden = true;
            }
        }

        void RestoreVanillaArms()
        {
            // Only arms hidden by this script are turned back on.
            if (vanillaArmsHidden && vanillaArms != null)
            {
                vanillaArms.enabled = true;
            }
            vanillaArmsHidden = false;
        }

        static void LoadOffsetsFromConfig()
        {
            Class1.PluginForThePistol plugin = Class1.PluginForThePistol.instance;
            // Only AnimPosX is checked, as the sign that the offset entries are bound.
            if (plugin == null || plugin.AnimPosX == null)
            {
                return;
            }
            tunePos = new Vector3(plugin.AnimPosX.Value, plugin.AnimPosY.Value, plugin.AnimPosZ.Value);
            tuneRot = new Vector3(plugin.AnimRotX.Value, plugin.AnimRotY.Value, plugin.AnimRotZ.Value);
        }

        void ApplyAnimatedOffsets()
        {
            if (animatedRoot == null)
            {
                return;
            }
            // The position offset is added in the parent's space; the rotation is applied after
            // the base rotation, about the model's own axes. Example: base rotation identity and
            // offset (0, 90, 0) turn the model 90° about its own up axis.
            animatedRoot.localPosition = animBasePos + tunePos;
            animatedRoot.localRotation = animBaseRot * Quaternion.Euler(tuneRot);
        }

        // F8 toggles tuning of the gun's viewmodel while it is held. Arrows move it
        // left/right/up/down, Page Up/Down forward and back; holding Left Alt or
        // Right Shift rotates instead, Right Ctrl makes it finer. Backspace resets
        // to the config defaults. F8 again (or losing the gun) saves to the config.
        void PollTuneInput()
        {
            FindModels();
            if (animatedTemplate == null)
            {
                return;
            }
            // Losing the gun while tuning ends tuning and writes the offsets to the config.
            if (!IsHeldByLocalPlayer())
            {
                if (tuning)
                {
                    EndTuning();
                }
                return;
            }
            if (animatedRoot == null)
            {
                return;
            }
            Keyboard keyboard = Keyboard.current;
            // Keys only count while the cursor is locked, so typing in menus or chat does not move
            // the model.
            if (keyboard == null || Cursor.lockState != CursorLockMode.Locked)
            {
                return;
            }
            if (keyboard.f8Key.wasPressedThisFrame)
            {
                if (tuning)
                {
                    EndTuning();
                }
                else
                {
                    tuning = true;
                }
            }
            if (!tuning)
            {
                return;
            }
            // Backspace takes the entries' default values; they are written only when tuning ends.
            if (keyboard.backspaceKey.wasPressedThisFrame)
            {
                Class1.PluginForThePistol plugin = Class1.PluginForThePistol.instance;
                if (plugin != null && plugin.AnimPosX != null)
                {
                    tunePos = new Vector3(
                        (float)plugin.AnimPosX.DefaultValue, (float)plugin.AnimPosY.DefaultValue, (float)plugin.AnimPosZ.DefaultValue);
                    tuneRot = new Vector3(
                        (float)plugin.AnimRotX.DefaultValue, (float)plugin.AnimRotY.DefaultValue, (float)plugin.AnimRotZ.DefaultValue);
                }
            }
            // Arrows: left/right/up/down; Page Up/Down: forward and back.
            Vector3 input = Vector3.zero;
            if (keyboard.rightArrowKey.isPressed) input.x += 1f;
            if (keyboard.leftArrowKey.isPressed) input.x -= 1f;
            if (keyboard.upArrowKey.isPressed) input.y += 1f;
            if (keyboard.downArrowKey.isPressed) input.y -= 1f;
            if (keyboard.pageUpKey.isPressed) input.z += 1f;
            if (keyboard.pageDownKey.isPressed) input.z -= 1f;
            // Unscaled time keeps the speed the same when the game's time scale changes. Example:
            // holding Right Arrow for 2 s moves 0.3 m, or 0.06 m with Right Ctrl; in rotate mode
            // 60° or 12°.
            float scale = keyboard.rightCtrlKey.isPressed ? 0.2f : 1f;
            bool rotateMode = keyboard.leftAltKey.isPressed || keyboard.rightShiftKey.isPressed;
            float unscaled = Time.unscaledDeltaTime;
            if (rotateMode)
            {
                tuneRot += input * (30f * scale * unscaled);
            }
            else
            {
                tunePos += input * (0.15f * scale * unscaled);
            }
            ApplyAnimatedOffsets();
        }

        void EndTuning()
        {
            // Assigning Value updates the bound config entries with the current offsets.
            tuning = false;
            Class1.PluginForThePistol plugin = Class1.PluginForThePistol.instance;
            if (plugin != null && plugin.AnimPosX != null)
            {
                plugin.AnimPosX.Value = tunePos.x;
                plugin.AnimPosY.Value = tunePos.y;
                plugin.AnimPosZ.Value = tunePos.z;
                plugin.AnimRotX.Value = tuneRot.x;
                plugin.AnimRotY.Value = tuneRot.y;
                plugin.AnimRotZ.Value = tuneRot.z;
            }
            Debug.Log("[CompanyPistol] Animated model offset saved: position " + tunePos.ToString("F3") + ", rotation " + tuneRot.ToString("F1"));
        }

        /// <summary>
        /// -1 means no reload is scheduled.
        /// </summary>
        float scheduledReloadAt = -1f;
        /// <summary>
        /// The HUD ammo count on this machine; the server's figures overwrite it with every shot.
        /// </summary>
        int displayAmmo = MagazineSize;
        /// <summary>
        /// Both at -100, so isReloading starts false.
        /// </summary>
        float reloadStartTime = -100f;
        float reloadEndTime = -100f;
        /// <summary>
        /// The server's ammo count; only the server-side paths change it.
        /// </summary>
        int serverAmmo = MagazineSize;
        /// <summary>
        /// Both at -10, so the first feedback claim and the first shot request pass their interval
        /// checks.
        /// </summary>
        float lastShotFeedbackTime = -10f;
        float lastServerShotTime = -10f;

        void PollReloadInput()
        {
            PlayerControllerB local = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
            // The same gating as the HUD: local holder, in hand, alive and not busy.
            if (local == null || playerHeldBy != local || !isHeld || isPocketed || local.isPlayerDead || IsLocalPlayerBusy())
            {
                return;
            }
            // The chat and terminal flags are read by reflection, and a missing field counts as
            // false.
            if (Cursor.lockState != CursorLockMode.Locked || ReadBoolField(local, "isTypingChat") || ReadBoolField(local, "inTerminalMenu"))
            {
                return;
            }
            Keyboard keyboard = Keyboard.current;
            if (keyboard == null || !keyboard.rKey.wasPressedThisFrame)
            {
                return;
            }
            // The check uses the HUD values; the server repeats it with its own count.
            if (isReloading || displayAmmo >= MagazineSize)
            {
                // No reload while reloading or with a full magazine.
                return;
            }
            RequestReload();
        }

        void RequestReload()
        {
            NetworkManager manager = NetworkManager.Singleton;
            // With no network, or on the host, the reload is handled directly as client 0.
            if (manager == null || !manager.IsListening)
            {
                HandleReloadRequest(0);
                return;
            }
            if (manager.IsServer)
            {
                HandleReloadRequest(0);
                return;
            }
            RegisterMessageHandlers();
            ulong pistolId = NetworkObjectId;
            // A client sends only the pistol's ID to the server; the server decides.
            using (FastBufferWriter writer = new FastBufferWriter(16, Allocator.Temp))
            {
                writer.WriteValueSafe(pistolId);
                manager.CustomMessagingManager.SendNamedMessage(ReloadRequestMessageName, 0, writer, NetworkDelivery.Reliable);
            }
        }

        static void OnReloadRequestMessage(ulong senderClientId, FastBufferReader reader)
        {
            ulong pistolId;
            // The requester is the sender ID given by the transport.
            reader.ReadValueSafe(out pistolId);
            PistolScript pistol = FindPistol(pistolId);
            if (pistol != null)
            {
                pistol.HandleReloadRequest(senderClientId);
            }
        }

        void HandleReloadRequest(ulong requesterId)
        {
            PlayerControllerB requester = GetPlayer(requesterId);
            // Only the current holder may reload, and not during a reload or with a full magazine.
            if (requester == null || playerHeldBy != requester)
            {
                return;
            }
            if (Time.time < serverReloadEndTime || serverAmmo >= MagazineSize)
            {
                return;
            }
            // A manual reload refills at once and has no 0.3 s delay, unlike the automatic one.
            serverAmmo = MagazineSize;
            serverReloadEndTime = Time.time + GetReloadDuration();
            Debug.Log("[CompanyPistol] Manual reload by client " + requesterId + ".");
            // The host starts its own visuals, then tells every other client; client 0 is skipped
            // because that is the host.
            StartReloadVisuals();
            NetworkManager manager = NetworkManager.Singleton;
            if (manager == null || !manager.IsListening || manager.CustomMessagingManager == null)
            {
                return;
            }
            ulong pistolId = NetworkObjectId;
            foreach (ulong clientId in manager.ConnectedClientsIds)
            {
                if (clientId == 0)
                {
                    continue;
                }
                using (FastBufferWriter writer = new FastBufferWriter(16, Allocator.Temp))
                {
                    writer.WriteValueSafe(pistolId);
                    manager.CustomMessagingManager.SendNamedMessage(ReloadFxMessageName, clientId, writer, NetworkDelivery.Reliable);
                }
            }
        }

        static void OnReloadFxMessage(ulong senderClientId, FastBufferReader reader)
        {
            ulong pistolId;
            reader.ReadValueSafe(out pistolId);
            // Each client starts its reload visuals when the server says so; an unknown pistol is
            // ignored.
            PistolScript pistol = FindPistol(pistolId);
            if (pistol != null)
            {
                pistol.StartReloadVisuals();
            }
        }

        void SpawnVehicleHitEffect(Vector3 point, Quaternion rotation, float pitch)
        {
            // Same sound as a metal surface, plus a spark burst.
            SpawnImpactLocal(point, rotation, ImpactType.Metal, true, pitch);
            SpawnCruiserSparks(point, rotation);
        }

        // The first particle material found on the pistol's own effects.
        Material GetSparkMaterial()
        {
            if (sparkMaterial != null)
            {
                return sparkMaterial;
            }
            // Inactive children are searched too; with no particle material at all, no sparks
            // appear.
            foreach (ParticleSystemRenderer renderer in GetComponentsInChildren<ParticleSystemRenderer>(true))
            {
                if (renderer != null && renderer.sharedMaterial != null)
                {
                    sparkMaterial = renderer.sharedMaterial;
                    return sparkMaterial;
                }
            }
            return null;
        }

        void SpawnCruiserSparks(Vector3 point, Quaternion rotation)
        {
            Material material = GetSparkMaterial();
            // Without a material the sparks are skipped, since a particle system with no material
            // would render nothing useful.
            if (material == null)
            {
                return;
            }

            GameObject holder = new GameObject("CompanyPistol_CruiserSparks");
            holder.transform.SetPositionAndRotation(point, rotation);
            ParticleSystem system = holder.AddComponent<ParticleSystem>();
            // A new ParticleSystem starts playing at once, and main.duration can only be set on a
            // stopped system, so it is stopped first.
            system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            // A 0.5 s non-looping system with one burst of 22 particles, falling with 1.2 gravity
            // and simulated in world space, so the sparks do not follow the holder.
            ParticleSystem.MainModule main = system.main;
            main.duration = 0.5f;
            main.loop = false;
            main.playOnAwake = false;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.25f, 0.55f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(4f, 10f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.03f, 0.07f);
            main.startColor = new ParticleSystem.MinMaxGradient(new Color(1f, 0.9f, 0.5f), new Color(1f, 0.5f, 0.1f));
            main.gravityModifier = 1.2f;
            main.simulationSpace = ParticleSystemSimulationSpace.World;

            ParticleSystem.EmissionModule emission = system.emission;
            emission.rateOverTime = 0f;
            emission.SetBursts(new ParticleSystem.Burst[] { new ParticleSystem.Burst(0f, 22) });

            ParticleSystem.ShapeModule shape = system.shape;
            shape.shapeType = ParticleSystemShapeType.Cone;
            shape.angle = 35f;
            shape.radius = 0.02f;

            ParticleSystemRenderer renderer = holder.GetComponent<ParticleSystemRenderer>();
            renderer.renderMode = ParticleSystemRenderMode.Stretch;
            renderer.velocityScale = 0.06f;
            renderer.lengthScale = 1.5f;
            renderer.sharedMaterial = material;

            system.Play();
            // Destroyed after 2 s, well past the 0.5 s duration plus the longest 0.55 s particle
            // life.
            UnityEngine.Object.Destroy(holder, 2f);
        }

        // A fire or flame particle material from any loaded effect, then smoke, spark
        // or explosion materials, then any particle material, then a plain orange one.
        Material GetFlameMaterial()
        {
            // Searches every loaded particle renderer, scene objects and assets alike. A name with
            // fire or flame wins at once; the first smoke, spark or explosion name is kept as
            // second choice.
            Material generic = null;
            foreach (ParticleSystemRenderer renderer in Resources.FindObjectsOfTypeAll<ParticleSystemRenderer>())
            {
                if (renderer == null || renderer.sharedMaterial == null)
                {
                    continue;
                }
                string name = (renderer.sharedMaterial.name + " " + renderer.gameObject.name).ToLowerInvariant();
                if (name.Contains("fire") || name.Contains("flame"))
                {
                    return renderer.sharedMaterial;
                }
                if (generic == null && (name.Contains("smoke") || name.Contains("spark") || name.Contains("explo")))
                {
                    generic = renderer.sharedMaterial;
                }
            }
            if (generic != null)
            {
                return generic;
            }
            Material sparks = GetSparkMaterial();
            if (sparks != null)
            {
                return sparks;
            }
            // The last resort among existing materials is any particle material at all.
            foreach (ParticleSystemRenderer renderer in Resources.FindObjectsOfTypeAll<ParticleSystemRenderer>())
            {
                if (renderer != null && renderer.sharedMaterial != null)
                {
                    return renderer.sharedMaterial;
                }
            }
            // Only when no particle material exists anywhere: a new orange material on the first
            // of these shaders that is found; each call makes a new one.
            string[] shaderNames = { "Sprites/Default", "Legacy Shaders/Particles/Additive", "HDRP/Unlit", "Universal Render Pipeline/Particles/Unlit" };
            foreach (string shaderName in shaderNames)
            {
                Shader shader = Shader.Find(shaderName);
                if (shader != null)
                {
                    Material material = new Material(shader);
                    material.color = new Color(1f, 0.5f, 0.1f, 1f);
                    return material;
                }
            }
            return null;
        }

        // Sets the nearest cruiser's hood on fire: switches on the car's own fire
        // members, children and methods, clones a fire effect found on it, and adds
        // a flame of our own.
        void IgniteHood(Vector3 hitPoint)
        {
            // The nearest VehicleController within 25 m of the hit point; none in range means no
            // fire.
            VehicleController nearest = null;
            float nearestDistance = 25f;
            foreach (VehicleController candidate in UnityEngine.Object.FindObjectsOfType<VehicleController>())
            {
                if (candidate == null)
                {
                    continue;
                }
                float distance = Vector3.Distance(candidate.transform.position, hitPoint);
                if (distance < nearestDistance)
                {
                    nearestDistance = distance;
                    nearest = candidate;
                }
            }
            if (nearest == null)
            {
                return;
            }
            // HashSet.Add returns false for a car already burning on this machine, which ends the
            // call.
            if (!ignitedCruisers.Add(nearest.GetInstanceID()))
            {
                return;
            }

            Type type = typeof(VehicleController);
            // Logs once per session the declared fields whose names mention fire, smoke, burn or
            // flame.
            if (!hoodFireApiLogged)
            {
                hoodFireApiLogged = true;
                StringBuilder sb = new StringBuilder("[CompanyPistol] VehicleController fire/smoke members: ");
                foreach (FieldInfo field in type.GetFields(BindingFlags.DeclaredOnly | AnyInstance))
                {
                    string lower = field.Name.ToLowerInvariant();
                    if (lower.Contains("fire") || lower.Contains("smoke") || lower.Contains("burn") || lower.Contains("flame"))
                    {
                        sb.Append(field.FieldType.Name).Append(' ').Append(field.Name).Append("; ");
                    }
                }
                Debug.Log(sb.ToString());
            }

            // Members whose name mentions fire: set flags, play effects and sounds,
            // activate objects.
            int builtInCalls = 0;
            foreach (FieldInfo field in type.GetFields(AnyInstance))
            {
                string lower = field.Name.ToLowerInvariant();
                // For fields with "fire" but not "extinguish" in the name: bools become true,
                // particle systems and audio start, game objects switch on.
                if (!lower.Contains("fire") || lower.Contains("extinguish"))
                {
                    continue;
                }
                try
                {
                    object value = field.GetValue(nearest);
                    if (field.FieldType == typeof(bool))
                    {
                        field.SetValue(nearest, true);
                        builtInCalls++;
                    }
                    else if (value is ParticleSystem system && system != null)
                    {
                        system.gameObject.SetActive(true);
                        system.Play(true);
                        builtInCalls++;
                    }
                    else if (value is AudioSource source && source != null)
                    {
                        source.gameObject.SetActive(true);
                        if (!source.isPlaying) source.Play();
                        builtInCalls++;
                    }
                    else if (value is GameObject gameObject && gameObject != null)
                    {
                        gameObject.SetActive(true);
                        builtInCalls++;
                    }
                }
                catch (Exception ex)
                {
                    Debug.LogWarning("[CompanyPistol] Could not switch on vehicle member " + field.Name + ": " + ex.Message);
                }
            }

            // Child effects and sounds whose names mention fire.
            int childEffects = 0;
            ParticleSystem cloneSource = null;
            StringBuilder names = new StringBuilder();
            foreach (ParticleSystem system in nearest.GetComponentsInChildren<ParticleSystem>(true))
            {
                if (system == null)
                {
                    continue;
                }
                string lower = system.gameObject.name.ToLowerInvariant();
                // Smoke children are only listed in the log; only fire, flame or burn children are
                // activated up to the car and played, and the first one becomes the clone source.
                if (lower.Contains("fire") || lower.Contains("flame") || lower.Contains("burn") || lower.Contains("smoke"))
                {
                    names.Append("ParticleSystem ").Append(system.gameObject.name).Append("; ");
                }
                if (!(lower.Contains("fire") || lower.Contains("flame") || lower.Contains("burn")) || lower.Contains("extinguish"))
                {
                    continue;
                }
                ActivateChain(system.transform, nearest.transform);
                system.Play(true);
                if (cloneSource == null)
                {
                    cloneSource = system;
                }
                childEffects++;
                builtInCalls++;
            }
            foreach (AudioSource source in nearest.GetComponentsInChildren<AudioSource>(true))
            {
                if (source == null)
                {
                    continue;
                }
                string lower = source.gameObject.name.ToLowerInvariant();
                if (lower.Contains("fire") || lower.Contains("flame") || lower.Contains("burn"))
                {
                    names.Append("AudioSource ").Append(source.gameObject.name).Append("; ");
                    ActivateChain(source.transform, nearest.transform);
                    if (!source.isPlaying) source.Play();
                    builtInCalls++;
                }
            }
            Debug.Log("[CompanyPistol] Cruiser fire-like children: " + (names.Length > 0 ? names.ToString() : "none"));

            // Methods whose name mentions fire, without parameters or with one bool.
            StringBuilder methods = new StringBuilder();
            foreach (MethodInfo method in type.GetMethods(AnyInstance))
            {
                string lower = method.Name.ToLowerInvariant();
                // Methods with "fire" in the name are called, except stop, extinguish, put and any
                // RPC, so no network call is made from here; only those with no parameters or one
                // bool, which gets true.
                if (!(lower.Contains("fire") && !lower.Contains("stop") && !lower.Contains("extinguish") && !lower.Contains("put") && !lower.Contains("rpc")) || method.IsAbstract || method.ContainsGenericParameters)
                {
                    continue;
                }
                ParameterInfo[] parameters = method.GetParameters();
                if (parameters.Length > 1 || (parameters.Length == 1 && parameters[0].ParameterType != typeof(bool)))
                {
                    continue;
                }
                try
                {
                    method.Invoke(nearest, parameters.Length == 1 ? new object[] { true } : null);
                    methods.Append(method.Name).Append("(); ");
                }
                catch (Exception ex)
                {
                    Debug.LogWarning("[CompanyPistol] " + method.Name + " failed: " + (ex.InnerException != null ? ex.InnerException.Message : ex.Message));
                }
            }

            // The flame goes to the car's own fire effect when one was found, otherwise to the hit
            // point.
            Vector3 firePoint = cloneSource != null ? cloneSource.transform.position : hitPoint;
            bool cloned = cloneSource != null && SpawnClonedFire(cloneSource, nearest.transform);
            ParticleSystemRenderer cloneSourceRenderer = cloneSource != null ? cloneSource.GetComponent<ParticleSystemRenderer>() : null;
            bool ownFlame = SpawnFallbackFire(nearest.transform, firePoint, cloneSourceRenderer);
            // When nothing was switched on, cloned or created, the car is forgotten again so a
            // later shot can try once more.
            if (!cloned && !ownFlame && builtInCalls == 0)
            {
                ignitedCruisers.Remove(nearest.GetInstanceID());
            }
            Debug.Log("[CompanyPistol] Cruiser hood ignite: built-in members/children used = " + builtInCalls
                + " (particles " + childEffects + "), methods called = " + (methods.Length > 0 ? methods.ToString() : "none")
                + ", cloned game fire = " + cloned + ", own flame effect = " + ownFlame + ", hood at " + firePoint);
        }

        // Copies a fire effect found on the car, looping and silent, for two minutes.
        static bool SpawnClonedFire(ParticleSystem source, Transform vehicle)
        {
            try
            {
                // The clone keeps the source's world pose and parent, so it moves with the car.
                Transform parent = source.transform.parent != null ? source.transform.parent : vehicle;
                GameObject clone = UnityEngine.Object.Instantiate(source.gameObject, source.transform.position, source.transform.rotation, parent);
                clone.name = "CompanyPistol_HoodFireClone";
                clone.transform.localScale = source.transform.localScale;
                ActivateChain(clone.transform, vehicle);
                clone.SetActive(true);
                // Every copied particle system loops and plays; the copied audio is switched off
                // so the sound does not double.
                foreach (ParticleSystem system in clone.GetComponentsInChildren<ParticleSystem>(true))
                {
                    ParticleSystem.MainModule main = system.main;
                    main.loop = true;
                    system.Play(true);
                }
                foreach (AudioSource audioSource in clone.GetComponentsInChildren<AudioSource>(true))
                {
                    audioSource.enabled = false;
                }
                // Destroyed after 120 s; any exception makes the clone count as failed.
                UnityEngine.Object.Destroy(clone, 120f);
                return true;
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[CompanyPistol] Could not clone the hood fire: " + ex.Message);
                return false;
            }
        }

        static void ActivateChain(Transform from, Transform stopAt)
        {
            // Activates each object from `from` up to, but not including, stopAt; when stopAt is
            // not an ancestor the walk runs to the top of the hierarchy.
            for (Transform t = from; t != null && t != stopAt; t = t.parent)
            {
                t.gameObject.SetActive(true);
            }
        }

        // Own effect attached to the vehicle: a rising yellow-orange flame at the
        // hood that lasts ninety seconds.
        bool SpawnFallbackFire(Transform vehicle, Vector3 point, ParticleSystemRenderer preferred)
        {
            // The cloned effect's material is preferred, so the extra flame matches it; otherwise
            // GetFlameMaterial searches.
            Material material = preferred != null && preferred.sharedMaterial != null ? preferred.sharedMaterial : GetFlameMaterial();
            if (material == null)
            {
                Debug.LogWarning("[CompanyPistol] No material available for the flame effect.");
                return false;
            }

            GameObject holder = new GameObject("CompanyPistol_HoodFire");
            // Parented to the car with its world position kept and pointed at world up, so the
            // cone emits upward.
            holder.transform.SetParent(vehicle, true);
            holder.transform.position = point;
            holder.transform.rotation = Quaternion.LookRotation(Vector3.up);
            ParticleSystem system = holder.AddComponent<ParticleSystem>();
            system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            // A looping 28-particle-per-second flame in world space: each particle lives 0.4 to
            // 0.8 s, rises slowly against -0.1 gravity, fades from yellow to transparent orange
            // and shrinks to 20 % of its size.
            ParticleSystem.MainModule main = system.main;
            main.duration = 5f;
            main.loop = true;
            main.playOnAwake = false;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.4f, 0.8f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.8f, 1.8f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.25f, 0.5f);
            main.startColor = new ParticleSystem.MinMaxGradient(new Color(1f, 0.75f, 0.25f, 0.9f), new Color(1f, 0.35f, 0.05f, 0.9f));
            main.gravityModifier = -0.1f;
            main.simulationSpace = ParticleSystemSimulationSpace.World;

            ParticleSystem.EmissionModule emission = system.emission;
            emission.rateOverTime = 28f;

            ParticleSystem.ShapeModule shape = system.shape;
            shape.shapeType = ParticleSystemShapeType.Cone;
            shape.angle = 14f;
            shape.radius = 0.25f;

            ParticleSystem.ColorOverLifetimeModule color = system.colorOverLifetime;
            color.enabled = true;
            Gradient fade = new Gradient();
            fade.SetKeys(
                new GradientColorKey[]
                {
                    new GradientColorKey(new Color(1f, 0.9f, 0.5f), 0f),
                    new GradientColorKey(new Color(1f, 0.3f, 0f), 1f)
                },
                new GradientAlphaKey[]
                {
                    new GradientAlphaKey(0.9f, 0f),
                    new GradientAlphaKey(0f, 1f)
                });
            color.color = new ParticleSystem.MinMaxGradient(fade);

            ParticleSystem.SizeOverLifetimeModule size = system.sizeOverLifetime;
            size.enabled = true;
            size.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 1f, 1f, 0.2f));

            ParticleSystemRenderer renderer = holder.GetComponent<ParticleSystemRenderer>();
            renderer.renderMode = ParticleSystemRenderMode.Billboard;
            renderer.sharedMaterial = material;

            system.Play();
            // The flame ends after 90 s.
            UnityEngine.Object.Destroy(holder, 90f);
            return true;
        }

        // Wakes the first living RadMech the shot reaches before anything blocks it.
        void WakeRadMechFromShot(RaycastHit[] sortedHits, float blockDistance)
        {
            // Far hits are skipped, and the first living RadMech before the blocker is woken; only
            // one mech per shot.
            foreach (RaycastHit rayHit in sortedHits)
            {
                if (rayHit.transform == null || rayHit.distance > blockDistance + 0.01f)
                {
                    continue;
                }
                RadMechAI radMech = rayHit.transform.GetComponentInParent<RadMechAI>();
                if (radMech != null && !radMech.isEnemyDead)
                {
                    WakeRadMech(radMech);
                    break;
                }
            }
        }

        // Forces a dormant RadMech awake: enables the component, flips wake-related
        // flags, calls wake methods if there are any, and switches it to the active state.
        void WakeRadMech(RadMechAI radMech)
        {
            Type type = radMech.GetType();
            // The state before the changes is kept for the log.
            int stateBefore = radMech.currentBehaviourStateIndex;

            if (!radMechApiLogged)
            {
                // Logs once per session the declared members whose names suggest activity, sleep,
                // power or start.
                radMechApiLogged = true;
                StringBuilder sb = new StringBuilder("[CompanyPistol] RadMechAI wake-related members: ");
                foreach (MemberInfo member in type.GetMembers(BindingFlags.DeclaredOnly | AnyInstance))
                {
                    string lower = member.Name.ToLowerInvariant();
                    bool interesting = lower.Contains("active") || lower.Contains("dormant") || lower.Contains("disabled")
                        || lower.Contains("enabled") || lower.Contains("awake") || lower.Contains("sleep")
                        || lower.Contains("wake") || lower.Contains("power") || lower.Contains("start");
                    if (interesting)
                    {
                        sb.Append(member.MemberType).Append(' ').Append(member.Name).Append("; ");
                    }
                }
                Debug.Log(sb.ToString());
            }

            StringBuilder did = new StringBuilder();

            if (!radMech.enabled)
            {
                radMech.enabled = true;
                did.Append("enabled component; ");
            }

            // Boolean fields that mark the mech as dormant or awake.
            foreach (FieldInfo field in type.GetFields(BindingFlags.DeclaredOnly | AnyInstance))
            {
                if (field.FieldType != typeof(bool))
                {
                    continue;
                }
                string lower = field.Name.ToLowerInvariant();
                // Example: a field named "isDormant" that is true becomes false; "isAwake" that is
                // false becomes true; fields that are already right are left alone.
                bool deactivates = lower.Contains("inactive") || lower.Contains("dormant") || lower.Contains("disabled")
                    || lower.Contains("asleep") || lower.Contains("sleeping");
                bool activates = !deactivates
                    && (lower.Contains("awake") || lower.Contains("activated") || lower == "isactive" || lower == "active");
                try
                {
                    bool value = (bool)field.GetValue(radMech);
                    if (deactivates && value)
                    {
                        field.SetValue(radMech, false);
                        did.Append(field.Name).Append("=false; ");
                    }
                    else if (activates && !value)
                    {
                        field.SetValue(radMech, true);
                        did.Append(field.Name).Append("=true; ");
                    }
                }
                catch (Exception ex)
                {
                    Debug.LogWarning("[CompanyPistol] RadMech flag " + field.Name + ": " + ex.Message);
                }
            }

            // Built-in wake methods if this version ships any.
            foreach (MethodInfo method in type.GetMethods(BindingFlags.DeclaredOnly | AnyInstance))
            {
                // Only parameterless declared methods whose names suggest waking and not sleeping;
                // the Unity messages Awake, Start and OnEnable are excluded so they are not called
                // again.
                if (method.GetParameters().Length != 0 || method.IsAbstract || method.ContainsGenericParameters)
                {
                    continue;
                }
                string lower = method.Name.ToLowerInvariant();
                bool wakes = lower.Contains("wake") || lower.Contains("awaken") || lower.Contains("activate")
                    || lower.Contains("enablemech") || lower.Contains("startup") || lower.Contains("powerup");
                bool sleeps = lower.Contains("deactivate") || lower.Contains("disable") || lower.Contains("sleep")
                    || lower.Contains("shutdown") || lower.Contains("powerdown") || lower.Contains("stop");
                if (!wakes || sleeps || lower == "awake" || lower == "start" || lower == "onenable")
                {
                    continue;
                }
                try
                {
                    method.Invoke(radMech, null);
                    did.Append(method.Name).Append("(); ");
                }
                catch (Exception ex)
                {
                    Debug.LogWarning("[CompanyPistol] RadMech " + method.Name + "() failed: " + (ex.InnerException != null ? ex.InnerException.Message : ex.Message));
                }
            }

            // The game's own dormant -> active transition.
            if (radMech.currentBehaviourStateIndex == RadMechInactiveState)
            {
                radMech.SwitchToBehaviourState(RadMechActiveState);
                did.Append("SwitchToBehaviourState(" + RadMechActiveState + "); ");
            }

            Debug.Log("[CompanyPistol] RadMech shot: behaviour state " + stateBefore + " -> " + radMech.currentBehaviourStateIndex + ". Did: " + (did.Length > 0 ? did.ToString() : "nothing"));
        }

        void PlayRemoteMuzzleFlash()
        {
            // Fire is triggered only when the local player holds this gun; the flash plays for
            // everyone.
            TriggerGunAnimation("Fire");   // animates only when the local player holds the gun
            PlayMuzzleFlash();
        }

        // Crosshair pieces: white when ready, orange while reloading, with a dark outline.
        static void DrawBox(float x, float y, float w, float h, Color color)
        {
            // GUI.color is left changed after each call; OnGUI restores it.
            GUI.color = color;
            GUI.DrawTexture(new Rect(x, y, w, h), Texture2D.whiteTexture);
        }

        void OnGUI()
        {
            // OnGUI runs several times per frame for different events; drawing only during Repaint
            // draws each element once.
            if (Event.current == null || Event.current.type != EventType.Repaint)
            {
                return;
            }
            PlayerControllerB local = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
            // Only for the local holder with the gun in hand, alive, not busy and with the cursor
            // locked.
            if (local == null || playerHeldBy != local || !isHeld || isPocketed || local.isPlayerDead || IsLocalPlayerBusy() || Cursor.lockState != CursorLockMode.Locked)
            {
                return;
            }

            Color saved = GUI.color;
            bool reloading = isReloading;
            Color accent = reloading ? new Color(1f, 0.6f, 0.15f, 0.95f) : new Color(1f, 1f, 1f, 0.95f);
            Color outline = new Color(0f, 0f, 0f, 0.8f);
            float cx = Screen.width * 0.5f;
            float cy = Screen.height * 0.5f;
            const float gap = 5f;       // from the exact screen centre to each arm
            const float arm = 9f;       // arm length
            const float thickness = 2f;
            const float outlineWidth = 1f;
            // Pass 0 draws the dark outline grown 1 px on every side, and pass 1 draws the arms on
            // top. Example at 1920×1080: the left arm spans x 946..955 and y 539..541, its outline
            // x 945..956 and y 538..542.
            for (int pass = 0; pass < 2; pass++)
            {
                float grow = pass == 0 ? outlineWidth : 0f;
                Color color = pass == 0 ? outline : accent;
                // left, right, top, bottom, centre dot
                DrawBox(cx - gap - arm - grow, cy - thickness * 0.5f - grow, arm + grow * 2f, thickness + grow * 2f, color);
                DrawBox(cx + gap - grow, cy - thickness * 0.5f - grow, arm + grow * 2f, thickness + grow * 2f, color);
                DrawBox(cx - thickness * 0.5f - grow, cy - gap - arm - grow, thickness + grow * 2f, arm + grow * 2f, color);
                DrawBox(cx - thickness * 0.5f - grow, cy + gap - grow, thickness + grow * 2f, arm + grow * 2f, color);
                DrawBox(cx - thickness * 0.5f - grow, cy - thickness * 0.5f - grow, thickness + grow * 2f, thickness + grow * 2f, color);
            }
            // DrawBox changes GUI.color, which tints the labels below as well, so it is restored
            // here, before them and for other OnGUI code.
            GUI.color = saved;

            // GUI.skin can only be read inside OnGUI, so the styles are created here on first use
            // and kept in static fields.
            if (ammoStyle == null)
            {
                ammoStyle = new GUIStyle(GUI.skin.label);
                ammoStyle.alignment = TextAnchor.MiddleRight;
                ammoStyle.fontStyle = FontStyle.Bold;
                ammoShadowStyle = new GUIStyle(ammoStyle);
            }
            // 3.5 % of the screen height, at least 14: 1080 px gives 38.
            int fontSize = Mathf.Max(14, Mathf.RoundToInt(Screen.height * 0.035f));
            ammoStyle.fontSize = fontSize;
            ammoShadowStyle.fontSize = fontSize;
            string text = reloading ? "RELOADING" : displayAmmo + " / " + MagazineSize;
            Rect area = new Rect(Screen.width - 330f, Screen.height - 90f, 300f, 60f);
            ammoShadowStyle.normal.textColor = new Color(0f, 0f, 0f, 0.85f);
            // The shadow is drawn 2 px down and right first; the label goes over it, orange while
            // reloading, red at 3 rounds or fewer.
            GUI.Label(new Rect(area.x + 2f, area.y + 2f, area.width, area.height), text, ammoShadowStyle);
            ammoStyle.normal.textColor = reloading ? new Color(1f, 0.6f, 0.15f, 1f) : (displayAmmo <= 3 ? new Color(1f, 0.35f, 0.3f, 1f) : Color.white);
            GUI.Label(area, text, ammoStyle);

            if (tuning)
            {
                if (tuneStyle == null)
                {
                    tuneStyle = new GUIStyle(GUI.skin.label);
                    tuneStyle.alignment = TextAnchor.UpperLeft;
                    tuneStyle.fontStyle = FontStyle.Bold;
                }
                // While tuning, a help panel at the top left shows the keys and the current
                // offsets.
                tuneStyle.fontSize = Mathf.Max(13, Mathf.RoundToInt(Screen.height * 0.022f));
                tuneStyle.normal.textColor = new Color(1f, 0.85f, 0.2f, 1f);
                string info = "VIEWMODEL TUNING  (F8 = save & exit, Backspace = base offsets)\n"
                    + "Arrows = left/right/up/down, PageUp/PageDown = forward/back\n"
                    + "Hold Left Alt or Right Shift = rotate, Right Ctrl = fine\n"
                    + "Position " + tunePos.ToString("F3") + "   Rotation " + tuneRot.ToString("F1");
                GUI.Label(new Rect(20f, 20f, Screen.width * 0.7f, 140f), info, tuneStyle);
            }
        }

        static GUIStyle ammoStyle;
        static GUIStyle ammoShadowStyle;
        static GUIStyle tuneStyle;

        void PlayRemoteGunshot(Vector3 position)
        {
            // A full spatial blend makes the shot sound come from the shooter's position; the
            // object is destroyed after 5 s.
            if (Class1.PluginForThePistol.instance == null)
            {
                return;
            }
            // Temporary object, independent of the item being hidden or disabled
            GameObject soundObject = new GameObject("CompanyPistol_RemoteShot");
            soundObject.transform.position = position;
            AudioSource source = soundObject.AddComponent<AudioSource>();
            source.spatialBlend = 1f;
            source.PlayOneShot(Class1.PluginForThePistol.instance.Shoot);
            UnityEngine.Object.Destroy(soundObject, 5f);
        }

        void SpawnImpactLocal(Vector3 point, Quaternion rotation, ImpactType type, bool hasImpact, float pitch)
        {
            // Nothing spawns for a missing impact or ImpactType.None; the items load here on
            // machines where they have not loaded yet.
            if (!hasImpact || type == ImpactType.None)
            {
                return;
            }
            if (RockSound == null)
            {
                LoadSoundItems();
            }
            Item item = GetImpactItem(type);
            if (item == null || item.spawnPrefab == null)
            {
                return;
            }
            // The impact prefab plays at the hit point with the shot's pitch, and this pistol's
            // coroutine removes it after 5 s.
            GameObject instance = UnityEngine.Object.Instantiate(item.spawnPrefab, point, rotation);
            AudioSource audioSource = instance.GetComponent<AudioSource>();
            if (audioSource != null)
            {
                audioSource.pitch = pitch;
            }
            StartCoroutine(DestroyAfterDelay(instance, 5f));
        }

        Item GetImpactItem(ImpactType type)
        {
            // ImpactType.None and any other value give null, and SpawnImpactLocal then spawns
            // nothing.
            switch (type)
            {
                case ImpactType.Rock:
                    return RockSound;
                case ImpactType.Metal:
                    return MetalSound;
                case ImpactType.Gravel:
                    return GravelSound;
                case ImpactType.Wood:
                    return WoodSound;
                case ImpactType.Grass:
                    return GrassSound;
                case ImpactType.Snow:
                    return SnowSound;
                case ImpactType.Bush:
                    return BushSound;
                case ImpactType.Water:
                    return WaterSound;
                case ImpactType.Untagged:
                    return UntaggedSound;
                default:
                    return null;
            }
        }

        void SpawnCharacterHitEffect(Vector3 point, Quaternion rotation)
        {
            if (Class1.PluginForThePistol.instance == null)
            {
                return;
            }
            GameObject prefab = Class1.PluginForThePistol.instance.HitEffectPrefab;
            if (prefab == null)
            {
                return;
            }
            // The instance is activated explicitly, in case the prefab is stored inactive.
            GameObject instance = UnityEngine.Object.Instantiate(prefab, point, rotation);
            instance.SetActive(true);

            // Lifetime is the longest of 1 s, each system's duration plus its longest particle
            // life, and each clip's length at its pitch. Example: 0.5 + 0.8 = 1.3 s, and a 1.2 s
            // clip at pitch 0.9 lasts 1.33 s, so destruction comes after 1.83 s.
            float lifetime = 1f;
            ParticleSystem[] systems = instance.GetComponentsInChildren<ParticleSystem>(true);
            foreach (ParticleSystem system in systems)
            {
                system.Play(true);
                ParticleSystem.MainModule main = system.main;
                float effectLifetime = main.duration + main.startLifetime.constantMax;
                if (effectLifetime > lifetime)
                {
                    lifetime = effectLifetime;
                }
            }
            AudioSource[] sources = instance.GetComponentsInChildren<AudioSource>(true);
            foreach (AudioSource source in sources)
            {
                // Each shot sounds slightly different; the pitch also changes how
                // long the clip runs
                source.pitch = UnityEngine.Random.Range(0.9f, 1.15f);
                if (!source.isPlaying)
                {
                    source.Play();
                }
                if (source.clip != null)
                {
                    // A lower pitch plays the clip longer, hence the division; the pitch is held
                    // at 0.1 or more.
                    float clipLength = source.clip.length / Mathf.Max(0.1f, source.pitch);
                    if (clipLength > lifetime)
                    {
                        lifetime = clipLength;
                    }
                }
            }
            // Half a second of margin, never more than 10 s in total.
            UnityEngine.Object.Destroy(instance, Mathf.Min(lifetime + 0.5f, 10f));
        }

        PlayerControllerB GetPlayer(ulong clientId)
        {
            if (StartOfRound.Instance == null || StartOfRound.Instance.allPlayerScripts == null)
            {
                return null;
            }
            PlayerControllerB[] players = StartOfRound.Instance.allPlayerScripts;
            // Client 0 is the host, taken to be in slot 0.
            if (clientId == 0)
            {
                return players.Length != 0 ? players[0] : null;
            }
            // Prefer the slot claimed by that client: indices are slot numbers, not
            // client ids, and after a disconnect the two stop matching.
            foreach (PlayerControllerB candidate in players)
            {
                // Example: client 3 in slot 2 is found by its actualClientId; a slot only counts
                // while it is controlled or its player is dead.
                if (candidate != null && candidate.actualClientId == clientId && (candidate.isPlayerControlled || candidate.isPlayerDead))
                {
                    return candidate;
                }
            }
            // With no match, the ID is used as a slot index if it is in range, otherwise no
            // player.
            if (clientId >= (ulong)players.Length)
            {
                return null;
            }
            return players[(int)clientId];
        }

        IEnumerator WaitForShotDelay()
        {
            // Restores the client fire gate after 0.5 s.
            yield return new WaitForSeconds(0.5f);
            canShoot = true;
        }

        IEnumerator DestroyAfterDelay(GameObject target, float delay)
        {
            yield return new WaitForSeconds(delay);
            // The null test skips objects that were already destroyed some other way.
            if (target != null)
            {
                UnityEngine.Object.Destroy(target);
            }
        }
    }
}
