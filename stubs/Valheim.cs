// Stand-in for Valheim, the game (assembly_valheim), the host of the mod: not the game's code, only the classes and
// members that the mod and the host's part call, publicized as modders see them, with plain vanilla behaviour.
// This machine owns every object: RPCs run at once, there is no network and no ZDO.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;

public static class ZLog
{
    public static void Log(object o) => Console.WriteLine(o);
}

public readonly record struct ZDOID(long UserID, uint ID)
{
    public static readonly ZDOID None = default;
}

public enum PlayerStatType { TurretArrowsLoaded }

public interface IDestructible
{
    void Damage(HitData hit);
}

public class HitData
{
    public DamageTypes m_damage;

    public float GetTotalDamage() => m_damage.m_damage + m_damage.m_blunt + m_damage.m_slash + m_damage.m_pierce + m_damage.m_fire
        + m_damage.m_frost + m_damage.m_lightning + m_damage.m_poison + m_damage.m_spirit;

    [Serializable]
    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;
    }
}

[Serializable]
public class EffectList
{
    /// <summary>
    /// Spawns nothing and returns an empty array; the game instantiates each listed effect prefab.
    /// </summary>
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1) => new GameObject[0];
}

[Serializable]
public class Attack
{
    public GameObject m_attackProjectile;
    public float m_projectileVel = 50f;
}

public class Localization
{
    public static Localization instance { get; } = new Localization();

    private readonly Dictionary<string, string> m_translations = new Dictionary<string, string>
    {
        ["piece_turret"] = "Ballista", ["item_turretbolt"] = "Black metal bolt", ["msg_added"] = "Added", ["msg_itsfull"] = "It's full",
        ["msg_noturretammo"] = "No ammo", ["msg_wontwork"] = "Won't work", ["msg_turretotherammo"] = "Other ammo loaded: ",
    };

    public void AddWord(string key, string value) => m_translations[key] = value;

    /// <summary>
    /// A token with no translation stays as written here, dollar sign included; the game shows it
    /// in square brackets and turns $KEY_ tokens into the bound key's name.
    /// </summary>
    public string Localize(string text) => Regex.Replace(text, @"\$(\w+)", m => m_translations.GetValueOrDefault(m.Groups[1].Value, m.Value));
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    public static MessageHud instance;
    public string m_lastMessage;

    private void Awake() => instance = this;

    public void ShowMessage(MessageType type, string text) => m_lastMessage = Localization.instance.Localize(text);
}

public class Game : MonoBehaviour
{
    public static Game instance;
    public Dictionary<PlayerStatType, float> m_playerStats = new Dictionary<PlayerStatType, float>();

    private void Awake() => instance = this;

    public void IncrementPlayerStat(PlayerStatType stat, float amount = 1f) => m_playerStats[stat] = m_playerStats.GetValueOrDefault(stat) + amount;
}

public class ZNetView : MonoBehaviour
{
    public static long Everybody = 0L;
    public bool m_syncInitialScale;
    private readonly Dictionary<string, Delegate> m_functions = new Dictionary<string, Delegate>();

    public bool IsValid() => this;
    public string GetPrefabName() => name.Replace("(Clone)", "");
    public void SetLocalScale(Vector3 scale) => transform.localScale = scale;
    public void Register<T>(string name, Action<long, T> function) => m_functions[name] = function;
    public void InvokeRPC(string method, params object[] parameters) => InvokeRPC(Everybody, method, parameters);
    public void InvokeRPC(long targetPeerID, string method, params object[] parameters) => m_functions[method].DynamicInvoke(parameters.Prepend(0L).ToArray());
}

