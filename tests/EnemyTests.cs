using System;
using System.Linq;
using CompanyPistol.Example;
using UnityEngine;
using Xunit;

namespace CompanyPistol.Tests
{
    public class EnemyTests : LevelTest
    {
        /// <summary>
        /// A fresh level with a T on the given layer 10 m in front of the player, shot once.
        /// </summary>
        Component ShootAt(Type type, string layer)
        {
            Level.LoadMod(ConfigFolder);
            StartWithPistol(true);
            Component target = Level.AddBox(type.Name, new Vector3(0f, 1f, 10f), new Vector3(1f, 2f, 1f), LayerMask.NameToLayer(layer)).AddComponent(type);
            Shoot();
            return target;
        }

        T ShootAt<T>(string layer = "Enemies") where T : Component
        {
            return (T)ShootAt(typeof(T), layer);
        }

        static bool HitEffectShown()
        {
            return UnityEngine.Object.FindObjectsOfType<AudioSource>().Any(source => source.name == "HitEffect(Clone)");
        }

        // J5: each enemy type's reaction to a shot, with the hit effect.
        [Fact]
        public void EachEnemyTypeReactsToAShot()
        {
            (Type type, int hp, bool targeted, Func<EnemyAI, bool> reaction)[] cases =
            {
                (typeof(CaveDwellerAI), 2, false, enemy => ((CaveDwellerAI)enemy).isAdult),
                (typeof(FlowermanAI), 2, true, enemy => true),
                (typeof(HoarderBugAI), 2, true, enemy => true),
                (typeof(RadMechAI), 2, false, enemy => enemy.currentBehaviourStateIndex == 1),
                (typeof(MouthDogAI), 2, true, enemy => enemy.movingTowardsTargetPlayer),
                (typeof(NutcrackerEnemyAI), 2, true, enemy => true),
                (typeof(SandSpiderAI), 2, false, enemy => true),
                (typeof(SpringManAI), 3, true, enemy => enemy.movingTowardsTargetPlayer),
                (typeof(MaskedPlayerEnemy), 2, true, enemy => true),
                (typeof(CrawlerAI), 2, false, enemy => ((CrawlerAI)enemy).chasedPlayerObjectId == Player.gameObject.GetInstanceID()),
                (typeof(JesterAI), 3, true, enemy => true),
                (typeof(PufferAI), 2, false, enemy => ((PufferAI)enemy).lastBittenPlayerId == 0),
                (typeof(DoublewingAI), 3, false, enemy => enemy.isEnemyDead),
                (typeof(EnemyAI), 2, false, enemy => true)
            };
            foreach ((Type type, int hp, bool targeted, Func<EnemyAI, bool> reaction) in cases)
            {
                EnemyAI enemy = (EnemyAI)ShootAt(type, "Enemies");
                Assert.True(hp == enemy.enemyHP, type.Name + " HP " + enemy.enemyHP);
                Assert.True(targeted == (enemy.targetPlayer == Player), type.Name + " target");
                Assert.True(reaction(enemy), type.Name + " reaction");
                Assert.True(HitEffectShown(), type.Name + " hit effect");
            }
        }

        // J5: bees and their hive react but show no hit effect.
        [Fact]
        public void BeesShowNoHitEffect()
        {
            DocileLocustBeesAI hive = ShootAt<DocileLocustBeesAI>();
            Assert.Same(Player, hive.targetPlayer);
            Assert.False(HitEffectShown());
            RedLocustBees bees = ShootAt<RedLocustBees>();
            Assert.Equal(2, bees.enemyHP);
            Assert.False(HitEffectShown());
        }

        // J5: every shot is heard by the mouth dogs, at twice their distance with a floor of 1.
        [Fact]
        public void MouthDogsHearEveryShot()
        {
            StartWithPistol(false);
            MouthDogAI far = Level.AddBox("Far", new Vector3(20f, 0f, 0f), Vector3.one, 19).AddComponent<MouthDogAI>();
            MouthDogAI near = Level.AddBox("Near", new Vector3(0.3f, 0f, 0f), Vector3.one, 19).AddComponent<MouthDogAI>();
            Round.SpawnedEnemies.Add(far);
            Round.SpawnedEnemies.Add(near);
            Shoot();
            Shoot();
            Assert.Equal(2, far.noisesHeard);
            Assert.Equal(40f, far.lastNoiseLoudness, 3);
            Assert.Equal(1f, near.lastNoiseLoudness, 3);
        }

        // J5: a dormant RadMech on any layer is woken by the shot ray, unless a wall is before it.
        [Fact]
        public void TheShotRayWakesADormantRadMechBeforeTheBlocker()
        {
            RadMechAI mech = ShootAt<RadMechAI>("Default");
            Assert.Equal(1, mech.currentBehaviourStateIndex);
            Assert.Equal(3, mech.enemyHP);

            Level.LoadMod(ConfigFolder);
            StartWithPistol(false);
            Box("Wall", 5f, "Concrete");
            RadMechAI hidden = Level.AddBox("Mech", new Vector3(0f, 1f, 10f), Vector3.one * 2f, 0).AddComponent<RadMechAI>();
            Shoot();
            Assert.Equal(0, hidden.currentBehaviourStateIndex);
        }

        // The enemy ray takes the Enemies layer alone: a collider on another layer before the enemy
        // does not hide it.
        [Fact]
        public void TheEnemyRayTestsTheEnemiesLayerAlone()
        {
            StartWithPistol(false);
            Level.AddBox("Trigger volume", new Vector3(0f, 1f, 5f), Vector3.one * 2f, 23);
            FlowermanAI enemy = Level.AddBox("Enemy", new Vector3(0f, 1f, 10f), Vector3.one * 2f, 19).AddComponent<FlowermanAI>();
            Shoot();
            Assert.Equal(2, enemy.enemyHP);
        }

        // J6: a landmine is pressed and exploded; a turret goes berserk.
        [Fact]
        public void HazardsReactToAShot()
        {
            Landmine mine = ShootAt<Landmine>("MapHazards");
            Assert.True(mine.pressed && mine.hasExploded);
            Turret turret = ShootAt<Turret>("MapHazards");
            Assert.True(turret.berserkMode);
        }

        // J7: a twelfth of the cruiser's HP a shot, hood fire from the seventh shot, destroyed on the
        // twelfth, with sparks and a metal impact.
        [Fact]
        public void TwelveShotsDestroyTheCruiser()
        {
            StartWithPistol(true);
            VehicleController cruiser = Level.AddBox("Cruiser", new Vector3(0f, 1f, 10f), new Vector3(2f, 2f, 4f), 0).AddComponent<VehicleController>();
            cruiser.carHP = 50;
            Shoot();
            Assert.Equal(46, cruiser.carHP);
            Assert.Contains("MetalImpact(Clone)", Impacts());
            Assert.NotNull(UnityEngine.Object.FindObjectsOfType<ParticleSystem>().FirstOrDefault(system => system.name == "CompanyPistol_CruiserSparks"));
            for (int shot = 2; shot <= 6; shot++)
            {
                Shoot();
            }
            Assert.Null(cruiser.GetComponentInChildren<ParticleSystem>());
            Shoot();
            Assert.Equal("CompanyPistol_HoodFire", cruiser.GetComponentInChildren<ParticleSystem>().name);
            for (int shot = 8; shot <= 11; shot++)
            {
                Shoot();
            }
            Assert.Equal(6, cruiser.carHP);
            Assert.False(cruiser.carDestroyed);
            Level.RunFrames(60);
            Shoot();
            Assert.True(cruiser.carDestroyed);
            Assert.Equal(0, cruiser.carHP);
        }
    }
}
