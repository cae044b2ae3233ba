using System.Collections.Generic;
using System.Linq;
using CompanyPistol.Example;
using GameNetcodeStuff;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace CompanyPistol.Tests
{
    /// <summary>
    /// J9: the mod as host or as client, with a second NetworkManager in this process as the other
    /// machine, sending and receiving the mod's named messages as real bytes.
    /// </summary>
    public class MultiplayerTests : LevelTest
    {
        const string ShotName = "CompanyPistol.Shot";
        const string FxName = "CompanyPistol.Fx";
        const string DamageName = "CompanyPistol.Damage";
        const string ReloadRequestName = "CompanyPistol.ReloadRequest";
        const string ReloadFxName = "CompanyPistol.ReloadFx";

        sealed class Received
        {
            public ulong Sender;
            public FastBufferReader Payload;
        }

        // J9: a client's Shot is resolved on the host as that client's player, Fx brings the
        // server's ammo back, and a ReloadRequest comes back as ReloadFx.
        [Fact]
        public void AClientsShotAndReloadAreResolvedOnTheHost()
        {
            PlayerControllerB remote = Level.BuildPlayer("Remote", new Vector3(4f, 0f, 0f), 1);
            StartWithPistol(true, remote);
            NetworkManager client = Join();
            remote.GrabObject(Pistol);
            Vector3 camera = remote.gameplayCamera.transform.position;
            EnemyAI enemy = Enemy(camera + new Vector3(0f, 0f, 6f));
            List<Received> fx = Record(client, FxName);
            List<Received> reloadFx = Record(client, ReloadFxName);

            Send(client, ShotName, 0, Pistol.NetworkObjectId, camera, Vector3.forward);
            Level.RunFrames(3);
            Assert.Equal(2, enemy.enemyHP);
            Assert.Equal(10, FxAmmo(Assert.Single(fx).Payload));

            Send(client, ReloadRequestName, 0, Pistol.NetworkObjectId);
            Level.RunFrames(3);
            Assert.Equal(Pistol.NetworkObjectId, ReadId(Assert.Single(reloadFx).Payload));

            // The server refuses shots while its reload runs.
            Send(client, ShotName, 0, Pistol.NetworkObjectId, camera, Vector3.forward);
            Level.RunFrames(3);
            Assert.Equal(2, enemy.enemyHP);
            Assert.Single(fx);
        }

        // ClaimShotFeedback: the feedback this machine played for a click is not repeated by the
        // shot's effects within 0.4 s; a shot it did not see clicked is heard from the shooter.
        [Fact]
        public void ShotFeedbackIsNotRepeatedWithinFourTenthsOfASecond()
        {
            PlayerControllerB remote = Level.BuildPlayer("Remote", new Vector3(4f, 0f, 0f), 1);
            StartWithPistol(true, remote);
            NetworkManager client = Join();
            remote.GrabObject(Pistol);
            Vector3 camera = remote.gameplayCamera.transform.position;

            remote.UseHeldItem();
            Send(client, ShotName, 0, Pistol.NetworkObjectId, camera, Vector3.forward);
            Level.RunFrames(3);
            Assert.Single(remote.itemAudio.played);
            Assert.Equal(0, RemoteShots());

            Level.RunFrames(8);
            Send(client, ShotName, 0, Pistol.NetworkObjectId, camera, Vector3.forward);
            Level.RunFrames(3);
            Assert.Equal(1, RemoteShots());
        }

        static int RemoteShots()
        {
            return UnityEngine.Object.FindObjectsOfType<AudioSource>().Count(source => source.name == "CompanyPistol_RemoteShot");
        }

        // J4, J9: the host's shot at client 1's player sends Damage 8 to client 1 and leaves the
        // host's copy of that player whole; Damage that a client sends hurts nobody.
        [Fact]
        public void DamageGoesFromTheHostToTheHitClientOnly()
        {
            PlayerControllerB remote = Level.BuildPlayer("Remote", new Vector3(0f, 0f, 5f), 1);
            StartWithPistol(true, remote);
            NetworkManager client = Join();
            List<Received> damage = Record(client, DamageName);

            Shoot();
            Assert.Equal(8, ReadInt(Assert.Single(damage).Payload));
            Assert.Equal(100, remote.health);

            Send(client, DamageName, 0, 50);
            Level.RunFrames(3);
            Assert.Equal(100, Player.health);
            Assert.Equal(100, remote.health);
        }

        // J9, J10: on a client, Fx from the host sets the HUD's count and spawns the impact,
        // Damage hurts the client's own player, and ReloadFx starts the reload.
        [Fact]
        public void AClientPlaysWhatTheHostSends()
        {
            NetworkManager host = StartAsClient();
            ulong client = Network.LocalClientId;
            Send(host, FxName, client, Pistol.NetworkObjectId, 0UL, new Vector3(3f, 0f, 0f), new Vector3(0f, 1f, 6f), Quaternion.identity,
                1, 1, 0, Vector3.zero, Quaternion.identity, 1f, 0, Vector3.zero, Quaternion.identity, 7, 0, 0);
            Level.RunFrames(3);
            Assert.Contains("7 / 11", Hud());
            Assert.Equal(new[] { "RockImpact(Clone)" }, Impacts());

            Send(host, DamageName, client, 30);
            Level.RunFrames(3);
            Assert.Equal(70, Player.health);

            Send(host, ReloadFxName, client, Pistol.NetworkObjectId);
            Level.RunFrames(3);
            Assert.Contains("RELOADING", Hud());
        }

        // J9: a client's left click sends Shot (camera origin and forward) and R sends
        // ReloadRequest to the server, which sees the client's id as the sender.
        [Fact]
        public void AClientsClickAndReloadKeyGoToTheHost()
        {
            NetworkManager host = StartAsClient();
            List<Received> shots = Record(host, ShotName);
            List<Received> reloads = Record(host, ReloadRequestName);

            Player.UseHeldItem();
            Level.RunFrames(3);
            Received shot = Assert.Single(shots);
            Assert.Equal(Network.LocalClientId, shot.Sender);
            FastBufferReader payload = shot.Payload;
            payload.ReadValueSafe(out ulong pistolId);
            payload.ReadValueSafe(out Vector3 origin);
            payload.ReadValueSafe(out Vector3 direction);
            Assert.Equal(Pistol.NetworkObjectId, pistolId);
            Assert.Equal(new Vector3(0f, 1.6f, 0f), origin);
            Assert.Equal(Vector3.forward, direction);

            Keyboard.current.Press(Key.R);
            Level.RunFrames(1);
            Keyboard.current.Release(Key.R);
            Level.RunFrames(2);
            Received reload = Assert.Single(reloads);
            Assert.Equal(Network.LocalClientId, reload.Sender);
            Assert.Equal(Pistol.NetworkObjectId, ReadId(reload.Payload));
        }

        // J9: the server drops a Shot for a pistol the sender does not hold and one 0.2 s after
        // the last, replaces an origin 9 m off by the camera and a zero direction by its forward.
        [Fact]
        public void TheServerChecksEachShotRequest()
        {
            PlayerControllerB remote = Level.BuildPlayer("Remote", new Vector3(4f, 0f, 0f), 1);
            StartWithPistol(true, remote);
            NetworkManager client = Join();
            Vector3 camera = remote.gameplayCamera.transform.position;
            Vector3 drifted = camera + new Vector3(9f, 0f, 0f);
            EnemyAI inSight = Enemy(camera + new Vector3(0f, 0f, 6f));
            EnemyAI beforeDrifted = Enemy(drifted + new Vector3(0f, 0f, 6f));
            inSight.enemyHP = 10;
            List<Received> fx = Record(client, FxName);

            // The host's player still holds the pistol.
            Send(client, ShotName, 0, Pistol.NetworkObjectId, camera, Vector3.forward);
            Level.RunFrames(3);
            Assert.Equal(10, inSight.enemyHP);
            Assert.Empty(fx);

            remote.GrabObject(Pistol);
            Send(client, ShotName, 0, Pistol.NetworkObjectId, camera, Vector3.forward);
            Level.RunFrames(4);
            Send(client, ShotName, 0, Pistol.NetworkObjectId, camera, Vector3.forward);
            Level.RunFrames(4);
            Assert.Equal(9, inSight.enemyHP);
            Assert.Single(fx);

            Send(client, ShotName, 0, Pistol.NetworkObjectId, drifted, Vector3.forward);
            Level.RunFrames(6);
            Assert.Equal(8, inSight.enemyHP);
            Assert.Equal(3, beforeDrifted.enemyHP);

            Send(client, ShotName, 0, Pistol.NetworkObjectId, camera, Vector3.zero);
            Level.RunFrames(6);
            Assert.Equal(7, inSight.enemyHP);
            Assert.Equal(3, fx.Count);
        }

        // GetPlayer: slot 1 holds the player of client 2, so client 2's Shot is resolved as that
        // player and not as slot 2, which does not exist.
        [Fact]
        public void AShotIsResolvedAsThePlayerWhoseClientIdMatches()
        {
            PlayerControllerB remote = Level.BuildPlayer("Remote", new Vector3(4f, 0f, 0f), 2);
            StartWithPistol(true, remote);
            Join();
            NetworkManager client = Join();
            Assert.Equal(2UL, client.LocalClientId);
            remote.GrabObject(Pistol);
            Vector3 camera = remote.gameplayCamera.transform.position;
            EnemyAI enemy = Enemy(camera + new Vector3(0f, 0f, 6f));

            Send(client, ShotName, 0, Pistol.NetworkObjectId, camera, Vector3.forward);
            Level.RunFrames(3);
            Assert.Equal(2, enemy.enemyHP);
        }

        /// <summary>
        /// The mod's NetworkManager is made first, so it is Singleton, and joins a raw host as
        /// client; the local player has the client's id and holds a pistol spawned here.
        /// </summary>
        NetworkManager StartAsClient()
        {
            Network = new GameObject("NetworkManager").AddComponent<NetworkManager>();
            NetworkManager host = new GameObject("RawHost").AddComponent<NetworkManager>();
            host.StartHost();
            Network.Port = host.Port;
            Network.StartClient();
            WaitForId(Network);
            Player = Level.BuildPlayer("Player", Vector3.zero, Network.LocalClientId);
            Round = Level.BuildManagers(Player);
            Pistol = Level.BuyPistol(Vector3.zero);
            Level.RunFrames(1);
            Player.GrabObject(Pistol);
            Cursor.lockState = CursorLockMode.Locked;
            Level.RunFrames(4);
            return host;
        }

        NetworkManager Join()
        {
            NetworkManager client = new GameObject("RawClient").AddComponent<NetworkManager>();
            client.Port = Network.Port;
            client.StartClient();
            WaitForId(client);
            return client;
        }

        static void WaitForId(NetworkManager client)
        {
            for (int i = 0; i < 20 && client.LocalClientId == 0; i++)
            {
                Level.RunFrames(1);
            }
            Assert.NotEqual(0UL, client.LocalClientId);
        }

        EnemyAI Enemy(Vector3 position)
        {
            GameObject body = Level.AddBox("Bracken", position, Vector3.one, LayerMask.NameToLayer("Enemies"));
            EnemyAI enemy = body.AddComponent<FlowermanAI>();
            Round.SpawnedEnemies.Add(enemy);
            return enemy;
        }

        static void Send(NetworkManager sender, string name, ulong to, params object[] values)
        {
            using (FastBufferWriter writer = new FastBufferWriter(256, Allocator.Temp))
            {
                foreach (object value in values)
                {
                    switch (value)
                    {
                        case ulong id:
                            writer.WriteValueSafe(id);
                            break;
                        case int number:
                            writer.WriteValueSafe(number);
                            break;
                        case float single:
                            writer.WriteValueSafe(single);
                            break;
                        case Vector3 vector:
                            writer.WriteValueSafe(vector);
                            break;
                        default:
                            writer.WriteValueSafe((Quaternion)value);
                            break;
                    }
                }
                sender.CustomMessagingManager.SendNamedMessage(name, to, writer, NetworkDelivery.Reliable);
            }
        }

        static List<Received> Record(NetworkManager peer, string name)
        {
            List<Received> log = new List<Received>();
            peer.CustomMessagingManager.RegisterNamedMessageHandler(name, (ulong sender, FastBufferReader payload) => log.Add(new Received { Sender = sender, Payload = payload }));
            return log;
        }

        static ulong ReadId(FastBufferReader payload)
        {
            payload.ReadValueSafe(out ulong id);
            return id;
        }

        static int ReadInt(FastBufferReader payload)
        {
            payload.ReadValueSafe(out int value);
            return value;
        }

        // The ammo left follows 132 bytes of the Fx payload, which are skipped as 33 floats.
        static int FxAmmo(FastBufferReader fx)
        {
            for (int i = 0; i < 33; i++)
            {
                fx.ReadValueSafe(out float skipped);
            }
            return ReadInt(fx);
        }
    }
}
