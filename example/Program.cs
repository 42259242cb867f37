// The host's part, in short: BepInEx loads the plug-in, the game brings up its scene and a player, the player places a
// Noob Ballista, hovers it and loads bolts, then a Greyling walks up while a few frames run.
using System;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;
using Object = UnityEngine.Object;

// Made first: BaseUnityPlugin's constructor opens BepInEx/config/<GUID>.cfg, and on this active
// object AddComponent runs the plug-in's Awake at once, before any scene exists.
NoobBallista.NoobBallista plugin = new GameObject("BepInEx_Manager").AddComponent<NoobBallista.NoobBallista>();
Console.WriteLine($"Config: {plugin.Config.ConfigFilePath}");
var main = new GameObject("_GameMain");
main.AddComponent<Game>();
main.AddComponent<MessageHud>();
// ZNetScene's Awake builds the vanilla prefabs; if PrefabManager has been touched by then, the
// Harmony postfix its static constructor installs raises OnVanillaPrefabsAvailable. Game and
// MessageHud come first because loading bolts uses both instances.
main.AddComponent<ZNetScene>();

var bolt = ItemManager.Instance.GetItem("NoobBolt");
var shared = bolt.ItemDrop.m_itemData.m_shared;
Console.WriteLine($"Noob Bolt: {Localization.instance.Localize(shared.m_name)}, ammo type {shared.m_ammoType}, stack {shared.m_maxStackSize}, weight {shared.m_weight}, "
    + $"scale {bolt.ItemPrefab.transform.localScale}; recipe {bolt.ItemConfig.Amount} at {bolt.ItemConfig.CraftingStation} for "
    + string.Join(", ", bolt.ItemConfig.Requirements.Select(r => $"{r.Amount} {r.Item}")));
// The template clone sits under an inactive container, so its Turret never ran Awake and is read
// here for its values only.
GameObject ballista = PieceManager.Instance.GetPiece("NoobBallista").PiecePrefab;
Turret t = ballista.GetComponent<Turret>();
BoxCollider box = ballista.GetComponent<BoxCollider>();
Console.WriteLine($"Noob Ballista: health {ballista.GetComponent<WearNTear>().m_health}, scale {ballista.transform.localScale}, collider {box.center} size {box.size}, "
    + $"ammo type {t.m_ammoType}, angles {t.m_horizontalAngle}/{t.m_verticalAngle}, target intervals {t.m_updateTargetIntervalNear}/{t.m_updateTargetIntervalFar}");

var playerObject = new GameObject("Player");
playerObject.AddComponent<ZNetView>();
Player player = playerObject.AddComponent<Player>();
player.transform.position = new Vector3(0f, 0f, -60f);
// The name resolves only because ItemManager.AddItem put the clone into ZNetScene.m_prefabs; all
// 50 go on one stack.
player.GetInventory().AddItem(ZNetScene.instance.GetPrefab("NoobBolt"), 50);

// With no parent the copy is active, so Awake runs and the Turret registers its RPCs before any
// Update.
Turret turret = Object.Instantiate(ballista, Vector3.zero, Quaternion.identity).GetComponent<Turret>();
// The target timer starts at 0, so this scan runs at once; the only character is the player, 60
// away, beyond the 40 that picks the near interval, so the far interval is set.
turret.Update();
Console.WriteLine($"Placed, allowed ammo {string.Join(", ", turret.m_allowedAmmo.Select(a => a.m_ammo.name))}; hover:\n{turret.GetHoverText()}");
turret.UseItem(player, null);
Console.WriteLine($"E: {MessageHud.instance.m_lastMessage}");
Input.heldKeys.Add("left shift");
turret.UseItem(player, null);
Input.heldKeys.Clear();
Console.WriteLine($"Shift+E: {MessageHud.instance.m_lastMessage}; ammo {turret.GetAmmo()}, bolts left {player.GetInventory().GetAllItems().Sum(i => i.m_stack)}");

var greylingObject = new GameObject("Greyling");
greylingObject.AddComponent<ZNetView>();
// Projectile.OnHit reaches the Character through this collider; without it the hit passes null and
// deals no damage.
greylingObject.AddComponent<CapsuleCollider>();
Character greyling = greylingObject.AddComponent<Character>();
greyling.m_health = 20f;
greyling.transform.position = new Vector3(0f, 0f, 40f);
// At 0.2 per frame the Greyling reaches the turret's z of 0 after 200 frames, inside the 300-frame
// cap.
for (int frame = 0; frame < 300 && !greyling.IsDead(); frame++)
{
    greyling.transform.position -= new Vector3(0f, 0f, 0.2f);
    (Character target, int shots, float health) = (turret.m_target, Object.FindObjectsOfType<Projectile>().Length, greyling.m_health);
    turret.Update();
    foreach (Projectile projectile in Object.FindObjectsOfType<Projectile>()) projectile.FixedUpdate();
    foreach (ZSyncTransform sync in Object.FindObjectsOfType<ZSyncTransform>())
    {
        sync.OwnerSync();
        sync.ClientSync(Time.deltaTime);
    }
    if (turret.m_target != target) Console.WriteLine($"Frame {frame}: target {(turret.m_target ? turret.m_target.name : "none")} at {greyling.transform.position}");
    if (Object.FindObjectsOfType<Projectile>().Length > shots) Console.WriteLine($"Frame {frame}: shot, ammo {turret.GetAmmo()}");
    if (greyling.m_health != health) Console.WriteLine($"Frame {frame}: Greyling hit, health {greyling.m_health}");
}