// The game's scene: holds the prefabs, templates that no frame ticks, with vanilla values.
public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();

    public GameObject GetPrefab(string name) => m_prefabs.Find(p => p.name == name);

    private void Awake()
    {
        instance = this;
        var root = new GameObject("_Prefabs");
        root.SetActive(false);
        GameObject Prefab(string name)
        {
            var go = new GameObject(name);
            go.transform.parent = root.transform;
            go.AddComponent<ZNetView>();
            m_prefabs.Add(go);
            return go;
        }

        GameObject projectile = Prefab("TurretBoltProjectile");
        projectile.AddComponent<ZSyncTransform>();
        projectile.AddComponent<Projectile>();

        GameObject bolt = Prefab("TurretBolt");
        bolt.AddComponent<ZSyncTransform>();
        ItemDrop boltDrop = bolt.AddComponent<ItemDrop>();
        boltDrop.m_itemData.m_shared = new ItemDrop.ItemData.SharedData
        {
            m_name = "$item_turretbolt", m_ammoType = "$ammo_turretbolt", m_maxStackSize = 100, m_weight = 0.1f, m_attackForce = 45f,
            m_damages = new HitData.DamageTypes { m_pierce = 75f }, m_attack = new Attack { m_attackProjectile = projectile },
        };

        GameObject turret = Prefab("piece_turret");
        turret.AddComponent<Piece>().m_name = "$piece_turret";
        turret.AddComponent<WearNTear>().m_health = 1000f;
        turret.AddComponent<BoxCollider>().size = new Vector3(2.2f, 1.8f, 2.2f);
        Turret t = turret.AddComponent<Turret>();
        t.m_eye = turret.transform;
        var visual = new GameObject("TurretBoltVisual");
        visual.transform.parent = root.transform;
        t.m_allowedAmmo.Add(new Turret.AmmoType { m_ammo = boltDrop, m_visual = visual });
    }
}

public class Piece : MonoBehaviour
{
    public string m_name = "", m_description = "";
    public Sprite m_icon;
}

public class WearNTear : MonoBehaviour, IDestructible
{
    public float m_health = 100f;
    public bool m_noRoofWear = true;
    private float m_healthLeft;

    private void Awake() => m_healthLeft = m_health;

    public float GetHealthPercentage() => Mathf.Clamp(m_healthLeft / m_health, 0f, 1f);
    /// <summary>
    /// The whole damage is subtracted with no modifiers, and nothing breaks at zero; the game
    /// applies the piece's damage modifiers and destroys it when its health runs out.
    /// </summary>
    public void Damage(HitData hit) => m_healthLeft -= hit.GetTotalDamage();
}

// A ward: inside its radius only the permitted players have access.
public class PrivateArea : MonoBehaviour
{
    private static readonly List<PrivateArea> m_allAreas = new List<PrivateArea>();
    public float m_radius = 32f;
    public bool m_enabled = true;
    public List<long> m_permittedPlayers = new List<long>();

    private void Awake() => m_allAreas.Add(this);
    private void OnDestroy() => m_allAreas.Remove(this);

    public static bool CheckAccess(Vector3 point) => !m_allAreas.Exists(a => a.m_enabled && Vector3.Distance(a.transform.position, point) < a.m_radius
        && !a.m_permittedPlayers.Contains(Player.m_localPlayer.GetPlayerID()));
}

public class Tameable : MonoBehaviour { }

public class Character : MonoBehaviour, IDestructible
{
    public enum Faction { Players, AnimalsVeg, ForestMonsters, Undead, Demon, MountainMonsters, SeaMonsters, PlainsMonsters, Boss }

    private static readonly List<Character> s_characters = new List<Character>();
    private static uint s_nextID;
    public Faction m_faction = Faction.ForestMonsters;
    /// <summary>
    /// Here m_health is the current health and falls with each hit; in the game it is the maximum,
    /// and the current health lives in the ZDO, reduced after resistances.
    /// </summary>
    public float m_health = 10f;
    public bool m_boss, m_tamed;
    private ZDOID m_zdoid;

    protected virtual void Awake()
    {
        m_zdoid = new ZDOID(1L, ++s_nextID);
        s_characters.Add(this);
    }

    private void OnDestroy() => s_characters.Remove(this);

