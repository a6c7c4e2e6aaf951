// Stand-in for Jotunn, the Valheim modding library, which can't be had here: piece configs, the
// cloned custom piece, translations and the vanilla-prefabs event, which the host raises.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Jotunn
{
    public static class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { EveryoneMustHaveMod }

    public enum VersionStrictness { Minor }

    /// <summary>
    /// Nothing is checked: the stand-in has no network.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibility : Attribute
    {
        public NetworkCompatibility(CompatibilityLevel level, VersionStrictness strictness) { }
    }
}

namespace Jotunn.Configs
{
    public static class PieceTables
    {
        public const string Hammer = "Hammer";
    }

    public static class PieceCategories
    {
        public const string Furniture = "Furniture";
    }

    public static class CraftingStations
    {
        public const string Workbench = "piece_workbench";
    }

    public class PieceConfig
    {
        private readonly List<(string Item, int Amount, bool Recover)> requirements = new();
        public string Name { get; set; } = "";
        public string Description { get; set; } = "";
        public string PieceTable { get; set; } = "";
        public string Category { get; set; } = "";
        public string CraftingStation { get; set; } = "";

        public void AddRequirement(string item, int amount, bool recover) => requirements.Add((item, amount, recover));

        internal void Apply(Piece piece)
        {
            piece.m_name = Name;
            piece.m_description = Description;
            piece.m_category = Category;
            piece.m_craftingStation = CraftingStation;
            piece.m_resources = requirements.Select(r => new Piece.Requirement
            {
                m_resItem = ObjectDB.instance.GetItemPrefab(r.Item)?.GetComponent<ItemDrop>(),
                m_amount = r.Amount,
                m_recover = r.Recover
            }).ToArray();
        }
    }
}

namespace Jotunn.Entities
{
    public class CustomPiece
    {
        /// <summary>
        /// Clones baseName's prefab from ZNetScene under name; PiecePrefab stays null when the base
        /// is missing.
        /// </summary>
        public CustomPiece(string name, string baseName, Configs.PieceConfig config)
        {
            PieceTable = config.PieceTable;
            var original = ZNetScene.instance.GetPrefab(baseName);
            if (!original) return;
            PiecePrefab = UnityEngine.Object.Instantiate(original!);
            PiecePrefab.name = name;
            Piece = PiecePrefab.GetComponent<Piece>();
            config.Apply(Piece);
        }

        public GameObject? PiecePrefab { get; }
        public Piece? Piece { get; }
        public string PieceTable { get; }
    }

    public class CustomLocalization
    {
        public void AddTranslation(string language, string key, string text)
        {
            // In this stub a translation for any language but English is dropped, and an English
            // one goes straight into Localization; Jotunn's CustomLocalization keeps the
            // translations of each language.
            if (language == "English") Localization.instance.AddWord(key, text);
        }
    }
}

namespace Jotunn.Managers
{
    public class LocalizationManager
    {
        private readonly Entities.CustomLocalization localization = new();
        public static LocalizationManager Instance { get; } = new();
        public Entities.CustomLocalization GetLocalization() => localization;
    }

    public static class PrefabManager
    {
        public static event Action? OnVanillaPrefabsAvailable;

        /// <summary>
        /// The host raises it once the world is loaded.
        /// </summary>
        public static void RaiseVanillaPrefabsAvailable() => OnVanillaPrefabsAvailable?.Invoke();
    }

    public class PieceManager
    {
        public static PieceManager Instance { get; internal set; } = new();
        public List<Entities.CustomPiece> Pieces { get; } = new();

        /// <summary>
        /// Makes the piece buildable: its prefab becomes known to ZNetScene.
        /// </summary>
        public void AddPiece(Entities.CustomPiece piece)
        {
            Pieces.Add(piece);
            // In this stub the piece only joins ZNetScene's prefab list, at once, and its
            // PieceTable is never used; Jotunn's PieceManager also adds the piece to its named
            // piece table, so it shows in that tool's build menu.
            ZNetScene.instance.m_prefabs.Add(piece.PiecePrefab!);
        }
    }
}
