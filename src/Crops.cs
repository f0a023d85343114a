using System;
using System.Collections.Generic;
using UnityEngine;

namespace FarmHand
{
    // What the cultivator grows, read from its piece table: which pickables are crops, the piece that
    // plants each again, the seed it costs and where that seed comes from. FarmHand's own FH_ crops are
    // in the table too, so they count; wild plants are not, so they don't.
    internal static class Crops
    {
        /// <summary>
        /// Each crop prefab with the cultivator piece that grows into it, and every such piece in table
        /// order. Rebuilt when the scene or its prefab list changes, as NewCrops adds to both at once.
        /// </summary>
        private static readonly Dictionary<string, Piece> PieceOfCrop = new Dictionary<string, Piece>();
        private static readonly List<KeyValuePair<Pickable, Piece>> Links = new List<KeyValuePair<Pickable, Piece>>();
        private static readonly List<Piece> Pieces = new List<Piece>();
        private static ZNetScene _scene;
        private static int _prefabCount;

        private static void Load()
        {
            ZNetScene scene = ZNetScene.instance;
            if (scene == _scene && (scene == null || scene.m_prefabs.Count == _prefabCount)) return;
            _scene = scene;
            PieceOfCrop.Clear();
            Links.Clear();
            Pieces.Clear();
            if (scene == null) return;
            _prefabCount = scene.m_prefabs.Count;

            foreach (GameObject prefab in scene.m_prefabs)
            {
                ItemDrop tool = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                if (tool == null || !FarmMode.IsCultivator(tool.m_itemData)) continue;
                foreach (GameObject go in tool.m_itemData.m_shared.m_buildPieces.m_pieces)
                {
                    Piece piece = go != null ? go.GetComponent<Piece>() : null;
                    Plant plant = go != null ? go.GetComponent<Plant>() : null;
                    if (piece == null || plant == null || Pieces.Contains(piece)) continue;
                    Pieces.Add(piece);
                    foreach (GameObject grown in plant.m_grownPrefabs)
                    {
                        Pickable crop = grown != null ? grown.GetComponent<Pickable>() : null;
                        if (crop == null || PieceOfCrop.ContainsKey(grown.name)) continue;
                        PieceOfCrop[grown.name] = piece;
                        Links.Add(new KeyValuePair<Pickable, Piece>(crop, piece));
                    }
                }
            }
        }

        /// Unity names a copy "Name(Clone)"; the tables hold the prefab's own name.
        private static string PrefabName(GameObject go)
        {
            int clone = go.name.IndexOf("(Clone)", StringComparison.Ordinal);
            return clone >= 0 ? go.name.Substring(0, clone) : go.name;
        }

        public static bool IsCrop(Pickable pickable) => ReplantPiece(pickable) != null;

        // The cultivator piece that grows into this pickable; null for anything else.
        public static Piece ReplantPiece(Pickable pickable)
        {
            if (pickable == null) return null;
            Load();
            return PieceOfCrop.TryGetValue(PrefabName(pickable.gameObject), out Piece piece) ? piece : null;
        }

        // The item the piece costs: its first real requirement.
        public static ItemDrop SeedItem(Piece piece)
        {
            if (piece == null) return null;
            foreach (Piece.Requirement r in piece.m_resources)
                if (r != null && r.m_resItem != null && r.m_amount > 0) return r.m_resItem;
            return null;
        }

        // The piece whose crop drops this seed: CarrotSeeds come from the seed carrot.
        public static Piece SourceOf(string seedPrefabName)
        {
            Load();
            foreach (KeyValuePair<Pickable, Piece> link in Links)
                if (link.Key.m_itemPrefab != null && link.Key.m_itemPrefab.name == seedPrefabName) return link.Value;
            return null;
        }

        // The piece paid with this harvest: a Carrot plants the seed carrot.
        public static Piece PieceUsing(string harvestPrefabName)
        {
            if (harvestPrefabName == null) return null;
            Load();
            foreach (Piece piece in Pieces)
                if (SeedItem(piece)?.name == harvestPrefabName) return piece;
            return null;
        }

        public static string Localize(string token) =>
            Localization.instance != null ? Localization.instance.Localize(token) : token;

        /// <summary>
        /// How far the plant has grown (0 to 1) and the seconds until its grow time is up (0 once it
        /// is). False for a plant without grow timing.
        /// </summary>
        public static bool Growth(Plant plant, out float progress, out double secondsLeft)
        {
            progress = 0f;
            secondsLeft = 0;
            double growTime = plant != null ? plant.GetGrowTime() : 0;
            if (growTime <= 0) return false;
            double age = plant.TimeSincePlanted();
            progress = Mathf.Clamp01((float)(age / growTime));
            secondsLeft = Math.Max(0, growTime - age);
            return true;
        }

        // Crops one spacing apart just clear each other's grow radius.
        public static float Spacing(Plant plant) => 2f * plant.m_growRadius + Plugin.ExtraSpacing.Value;
    }
}
