/*
 * Extends the game's crop placement. After the game positions its placement ghost each frame, the
 * ghost can snap onto the grid of nearby crops. A rows-by-columns patch of cells is then laid out
 * around it, and each cell is tested with the same conditions a plant checks. Stripped copies of
 * the ghost are shown on the extra cells and tinted red where a cell fails. The results are kept
 * in static state (Cells, clones, seed counts, MainProblem) and are rebuilt only when position,
 * facing, grid size, spacing or ghost change, or every half second. When the game reports a
 * successful placement, AfterPlaced walks the same Cells list and places the remaining good cells,
 * paying seeds, stamina and durability per tile; the Harmony patches at the end wire these steps
 * to the game's calls.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace FarmHand
{
    /// <summary>
    /// Grid and snap planting.
    ///
    /// Placing is driven by Valheim’s own ghost, so one-thing-at-a-time is
    /// untouched when Grid is off: same piece, same rotation, same flow. On top of
    /// that we look at the ghost each frame and:
    ///
    ///   • snap it onto the nearest crop, to that crop’s row spacing;
    ///   • when Grid is on, draw a patch of extra ghosts around it. Each cell gets
    ///     the checks a plant makes (biome, cultivated soil, heat, cold, roof,
    ///     crop spacing) so the patch does not promise a cell that will not grow;
    ///   • tint the extra ghosts red when their cell is bad.
    ///
    /// On placement we drop the rest of the patch ourselves. The game consumes one
    /// seed; we take the rest from the inventory, charge stamina and tool
    /// durability, and raise the build skill per tile.
    ///
    /// The extra ghosts are stripped copies of the real ghost: their scripts,
    /// colliders and rigidbodies are removed so they only show.
    /// </summary>
    internal static class GridPlanter
    {
        /// <summary>
        /// Reflection handles for private Player members. Each use of the FieldInfo and MethodInfo
        /// handles below guards against null.
        /// </summary>
        private static readonly AccessTools.FieldRef<Player, GameObject> GhostRef =
            AccessTools.FieldRefAccess<Player, GameObject>("m_placementGhost");
        private static readonly System.Reflection.FieldInfo StatusField =
            AccessTools.Field(typeof(Player), "m_placementStatus");
        private static readonly System.Reflection.MethodInfo SetGhostValid =
            AccessTools.Method(typeof(Player), "SetPlacementGhostValid");
        private static readonly System.Reflection.MethodInfo BuildStamina =
            AccessTools.Method(typeof(Player), "GetBuildStamina");
        private static readonly System.Reflection.MethodInfo PlaceDurability =
            AccessTools.Method(typeof(Player), "GetPlaceDurability");
        private static readonly System.Reflection.FieldInfo BuildPiecesField =
            AccessTools.Field(typeof(Player), "m_buildPieces");

        /// <summary>
        /// Shared result buffer for the grow-radius overlap test in Problem, so at most 32
        /// colliders are looked at per cell.
        /// </summary>
        private static readonly Collider[] SpaceHits = new Collider[32];
        /// <summary>
        /// Layer masks are built on the first Problem call; zero means they are not built yet.
        /// </summary>
        private static int _spaceMask = 0;
        private static int _roofMask = 0;

        /// <summary>
        /// Published for other parts of the plugin to read. They are rewritten by AfterGhostUpdate,
        /// BuildCells and CountSeeds on each rebuild.
        /// </summary>
        public static bool PlacingCrop { get; private set; }
        public static float Spacing { get; private set; }
        public static bool Snapped { get; private set; }
        public static int SeedsHave { get; private set; }
        public static int SeedsNeed { get; private set; }
        /// <summary>
        /// BadCells also counts the ghost's own cell. MainProblem is the reason only that own cell
        /// fails, or null when it passes.
        /// </summary>
        public static int BadCells { get; private set; }
        public static string MainProblem { get; private set; }

        /// <summary>
        /// Cells[0] is always the ghost's own position. Each later Cells[i] is matched to Ghosts[i
        /// - 1] and GhostTint[i - 1].
        /// </summary>
        private static readonly List<Cell> Cells = new List<Cell>();
        private static readonly List<GameObject> Ghosts = new List<GameObject>();
        private static readonly List<int> GhostTint = new List<int>();   // 0 good, 1 bad, -1 untinted
        /// <summary>
        /// _ghostSource is the name of the ghost the clones were copied from. _rotation is the
        /// grid-aligned rotation used for clones and extra placements. _placingExtras is a re-entry
        /// guard while AfterPlaced runs.
        /// </summary>
        private static string _ghostSource;
        private static Quaternion _rotation;
        private static bool _placingExtras;

        /// <summary>
        /// These are the inputs of the last rebuild, compared each frame to skip work. _nextCheck
        /// forces a rebuild once passed, and _wasSnapped widens the snap range in Snap.
        /// </summary>
        private static Vector3 _lastPos;
        private static Vector3 _lastFwd;
        private static int _lastCols;
        private static int _lastRows;
        private static float _lastSpacing;
        private static float _nextCheck;
        private static bool _wasSnapped;

        /// <summary>
        /// One patch cell: its ground position and whether every check in Problem passed.
        /// </summary>
        private struct Cell
        {
            public Vector3 Pos;
            public bool Ok;
        }

        /// Called right after Valheim has moved (and validated) its own ghost.
        internal static void AfterGhostUpdate(Player player)
        {
            GameObject ghost = GhostRef(player);
            Plant plant = ghost != null ? ghost.GetComponent<Plant>() : null;

            // The patch exists only in farm mode with helpers on, for a ghost carrying a Plant,
            // and only while the game shows that ghost. Otherwise the clones are destroyed and the
            // state is reset.
            bool active = FarmMode.On && Plugin.Helpers && plant != null && ghost.activeSelf;
            if (!active)
            {
                PlacingCrop = false;
                HideGhosts();
                return;
            }
            PlacingCrop = true;
            Spacing = Crops.Spacing(plant);

            CropIndex.Refresh(false);

            Vector3 pos = ghost.transform.position;
            // Only the ghost's yaw is kept, so fwd and right lie flat even on a slope; right is
            // fwd turned 90 degrees clockwise seen from above.
            Quaternion groundRot = Quaternion.Euler(0f, ghost.transform.eulerAngles.y, 0f);
            Vector3 fwd = groundRot * Vector3.forward;
            Vector3 right = groundRot * Vector3.right;

            // Holding the alternative-place button or left Shift turns snapping off for this
            // frame.
            bool alt = ZInput.GetButton("AltPlace") || ZInput.GetKey(KeyCode.LeftShift, true);
            // Because of the short-circuit, Snap is not called at all when snapping is off or alt
            // is held, so _wasSnapped keeps its last value until the next call.
            Snapped = Plugin.SnapToCrops.Value && !alt && Snap(ref pos, ref fwd, ref right, Spacing);
            if (Snapped)
            {
                // Snap returns a position at the height of the crop it snapped to, so the height
                // is taken from the ground again before the game's ghost is moved there.
                pos.y = Ground(pos);
                ghost.transform.position = pos;
            }

            // With Grid off the patch is 1 by 1, so only the ghost's own cell is checked and no
            // clones are shown.
            int cols = Plugin.GridPlanting.Value ? Plugin.Columns.Value : 1;
            int rows = Plugin.GridPlanting.Value ? Plugin.Rows.Value : 1;

            // 0.0004 is 0.02 squared, so a move under 2 cm does not count, and a dot below 0.9999
            // is a turn of about 0.8 degrees. On the first call _lastFwd is zero, the dot is 0,
            // and a rebuild always happens.
            bool changed = (pos - _lastPos).sqrMagnitude > 0.0004f ||
                           Vector3.Dot(fwd, _lastFwd) < 0.9999f ||
                           cols != _lastCols || rows != _lastRows ||
                           !Mathf.Approximately(Spacing, _lastSpacing) ||
                           ghost.name != _ghostSource ||
                           Time.time >= _nextCheck;

            if (changed)
            {
                _lastPos = pos; _lastFwd = fwd; _lastCols = cols; _lastRows = rows;
                _lastSpacing = Spacing;
                _nextCheck = Time.time + 0.5f;   // re-check now and then while you stand still

                // _rotation faces along fwd, which after snapping is the row direction and not
                // necessarily the ghost's own yaw.
                _rotation = Quaternion.LookRotation(fwd, Vector3.up);
                // BuildCells must run first: CountSeeds counts its Ok cells, and ShowGhosts
                // positions and tints clones from Cells.
                BuildCells(plant, ghost, pos, fwd, right, cols, rows);
                CountSeeds(player, ghost.GetComponent<Piece>());
                ShowGhosts(ghost);
            }

            // This runs every frame, not only on a rebuild, because the game's own ghost update
            // can set the status again. With BlockBadSpots on, a failing own cell overrides the
            // game's status. When snapped to a passing cell, a cultivated-soil complaint the game
            // made before the ghost moved is cleared.
            if (Plugin.BlockBadSpots.Value && MainProblem != null)
            {
                SetStatus(player, MainProblem);
            }
            else if (Snapped && MainProblem == null)
            {
                ClearCultivatedStatus(player);
            }
        }

        /// <summary>Re-check the patch on the next frame.</summary>
        internal static void Invalidate()
        {
            // Zero is always in the past, so the next AfterGhostUpdate rebuilds cells, seed counts
            // and clones.
            _nextCheck = 0f;
        }

        /// <summary>
        /// Lays out a cols-by-rows block around pos. For example, cols 3 and rows 2 give halfCols 1
        /// and halfRows 0, so the column offsets are -1, 0 and +1 and the row offsets are 0 and +1
        /// spacings. An even count therefore reaches one cell further forward or right than back or
        /// left.
        /// </summary>
        private static void BuildCells(Plant plant, GameObject ghost, Vector3 pos, Vector3 fwd, Vector3 right, int cols, int rows)
        {
            int halfCols = (cols - 1) / 2;
            int halfRows = (rows - 1) / 2;
            Cells.Clear();
            BadCells = 0;
            string main = null;

            // The ghost's own cell goes first, tested at pos without re-sampling the ground, and
            // is skipped in the loop at (halfRows, halfCols).
            AddCell(plant, ghost, pos, ref main, true);

            for (int r = 0; r < rows; r++)
            {
                for (int c = 0; c < cols; c++)
                {
                    if (r == halfRows && c == halfCols) continue;
                    Vector3 p = pos + right * ((c - halfCols) * Spacing) + fwd * ((r - halfRows) * Spacing);
                    // Each other cell takes the ground height at its own spot, so the patch
                    // follows the slope.
                    p.y = Ground(p);
                    AddCell(plant, ghost, p, ref main, false);
                }
            }
            MainProblem = main;
        }

        /// <summary>
        /// Only the main cell's reason is kept; other cells record just pass or fail.
        /// </summary>
        private static void AddCell(Plant plant, GameObject ghost, Vector3 p, ref string mainProblem, bool main)
        {
            string problem = Problem(plant, p, ghost);
            if (main) mainProblem = problem;
            if (problem != null) BadCells++;
            Cells.Add(new Cell { Pos = p, Ok = problem == null });
        }

        /// <remarks>
        /// Each test mirrors one a plant makes itself: biome, cultivated soil,
        /// heat/cold, roof, and the grow radius of plants already there.
        /// </remarks>
        private static string Problem(Plant plant, Vector3 p, GameObject ghost)
        {
            if (_spaceMask == 0)
            {
                _spaceMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid");
                _roofMask = LayerMask.GetMask("Default", "static_solid", "piece");
            }

            // Biome, soil and temperature checks are skipped where no heightmap is found at p; the
            // roof and space checks still run.
            Heightmap hm = Heightmap.FindHeightmap(p);
            if (hm != null)
            {
                // The biome is a flag set, so a plant that allows several biomes passes when any
                // of its flags match.
                Heightmap.Biome biome = hm.GetBiome(p, 0.02f, false);
                if ((biome & plant.m_biome) == 0)
                {
                    return Lang.T("bad_biome");
                }
                if (plant.m_needCultivatedGround && !hm.IsCultivated(p))
                {
                    return Lang.T("bad_soil");
                }
                // Being inside a shield generator's area lifts both the heat rule and the cold
                // rule.
                bool shielded = ShieldGenerator.IsInsideShield(p);
                if (!plant.m_tolerateHeat && biome == Heightmap.Biome.AshLands && !shielded)
                {
                    return Lang.T("st_TooHot");
                }
                if (!plant.m_tolerateCold && (biome == Heightmap.Biome.DeepNorth || biome == Heightmap.Biome.Mountain) && !shielded)
                {
                    return Lang.T("st_TooCold");
                }
            }

            // The ray starts 5 cm above the cell, and any hit on the roof layers up to 100 m above
            // counts as a roof.
            if (Physics.Raycast(p + Vector3.up * 0.05f, Vector3.up, 100f, _roofMask))
            {
                return Lang.T("bad_roof");
            }

            // Any collider on the listed layers within the plant's grow radius fails the cell.
            // Parts of the ghost itself and plants whose status is not Healthy are ignored.
            int n = Physics.OverlapSphereNonAlloc(p, plant.m_growRadius, SpaceHits, _spaceMask);
            for (int i = 0; i < n; i++)
            {
                Collider c = SpaceHits[i];
                if (c == null || c.transform.IsChildOf(ghost.transform)) continue;
                Plant other = c.GetComponent<Plant>();
                if (other != null && other.GetStatus() != Plant.Status.Healthy) continue;
                return Lang.T("bad_space");
            }
            return null;
        }

        /// <summary>
        /// Aim the ghost’s grid at the nearest crop instead of the world axes, so the
        /// extra tiles land in the same rows as the crops already planted. Two crops are
        /// enough to fix the grid’s direction.
        ///
        /// Returns false if there is nothing to snap to.
        /// </summary>
        private static bool Snap(ref Vector3 pos, ref Vector3 fwd, ref Vector3 right, float spacing)
        {
            // Hysteresis: a ghost snapped last time stays attached up to 3.2 spacings from a crop,
            // while a free ghost only catches within 2.2. With spacing 1, it snaps at 2.1 m and
            // lets go past 3.2 m. The range shrinks to each closer hit, so the loop ends on the
            // closest crop.
            float range = spacing * (_wasSnapped ? 3.2f : 2.2f);
            Vector3 nearest = Vector3.zero;
            bool found = false;
            foreach (Vector3 p in CropPositions())
            {
                float d = FlatDistance(p, pos);
                if (d < range)
                {
                    range = d;
                    nearest = p;
                    found = true;
                }
            }
            _wasSnapped = found;
            if (!found) return false;

            // Direction from that crop to the nearest other crop one step away –
            // independent of where the player happens to be standing.
            Vector3 along = Vector3.zero;
            // The closest other crop within 1.7 spacings gives the row direction. The 5 cm floor
            // skips the crop itself, and Flat makes the result a unit horizontal vector.
            float best = spacing * 1.7f;
            foreach (Vector3 p in CropPositions())
            {
                float d = FlatDistance(p, nearest);
                if (d < 0.05f || d > best) continue;
                best = d;
                along = Flat(p - nearest);
            }
            if (along != Vector3.zero)
            {
                // across is along turned the same way right is turned from fwd. Of the four row
                // directions, the one nearest the ghost's facing is taken only if it lies within
                // about 45 degrees (dot above 0.7); otherwise the ghost keeps its own facing.
                Vector3 across = new Vector3(along.z, 0f, -along.x);
                Vector3 chosen = along;
                foreach (Vector3 candidate in new Vector3[] { along, -along, across, -across })
                {
                    if (Vector3.Dot(candidate, fwd) > Vector3.Dot(chosen, fwd))
                    {
                        chosen = candidate;
                    }
                }
                if (Vector3.Dot(chosen, fwd) > 0.7f)
                {
                    fwd = chosen;
                    right = new Vector3(fwd.z, 0f, -fwd.x);
                }
            }

            // Round the offset from that crop to whole steps; if that would put the
            // ghost on the crop itself, move one step the way the ghost leans.
            Vector3 relative = pos - nearest;
            // For example, with spacing 1 and the crop at the origin, a ghost 1.6 ahead and 0.4
            // right rounds to steps 2 and sideways 0. At 0.2 ahead and 0.3 right, both round to 0;
            // sideways leans more, so sideways becomes +1. Mathf.Round sends a .5 to the even
            // neighbour, so 0.5 rounds to 0.
            float steps = Mathf.Round(Vector3.Dot(relative, fwd) / spacing);
            float sideways = Mathf.Round(Vector3.Dot(relative, right) / spacing);
            if (Mathf.Approximately(steps, 0f) && Mathf.Approximately(sideways, 0f))
            {
                if (Mathf.Abs(Vector3.Dot(relative, fwd)) >= Mathf.Abs(Vector3.Dot(relative, right)))
                    steps = Vector3.Dot(relative, fwd) >= 0f ? 1f : -1f;
                else
                    sideways = Vector3.Dot(relative, right) >= 0f ? 1f : -1f;
            }

            // The result has the nearest crop's height, and the caller grounds it again.
            pos = nearest + fwd * (steps * spacing) + right * (sideways * spacing);
            return true;
        }

        /// <summary>Every crop, ripe or not: that is what keeps new plants in its rows.</summary>
        private static IEnumerable<Vector3> CropPositions()
        {
            // Null entries, including destroyed Unity objects, are skipped. The enumeration is
            // lazy and is walked twice per Snap.
            foreach (Plant p in CropIndex.Plants)
            {
                if (p != null) yield return p.transform.position;
            }
            foreach (Pickable p in CropIndex.Ripe)
            {
                if (p != null) yield return p.transform.position;
            }
        }

        /// <summary>
        /// need counts every Ok cell, including the ghost's own. Only the first requirement with a
        /// positive amount is counted; for example, 9 cells with 2 bad and an amount of 1 give
        /// SeedsNeed 7. With a null piece, both counts stay 0.
        /// </summary>
        private static void CountSeeds(Player player, Piece piece)
        {
            int need = 0;
            foreach (Cell cell in Cells)
                if (cell.Ok) need++;

            SeedsHave = 0;
            SeedsNeed = 0;
            if (piece == null) return;

            foreach (Piece.Requirement r in piece.m_resources)
            {
                if (r == null || r.m_resItem == null || r.m_amount <= 0) continue;
                SeedsHave = player.GetInventory().CountItems(r.m_resItem.m_itemData.m_shared.m_name);
                SeedsNeed = need * r.m_amount;
                return;
            }
        }

        // -------------------------------------------------------------------------
        //  Drawing the extra ghosts
        // -------------------------------------------------------------------------

        private static void ShowGhosts(GameObject ghost)
        {
            // A new ghost name, such as another crop being chosen, destroys every clone so none
            // still shows the old crop.
            if (_ghostSource != ghost.name)
            {
                DestroyGhosts();
            }
            _ghostSource = ghost.name;

            // The clone list grows on demand, and a clone destroyed elsewhere is recreated. A new
            // clone gets tint -1, so the tint below is always applied to it once.
            for (int i = 1; i < Cells.Count; i++)
            {
                while (Ghosts.Count < i)
                {
                    Ghosts.Add(CloneGhost(ghost));
                    GhostTint.Add(-1);
                }
                GameObject g = Ghosts[i - 1];
                if (g == null)
                {
                    g = CloneGhost(ghost);
                    Ghosts[i - 1] = g;
                    GhostTint[i - 1] = -1;
                }
                if (!g.activeSelf) g.SetActive(true);
                g.transform.SetPositionAndRotation(Cells[i].Pos, _rotation);

                int tint = Cells[i].Ok ? 0 : 1;
                // SetPropertyBlock is called only when a cell's good or bad state has changed.
                if (GhostTint[i - 1] != tint)
                {
                    GhostTint[i - 1] = tint;
                    Tint(g, Cells[i].Ok);
                }
            }
            // Clones past the current cell count are hidden, not destroyed, so shrinking and
            // regrowing the grid reuses them. Math.Max keeps the start at 0 when Cells is empty.
            for (int i = Math.Max(0, Cells.Count - 1); i < Ghosts.Count; i++)
            {
                if (Ghosts[i] != null && Ghosts[i].activeSelf) Ghosts[i].SetActive(false);
            }
        }

        private static GameObject _cloneHolder;

        /// <summary>
        /// A stripped copy of the real ghost: all MonoBehaviours, colliders and
        /// rigidbodies are removed so the copy only shows. The renderers stay for
        /// tinting.
        /// </summary>
        private static GameObject CloneGhost(GameObject ghost)
        {
            // Instantiating under an inactive holder keeps the copy inactive in the hierarchy, so
            // its scripts do not wake before they are stripped. DontDestroyOnLoad keeps the holder
            // across scene loads.
            if (_cloneHolder == null)
            {
                _cloneHolder = new GameObject("FarmHandGhostHolder");
                _cloneHolder.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(_cloneHolder);
            }
            GameObject g = UnityEngine.Object.Instantiate(ghost, _cloneHolder.transform, false);
            g.name = ghost.name + "_FarmHandGhost";

            // A component that another one depends on cannot be destroyed until its dependent is
            // gone, so the removal is repeated three times. Each failure is swallowed so the rest
            // still go.
            for (int pass = 0; pass < 3; pass++)
            {
                foreach (MonoBehaviour mb in g.GetComponentsInChildren<MonoBehaviour>(true))
                {
                    try { UnityEngine.Object.DestroyImmediate(mb); }
                    catch (Exception) { }
                }
            }
            foreach (Collider c in g.GetComponentsInChildren<Collider>(true))
            {
                try { UnityEngine.Object.DestroyImmediate(c); }
                catch (Exception) { c.enabled = false; }
            }
            foreach (Rigidbody r in g.GetComponentsInChildren<Rigidbody>(true))
            {
                try { UnityEngine.Object.DestroyImmediate(r); }
                catch (Exception) { }
            }
            // Moving the copy to the scene root makes it visible, because its own active flag was
            // copied from the shown ghost; ShowGhosts then places it.
            g.transform.SetParent(null, false);
            return g;
        }

        private static MaterialPropertyBlock _badTint;

        /// <summary>
        /// One property block, created on first use, is shared by every bad clone. Passing null
        /// removes the override, so the renderer shows its own materials again.
        /// </summary>
        private static void Tint(GameObject g, bool ok)
        {
            if (_badTint == null)
            {
                _badTint = new MaterialPropertyBlock();
                _badTint.SetColor("_Color", new Color(1f, 0.25f, 0.2f, 1f));
                _badTint.SetColor("_EmissionColor", new Color(0.7f, 0.08f, 0.04f, 1f));
            }
            foreach (Renderer r in g.GetComponentsInChildren<Renderer>(true))
            {
                r.SetPropertyBlock(ok ? null : _badTint);
            }
        }

        /// <summary>
        /// Object.Destroy takes effect at the end of the frame, but the lists are cleared at once,
        /// so the next ShowGhosts makes fresh clones.
        /// </summary>
        private static void DestroyGhosts()
        {
            foreach (GameObject g in Ghosts)
            {
                if (g != null) UnityEngine.Object.Destroy(g);
            }
            Ghosts.Clear();
            GhostTint.Clear();
        }

        /// <summary>
        /// Resetting _ghostSource and _nextCheck as well makes the next active frame rebuild
        /// everything from scratch.
        /// </summary>
        internal static void HideGhosts()
        {
            if (Ghosts.Count > 0) DestroyGhosts();
            Cells.Clear();
            _ghostSource = null;
            PlacingCrop = false;
            _nextCheck = 0f;
        }

        // -------------------------------------------------------------------------
        //  Placing the rest
        // -------------------------------------------------------------------------

        internal static void AfterPlaced(Player player, Piece piece)
        {
            // Runs only for a Plant piece while a patch with extra cells exists. _placingExtras
            // stops a nested call while the loop below places pieces.
            if (_placingExtras || !PlacingCrop || Cells.Count <= 1) return;
            if (piece == null || piece.GetComponent<Plant>() == null) return;
            _placingExtras = true;

            try
            {
                // placed starts at 1 for the tile the game placed itself.
                int placed = 1;
                string missing = null;
                // Under the free-build global key for this piece, seeds are neither checked nor
                // consumed; stamina and durability still are.
                bool freeBuild = ZoneSystem.instance.GetGlobalKey(piece.FreeBuildKey());
                ItemDrop.ItemData tool = player.RightItem;

                // The cells from the last rebuild are used as they are, and bad cells are skipped.
                // The first good cell that cannot be paid for in seeds, stamina or durability
                // stops the loop, leaving later cells unplanted.
                for (int i = 1; i < Cells.Count; i++)
                {
                    if (!Cells[i].Ok) continue;
                    // The game has already taken the first tile's seeds, so each extra tile
                    // needs only its own requirement.
                    if (!freeBuild && !HaveSeeds(player, piece, 0, out missing)) break;

                    // The cost per tile is the game's own build stamina. A 0.1 margin must be
                    // available, but only the cost itself is taken.
                    float stamina = BuildStamina != null ? (float)BuildStamina.Invoke(player, null) : 0f;
                    if (!player.HaveStamina(stamina + 0.1f))
                    {
                        Hud.instance.StaminaBarEmptyFlash();
                        break;
                    }
                    if (tool != null && tool.m_shared.m_useDurability && tool.m_durability <= 0f)
                    {
                        break;
                    }

                    bool cheat = player.GetInventory().ItemCheated(piece.m_resources) && !PlayerProfile.s_bypassCheatChecks;
                    player.PlacePiece(piece, Cells[i].Pos, _rotation, false, cheat);

                    if (!freeBuild)
                    {
                        player.ConsumeResources(piece.m_resources, 0);
                    }
                    player.UseStamina(stamina);

                    if (tool != null && tool.m_shared.m_useDurability && PlaceDurability != null)
                    {
                        // The durability lost per tile is the game's place durability for the
                        // tool, scaled by the world's durability rate.
                        tool.m_durability -= (float)PlaceDurability.Invoke(player, new object[] { tool }) * Game.m_durabilityRate;
                    }
                    RaiseSkill(player);
                    placed++;
                }

                // missing is set only when the seed check failed, so the message names the seed
                // that ran out.
                player.Message(MessageHud.MessageType.TopLeft,
                    missing != null ? Lang.T("planted_short", placed, missing) : Lang.T("planted", placed));
                // Forces the next frame to rebuild, so the patch reflects the tiles just planted.
                Invalidate();
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Grid planting failed: " + e);
            }
            finally
            {
                // The guard is cleared even after a logged exception, so later placements still
                // get extras.
                _placingExtras = false;
            }
        }

        /// <summary>
        /// Every requirement must be held at amount × (1 + reserve). With amount 1 and reserve 0,
        /// one in the inventory is enough. The localized name of the first short item goes to
        /// missing.
        /// </summary>
        private static bool HaveSeeds(Player player, Piece piece, int reserve, out string missing)
        {
            missing = null;
            foreach (Piece.Requirement r in piece.m_resources)
            {
                if (r == null || r.m_resItem == null || r.m_amount <= 0) continue;
                string name = r.m_resItem.m_itemData.m_shared.m_name;
                if (player.GetInventory().CountItems(name) < r.m_amount * (1 + reserve))
                {
                    missing = Localization.instance.Localize(name);
                    return false;
                }
            }
            return true;
        }

        private static void RaiseSkill(Player player)
        {
            // The skill comes from the piece table the player is building with. A table without a
            // skill gives nothing; otherwise each extra tile raises it by 1.
            PieceTable table = BuildPiecesField?.GetValue(player) as PieceTable;
            if (table == null || table.m_skill == Skills.SkillType.None) return;
            player.RaiseSkill(table.m_skill, 1f);
        }

        // -------------------------------------------------------------------------
        //  Status and helpers
        // -------------------------------------------------------------------------

        private static void SetStatus(Player player, string problem)
        {
            if (StatusField == null) return;
            // The message text is mapped back to the game's status enum by comparing it with the
            // same Lang strings. Heat, cold, roof and anything else become Invalid.
            string status = problem == Lang.T("bad_biome") ? "WrongBiome"
                : problem == Lang.T("bad_soil") ? "NeedCultivated"
                : problem == Lang.T("bad_space") ? "MoreSpace"
                : "Invalid";
            try
            {
                // Enum.Parse works on the private enum by name. If it or the reflected call
                // throws, the exception is swallowed and the game's status is left as it was.
                StatusField.SetValue(player, Enum.Parse(StatusField.FieldType, status));
                SetGhostValid?.Invoke(player, new object[] { false });
            }
            catch (Exception) { }
        }

        private static void ClearCultivatedStatus(Player player)
        {
            // Only a NeedCultivated status is cleared; any other reason the game found stays.
            if (StatusField == null || StatusField.GetValue(player).ToString() != "NeedCultivated") return;
            StatusField.SetValue(player, Enum.Parse(StatusField.FieldType, "Valid"));
            SetGhostValid?.Invoke(player, new object[] { true });
        }

        internal static float Ground(Vector3 p)
        {
            float h;
            // Falls back to the given height when there is no ZoneSystem or no ground height is
            // found at p.
            return ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(p, out h) ? h : p.y;
        }

        private static Vector3 Flat(Vector3 v)
        {
            v.y = 0f;
            // A vector with almost no horizontal length becomes Vector3.forward rather than a zero
            // direction.
            return v.sqrMagnitude < 1e-6f ? Vector3.forward : v.normalized;
        }

        private static float FlatDistance(Vector3 a, Vector3 b)
        {
            // a and b are struct copies, so flattening them leaves the caller's vectors unchanged.
            a.y = b.y = 0f;
            return Vector3.Distance(a, b);
        }
    }

    // -------------------------------------------------------------------------
    //  Keeping the rotation the player chose
    // -------------------------------------------------------------------------

    /// <summary>
    /// PlacePiece and SetupPlacementGhost may change the placement rotation. While a
    /// crop patch is shown we put back the rotation the player had, so the extra
    /// tiles keep the same angle.
    /// </summary>
    [HarmonyPatch]
    internal static class KeepGridRotationPatch
    {
        private static readonly AccessTools.FieldRef<Player, int> PlaceRotation =
            AccessTools.FieldRefAccess<Player, int>("m_placeRotation");

        /// <summary>
        /// Patches whichever of the two methods is found; a missing one is left unpatched.
        /// </summary>
        private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            var placePiece = AccessTools.Method(typeof(Player), "PlacePiece");
            var setupGhost = AccessTools.Method(typeof(Player), "SetupPlacementGhost");
            if (placePiece != null) yield return placePiece;
            if (setupGhost != null) yield return setupGhost;
        }

        private static void Prefix(Player __instance, out int __state)
        {
            // Remember the rotation before the call.
            __state = PlaceRotation(__instance);
        }

        /// <summary>
        /// Harmony passes the Prefix's __state to this Postfix. The rotation is restored only for
        /// the local player while a crop patch is active, so other building keeps the game's
        /// behaviour.
        /// </summary>
        private static void Postfix(Player __instance, int __state)
        {
            if (__instance == Player.m_localPlayer && FarmMode.On && Plugin.Helpers && GridPlanter.PlacingCrop)
            {
                PlaceRotation(__instance) = __state;
            }
        }
    }

    [HarmonyPatch(typeof(Player), "UpdatePlacementGhost")]
    internal static class UpdatePlacementGhostPatch
    {
        private static void Postfix(Player __instance)
        {
            // Any exception logs its message and removes the patch, so a broken preview does not
            // stay on screen.
            if (__instance != Player.m_localPlayer) return;
            try
            {
                GridPlanter.AfterGhostUpdate(__instance);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Grid preview failed: " + e.Message);
                GridPlanter.HideGhosts();
            }
        }
    }

    [HarmonyPatch(typeof(Player), "TryPlacePiece")]
    internal static class TryPlacePiecePatch
    {
        private static void Postfix(Player __instance, Piece piece, bool __result)
        {
            // Only a placement the game reported as successful triggers the extra tiles.
            if (__result && __instance == Player.m_localPlayer && FarmMode.On && Plugin.Helpers)
            {
                GridPlanter.AfterPlaced(__instance, piece);
            }
        }
    }
}
