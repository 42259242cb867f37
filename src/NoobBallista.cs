/*
 * Adds a scaled-down copy of the game's turret and of its bolt, and changes how that copy behaves
 * through Harmony patches. Awake binds the config entries, applies every patch in this assembly
 * and subscribes two handlers that build the clones once vanilla prefabs exist; each handler then
 * unsubscribes itself. Every patch first checks PluginEnabled and then the prefab name
 * (IsNoobPrefab) or the projectile's ammo name (IsNoobProjectile), so other turrets, items and
 * projectiles are passed through. The patches read the static config entries while the game runs.
 * IsRequiredAmmo decides whether the turret refills itself after every shot or must be loaded by
 * hand.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace NoobBallista
{
    /// <summary>
    /// The plugin needs Jotunn loaded first, and Jotunn's network check requires every peer to have
    /// this mod, with versions matching up to the minor number.
    /// </summary>
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    public class NoobBallista : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony id, so OnDestroy removes only the patches registered under this
        /// id.
        /// </summary>
        public const string PluginGUID = "TorroTix.NoobBallista";
        public const string PluginName = "TorroTix Noob Ballista";
        public const string PluginVersion = "1.1.0";

        private Harmony harmony = new Harmony(PluginGUID);
        /// <summary>
        /// NameTurret and NameBolt are compared with ZNetView prefab names by IsNoobPrefab, so they
        /// must match the names given to the cloned piece and item.
        /// </summary>
        private const string NameTurret = "NoobBallista";
        private const string NameBolt = "NoobBolt";
        /// <summary>
        /// Becomes the bolt's m_shared.m_name and is what IsNoobProjectile compares against, so
        /// renaming it changes which projectiles the hit and lifetime patches treat as bolts from
        /// this turret.
        /// </summary>
        private const string NameItem = "$item_noobbolt";

        // -- Config param
        public static ConfigEntry<bool> PluginEnabled;
        /// <summary>
        /// When false (the default), the turret never runs dry: UpdateAttack tops it up when empty,
        /// ShootProjectile adds a bolt back after each shot, UseItem refuses manual loading and the
        /// hover text hides the ammo count.
        /// </summary>
        public static ConfigEntry<bool> IsRequiredAmmo;
        /// <summary>
        /// Read only by the Projectile.FixedUpdate patch, and only when IsRequiredAmmo is also
        /// true.
        /// </summary>
        public static ConfigEntry<bool> IsReturnAmmo;
        public static ConfigEntry<bool> IsTargetTamed;
        public static ConfigEntry<bool> IsTargetPlayer;
        public static ConfigEntry<bool> IsTargetBoss;
        public static ConfigEntry<bool> IsDamagePlayer;
        public static ConfigEntry<bool> IsDamageTamed;
        /// <summary>
        /// Scales both the turret and the bolt; SetScale and the collider code clamp it to 0.1..1,
        /// so 0.05 acts as 0.1 and 1.5 acts as 1.
        /// </summary>
        public static ConfigEntry<float> BallistaSize;
        public static ConfigEntry<float> ViewDistance;
        public static ConfigEntry<int> MaximumAmmo;
        public static ConfigEntry<float> AttackCooldown;
        public static ConfigEntry<float> TurnRate;
        public static ConfigEntry<int> MaxConfigTargets;
        /// <summary>
        /// Applied only while IsRequiredAmmo is true; in infinite-ammo mode UpdateAttack forces the
        /// turret's flag to false.
        /// </summary>
        public static ConfigEntry<bool> ReturnAmmoOnDestroy;
        /// <summary>
        /// Read once when the bolt prefab is built, so later edits don't reach the existing prefab.
        /// </summary>
        public static ConfigEntry<int> BoltMaxStackSize;
        /// <summary>
        /// The entries from here to BoltSpirit are copied onto each bolt ItemDrop as it wakes, so
        /// an edit reaches only bolts that spawn afterwards.
        /// </summary>
        public static ConfigEntry<float> BoltAttackForce;
        public static ConfigEntry<float> BoltDamage;
        public static ConfigEntry<float> BoltBlunt;
        public static ConfigEntry<float> BoltSlash;
        public static ConfigEntry<float> BoltPierce;
        public static ConfigEntry<float> BoltChop;
        public static ConfigEntry<float> BoltPickAxe;
        public static ConfigEntry<float> BoltFire;
        public static ConfigEntry<float> BoltFrost;
        public static ConfigEntry<float> BoltLighting;
        public static ConfigEntry<float> BoltPoison;
        public static ConfigEntry<float> BoltSpirit;

        /// <summary>
        /// Binding must come before PatchAll, because every patch dereferences these static entries
        /// and would fail on a null entry if a patched method ran first.
        /// </summary>
        private void Awake()
        {
            // Registers the English strings for the $ tokens that the item and piece configs below
            // refer to.
            AddLocalizations();

            // Init config value
            PluginEnabled = Config.Bind<bool>(
                "Plugin Enable",
                "PluginEnabled",
                true,
                "Plugin Enabled/Disabled"
            );
            // Default false, so a fresh install runs in infinite-ammo mode.
            IsRequiredAmmo = Config.Bind<bool>(
                "General",
                "IsRequiredAmmo",
                false,
                "Is the ballista required ammo to shoot."
            );
            IsReturnAmmo = Config.Bind<bool>(
                "General",
                "IsReturnAmmo",
                true,
                "Ballista return ammo upon hit target. Override by IsRequiredAmmo"
            );
            IsTargetTamed = Config.Bind<bool>(
                "General",
                "IsTargetTamed",
                false,
                "Allow Ballista to target tamed animal."
            );
            IsTargetPlayer = Config.Bind<bool>(
                "General",
                "IsTargetPlayer",
                false,
                "Allow Ballista to target human player."
            );
            IsTargetBoss = Config.Bind<bool>(
                "General",
                "IsTargetBoss",
                false,
                "Allow Ballista to target boss."
            );
            IsDamagePlayer = Config.Bind<bool>(
                "General",
                "IsDamagePlayer",
                false,
                "Allow Ballista to do damage to player."
            );
            IsDamageTamed = Config.Bind<bool>(
                "General",
                "IsDamageTamed",
                false,
                "Allow Ballista to do damage tammed animal."
            );
            // Default 0.3 shrinks both the turret and its bolts to 30% of the vanilla size.
            BallistaSize = Config.Bind<float>(
                "Turret Setup",
                "BallistaSize",
                0.3f,
                "Ballista scale size. Valid value 0.1 ~ 1.0"
            );
            ViewDistance = Config.Bind<float>(
                "Turret Setup",
                "ViewDistance",
                30f,
                "Distance Ballista can shoot."
            );
            MaximumAmmo = Config.Bind<int>(
                "Turret Setup",
                "MaximumAmmo",
                100,
                "Maximum ammo stored on Ballista"
            );
            AttackCooldown = Config.Bind<float>(
                "Turret Setup",
                "AttackCooldown",
                1f,
                "Ballista interval between shoot."
            );
            TurnRate = Config.Bind<float>(
                "Turret Setup",
                "TurnRate",
                100f,
                "Ballista turn speed."
            );
            // Copied into the turret's m_maxConfigTargets on every UpdateAttack call.
            MaxConfigTargets = Config.Bind<int>(
                "Turret Setup",
                "MaxConfigTargets",
                5,
                "Ballista memorize this amount of target at once."
            );
            ReturnAmmoOnDestroy = Config.Bind<bool>(
                "Turret Setup",
                "ReturnAmmoOnDestroy",
                true,
                "Ballista respawn ammo on destroyed. Override by IsRequiredAmmo"
            );
            BoltMaxStackSize = Config.Bind<int>(
                "Bolt Setup",
                "BoltMaxStackSize",
                300,
                "Bolt stack size."
            );
            BoltAttackForce = Config.Bind<float>(
                "Bolt Setup",
                "AttackForce",
                24f,
                "Bolt attack force. Vanilla default 45"
            );
            // BoltDamage also sets the bolt's backstab bonus; there is no separate entry for that.
            BoltDamage = Config.Bind<float>(
                "Bolt Setup",
                "BoltDamage",
                12f,
                "Bolt damage. Vanilla default 45."
            );
            BoltPierce = Config.Bind<float>(
                "Bolt Setup",
                "BoltPierce",
                12f,
                "Bolt Pierce damage Vanilla default 75."
            );
            BoltBlunt = Config.Bind<float>(
                "Bolt Setup",
                "BoltBlunt",
                12f,
                "Bolt Blunt damage"
            );
            BoltSlash = Config.Bind<float>(
                "Bolt Setup",
                "BoltSlash",
                12f,
                "Bolt Slash damage"
            );
            BoltChop = Config.Bind<float>(
                "Bolt Setup",
                "BoltChop",
                12f,
                "Bolt Chop damage"
            );
            BoltPickAxe = Config.Bind<float>(
                "Bolt Setup",
                "BoltPickAxe",
                12f,
                "Bolt PickAxe damage"
            );
            BoltFire = Config.Bind<float>(
                "Bolt Setup",
                "BoltFire",
                12f,
                "Bolt Fire damage"
            );
            BoltFrost = Config.Bind<float>(
                "Bolt Setup",
                "BoltFrost",
                12f,
                "Bolt Frost damage"
            );
            BoltLighting = Config.Bind<float>(
                "Bolt Setup",
                "BoltLighting",
                12f,
                "Bolt Lighting damage"
            );
            BoltPoison = Config.Bind<float>(
                "Bolt Setup",
                "BoltPoison",
                12f,
                "Bolt Poison damage"
            );
            BoltSpirit = Config.Bind<float>(
                "Bolt Setup",
                "BoltSpirit",
                12f,
                "Bolt Spirit damage"
            );

            // Applies every nested [HarmonyPatch] class below.
            harmony.PatchAll();

            // Both handlers unsubscribe after running once, so a later raise of this event doesn't
            // register the clones a second time.
            PrefabManager.OnVanillaPrefabsAvailable += CreateNoobBallista;
            PrefabManager.OnVanillaPrefabsAvailable += CreateNoobBolt;
        }

        /// <summary>
        /// Removes only patches owned by this plugin's Harmony id, leaving other mods' patches in
        /// place.
        /// </summary>
        private void OnDestroy()
        {
            harmony.UnpatchAll(harmony.Id);
        }

        private void AddLocalizations()
        {
            // Jotunn's shared localization object; the translations are added to it for the
            // "English" language only.
            CustomLocalization localization = Jotunn.Managers.LocalizationManager.Instance.GetLocalization();

            // AddTranslation takes the language by ref, so it must be held in a local variable.
            string language = "English";
            localization.AddTranslation(ref language, new Dictionary<string, string>()
            {
                { "item_noobballista", "Noob Ballista" },
                { "item_noobballista_desc", "Defensless Noob Ballista" },
                { NameItem, "Noob Bolt" },
                { "item_noobbolt_desc",  "Noob Bolt hot condition for your noob base."},
                { "ammo_noobbolt", "Ammo Noob Bolt" },
            });
        }

        /// <summary>
        /// Builds a workbench recipe (10 Wood and 5 Resin make 30 bolts), clones the vanilla
        /// TurretBolt with it, registers it, adjusts its shared item data and scale, then
        /// unsubscribes itself.
        /// </summary>
        private void CreateNoobBolt()
        {
            // < -- Change s_noobbolt -->
            ItemConfig noobBoltCfg = new ItemConfig();
            // This name becomes m_shared.m_name, which IsNoobProjectile later compares to
            // recognise fired bolts.
            noobBoltCfg.Name = NameItem;
            noobBoltCfg.Description = "$item_noobbolt_desc";
            noobBoltCfg.CraftingStation = "piece_workbench";
            noobBoltCfg.RepairStation = null;
            noobBoltCfg.Amount = 30;
            noobBoltCfg.AddRequirement(new RequirementConfig("Wood", 10, 0, false));
            noobBoltCfg.AddRequirement(new RequirementConfig("Resin", 5, 0, false));

            Texture2D noobBoltIcon = AssetUtils.LoadTexture("TorroTix.NoobBallista/Assets/noobmissile_icon_red.png", true);
            // The sprite covers the whole texture, with its pivot at the bottom-left corner
            // (Vector2.zero).
            Sprite noobBoltIconSprite = Sprite.Create(noobBoltIcon, new Rect(0f, 0f, noobBoltIcon.width, noobBoltIcon.height), Vector2.zero);
            noobBoltCfg.Icons = new[] { noobBoltIconSprite };
            Texture2D noobBoltTexture = AssetUtils.LoadTexture("TorroTix.NoobBallista/Assets/noobmissile_texture_red.png", true);
            noobBoltCfg.StyleTex = noobBoltTexture;

            // < -- Duplicate TurretBolt -->
            CustomItem noobBolt = new CustomItem(NameBolt, "TurretBolt", noobBoltCfg);
            // Registration must happen before the edits below, which work on the prefab that the
            // CustomItem wraps.
            ItemManager.Instance.AddItem(noobBolt);

            // < -- Change noobbolt settings -->
            noobBolt.ItemDrop.m_itemData.m_shared.m_ammoType = "$ammo_noobbolt";
            noobBolt.ItemDrop.m_itemData.m_shared.m_maxStackSize = BoltMaxStackSize.Value;
            noobBolt.ItemDrop.m_itemData.m_shared.m_weight = 0.1f;

            // The bolt uses the same clamped BallistaSize as the turret; the ZSyncTransform
            // patches apply it again to live instances.
            ZNetView zView = noobBolt.ItemPrefab.GetComponent<ZNetView>();
            if (zView != null)
            {
                SetScale(zView, BallistaSize.Value);
            }

            // Unsubscribing here limits this handler to a single run.
            PrefabManager.OnVanillaPrefabsAvailable -= CreateNoobBolt;
        }

        /// <summary>
        /// Clones the vanilla "piece_turret" into a Hammer piece in the Misc tab, allowed in
        /// dungeons and needing no crafting station. The true flag on each requirement lets the
        /// materials be recovered on deconstruction. It then adjusts durability, turret tuning,
        /// scale and collider, and unsubscribes itself.
        /// </summary>
        private void CreateNoobBallista()
        {
            // < -- Change noobballista settings -->
            // < -- Noob Ballista Turret -->
            PieceConfig noobBallistaCfg = new PieceConfig();
            noobBallistaCfg.Name = "$item_noobballista";
            noobBallistaCfg.Description = "$item_noobballista_desc";
            noobBallistaCfg.PieceTable = "Hammer";
            noobBallistaCfg.Category = "Misc";
            noobBallistaCfg.CraftingStation = "";
            noobBallistaCfg.AllowedInDungeons = true;
            noobBallistaCfg.AddRequirement(new RequirementConfig("Wood", 12, 0, true));
            noobBallistaCfg.AddRequirement(new RequirementConfig("Stone", 4, 0, true));
            noobBallistaCfg.AddRequirement(new RequirementConfig("Resin", 20, 0, true));
            noobBallistaCfg.AddRequirement(new RequirementConfig("DeerHide", 14, 0, true));
            noobBallistaCfg.AddRequirement(new RequirementConfig("LeatherScraps", 18, 0, true));

            Texture2D noobballistaIcon = AssetUtils.LoadTexture("TorroTix.NoobBallista/Assets/noobballista_icon.png", true);
            Sprite noobBallistaIconSprite = Sprite.Create(noobballistaIcon, new Rect(0f, 0f, noobballistaIcon.width, noobballistaIcon.height), Vector2.zero);
            noobBallistaCfg.Icon = noobBallistaIconSprite;

            // < -- Duplicate Ballista -->
            CustomPiece noobballista = new CustomPiece(NameTurret, "piece_turret", noobBallistaCfg);
            // Must be registered before noobballista.Piece is read, since the tweaks below change
            // components of the cloned prefab.
            PieceManager.Instance.AddPiece(noobballista);

            var noobBallistaPiece = noobballista.Piece;
            if (noobBallistaPiece != null)
            {
                WearNTear wnt = noobBallistaPiece.GetComponent<WearNTear>();
                if (wnt != null)
                {
                    // Multiplies whatever health the cloned piece had by five. Turning
                    // m_noRoofWear off stops the wear the game applies to pieces standing without
                    // a roof.
                    wnt.m_health *= 5;
                    wnt.m_noRoofWear = false;
                }

                var turret = noobBallistaPiece.GetComponent<Turret>();
                if (turret != null)
                {
                    var noobBallistaZView = turret.GetComponent<ZNetView>();
                    if (noobBallistaZView != null)
                    {
                        SetScale(noobBallistaZView, BallistaSize.Value);
                    }

                    // Must equal the bolt's m_ammoType set in CreateNoobBolt.
                    turret.m_ammoType = "$ammo_noobbolt";
                    turret.m_holdRepeatInterval = 0.05f;
                    turret.m_attackWarmup = 0.5f;
                    turret.m_shootWhenAimDiff = 1.0f;
                    turret.m_lookAcceleration = 10f;
                    turret.m_noTargetScanRate = 2;
                    turret.m_updateTargetTimer = 0;
                    // Far scans happen half as often as near ones; the UpdateTarget patch chooses
                    // between the two intervals based on whether any character is within 40 units.
                    turret.m_updateTargetIntervalFar = turret.m_updateTargetIntervalNear * 2;
                    // This angle is passed to FindClosestCreature in the UpdateTarget patch as the
                    // search cone.
                    turret.m_horizontalAngle = 89f;
                    turret.m_lookDeacceleration = 10.0f;
                    turret.m_predictionModifier = 1.0f;
                    turret.m_verticalAngle = 90f;
                }

                BoxCollider boxCollider = noobBallistaPiece.GetComponent<BoxCollider>();
                if (boxCollider != null)
                {
                    // With the default 0.3, the box is 0.66 wide and deep and 1.8 * 0.7 = 1.26
                    // tall, centred at y 0.63.
                    float scale = Mathf.Clamp(BallistaSize.Value, 0.1f, 1f);

                    float newSizeX = 2.2f * scale;
                    float newSizeY = 1.8f * (1 - scale);
                    float newSizeZ = 2.2f * scale;

                    // Setting the centre at half the height puts the bottom of the box at the
                    // piece's local origin.
                    boxCollider.center = new Vector3(0f, newSizeY / 2, 0f);
                    boxCollider.size = new Vector3(newSizeX, newSizeY, newSizeZ);
                }
            }

            PrefabManager.OnVanillaPrefabsAvailable -= CreateNoobBallista;
        }

        /// <summary>
        /// Projectiles are matched by their ammo item's shared name, not by prefab name. A null
        /// projectile or a null m_ammo returns false before anything is dereferenced.
        /// </summary>
        private static bool IsNoobProjectile(Projectile projectile)
        {
            return projectile != null
                && projectile.m_ammo != null
                && projectile.m_ammo.m_shared.m_name == NameItem;
        }

        /// <summary>
        /// Clamps to 0.1..1 and clears m_syncInitialScale before setting a uniform local scale on
        /// the view's object. A null view is ignored.
        /// </summary>
        private static void SetScale(ZNetView zview, float scaleval)
        {
            if (zview != null)
            {
                float scale = Mathf.Clamp(scaleval, 0.1f, 1f);
                zview.m_syncInitialScale = false;
                zview.SetLocalScale(new Vector3(scale, scale, scale));
            }
        }

        /// <summary>
        /// Exact, case-sensitive match against the networked prefab name; the instance itself is
        /// not null-checked, so callers must pass a view.
        /// </summary>
        private static bool IsNoobPrefab(ZNetView instance, string name)
        {
            return instance.GetPrefabName() == name;
        }

        /// <summary>
        /// Unity's Input.GetKey(string) throws for a key name it doesn't know; the catch then
        /// returns !req, so with the default req = true an unknown name counts as not held.
        /// </summary>
        private static bool CheckKeyHeld(string value, bool req = true)
        {
            try
            {
                return Input.GetKey(value.ToLower());
            }
            catch
            {
                return !req;
            }
        }

        #region Harmony Patches

        /// <summary>
        /// Runs after every ItemDrop wakes but only changes this mod's bolt prefab. It overwrites
        /// the cloned TurretBolt damage values with the config entries each time, so edits reach
        /// bolts spawned afterwards.
        /// </summary>
        [HarmonyPatch(typeof(ItemDrop), nameof(ItemDrop.Awake))]
        private class NoobBallista_ItemDrop_Awake_Patch
        {
            private static void Postfix(ItemDrop __instance)
            {
                if (PluginEnabled.Value == false) return;

                if (__instance != null && IsNoobPrefab(__instance.m_nview, NameBolt))
                {
                    __instance.m_itemData.m_shared.m_attackForce = BoltAttackForce.Value;
                    __instance.m_itemData.m_shared.m_backstabBonus = BoltDamage.Value;
                    __instance.m_itemData.m_shared.m_damages.m_damage = BoltDamage.Value;
                    __instance.m_itemData.m_shared.m_damages.m_blunt = BoltBlunt.Value;
                    __instance.m_itemData.m_shared.m_damages.m_slash = BoltSlash.Value;
                    __instance.m_itemData.m_shared.m_damages.m_pierce = BoltPierce.Value;
                    __instance.m_itemData.m_shared.m_damages.m_chop = BoltChop.Value;
                    __instance.m_itemData.m_shared.m_damages.m_pickaxe = BoltPickAxe.Value;
                    __instance.m_itemData.m_shared.m_damages.m_fire = BoltFire.Value;
                    __instance.m_itemData.m_shared.m_damages.m_frost = BoltFrost.Value;
                    __instance.m_itemData.m_shared.m_damages.m_lightning = BoltLighting.Value;
                    __instance.m_itemData.m_shared.m_damages.m_poison = BoltPoison.Value;
                    __instance.m_itemData.m_shared.m_damages.m_spirit = BoltSpirit.Value;
                }
            }
        }

        /// <summary>
        /// Replaces the turret's allowed-ammo list with one entry: this mod's bolt, shown with the
        /// model that vanilla TurretBolt used.
        /// </summary>
        [HarmonyPatch(typeof(Turret), nameof(Turret.Awake))]
        private class NoobBallista_Turret_Awake_Patch
        {
            private static void Postfix(ref Turret __instance)
            {
                if (PluginEnabled.Value == false) return;

                if (__instance != null && IsNoobPrefab(__instance.m_nview, NameTurret))
                {
                    GameObject visual = null;
                    // The visual must be captured before the list is cleared below, since clearing
                    // first would lose the only reference to it.
                    foreach (Turret.AmmoType ammoType in __instance.m_allowedAmmo)
                    {
                        // Matches the GameObject name of the ammo's ItemDrop; if no entry is named
                        // "TurretBolt", visual stays null.
                        if (ammoType.m_ammo.name == "TurretBolt")
                        {
                            visual = ammoType.m_visual;
                            break;
                        }
                    }

                    // If either the visual or the bolt prefab is missing, the list stays empty and
                    // this turret accepts no ammo at all.
                    __instance.m_allowedAmmo.Clear();
                    GameObject noobbolt = PrefabManager.Instance.GetPrefab(NameBolt);
                    if (visual != null && noobbolt != null)
                    {
                        var noobBoltItemDrop = noobbolt.gameObject.GetComponent<ItemDrop>();
                        if (noobBoltItemDrop != null)
                        {
                            __instance.m_allowedAmmo.Add(new Turret.AmmoType
                            {
                                m_ammo = noobBoltItemDrop,
                                m_visual = visual
                            });
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Runs after each attack update of a live turret and copies the config entries onto it, so
        /// edits reach turrets already placed. Each value is written only when it differs.
        /// </summary>
        [HarmonyPatch(typeof(Turret), nameof(Turret.UpdateAttack))]
        private class NoobBallista_Turret_UpdateAttack_Patch
        {
            private static void Postfix(Turret __instance)
            {
                if (PluginEnabled.Value == false) return;

                if (__instance != null && IsNoobPrefab(__instance.m_nview, NameTurret))
                {

                    // When player targeting is switched off while a player is the current target,
                    // the target is dropped locally so the turret stops aiming at them.
                    if (__instance.m_targetPlayers != IsTargetPlayer.Value)
                    {
                        __instance.m_targetPlayers = IsTargetPlayer.Value;

                        if (__instance.m_targetPlayers == false && __instance.m_target != null && __instance.m_target.IsPlayer())
                        {
                            __instance.m_target = null;
                            __instance.m_haveTarget = false;
                        }
                    }

                    // Same handling for tamed creatures: switching the option off drops a tamed
                    // current target.
                    if (__instance.m_targetTamed != IsTargetTamed.Value)
                    {
                        __instance.m_targetTamed = IsTargetTamed.Value;

                        if (__instance.m_targetTamed == false && __instance.m_target != null && __instance.m_target.IsTamed())
                        {
                            __instance.m_target = null;
                            __instance.m_haveTarget = false;
                        }
                    }

                    if (__instance.m_viewDistance != ViewDistance.Value)
                    {
                        __instance.m_viewDistance = ViewDistance.Value;
                    }

                    if (__instance.m_maxAmmo != MaximumAmmo.Value)
                    {
                        __instance.m_maxAmmo = MaximumAmmo.Value;
                    }

                    if (__instance.m_attackCooldown != AttackCooldown.Value)
                    {
                        __instance.m_attackCooldown = AttackCooldown.Value;
                    }

                    if (__instance.m_turnRate != TurnRate.Value)
                    {
                        __instance.m_turnRate = TurnRate.Value;
                    }

                    if (__instance.m_maxConfigTargets != MaxConfigTargets.Value)
                    {
                        __instance.m_maxConfigTargets = MaxConfigTargets.Value;
                    }

                    // With ammo required, the destroy refund follows ReturnAmmoOnDestroy. In
                    // infinite mode it is forced off, so a destroyed turret drops no bolts.
                    if (IsRequiredAmmo.Value == true)
                    {
                        if (__instance.m_returnAmmoOnDestroy != ReturnAmmoOnDestroy.Value)
                        {
                            __instance.m_returnAmmoOnDestroy = ReturnAmmoOnDestroy.Value;
                        }
                    }
                    else
                    {
                        if (__instance.m_returnAmmoOnDestroy == true)
                        {
                            __instance.m_returnAmmoOnDestroy = false;
                        }
                    }

                    // In infinite mode, an empty turret gets one bolt through the same RPC manual
                    // loading uses; together with the ShootProjectile patch this keeps it loaded.
                    if (IsRequiredAmmo.Value == false && __instance.GetAmmo() < 1)
                    {
                        __instance.m_nview.InvokeRPC("RPC_AddAmmo", new object[] { NameBolt });
                    }
                }
            }
        }

        /// <summary>
        /// Replaces the hover text for this turret, returning false so the original GetHoverText is
        /// skipped. An invalid view or no private-area access falls back to the original text.
        /// </summary>
        [HarmonyPatch(typeof(Turret), nameof(Turret.GetHoverText))]
        private class NoobBallista_Turret_GetHoverText_Patch
        {
            private static bool Prefix(ref Turret __instance, ref string __result, bool __runOriginal)
            {
                if (PluginEnabled.Value == false) return true;

                if (__instance != null && IsNoobPrefab(__instance.m_nview, NameTurret))
                {
                    if (!__instance.m_nview.IsValid())
                    {
                        return true;
                    }

                    if (!PrivateArea.CheckAccess(__instance.transform.position))
                    {
                        return true;
                    }

                    int ammo = __instance.GetAmmo();
                    int maxAmmo = __instance.m_maxAmmo;
                    WearNTear wnt = __instance.gameObject.GetComponent<WearNTear>();
                    if (wnt != null)
                    {
                        // GetHealthPercentage is 0..1 and the cast truncates: 0.657 gives 65
                        // (green), 60 gives orange, and 30 or below gives red.
                        int hpleft = (int)(wnt.GetHealthPercentage() * 100);
                        string hpleftcolor = "white";
                        if (hpleft > 60)
                        {
                            hpleftcolor = "green";
                        } 
                        else if (hpleft > 30 && hpleft <= 60)
                        {
                            hpleftcolor = "orange";
                        }
                        else
                        {
                            hpleftcolor = "red";
                        }

                        // The ammo count and the E / Shift + E load hints are shown only when ammo
                        // is required, because infinite mode refuses manual loading.
                        if (IsRequiredAmmo.Value == true)
                        {
                            __result = $"Noob Ballista ( {ammo} / {maxAmmo} )" +
                                       $"\n<color={hpleftcolor}>Health {hpleft}%</color>" +
                                       "\n[<color=yellow><b>E</b></color>] Add Noob Bolt" +
                                       "\n[<color=yellow><b>Shift + E</b></color>] Add Max Noob Bolt";
                        }
                        else
                        {
                            __result = $"Noob Ballista" +
                                       $"\n<color={hpleftcolor}>Health {hpleft}%</color>";
                        }
                    }
                    else
                    {
                        // Text used when the piece has no WearNTear, so no health line is shown.
                        if (IsRequiredAmmo.Value == true)
                        {
                            __result = $"Noob Ballista ( {ammo} / {maxAmmo} )" +
                                        "\n[<color=yellow><b>E</b></color>] Add Noob Bolt" +
                                        "\n[<color=yellow><b>Shift + E</b></color>] Add Max Noob Bolt";
                        } 
                        else
                        {
                            __result = $"Noob Ballista";
                        }
                    }

                    __runOriginal = false;
                    return false;
                }

                __runOriginal = true;
                return true;
            }
        }

        /// <summary>
        /// Replaces turret loading for this turret, always returning false so the original UseItem
        /// never runs for it. It rebuilds the vanilla checks (find ammo, allowed type, same type,
        /// full) and adds Shift to load as much as fits.
        /// </summary>
        [HarmonyPatch(typeof(Turret), nameof(Turret.UseItem))]
        private class NoobBallista_UseItem_Patch
        {
            private static bool Prefix(ref Turret __instance, Humanoid user, ItemDrop.ItemData item, bool __runOriginal)
            {
                if (PluginEnabled.Value == false) return true;

                if (__instance != null && IsNoobPrefab(__instance.m_nview, NameTurret))
                {
                    __runOriginal = false;

                    // In infinite-ammo mode nothing is loaded; the player only sees a message.
                    if (IsRequiredAmmo.Value == false)
                    {
                        user.Message(MessageHud.MessageType.Center, "Noob Ballista Infinity Ammo");
                        return false;
                    }

                    // A null item means the player used the turret without choosing an item, so
                    // the inventory is searched for loadable ammo.
                    if (item == null)
                    {
                        item = __instance.FindAmmoItem(user.GetInventory());
                        if (item == null)
                        {
                            // Nothing loadable was found, but the turret holds ammo and a second,
                            // broader search finds something. The message names the ammo type
                            // currently loaded.
                            if (__instance.GetAmmo() > 0 && __instance.FindAmmoItem(user.GetInventory(), false) != null)
                            {
                                var ammoToUse = ZNetScene.instance.GetPrefab(__instance.GetAmmoType()).GetComponent<ItemDrop>();
                                user.Message(MessageHud.MessageType.Center, Localization.instance.Localize("$msg_turretotherammo") + Localization.instance.Localize(ammoToUse.m_itemData.m_shared.m_name));
                                return false;
                            }
                            user.Message(MessageHud.MessageType.Center, "$msg_noturretammo");
                            return false;
                        }
                    }
                    // Only ammo listed in m_allowedAmmo, which the Awake patch reduces to this
                    // mod's bolt, passes.
                    if (!__instance.IsItemAllowed(item.m_dropPrefab.name))
                    {
                        user.Message(MessageHud.MessageType.Center, "$msg_wontwork");
                        return false;
                    }
                    // A turret that still holds one ammo type refuses a different one.
                    if (__instance.GetAmmo() > 0 && __instance.GetAmmoType() != item.m_dropPrefab.name)
                    {
                        var currentAmmo = ZNetScene.instance.GetPrefab(__instance.GetAmmoType()).GetComponent<ItemDrop>();
                        user.Message(MessageHud.MessageType.Center, Localization.instance.Localize("$msg_turretotherammo") + Localization.instance.Localize(currentAmmo.m_itemData.m_shared.m_name));
                        return false;
                    }

                    ZLog.Log("trying to add ammo " + item.m_shared.m_name);
                    // Loading stops once the stored count reaches m_maxAmmo, which UpdateAttack
                    // keeps equal to MaximumAmmo.
                    if (__instance.GetAmmo() >= __instance.m_maxAmmo)
                    {
                        user.Message(MessageHud.MessageType.Center, "$msg_itsfull");
                        return false;
                    }

                    // The stat grows by one per use, even when Shift loads many bolts at once.
                    Game.instance.IncrementPlayerStat(PlayerStatType.TurretArrowsLoaded, 1f);

                    // With m_maxAmmo 100, 95 loaded and a stack of 30, ammoToAdd is min(5, 30) =
                    // 5: five bolts leave the inventory and five RPCs each add one.
                    if (CheckKeyHeld("left shift"))
                    {
                        int ammoToAdd = Mathf.Min(__instance.m_maxAmmo - __instance.GetAmmo(), item.m_stack);
                        user.GetInventory().RemoveItem(item, ammoToAdd);
                        for (int i = 0; i < ammoToAdd; i++)
                        {
                            __instance.m_nview.InvokeRPC("RPC_AddAmmo", new object[] { item.m_dropPrefab.name });
                        }
                        user.Message(MessageHud.MessageType.Center, "$msg_added " + item.m_shared.m_name + " " + ammoToAdd.ToString() + "pcs");
                    }
                    else
                    {
                        // Without Shift, exactly one bolt moves from the inventory to the turret.
                        user.GetInventory().RemoveItem(item, 1);
                        __instance.m_nview.InvokeRPC("RPC_AddAmmo", new object[] { item.m_dropPrefab.name });
                    }

                    return false;
                }

                __runOriginal = true;
                return true;
            }
        }

        /// <summary>
        /// In infinite mode each shot is replaced right away, so the stored count doesn't fall.
        /// </summary>
        [HarmonyPatch(typeof(Turret), nameof(Turret.ShootProjectile))]
        private class NoobBallista_Turret_ShootProjectile_Patch
        {
            private static void Postfix(Turret __instance)
            {
                if (PluginEnabled.Value == false) return;

                if (__instance != null && IsNoobPrefab(__instance.m_nview, NameTurret))
                {
                    if (IsRequiredAmmo.Value == false)
                    {
                        __instance.m_nview.InvokeRPC("RPC_AddAmmo", new object[] { NameBolt });  
                    }
                }
            }
        }

        /// <summary>
        /// Replaces target selection for this turret so bosses can be skipped. Without ammo it
        /// clears any target and stops. Otherwise a timer throttles scans for the closest creature,
        /// and a target that disappears or dies is dropped.
        /// </summary>
        [HarmonyPatch(typeof(Turret), nameof(Turret.UpdateTarget))]
        private class NoobBallista_Turret_UpdateTarget_Patch
        {
            private static bool Prefix(Turret __instance, float dt, bool __runOriginal)
            {
                if (PluginEnabled.Value == false) return true;

                if (__instance != null && IsNoobPrefab(__instance.m_nview, NameTurret))
                {
                    __runOriginal = false;

                    if (!__instance.m_nview.IsValid())
                    {
                        return false;
                    }
                    // An empty turret announces an empty target to every peer and does not scan.
                    if (!__instance.HasAmmo())
                    {
                        if (__instance.m_haveTarget)
                        {
                            __instance.m_nview.InvokeRPC(ZNetView.Everybody, "RPC_SetTarget", new object[] { ZDOID.None });
                        }
                        return false;
                    }
                    __instance.m_updateTargetTimer -= dt;
                    if (__instance.m_updateTargetTimer <= 0f)
                    {
                        // The timer restarts at the near interval when any character is within 40
                        // units of the turret, and at the far interval otherwise.
                        __instance.m_updateTargetTimer = Character.IsCharacterInRange(__instance.transform.position, 40f) ? __instance.m_updateTargetIntervalNear : __instance.m_updateTargetIntervalFar;
                        // The search runs from the eye position out to m_viewDistance, within
                        // m_horizontalAngle. The tamed flag comes from m_targetTamedConfig when
                        // the turret has target items configured, and from m_targetTamed
                        // otherwise.
                        Character closestCreature = BaseAI.FindClosestCreature(__instance.transform, __instance.m_eye.transform.position, 0f, __instance.m_viewDistance, __instance.m_horizontalAngle, false, false , true, __instance.m_targetPlayers, (__instance.m_targetItems.Count > 0) ? __instance.m_targetTamedConfig : __instance.m_targetTamed, __instance.m_targetCharacters);
                        // Nothing is sent when the scan finds the current target again, so effects
                        // and RPCs fire only on a change.
                        if (closestCreature != __instance.m_target)
                        {
                            // With bosses allowed, any result is taken, including null, which
                            // clears the target.
                            if (IsTargetBoss.Value == true)
                            {
                                SetupTarget(closestCreature);
                            }
                            else
                            {
                                // With bosses excluded, a boss or a null result clears the current
                                // target. For example, if a boss is closest while a wolf is
                                // targeted, the wolf is dropped.
                                if (closestCreature != null && !closestCreature.IsBoss())
                                {
                                    SetupTarget(closestCreature);
                                }
                                else if (__instance.m_target != null)
                                {
                                    SetupTarget(null);
                                }
                            }
                        }
                    }
                    
                    // Covers a target that died or was destroyed between scans.
                    if (__instance.m_haveTarget)
                    {
                        if (__instance.m_target == null || __instance.m_target.IsDead())
                        {
                            ZLog.Log("Target is gone");
                            __instance.m_nview.InvokeRPC(ZNetView.Everybody, "RPC_SetTarget", new object[] { ZDOID.None });
                            __instance.m_lostTargetEffect.Create(__instance.transform.position, __instance.transform.rotation, null, 1f, -1);
                        }
                    }

                    // Plays the new-target or lost-target effect, then sends RPC_SetTarget to
                    // everybody with the character's ZDOID, or ZDOID.None to clear. Unity's bool
                    // conversion also treats a destroyed Character as absent.
                    void SetupTarget(Character charact)
                    {
                        if (charact)
                        {
                            __instance.m_newTargetEffect.Create(__instance.transform.position, __instance.transform.rotation, null, 1f, -1);
                        }
                        else
                        {
                            __instance.m_lostTargetEffect.Create(__instance.transform.position, __instance.transform.rotation, null, 1f, -1);
                        } 
                        __instance.m_nview.InvokeRPC(ZNetView.Everybody, "RPC_SetTarget", new object[] { charact ? charact.GetZDOID() : ZDOID.None });
                    }

                    return false;
                }

                __runOriginal = true;
                return true;
            }
        }

        /// <summary>
        /// After each owner-side transform sync, this turret's bolt is set back to the clamped
        /// BallistaSize.
        /// </summary>
        [HarmonyPatch(typeof(ZSyncTransform), nameof(ZSyncTransform.OwnerSync))]
        private class NoobBallista_ZSyncTransform_OwnerSync_Patch
        {
            private static void Postfix(ref ZSyncTransform __instance)
            {
                if (!PluginEnabled.Value || __instance == null) return;

                if (IsNoobPrefab(__instance.m_nview, NameBolt))
                {
                    SetScale(__instance.m_nview, BallistaSize.Value);
                }
            }
        }

        /// <summary>
        /// Same scale reapply for the bolt on peers that do not own it.
        /// </summary>
        [HarmonyPatch(typeof(ZSyncTransform), nameof(ZSyncTransform.ClientSync))]
        private class NoobBallista_ZSyncTransform_ClientSync_Patch
        {
            private static void Postfix(ZSyncTransform __instance)
            {
                if (!PluginEnabled.Value || __instance == null) return;

                if (IsNoobPrefab(__instance.m_nview, NameBolt))
                {
                    SetScale(__instance.m_nview, BallistaSize.Value);
                }
            }
        }

        /// <summary>
        /// Only runs with ammo required and IsReturnAmmo on. When the bolt's m_ttl has run out, its
        /// ammo item is dropped at the bolt's position plus its spawn offset, turned 180 degrees
        /// about the vertical axis.
        /// </summary>
        [HarmonyPatch(typeof(Projectile), nameof(Projectile.FixedUpdate))]
        private class NoobBallista_Projectile_FixedUpdate_Patch
        {
            private static void Postfix(Projectile __instance)
            {
                if (!PluginEnabled.Value || !IsNoobProjectile(__instance) || !IsRequiredAmmo.Value || !IsReturnAmmo.Value) return;

                if (__instance.m_ttl <= 0f)
                {
                    Quaternion rotateToDrop = Quaternion.Euler(
                        __instance.transform.rotation.eulerAngles.x, 
                        __instance.transform.rotation.eulerAngles.y + 180,
                        __instance.transform.rotation.eulerAngles.z
                    );
                    var spawnPos = __instance.transform.position + __instance.transform.TransformDirection(__instance.m_spawnOffset);

                    ItemDrop.DropItem(__instance.m_ammo, 0, spawnPos, rotateToDrop);
                }
            }
        }

        /// <summary>
        /// Lets this turret's bolts pass harmlessly into tamed creatures or player-faction
        /// characters when the matching damage option is off. It calls Physics.IgnoreCollision and
        /// returns false so the original OnHit does not run.
        /// </summary>
        [HarmonyPatch(typeof(Projectile), nameof(Projectile.OnHit))]
        private static class NoobBallista_Projectile_OnHit_Patch
        {
            private static bool Prefix(Projectile __instance, Collider collider, Vector3 hitPoint, bool water, bool __runOriginal)
            {
                if (PluginEnabled.Value && IsNoobProjectile(__instance) && collider != null)
                {
                    // FindHitObject maps the hit collider to its owning object, whose
                    // IDestructible is then checked against the projectile's own target rules.
                    IDestructible destructible = Projectile.FindHitObject(collider).GetComponent<IDestructible>();
                    if (destructible != null && __instance.IsValidTarget(destructible))
                    {
                        Character charact = destructible as Character;
                        if (charact)
                        {
                            // Needs all three: IsDamageTamed off, a Tameable component, and the
                            // character actually tamed.
                            if (!IsDamageTamed.Value && charact.gameObject.GetComponent<Tameable>() != null && charact.m_tamed)
                            {
                                Physics.IgnoreCollision(collider, charact.gameObject.GetComponent<Collider>());
                                __runOriginal = false;
                                return false;
                            }
                            // Matches any character in the Players faction, not only player
                            // instances.
                            if (!IsDamagePlayer.Value && charact.m_faction == Character.Faction.Players)
                            {
                                Physics.IgnoreCollision(collider, charact.gameObject.GetComponent<Collider>());
                                __runOriginal = false;
                                return false;
                            }
                        }
                    }
                }
                // Any other hit, or any projectile not from this turret, goes through the original
                // OnHit.
                __runOriginal = true;
                return true;
            }
        }

        #endregion
    }
}