    public static List<Character> GetAllCharacters() => s_characters;
    public static bool IsCharacterInRange(Vector3 point, float range) => s_characters.Exists(c => Vector3.Distance(c.transform.position, point) < range);
    public ZDOID GetZDOID() => m_zdoid;
    public bool IsPlayer() => this is Player;
    public bool IsTamed() => m_tamed;
    public bool IsBoss() => m_boss;
    public bool IsDead() => m_health <= 0f;
    public void Damage(HitData hit) => m_health -= hit.GetTotalDamage();
    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) { }
}

public class Humanoid : Character
{
    public Inventory m_inventory = new Inventory();

    public Inventory GetInventory() => m_inventory;
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public long m_playerID = 1L;

    protected override void Awake()
    {
        base.Awake();
        m_faction = Faction.Players;
        m_localPlayer = this;
    }

    public long GetPlayerID() => m_playerID;
    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) => MessageHud.instance.ShowMessage(type, msg);
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    /// <summary>
    /// Everything goes on one stack with no limit: stack size, slots and weight are not checked,
    /// whereas the game fills stacks up to the maximum and fails when the inventory is full.
    /// </summary>
    public ItemDrop.ItemData AddItem(GameObject prefab, int amount)
    {
        ItemDrop.ItemData item = m_inventory.Find(i => i.m_dropPrefab == prefab);
        if (item == null)
        {
            item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_stack = 0;
            m_inventory.Add(item);
        }
        item.m_stack += amount;
        return item;
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        item.m_stack -= Math.Min(item.m_stack, amount);
        if (item.m_stack == 0) m_inventory.Remove(item);
        return true;
    }
}

public class ItemDrop : MonoBehaviour
{
    [NonSerialized] public ZNetView m_nview;
    public ItemData m_itemData = new ItemData();

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_itemData.m_dropPrefab = ZNetScene.instance.GetPrefab(m_nview.GetPrefabName());
    }

    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        ItemDrop drop = Instantiate(item.m_dropPrefab, position, rotation).GetComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        if (amount > 0) drop.m_itemData.m_stack = amount;
        return drop;
    }

    [Serializable]
    public class ItemData
    {
        public int m_stack = 1;
        [NonSerialized] public GameObject m_dropPrefab;
        public SharedData m_shared = new SharedData();

        public ItemData Clone() => (ItemData)MemberwiseClone();

        [Serializable]
        public class SharedData
        {
            public string m_name = "", m_description = "", m_ammoType = "";
            public Sprite[] m_icons = new Sprite[0];
            public int m_maxStackSize = 1;
            public float m_weight = 1f, m_attackForce, m_backstabBonus;
            public HitData.DamageTypes m_damages;
            public Attack m_attack = new Attack();
        }
    }
}

public class ZSyncTransform : MonoBehaviour
{
    [NonSerialized] public ZNetView m_nview;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    // The owner sends its transform to the others and a client takes theirs; on this one machine there is nothing to send.
    public void OwnerSync() { }
    public void ClientSync(float dt) { }
}

public class BaseAI : MonoBehaviour
{
    // The closest live character within view range of the eye; hearing, alertness and the view angle are left out.
    public static Character FindClosestCreature(Transform me, Vector3 eyePoint, float hearRange, float viewRange, float viewAngle, bool alerted,
        bool mistVision, bool passiveAggresive = true, bool includePlayers = true, bool includeTamed = true, List<Character> onlyTargets = null)
    {
        return Character.GetAllCharacters()
            .Where(c => !c.IsDead() && (includePlayers || !c.IsPlayer()) && (includeTamed || !c.IsTamed()) && (onlyTargets == null || onlyTargets.Count == 0 || onlyTargets.Contains(c)))
            .Where(c => Vector3.Distance(c.transform.position, eyePoint) <= viewRange)
            .OrderBy(c => Vector3.Distance(c.transform.position, eyePoint)).FirstOrDefault();
    }
}

public class Projectile : MonoBehaviour
{
    public float m_ttl = 4f;
    public float m_hitRadius = 1f;
    public Vector3 m_spawnOffset;
    [NonSerialized] public ItemDrop.ItemData m_ammo;
    private HitData m_hitData;
    private Vector3 m_vel;
    private bool m_didHit;

