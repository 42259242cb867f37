/*
 * Checks what the running plug-in makes of the game's ballista: the bolt and ballista prefabs it
 * builds from the config, the ammo each placed ballista accepts, the settings each attack frame
 * copies onto the turret, and what shooting, hovering and using the ballista show or do. Settings
 * are changed between steps and the turret is driven by calling its own Update, UpdateAttack,
 * ShootProjectile, GetHoverText and UseItem directly, so each assertion sees the effect of the
 * setting just changed. The last test switches the plug-in off and then destroys it, restarting it
 * afterwards because every test shares the one plug-in.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace NoobBallista.Tests
{
    public class StartAndPlayTests : GameTest
    {
        /// <summary>
        /// Every use or load reports through the HUD, so tests read the last message it showed.
        /// </summary>
        private static string LastMessage => MessageHud.instance.m_lastMessage;

        [Fact]
        public void StartMakesTheNoobBoltAndTheNoobBallistaFromTheConfig()
        {
            GameObject bolt = Prefab("NoobBolt");
            ItemDrop.ItemData.SharedData shared = bolt.GetComponent<ItemDrop>().m_itemData.m_shared;
            // The stack size of 250 comes from the config file the host writes, not from a
            // default, so it shows that user settings reach the prefab.
            Assert.Equal(("$ammo_noobbolt", 250, 0.1f, 0.3f), (shared.m_ammoType, shared.m_maxStackSize, shared.m_weight, bolt.transform.localScale.x));

            GameObject ballista = PrefabManager.Instance.GetPrefab("NoobBallista");
            // The ballista's health is five times that of the game's own turret piece.
            Assert.Equal(5 * Prefab("piece_turret").GetComponent<WearNTear>().m_health, ballista.GetComponent<WearNTear>().m_health);
            Turret turret = ballista.GetComponent<Turret>();
            Assert.Equal(("$ammo_noobbolt", 89f, 90f, 2f), (turret.m_ammoType, turret.m_horizontalAngle, turret.m_verticalAngle, turret.m_updateTargetIntervalFar));
            Assert.Equal(0.3f, ballista.transform.localScale.y);
            BoxCollider collider = ballista.GetComponent<BoxCollider>();
            // Collider sizes are compared to four decimal places.
            Assert.Equal(0.66f, collider.size.x, 4);
            Assert.Equal(1.26f, collider.size.y, 4);
            Assert.Equal(0.63f, collider.center.y, 4);

            Assert.Equal("Noob Ballista", Localization.instance.Localize("$item_noobballista"));
            // The config file on disk gains the default ballista size even though the host wrote
            // only the bolt setting.
            Assert.Contains("BallistaSize = 0.3", File.ReadAllText(Host.Plugin.Config.ConfigFilePath));
        }

        [Fact]
        public void EachPlacedBallistaAcceptsOnlyNoobBolts()
        {
            Turret first = PlaceBallista(), second = PlaceBallista();

            Assert.Equal(new[] { "NoobBolt" }, first.m_allowedAmmo.Select(a => a.m_ammo.name));
            Assert.Equal(new[] { "NoobBolt" }, second.m_allowedAmmo.Select(a => a.m_ammo.name));
            // Only placed copies are switched to the noob bolt; the prefab itself still lists the
            // game's bolt.
            Assert.Equal("TurretBolt", Prefab("NoobBallista").GetComponent<Turret>().m_allowedAmmo.Single().m_ammo.name);
        }

        [Fact]
        public void EachFrameTakesTheSettingsAndDropsTargetsNoLongerAllowed()
        {
            Turret turret = PlaceBallista();
            (NoobBallista.IsRequiredAmmo.Value, NoobBallista.ViewDistance.Value, NoobBallista.MaximumAmmo.Value, NoobBallista.AttackCooldown.Value, NoobBallista.TurnRate.Value) = (true, 12f, 7, 3f, 50f);
            (NoobBallista.MaxConfigTargets.Value, NoobBallista.IsTargetPlayer.Value, NoobBallista.IsTargetTamed.Value, NoobBallista.ReturnAmmoOnDestroy.Value) = (2, true, true, false);
            // A zero-length attack frame is enough to copy every setting onto the turret's fields.
            turret.UpdateAttack(0f);
            Assert.Equal((12f, 7, 3f, 50f, 2, true, true, false),
                (turret.m_viewDistance, turret.m_maxAmmo, turret.m_attackCooldown, turret.m_turnRate, turret.m_maxConfigTargets, turret.m_targetPlayers, turret.m_targetTamed, turret.m_returnAmmoOnDestroy));

            Character tamed = Spawn<Character>("Boar", new Vector3(0f, 0f, 5f));
            tamed.m_tamed = true;
            // Each target is set by hand, then its setting is turned off; the next attack frame
            // must drop it.
            foreach ((Character target, var setting) in new[] { (tamed, NoobBallista.IsTargetTamed), (Player, NoobBallista.IsTargetPlayer) })
            {
                turret.m_target = target;
                turret.m_haveTarget = true;
                setting.Value = false;
                turret.UpdateAttack(0f);
                Assert.Null(turret.m_target);
            }

            NoobBallista.ReturnAmmoOnDestroy.Value = true;
            turret.UpdateAttack(0f);
            Assert.True(turret.m_returnAmmoOnDestroy);
            // With ammo required nothing is loaded, so the count is 0; once not required the
            // turret reports 1 without anything loaded, and stops returning ammo on destroy.
            Assert.Equal(0, turret.GetAmmo());
            NoobBallista.IsRequiredAmmo.Value = false;
            turret.UpdateAttack(0f);
            Assert.False(turret.m_returnAmmoOnDestroy);
            Assert.Equal(1, turret.GetAmmo());
        }

        [Fact]
        public void ShotsUseNoAmmoUnlessAmmoIsRequired()
        {
            Turret turret = PlaceBallista();
            // The RPC adds one bolt per call, so two calls load 2.
            turret.m_nview.InvokeRPC("RPC_AddAmmo", "NoobBolt");
            turret.m_nview.InvokeRPC("RPC_AddAmmo", "NoobBolt");

            turret.ShootProjectile();
            // With ammo not required the shot leaves the count at 2; once required the next shot
            // takes it to 1.
            Assert.Equal(2, turret.GetAmmo());
            NoobBallista.IsRequiredAmmo.Value = true;
            turret.ShootProjectile();
            Assert.Equal(1, turret.GetAmmo());
        }

        [Fact]
        public void HoverTextShowsAmmoKeysAndColouredHealth()
        {
            Turret turret = PlaceBallista();
            NoobBallista.IsRequiredAmmo.Value = true;
            // Update takes the new setting, which is why the hover text then shows the plug-in's
            // maximum of 100.
            turret.Update();
            Assert.Equal("Noob Ballista ( 0 / 100 )\n<color=green>Health 100%</color>\n[<color=yellow><b>E</b></color>] Add Noob Bolt"
                + "\n[<color=yellow><b>Shift + E</b></color>] Add Max Noob Bolt", turret.GetHoverText());

            WearNTear wnt = turret.GetComponent<WearNTear>();
            // The two hits of 2500 and then 1500 move the health line from green at 100% to orange
            // at 50% and then red at 20%.
            wnt.Damage(new HitData { m_damage = new HitData.DamageTypes { m_damage = 2500f } });
            Assert.Contains("<color=orange>Health 50%</color>", turret.GetHoverText());
            wnt.Damage(new HitData { m_damage = new HitData.DamageTypes { m_damage = 1500f } });
            NoobBallista.IsRequiredAmmo.Value = false;
            // Without required ammo the hover text drops the count and both load keys.
            Assert.Equal("Noob Ballista\n<color=red>Health 20%</color>", turret.GetHoverText());

            turret.gameObject.AddComponent<PrivateArea>();
            // A private area on the same object replaces everything with the game's no-access
            // text.
            Assert.Equal("Ballista\n$piece_noaccess", turret.GetHoverText());
        }

        [Fact]
        public void UsingTheBallistaLoadsOneNoobBoltOrWithShiftAsManyAsFit()
        {
            Turret turret = PlaceBallista();
            ItemDrop.ItemData bolts = Player.GetInventory().AddItem(Prefab("NoobBolt"), 150);
            turret.UseItem(Player, null);
            // With ammo not required nothing is taken from the 150 bolts.
            Assert.Equal(("Noob Ballista Infinity Ammo", 0, 150), (LastMessage, turret.GetAmmo(), bolts.m_stack));

            NoobBallista.IsRequiredAmmo.Value = true;
            turret.Update();
            // The stat is read before loading because other tests may already have raised it.
            float loaded = Game.instance.m_playerStats.GetValueOrDefault(PlayerStatType.TurretArrowsLoaded);
            turret.UseItem(Player, null);
            Assert.Equal((1, 149), (turret.GetAmmo(), bolts.m_stack));
            Input.heldKeys.Add("left shift");
            turret.UseItem(Player, null);
            // Shift fills to the maximum: 1 already loaded plus 99 gives 100, leaving 149 - 99 =
            // 50 in the inventory.
            Assert.Equal(("Added Noob Bolt 99pcs", 100, 50), (LastMessage, turret.GetAmmo(), bolts.m_stack));
            // The stat rises once per load action, so one single and one shift load add 2, not
            // 100.
            Assert.Equal(loaded + 2, Game.instance.m_playerStats[PlayerStatType.TurretArrowsLoaded]);
        }

        [Fact]
        public void UsingTheBallistaTellsWhyNothingWasLoaded()
        {
            NoobBallista.IsRequiredAmmo.Value = true;
            NoobBallista.MaximumAmmo.Value = 1;
            Turret turret = PlaceBallista();
            turret.Update();
            turret.UseItem(Player, null);
            // An empty inventory gives no bolt to load.
            Assert.Equal("No ammo", LastMessage);

            turret.UseItem(Player, Player.GetInventory().AddItem(Prefab("TurretBolt"), 5));
            Assert.Equal("Won't work", LastMessage);

            ItemDrop.ItemData bolts = Player.GetInventory().AddItem(Prefab("NoobBolt"), 5);
            turret.UseItem(Player, bolts);
            turret.UseItem(Player, bolts);
            // The maximum of 1 is reached by the first bolt, so the second use is refused and the
            // stack stays at 4.
            Assert.Equal(("It's full", 1, 4), (LastMessage, turret.GetAmmo(), bolts.m_stack));

            // A ballista placed while the plug-in was off still holds the game's bolts.
            NoobBallista.PluginEnabled.Value = false;
            Turret vanilla = PlaceBallista();
            // The game's own use path loads one of the game's bolts into this ballista.
            vanilla.UseItem(Player, Player.GetInventory().GetAllItems().First(i => i.m_dropPrefab.name == "TurretBolt"));
            NoobBallista.PluginEnabled.Value = true;
            vanilla.UseItem(Player, null);
            // With the plug-in back on, an empty use names the other ammo already loaded.
            Assert.Equal("Other ammo loaded: Black metal bolt", LastMessage);
        }

        [Fact]
        public void WhenDisabledOrUnloadedTheGameBehavesAsItsOwn()
        {
            Turret turret = PlaceBallista();
            Player.GetInventory().AddItem(Prefab("NoobBolt"), 3);
            NoobBallista.PluginEnabled.Value = false;
            // Disabled, the hover text is the game's own, with its maximum of 40 and untranslated
            // keys.
            Assert.Equal("Ballista ( 0 / 40 )\n[<color=yellow><b>$KEY_Use</b></color>] $piece_turret_addammo", turret.GetHoverText());
            // The game's own load still takes a noob bolt, since this ballista's allowed ammo was
            // set when it was placed.
            turret.UseItem(Player, null);
            Assert.Equal(("Added Noob Bolt", 1), (LastMessage, turret.GetAmmo()));

            NoobBallista.PluginEnabled.Value = true;
            Object.Destroy(Host.Plugin.gameObject);
            try
            {
                // With the plug-in object gone, the game's text returns although the setting still
                // says enabled.
                Assert.StartsWith("Ballista ( 1 / 40 )", turret.GetHoverText());
            }
            finally
            {
                // Restarted in finally so later tests, which share the host, still have a plug-in
                // even if the assertion fails.
                Host.StartPlugin();
            }
            // The new plug-in instance takes over the same ballista again.
            Assert.StartsWith("Noob Ballista", turret.GetHoverText());
        }
    }
}
