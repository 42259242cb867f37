/*
 * Checks how a placed ballista picks and drops targets, and what the noob bolts it fires carry and
 * do once in the world. Targeting tests move creatures and flip target settings, then run frames
 * through Scan and compare the turret's chosen target. Bolt tests place bolts or fire shots, step
 * every projectile with Fly, and check damages, scale, dropped bolts and the health of whatever
 * was hit.
 */
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace NoobBallista.Tests
{
    public class TargetingAndBoltTests : GameTest
    {
        // The first frame takes the config, the second scans with it.
        private static Character Scan(Turret turret)
        {
            for (int frame = 0; frame < 2; frame++)
            {
                // The timer is zeroed on each frame so the target update does not wait out its
                // interval.
                turret.m_updateTargetTimer = 0f;
                turret.Update();
            }
            return turret.m_target;
        }

        /// <summary>
        /// A spent bolt that lands becomes an item in the world, so counting noob bolt items shows
        /// whether one came back.
        /// </summary>
        private static int NoobBoltsInWorld() => Object.FindObjectsOfType<ItemDrop>().Count(i => i.m_nview.GetPrefabName() == "NoobBolt");

        [Fact]
        public void TargetsTheClosestAllowedCreatureInView()
        {
            Turret turret = PlaceBallista();
            Character greyling = Spawn<Character>("Greyling", new Vector3(0f, 0f, 20f));
            Spawn<Character>("Neck", new Vector3(0f, 0f, 35f));
            // The greyling at 20 is chosen over the neck at 35.
            Assert.Same(greyling, Scan(turret));

            // Each creature comes closer than the last: the ballista keeps its target until the setting allows the newcomer,
            // except a boss, which leaves it with none.
            Character expected = greyling;
            void Appears(Character creature, ConfigEntry<bool> setting)
            {
                // While the setting is still off the newcomer, though closer, does not replace the
                // current target.
                Assert.Same(expected, Scan(turret));
                setting.Value = true;
                Assert.Same(creature, Scan(turret));
                expected = creature;
            }
            // Each newcomer is placed closer than the last: player at 15, wolf at 10, boss at 5.
            Player.transform.position = new Vector3(0f, 0f, 15f);
            Appears(Player, NoobBallista.IsTargetPlayer);
            Character tamed = Spawn<Character>("Wolf", new Vector3(0f, 0f, 10f));
            tamed.gameObject.AddComponent<Tameable>();
            tamed.m_tamed = true;
            Appears(tamed, NoobBallista.IsTargetTamed);
            Character boss = Spawn<Character>("Eikthyr", new Vector3(0f, 0f, 5f));
            boss.m_boss = true;
            // With expected set to null the first check wants no target at all while the boss
            // setting is off, then the boss once it is allowed.
            expected = null;
            Appears(boss, NoobBallista.IsTargetBoss);
        }

        [Fact]
        public void DropsATargetThatLeavesViewOrDiesAndAnyTargetWithoutAmmo()
        {
            Turret turret = PlaceBallista();
            Character greyling = Spawn<Character>("Greyling", new Vector3(0f, 0f, 10f));
            Assert.Same(greyling, Scan(turret));
            greyling.transform.position = new Vector3(0f, 0f, 40f);
            // Moved out to 40 the greyling is dropped, and moved back to 10 it is taken again.
            Assert.Null(Scan(turret));
            greyling.transform.position = new Vector3(0f, 0f, 10f);
            Assert.Same(greyling, Scan(turret));
            greyling.m_health = 0f;
            // The timer is set far from the zero Scan uses; the dead target is still dropped by
            // this one Update.
            turret.m_updateTargetTimer = 100f;
            turret.Update();
            Assert.False(turret.m_haveTarget);

            NoobBallista.IsRequiredAmmo.Value = true;
            Spawn<Character>("Greyling", new Vector3(0f, 0f, 10f));
            // A scan still picks a target with ammo required and none loaded, but after a shot the
            // next Update clears it.
            Assert.NotNull(Scan(turret));
            turret.ShootProjectile();
            turret.Update();
            Assert.Null(turret.m_target);
        }

        [Fact]
        public void NoobBoltsInTheWorldCarryTheConfiguredForceAndDamages()
        {
            var damages = new[] { NoobBallista.BoltDamage, NoobBallista.BoltBlunt, NoobBallista.BoltSlash, NoobBallista.BoltPierce, NoobBallista.BoltChop, NoobBallista.BoltPickAxe,
                NoobBallista.BoltFire, NoobBallista.BoltFrost, NoobBallista.BoltLighting, NoobBallista.BoltPoison, NoobBallista.BoltSpirit };
            // The eleven damage settings get the values 1 to 11 in order, so a swapped field would
            // show as a mismatch.
            for (int i = 0; i < damages.Length; i++) damages[i].Value = i + 1;
            NoobBallista.BoltAttackForce.Value = 30f;

            ItemDrop.ItemData.SharedData noobBolt = Place<ItemDrop>("NoobBolt", Vector3.zero).m_itemData.m_shared;
            HitData.DamageTypes d = noobBolt.m_damages;
            Assert.Equal(30f, noobBolt.m_attackForce);
            Assert.Equal(Enumerable.Range(1, 11).Select(i => (float)i),
                new[] { d.m_damage, d.m_blunt, d.m_slash, d.m_pierce, d.m_chop, d.m_pickaxe, d.m_fire, d.m_frost, d.m_lightning, d.m_poison, d.m_spirit });
            ItemDrop.ItemData.SharedData turretBolt = Place<ItemDrop>("TurretBolt", Vector3.zero).m_itemData.m_shared;
            // The game's bolt keeps its own force of 45, pierce of 75 and no fire.
            Assert.Equal((45f, 75f, 0f), (turretBolt.m_attackForce, turretBolt.m_damages.m_pierce, turretBolt.m_damages.m_fire));
        }

        [Fact]
        public void NoobBoltsInTheWorldKeepTheBallistaSizeWithinItsRange()
        {
            ZSyncTransform noobBolt = Place<ZSyncTransform>("NoobBolt", Vector3.zero);
            ZSyncTransform turretBolt = Place<ZSyncTransform>("TurretBolt", Vector3.zero);
            NoobBallista.BallistaSize.Value = 5f;
            noobBolt.OwnerSync();
            turretBolt.OwnerSync();
            // A size of 5 gives bolts of scale 1, and the game's bolt is also at 1.
            Assert.Equal((1f, 1f), (noobBolt.transform.localScale.x, turretBolt.transform.localScale.x));
            NoobBallista.BallistaSize.Value = 0.05f;
            noobBolt.ClientSync(0.02f);
            // A size of 0.05 still gives a noob bolt of scale 0.1.
            Assert.Equal(0.1f, noobBolt.transform.localScale.z);
        }

        [Fact]
        public void ASpentNoobBoltDropsOnlyWhileAmmoIsRequiredAndReturned()
        {
            Turret turret = PlaceBallista();
            foreach ((bool required, bool returned) in new[] { (true, true), (true, false), (false, true) })
            {
                NoobBallista.IsRequiredAmmo.Value = required;
                NoobBallista.IsReturnAmmo.Value = returned;
                int before = NoobBoltsInWorld();
                // One bolt is loaded each round so a shot is possible when ammo is required.
                turret.m_nview.InvokeRPC("RPC_AddAmmo", "NoobBolt");
                turret.ShootProjectile();
                // After 201 steps no projectile may remain.
                Fly(201);
                Assert.Empty(Object.FindObjectsOfType<Projectile>());
                // Of the three cases only required and returned together leave one more noob bolt
                // in the world.
                Assert.Equal(required && returned ? before + 1 : before, NoobBoltsInWorld());
            }
        }

        [Fact]
        public void NoobBoltsSparePlayersAndTamedCreaturesUnlessAllowed()
        {
            Turret turret = PlaceBallista();
            Character greyling = Spawn<Character>("Greyling", new Vector3(10f, 0f, 0f));
            Character tamed = Spawn<Character>("Wolf", new Vector3(0f, 0f, 10f));
            tamed.gameObject.AddComponent<Tameable>();
            tamed.m_tamed = true;
            Player.transform.position = new Vector3(-10f, 0f, 0f);
            // The player is shared by every test, so its health is reset before it is shot at.
            Player.m_health = 100f;
            turret.m_nview.InvokeRPC("RPC_AddAmmo", "NoobBolt");

            // The three targets stand 10 units away in different directions, and a null setting
            // marks the greyling, which is always hit.
            foreach ((Character target, var setting) in new[] { (greyling, null), (tamed, NoobBallista.IsDamageTamed), (Player, NoobBallista.IsDamagePlayer) })
            {
                turret.m_target = target;
                turret.ShootProjectile();
                Fly(30);
                // A hit takes health from 100 to 25; spared targets stay at 100 until their
                // setting allows damage.
                Assert.Equal(setting == null ? 25f : 100f, target.m_health);
                if (setting == null) continue;
                setting.Value = true;
                turret.ShootProjectile();
                Fly(30);
                Assert.Equal(25f, target.m_health);
            }
        }
    }
}
