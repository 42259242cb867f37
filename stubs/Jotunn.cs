// Stand-in for Jotunn, the Valheim modding library: not Jotunn's code, only what the mod and the host's part call.
// Custom items and pieces are clones of the game's prefabs, kept as templates and registered with the game's scene;
// OnVanillaPrefabsAvailable is raised when the game's scene has brought up its prefabs.
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Jotunn
{
    public class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { NotEnforced, VersionCheckOnly, EveryoneMustHaveMod }
    public enum VersionStrictness { None, Major, Minor, Patch }

    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute(CompatibilityLevel enforce, VersionStrictness strictness) : Attribute { }

    public static class AssetUtils
    {
        public static Texture2D LoadTexture(string texturePath, bool relativePath = true)
        {
            string path = relativePath ? Path.Combine(Paths.PluginPath, texturePath) : texturePath;
            if (!File.Exists(path))
            {
                Console.Error.WriteLine($"Error, failed to load texture {path}");
                return null;
            }
            var texture = new Texture2D(2, 2);
            texture.LoadImage(File.ReadAllBytes(path));
            return texture;
        }
    }
}

namespace Jotunn.Configs
{
    public class RequirementConfig
    {
        public string Item;
        public int Amount, AmountPerLevel;
        public bool Recover;

        public RequirementConfig(string item, int amount, int amountPerLevel, bool recover) { Item = item; Amount = amount; AmountPerLevel = amountPerLevel; Recover = recover; }
    }

    public class ItemConfig
    {
        public string Name, Description, CraftingStation, RepairStation;
        public int Amount = 1;
        public Sprite[] Icons;
        public Texture2D StyleTex;
        public readonly List<RequirementConfig> Requirements = new List<RequirementConfig>();

        public void AddRequirement(RequirementConfig requirement) => Requirements.Add(requirement);
    }

    public class PieceConfig
    {
        public string Name, Description, PieceTable, Category, CraftingStation;
        public bool AllowedInDungeons;
        public Sprite Icon;
        public readonly List<RequirementConfig> Requirements = new List<RequirementConfig>();

        public void AddRequirement(RequirementConfig requirement) => Requirements.Add(requirement);
    }
}

namespace Jotunn.Entities
{
    public class CustomItem
    {
        /// <summary>
        /// Only the name, description and icons are applied here; Amount, the stations, StyleTex
        /// and Requirements stay on the config and no recipe is built, whereas Jotunn applies its
        /// ItemConfig, recipe included.
        /// </summary>
        public CustomItem(string name, string basePrefabName, ItemConfig itemConfig)
        {
            ItemPrefab = PrefabManager.Instance.CreateClonedPrefab(name, basePrefabName);
            ItemDrop = ItemPrefab.GetComponent<ItemDrop>();
            ItemConfig = itemConfig;
            ItemDrop.m_itemData.m_shared.m_name = itemConfig.Name;
            ItemDrop.m_itemData.m_shared.m_description = itemConfig.Description;
            ItemDrop.m_itemData.m_shared.m_icons = itemConfig.Icons;
        }

        public GameObject ItemPrefab { get; }
        public ItemDrop ItemDrop { get; }
        public ItemConfig ItemConfig { get; }
    }

    public class CustomPiece
    {
        /// <summary>
        /// Only the name, description and icon reach the Piece here; the piece table, category,
        /// station and requirements are ignored, whereas Jotunn applies them and adds the piece to
        /// its table.
        /// </summary>
        public CustomPiece(string name, string baseName, PieceConfig pieceConfig)
        {
            PiecePrefab = PrefabManager.Instance.CreateClonedPrefab(name, baseName);
            Piece = PiecePrefab.GetComponent<Piece>();
            PieceConfig = pieceConfig;
            Piece.m_name = pieceConfig.Name;
            Piece.m_description = pieceConfig.Description;
            Piece.m_icon = pieceConfig.Icon;
        }

        public GameObject PiecePrefab { get; }
        public Piece Piece { get; }
        public PieceConfig PieceConfig { get; }
    }

    public class CustomLocalization
    {
        // The game runs in English: its translations go to the game's Localization, a token with or without its leading $.
        public void AddTranslation(ref string language, Dictionary<string, string> tokenValue)
        {
            if (language != "English") return;
            foreach (KeyValuePair<string, string> token in tokenValue)
            {
                Localization.instance.AddWord(token.Key.TrimStart('$'), token.Value);
            }
        }
    }
}

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        private static GameObject s_prefabContainer;

        // Jotunn hooks the game's scene when it starts; its prefabs are then available for cloning.
        static PrefabManager() => new Harmony(Main.ModGuid).Patch(AccessTools.Method(typeof(ZNetScene), "Awake"),
            postfix: new HarmonyMethod(typeof(PrefabManager), nameof(InvokeOnVanillaPrefabsAvailable)));

        public static PrefabManager Instance { get; } = new PrefabManager();
        public static event Action OnVanillaPrefabsAvailable;

        private static void InvokeOnVanillaPrefabsAvailable() => OnVanillaPrefabsAvailable?.Invoke();

        public GameObject GetPrefab(string name) => ZNetScene.instance.GetPrefab(name);
        public void AddPrefab(GameObject prefab) => ZNetScene.instance.m_prefabs.Add(prefab);

        public GameObject CreateClonedPrefab(string name, string baseName)
        {
            if (!s_prefabContainer)
            {
                s_prefabContainer = new GameObject("_JotunnPrefabContainer");
                s_prefabContainer.SetActive(false);
            }
            GameObject clone = Object.Instantiate(GetPrefab(baseName), s_prefabContainer.transform);
            clone.name = name;
            return clone;
        }
    }

    public class ItemManager
    {
        public static ItemManager Instance { get; } = new ItemManager();
        private readonly List<CustomItem> Items = new List<CustomItem>();

        public void AddItem(CustomItem customItem)
        {
            Items.Add(customItem);
            PrefabManager.Instance.AddPrefab(customItem.ItemPrefab);
        }

        public CustomItem GetItem(string itemName) => Items.Find(i => i.ItemPrefab.name == itemName);
    }

    public class PieceManager
    {
        public static PieceManager Instance { get; } = new PieceManager();
        private readonly List<CustomPiece> Pieces = new List<CustomPiece>();

        public void AddPiece(CustomPiece customPiece)
        {
            Pieces.Add(customPiece);
            PrefabManager.Instance.AddPrefab(customPiece.PiecePrefab);
        }

        public CustomPiece GetPiece(string pieceName) => Pieces.Find(p => p.PiecePrefab.name == pieceName);
    }

    public class LocalizationManager
    {
        public static LocalizationManager Instance { get; } = new LocalizationManager();
        private readonly CustomLocalization m_localization = new CustomLocalization();

        public CustomLocalization GetLocalization() => m_localization;
    }
}
