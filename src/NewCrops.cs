/*
 * Adds ten extra crops to the Cultivator. For each one it clones the wild plant into an FH_ prefab
 * and clones a carrot or turnip seedling into a seedling that grows into that prefab. BindConfig
 * has to run first, because Register and Build read the entries it creates. Register runs from the
 * ZNetScene.Awake postfix: it builds each enabled crop once, then adds both clones to the scene
 * and the seedling to the cultivator's piece table on every call. The clones live under one
 * inactive holder that survives scene loads, and Entries exposes the same Def list to the settings
 * menu.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace FarmHand
{
    // Plants the vanilla Cultivator can't: berry bushes (pickable pieces), mushrooms, thistle,
    // dandelion, fiddleheads and smoke puffs (harvest drops). Only FarmHand's own FH_* objects
    // are added - wild plants of every kind are never touched, so the world stays exactly as
    // it was.
    internal static class NewCrops
    {
        /// <summary>
        /// One crop's fixed defaults, its config entries, and its two clones once built. Cost and
        /// Yield only seed the defaults of CostEntry and YieldEntry; Build reads the entries.
        /// </summary>
        class Def
        {
            public string Key;               // "Raspberry" (config key, prefab name suffix)
            public string Wild;              // prefab of the wild plant, source of the grown prefab
            public bool Bush;                // shows the "bush seedling" name
            public int Cost;
            public int Yield;
            public Heightmap.Biome Biome;    // where it grows in the wild: the native-biome rule
            public bool Heat;                // tolerates heat
            public bool Cold;
            public ConfigEntry<bool> On;
            public ConfigEntry<int> CostEntry;
            public ConfigEntry<int> YieldEntry;
            public GameObject Sapling;
            public GameObject Grown;
        }

        /// <summary>
        /// The list order is the order of registration and of the menu's crop list. Biome values
        /// are flag masks, so the blue mushroom's seedling accepts any of three biomes.
        /// </summary>
        static readonly List<Def> Defs = new List<Def>
        {
            new Def { Key = "Raspberry", Wild = "RaspberryBush", Bush = true, Cost = 10, Yield = 3, Biome = Heightmap.Biome.Meadows },
            new Def { Key = "Blueberry", Wild = "BlueberryBush", Bush = true, Cost = 10, Yield = 3, Biome = Heightmap.Biome.BlackForest },
            new Def { Key = "Cloudberry", Wild = "CloudberryBush", Bush = true, Cost = 10, Yield = 3, Biome = Heightmap.Biome.Plains },
            new Def { Key = "Mushroom", Wild = "Pickable_Mushroom", Cost = 5, Yield = 2, Biome = Heightmap.Biome.Meadows | Heightmap.Biome.BlackForest },
            new Def { Key = "MushroomYellow", Wild = "Pickable_Mushroom_yellow", Cost = 5, Yield = 2, Biome = Heightmap.Biome.Swamp | Heightmap.Biome.BlackForest },
            new Def { Key = "MushroomBlue", Wild = "Pickable_Mushroom_blue", Cost = 5, Yield = 2, Biome = Heightmap.Biome.Mountain | Heightmap.Biome.BlackForest | Heightmap.Biome.DeepNorth, Cold = true },
            new Def { Key = "Thistle", Wild = "Pickable_Thistle", Cost = 5, Yield = 2, Biome = Heightmap.Biome.Meadows | Heightmap.Biome.BlackForest },
            new Def { Key = "Dandelion", Wild = "Pickable_Dandelion", Cost = 5, Yield = 2, Biome = Heightmap.Biome.Meadows },
            new Def { Key = "Fiddlehead", Wild = "Pickable_Fiddlehead", Cost = 5, Yield = 2, Biome = Heightmap.Biome.AshLands, Heat = true },
            new Def { Key = "SmokePuff", Wild = "Pickable_SmokePuff", Cost = 5, Yield = 2, Biome = Heightmap.Biome.AshLands, Heat = true },
        };

        /// <summary>
        /// The mask a seedling gets when NativeBiomeOnly is off, so it can grow in any of these
        /// eight biomes.
        /// </summary>
        const Heightmap.Biome AllBiomes = Heightmap.Biome.Meadows | Heightmap.Biome.Swamp | Heightmap.Biome.Mountain | Heightmap.Biome.BlackForest | Heightmap.Biome.Plains | Heightmap.Biome.AshLands | Heightmap.Biome.DeepNorth | Heightmap.Biome.Mistlands;

        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<float> GrowDays;
        internal static ConfigEntry<float> RegrowDays;
        internal static ConfigEntry<bool> NativeBiomeOnly;

        /// <summary>
        /// Parent of every clone. It is inactive, so the clones under it stay inactive in the
        /// scene, and it is created once, then kept across loads.
        /// </summary>
        static GameObject _holder;

        /// <summary>
        /// One row of the menu's crop list, pointing at the crop's live config entries.
        /// </summary>
        internal struct Entry
        {
            public string Name;
            public ConfigEntry<bool> On;
            public ConfigEntry<int> Cost;
            public ConfigEntry<int> Yield;
        }

        // the in-game menu's crop list: display name (the seedling's piece name once Register ran,
        // the table's crop name before that) and the On/Cost/Yield entries
        internal static IEnumerable<Entry> Entries => Defs.Select(d =>
            new Entry
            {
                Name = d.Sapling != null ? d.Sapling.GetComponent<Piece>().m_name : Lang.T("crop_" + d.Key),
                On = d.On, Cost = d.CostEntry, Yield = d.YieldEntry
            });

        /// <summary>
        /// Besides the four shared settings, each crop gets three keys, for example Raspberry,
        /// RaspberryCost (1-50, default 10) and RaspberryYield (1-20, default 3).
        /// </summary>
        public static void BindConfig(ConfigFile cfg)
        {
            Enabled = cfg.Bind("NewCrops", "Enabled", true, "Let the cultivator plant berry bushes, mushrooms, thistle, dandelion and Ashlands plants on cultivated ground. Planted ones are FarmHand's own objects (wild plants are not changed). Everyone in a multiplayer world needs FarmHand to see them. Restart the game after changing.");
            GrowDays = cfg.Bind("NewCrops",
                "GrowDays", 2f, new ConfigDescription("In-game days from seedling to grown plant.", new AcceptableValueRange<float>(0.1f, 20f)));
            RegrowDays = cfg.Bind("NewCrops",
                "RegrowDays", 2f, new ConfigDescription("In-game days until a picked plant grows its harvest again.", new AcceptableValueRange<float>(0.1f, 20f)));
            NativeBiomeOnly = cfg.Bind("NewCrops", "NativeBiomeOnly", true, "true = each plant only grows in the biome it grows in the wild. false = anywhere (and no heat/cold limits).");
            foreach (var d in Defs)
            {
                d.On = cfg.Bind("NewCrops", d.Key, true, "Plantable: " + d.Wild);
                d.CostEntry = cfg.Bind("NewCrops", d.Key + "Cost", d.Cost, new ConfigDescription(d.Key + ": items needed to plant one.", new AcceptableValueRange<int>(1, 50)));
                d.YieldEntry = cfg.Bind("NewCrops", d.Key + "Yield", d.Yield, new ConfigDescription(d.Key + ": items per harvest.", new AcceptableValueRange<int>(1, 20)));
            }
        }

        // ----- registration --------------------------------------------------

        static readonly AccessTools.FieldRef<ZNetScene, Dictionary<int, GameObject>> NamedPrefabs = AccessTools.FieldRefAccess<ZNetScene, Dictionary<int, GameObject>>("m_namedPrefabs");

        internal static void Register(ZNetScene scene)
        {
            // Nothing is added unless both the plugin's master switch and the NewCrops switch are
            // on.
            if (!Plugin.Enabled.Value || !Enabled.Value)
                return;

            // Turnip is the fallback when the carrot seedling is absent; only Plant and Piece
            // settings are copied over from it.
            var saplingBase = scene.GetPrefab("sapling_carrot") ?? scene.GetPrefab("sapling_turnip");
            // Each null-conditional link gives null when the Cultivator prefab, its ItemDrop or
            // its shared data is missing, which ends registration here with a warning.
            var pieceTable = scene.GetPrefab("Cultivator")?.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_buildPieces;
            if (saplingBase == null || pieceTable == null)
            {
                Plugin.Log.LogWarning("New crops: cultivator or base seedling not found - skipped");
                return;
            }

            // one inactive holder keeps the cloned prefabs across scene loads
            if (_holder == null)
            {
                _holder = new GameObject("FarmHandPrefabs");
                _holder.SetActive(false);
                Object.DontDestroyOnLoad(_holder);
            }

            var added = 0;
            foreach (var def in Defs)
            {
                // A crop switched off is neither built nor added on this pass.
                if (!def.On.Value)
                    continue;
                // Each crop has its own try, so one failing crop is logged while the others still
                // register.
                try
                {
                    // Build runs only while Def.Sapling is null. Later Awake calls reuse the
                    // clones, so cost, yield and day settings read inside Build take effect after
                    // a restart.
                    if (def.Sapling == null && !Build(scene, def, saplingBase))
                        continue;
                    Add(scene, def.Grown);
                    Add(scene, def.Sapling);
                    // The Contains check keeps repeated Awake calls from listing the same seedling
                    // twice in the cultivator's menu.
                    if (!pieceTable.m_pieces.Contains(def.Sapling))
                        pieceTable.m_pieces.Add(def.Sapling);
                    added++;
                }
                catch (System.Exception e)
                {
                    Plugin.Log.LogWarning($"New crop {def.Key} failed: {e}");
                }
            }

            Plugin.Log.LogInfo($"New crops: {added} plantable");
        }

        /// <summary>
        /// Returns false without building anything when the wild prefab, its Pickable or its
        /// dropped item is missing.
        /// </summary>
        static bool Build(ZNetScene scene, Def d, GameObject saplingBase)
        {
            var wildPrefab = scene.GetPrefab(d.Wild);
            var pickable = wildPrefab != null ? wildPrefab.GetComponent<Pickable>() : null;
            var item = pickable != null && pickable.m_itemPrefab != null ? pickable.m_itemPrefab.GetComponent<ItemDrop>() : null;
            if (item == null)
            {
                Plugin.Log.LogInfo($"New crop {d.Key}: {d.Wild} not in this game version - skipped");
                return false;
            }

            // Without EnvMan the day length falls back to 1800 s. GrowDays 2 then means 3600 s of
            // growth.
            var dayLength = EnvMan.instance != null ? EnvMan.instance.m_dayLengthSec : 1800f;
            // The crop's display name is the localized item name when localization is ready,
            // otherwise the item prefab's name.
            var name = Localization.instance != null ? Localization.instance.Localize(item.m_itemData.m_shared.m_name) : item.name;

            // The grown plant: the wild bush/mushroom, made pickable by FarmHand only
            var grown = Clone(wildPrefab, "FH_" + d.Wild);
            var gp = grown.GetComponent<Pickable>();
            // Only when the wild prefab has no object to hide is one built, so an existing one is
            // kept.
            if (gp.m_hideWhenPicked == null)
                gp.m_hideWhenPicked = MakeHideable(grown); // a picked plant hides this child
            // The regrow time is converted from days to minutes: RegrowDays 2 with an 1800 s day
            // gives 2 × 1800 / 60 = 60 minutes.
            gp.m_respawnTimeMinutes = RegrowDays.Value * dayLength / 60f;
            gp.m_respawnTimeInitMin = gp.m_respawnTimeInitMax = 0;
            gp.m_defaultPicked = false;
            gp.m_amount = d.YieldEntry.Value;
            gp.m_minAmountScaled = 1;
            gp.m_pickRaiseSkill = Skills.SkillType.Farming;
            // Reuses the wild prefab's Piece or adds one, so the grown plant can be removed. The
            // empty resource list means removing it gives nothing back.
            var piece = grown.GetComponent<Piece>() ?? grown.AddComponent<Piece>();
            piece.m_name = name;
            piece.m_canBeRemoved = true;
            piece.m_resources = System.Array.Empty<Piece.Requirement>();

            // The seedling: the cultivator's placement piece
            var sapling = Clone(saplingBase, "FH_sapling_" + d.Key);
            var plant = sapling.GetComponent<Plant>();
            // The name is formatted with the language current at build time and stays so for this
            // session.
            plant.m_name = Lang.T(d.Bush ? "bush_seedling" : "seedling", name);
            plant.m_grownPrefabs = new[] { grown };
            // Setting the minimum and maximum to the same value gives every seedling the same grow
            // time.
            plant.m_growTime = plant.m_growTimeMax = GrowDays.Value * dayLength;
            plant.m_growRadius = d.Bush ? 1f : 0.5f;
            plant.m_needCultivatedGround = true;
            // A seedling that can't grow is kept, not destroyed.
            plant.m_destroyIfCantGrow = false;
            plant.m_minScale = plant.m_maxScale = 1f;
            // With the native rule off, the seedling accepts every biome in AllBiomes and
            // tolerates both heat and cold.
            var anywhere = !NativeBiomeOnly.Value;
            plant.m_biome = anywhere ? AllBiomes : d.Biome;
            plant.m_tolerateHeat = anywhere || d.Heat;
            plant.m_tolerateCold = anywhere || d.Cold;
            var sp = sapling.GetComponent<Piece>();
            sp.m_name = plant.m_name;
            sp.m_description = Lang.T("seedling_desc", name, FormatDays(GrowDays.Value), FormatDays(RegrowDays.Value));
            sp.m_cultivatedGroundOnly = true;
            // the crop item's own icon
            if (item.m_itemData.m_shared.m_icons != null && item.m_itemData.m_shared.m_icons.Length > 0)
                sp.m_icon = item.m_itemData.m_shared.m_icons[0];
            // the build cost the cultivator uses: the crop's own item, m_recover restores it on removal
            sp.m_resources = new[] { new Piece.Requirement { m_resItem = item, m_amount = d.CostEntry.Value, m_recover = true } };

            d.Grown = grown;
            d.Sapling = sapling;
            return true;
        }

        // '3' or '1.5' days
        static string FormatDays(float days) => days.ToString(days % 1 == 0 ? "0" : "0.#");

        static GameObject Clone(GameObject prefab, string name)
        {
            // Instantiated under the inactive holder, so the clone is inactive; false keeps its
            // local transform values.
            var obj = Object.Instantiate(prefab, _holder.transform, false);
            obj.name = name;
            return obj;
        }

        // Moves the plant's models under one child (the root's own mesh too, LODs pointed at the
        // copy) so a picked plant can hide them; returns that child.
        static GameObject MakeHideable(GameObject root)
        {
            // The new child is created before the loop, so the loop must skip it.
            var visual = new GameObject("FH_Visual");
            visual.transform.SetParent(root.transform, false);
            // ToList takes a snapshot, because reparenting changes the child list during the loop.
            // Children without any renderer, such as colliders, stay on the root.
            foreach (var child in root.transform.Cast<Transform>().ToList())
                if (child != visual.transform && child.GetComponentInChildren<Renderer>(true) != null)
                    child.SetParent(visual.transform, true);

            // When the root draws its own mesh, that mesh and its materials are copied onto the
            // child, then removed from the root.
            var rootRenderer = root.GetComponent<MeshRenderer>();
            var rootMesh = root.GetComponent<MeshFilter>();
            if (rootRenderer != null && rootMesh != null)
            {
                var newMesh = visual.AddComponent<MeshFilter>();
                newMesh.sharedMesh = rootMesh.sharedMesh;
                var newRenderer = visual.AddComponent<MeshRenderer>();
                newRenderer.sharedMaterials = rootRenderer.sharedMaterials;

                var lodGroup = root.GetComponent<LODGroup>();
                if (lodGroup != null)
                {
                    var lods = lodGroup.GetLODs();
                    // Any LOD entry that pointed at the root renderer now points at the copy; a
                    // null renderer list stays null.
                    for (var i = 0; i < lods.Length; i++)
                    {
                        lods[i].renderers = lods[i].renderers?.Select(x => x == rootRenderer ? newRenderer : x).ToArray();
                    }
                    lodGroup.SetLODs(lods);
                }

                // Removed at once rather than at frame end, since the prefab is used right away.
                Object.DestroyImmediate(rootRenderer);
                Object.DestroyImmediate(rootMesh);
            }
            return visual;
        }

        // registered by name too, so the scene can spawn the clones
        static void Add(ZNetScene scene, GameObject prefab)
        {
            // Adds the prefab to the scene's list only once, then sets the name-hash lookup.
            if (!scene.m_prefabs.Contains(prefab))
                scene.m_prefabs.Add(prefab);
            // The lookup is keyed by the name's stable hash, for example of "FH_RaspberryBush". A
            // repeated call just overwrites the same key.
            var named = NamedPrefabs(scene);
            if (named != null)
                named[prefab.name.GetStableHashCode()] = prefab;
        }

        /// <summary>
        /// True for any pickable with a positive respawn time, which Build always sets for
        /// FarmHand's grown plants.
        /// </summary>
        internal static bool Regrows(Pickable pickable) => pickable != null && pickable.m_respawnTimeMinutes > 0;
    }

    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    internal static class ZNetSceneAwakePatch
    {
        static void Postfix(ZNetScene __instance)
        {
            // A failure here is logged instead of thrown, so the scene's Awake completes either
            // way.
            try
            {
                NewCrops.Register(__instance);
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("New crops failed: " + e);
            }
        }
    }
}