    public void Setup(Vector3 velocity, HitData hitData, ItemDrop.ItemData ammo)
    {
        m_vel = velocity;
        m_hitData = hitData;
        m_ammo = ammo;
    }

    // One physics step: fly, hit the first character within the hit radius (a distance check stands in for physics), and end with the time.
    public void FixedUpdate()
    {
        if (!m_didHit)
        {
            // The bolt flies in a straight line; the game's projectiles also bend by their
            // gravity.
            transform.position += m_vel * Time.fixedDeltaTime;
            Character hit = Character.GetAllCharacters().Find(c => Vector3.Distance(c.transform.position, transform.position) < m_hitRadius);
            if (hit) OnHit(hit.GetComponent<Collider>(), transform.position, false);
        }
        m_ttl -= Time.fixedDeltaTime;
        if (m_ttl <= 0f) Destroy(gameObject);
    }

    public void OnHit(Collider collider, Vector3 hitPoint, bool water)
    {
        IDestructible destructible = collider ? FindHitObject(collider).GetComponent<IDestructible>() : null;
        if (destructible != null)
        {
            if (!IsValidTarget(destructible)) return;
            destructible.Damage(m_hitData);
        }
        m_didHit = true;
        transform.position = hitPoint;
    }

    public static GameObject FindHitObject(Collider collider) => collider.gameObject;
    public bool IsValidTarget(IDestructible destructible) => !(destructible is Character c) || !c.IsDead();
}

