using System;
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

// Harmony's patches are global: one plug-in and one game for the whole run, and no test runs beside another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NoobBallista.Tests
{
    // The host's part: BepInEx loads the plug-in (its config file holds one setting a user wrote), the game brings up its scene and a player.
    public static class Host
    {
        /// <summary>
        /// Spawned once for the whole run and shared by every test, so each test resets what it
        /// changes on it.
        /// </summary>
        public static readonly Player Player;

        static Host()
        {
            // The config file has to exist before the plug-in starts, so that it binds the user's
            // BoltMaxStackSize of 250 rather than the default.
            Directory.CreateDirectory(Paths.ConfigPath);
            File.WriteAllText(Path.Combine(Paths.ConfigPath, NoobBallista.PluginGUID + ".cfg"), "[Bolt Setup]\nBoltMaxStackSize = 250\n");
            StartPlugin();
            var main = new GameObject("_GameMain");
            main.AddComponent<Game>();
            main.AddComponent<MessageHud>();
            main.AddComponent<ZNetScene>();
            // Placed at z = -1000, far from the ballistas every test places at the origin, so the
            // player is never in view unless a test moves it.
            Player = GameTest.Spawn<Player>("Player", new Vector3(0f, 0f, -1000f));
        }

        public static NoobBallista Plugin { get; private set; }

        public static void StartPlugin() => Plugin = new GameObject("BepInEx_Manager").AddComponent<NoobBallista>();
    }

    // Each test starts from the default settings, an empty inventory and a world with only the player in it.
    public abstract class GameTest : IDisposable
    {
        protected static Player Player => Host.Player;

        protected GameTest()
        {
            // Settings are static and shared, so a value set by an earlier test would leak into
            // this one.
            foreach (var entry in Host.Plugin.Config.Values) entry.BoxedValue = entry.DefaultValue;
            Player.GetInventory().GetAllItems().Clear();
            // A held key, such as the left shift in the loading test, would otherwise turn every
            // later "use" into a full load.
            Input.heldKeys.Clear();
        }

        public void Dispose()
        {
            // Tests move the player next to the ballista, so it goes back out of range.
            Player.transform.position = new Vector3(0f, 0f, -1000f);
            // Everything a test spawned or placed goes, except the shared player.
            foreach (Component c in Object.FindObjectsOfType<Character>().Concat<Component>(Object.FindObjectsOfType<Turret>()).Concat(Object.FindObjectsOfType<Projectile>())
                .Concat(Object.FindObjectsOfType<ItemDrop>()).Concat(Object.FindObjectsOfType<PrivateArea>()).Where(c => c != Player))
            {
                Object.Destroy(c.gameObject);
            }
        }

        public static T Spawn<T>(string name, Vector3 position) where T : Character, new()
        {
            var go = new GameObject(name);
            go.transform.position = position;
            go.AddComponent<ZNetView>();
            go.AddComponent<CapsuleCollider>();
            T character = go.AddComponent<T>();
            // Tests read hits against this 100, for example 100 to 25 from one default NoobBolt.
            character.m_health = 100f;
            return character;
        }

        protected static GameObject Prefab(string name) => ZNetScene.instance.GetPrefab(name);

        protected static T Place<T>(string prefab, Vector3 position) => Object.Instantiate(Prefab(prefab), position, Quaternion.identity).GetComponent<T>();

        protected static Turret PlaceBallista() => Place<Turret>("NoobBallista", Vector3.zero);

        // Physics steps for every projectile in the world.
        protected static void Fly(int steps)
        {
            for (int i = 0; i < steps; i++)
            {
                // The projectile list is taken again on every step, so projectiles that landed or
                // expired drop out.
                foreach (Projectile projectile in Object.FindObjectsOfType<Projectile>()) projectile.FixedUpdate();
            }
        }
    }
}