public class Turret : MonoBehaviour
{
    public string m_name = "$piece_turret";
    public Transform m_eye;
    public float m_turnRate = 22f, m_horizontalAngle = 50f, m_verticalAngle = 50f, m_viewDistance = 45f, m_noTargetScanRate = 10f;
    public float m_lookAcceleration = 1.2f, m_lookDeacceleration = 0.05f, m_attackCooldown = 2f, m_attackWarmup = 1f, m_shootWhenAimDiff = 0.9f;
    public float m_predictionModifier = 1f, m_updateTargetIntervalNear = 1f, m_updateTargetIntervalFar = 10f, m_holdRepeatInterval = 0.2f;
    public int m_maxAmmo = 40, m_maxConfigTargets = 1;
    public string m_ammoType = "$ammo_turretbolt";
    public List<AmmoType> m_allowedAmmo = new List<AmmoType>();
    public bool m_returnAmmoOnDestroy = true, m_targetPlayers = true, m_targetTamed = true, m_targetTamedConfig;
    public EffectList m_newTargetEffect = new EffectList(), m_lostTargetEffect = new EffectList();
    [NonSerialized] public List<ItemDrop> m_targetItems = new List<ItemDrop>();
    [NonSerialized] public List<Character> m_targetCharacters = new List<Character>();
    [NonSerialized] public ZNetView m_nview;
    [NonSerialized] public Character m_target;
    [NonSerialized] public bool m_haveTarget;
    [NonSerialized] public float m_updateTargetTimer;
    private float m_attackTimer;
    private int m_ammo;
    private string m_loadedAmmoType = "";

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_nview.Register<string>("RPC_AddAmmo", RPC_AddAmmo);
        m_nview.Register<ZDOID>("RPC_SetTarget", RPC_SetTarget);
    }

    public void Update()
    {
        if (!m_nview.IsValid()) return;
        UpdateTarget(Time.deltaTime);
        UpdateAttack(Time.deltaTime);
    }

    public void UpdateTarget(float dt)
    {
        if (!m_nview.IsValid()) return;
        m_updateTargetTimer -= dt;
        if (m_updateTargetTimer <= 0f)
        {
            m_updateTargetTimer = Character.IsCharacterInRange(transform.position, 40f) ? m_updateTargetIntervalNear : m_updateTargetIntervalFar;
            Character character = BaseAI.FindClosestCreature(transform, m_eye.position, 0f, m_viewDistance, m_horizontalAngle, false, false, true, m_targetPlayers, m_targetTamed, m_targetCharacters);
            if (character != m_target) m_nview.InvokeRPC(ZNetView.Everybody, "RPC_SetTarget", character ? character.GetZDOID() : ZDOID.None);
        }
    }

    public void UpdateAttack(float dt)
    {
        m_attackTimer -= dt;
        // Fires as soon as the cooldown allows, with no turning, warmup or aim check; the game
        // first turns the turret toward its target and shoots only once aimed.
        if (!m_target || m_target.IsDead() || !HasAmmo() || m_attackTimer > 0f) return;
        m_attackTimer = m_attackCooldown;
        ShootProjectile();
    }

    public void ShootProjectile()
    {
        ItemDrop ammoPrefab = m_allowedAmmo.Find(a => a.m_ammo.name == GetAmmoType()).m_ammo;
        ItemDrop.ItemData ammo = ammoPrefab.m_itemData.Clone();
        ammo.m_dropPrefab = ammoPrefab.gameObject;
        m_ammo--;
        Vector3 direction = m_target ? (m_target.transform.position - m_eye.position).normalized : m_eye.TransformDirection(Vector3.forward);
        GameObject projectile = Instantiate(ammo.m_shared.m_attack.m_attackProjectile, m_eye.position, m_eye.rotation);
        projectile.GetComponent<Projectile>().Setup(direction * ammo.m_shared.m_attack.m_projectileVel, new HitData { m_damage = ammo.m_shared.m_damages }, ammo);
    }

    public int GetAmmo() => m_ammo;
    public string GetAmmoType() => m_loadedAmmoType;
    public bool HasAmmo() => m_maxAmmo == 0 || GetAmmo() > 0;
    public bool IsItemAllowed(string itemName) => m_allowedAmmo.Exists(a => a.m_ammo.name == itemName);

    public ItemDrop.ItemData FindAmmoItem(Inventory inventory, bool onlyCurrentlyLoadableType = true) => inventory.GetAllItems().Find(i =>
        i.m_shared.m_ammoType == m_ammoType && (!onlyCurrentlyLoadableType || !HasAmmo() || i.m_dropPrefab.name == GetAmmoType()));

    public void RPC_AddAmmo(long sender, string name)
    {
        if (!IsItemAllowed(name))
        {
            ZLog.Log("Item not allowed " + name);
            return;
        }
        m_ammo++;
        m_loadedAmmoType = name;
    }

    public void RPC_SetTarget(long sender, ZDOID character)
    {
        m_target = Character.GetAllCharacters().Find(c => c.GetZDOID() == character);
        m_haveTarget = m_target != null;
    }

    public string GetHoverText()
    {
        if (!m_nview.IsValid()) return "";
        if (!PrivateArea.CheckAccess(transform.position)) return Localization.instance.Localize(m_name + "\n$piece_noaccess");
        return Localization.instance.Localize($"{m_name} ( {GetAmmo()} / {m_maxAmmo} )\n[<color=yellow><b>$KEY_Use</b></color>] $piece_turret_addammo");
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        item ??= FindAmmoItem(user.GetInventory());
        if (item == null)
        {
            user.Message(MessageHud.MessageType.Center, "$msg_noturretammo");
            return true;
        }
        if (!IsItemAllowed(item.m_dropPrefab.name))
        {
            user.Message(MessageHud.MessageType.Center, "$msg_wontwork");
            return false;
        }
        // Loading a different allowed ammo while some is loaded is not refused here; the game
        // answers with $msg_turretotherammo and adds nothing.
        if (GetAmmo() >= m_maxAmmo)
        {
            user.Message(MessageHud.MessageType.Center, "$msg_itsfull");
            return true;
        }
        user.Message(MessageHud.MessageType.Center, "$msg_added " + item.m_shared.m_name);
        user.GetInventory().RemoveItem(item, 1);
        Game.instance.IncrementPlayerStat(PlayerStatType.TurretArrowsLoaded);
        m_nview.InvokeRPC("RPC_AddAmmo", item.m_dropPrefab.name);
        return true;
    }

    [Serializable]
    public class AmmoType
    {
        public ItemDrop m_ammo;
        public GameObject m_visual;
    }
}
