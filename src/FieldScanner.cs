/*
 * Builds a snapshot of crops within a radius of a point and stores it in Last for other code to
 * read. Scan refreshes CropIndex and counts ripe pickables. When replanting is on, it totals the
 * seeds needed to replant the crops that don't regrow and checks those totals against the local
 * player's inventory to list shortages. It then counts healthy and unhealthy plants and groups the
 * healthy ones by name to find the three groups nearest to maturity. A new Summary replaces Last
 * only at the end, so readers never see a half-filled one.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace FarmHand
{
    // Summarizes ripe crops, growing crops and seed shortages around a point.
    // Reads from CropIndex, never scans the world itself.
    internal static class FieldScanner
    {
        /// <summary>
        /// Starts as an empty Summary, so readers see zeros before the first scan.
        /// </summary>
        public static Summary Last { get; private set; } = new Summary();

        public static void Scan(Vector3 center, float radius)
        {
            CropIndex.Refresh();

            var s = new Summary();
            // Comparing squared distances avoids a square root for each crop.
            float r2 = radius * radius;

            // Upcoming harvests, grouped by crop name.
            var growing = new Dictionary<string, Group>();
            var need = new Dictionary<string, Need>();

            foreach (Pickable p in CropIndex.Ripe)
            {
                if (p == null || (p.transform.position - center).sqrMagnitude > r2) continue;
                s.Ready++;

                if (Plugin.Replant.Value && !NewCrops.Regrows(p))
                {
                    Piece piece = Crops.ReplantPiece(p);
                    ItemDrop seed = Crops.SeedItem(piece);
                    if (seed == null) continue;

                    // The first requirement that uses the seed sets the cost, which falls back to
                    // 1. A piece that needs 2 seeds adds 2 for each ripe crop.
                    int cost = 1;
                    foreach (Piece.Requirement req in piece.m_resources)
                        if (req?.m_resItem == seed) { cost = req.m_amount; break; }

                    // Keyed by seed prefab name, so different crops that use the same seed add up
                    // to one total.
                    if (!need.TryGetValue(seed.name, out Need n))
                        need[seed.name] = n = new Need { Seed = seed };
                    n.Amount += cost;
                }
            }

            // Seed shortage across the whole replant queue.
            Player player = Player.m_localPlayer;
            if (player != null)
                foreach (Need n in need.Values)
                {
                    // Counted by the shared item name across the whole inventory.
                    int have = player.GetInventory().CountItems(n.Seed.m_itemData.m_shared.m_name);
                    if (have >= n.Amount) continue;

                    Piece source = Crops.SourceOf(n.Seed.name);
                    // Missing is the gap, so 12 needed and 5 held gives 7. Source is null when no
                    // piece is known to yield the seed.
                    s.Short.Add(new Shortage
                    {
                        Seed = Crops.Localize(n.Seed.m_itemData.m_shared.m_name),
                        Missing = n.Amount - have,
                        Source = source != null ? Crops.Localize(source.m_name) : null,
                    });
                }

            foreach (Plant plant in CropIndex.Plants)
            {
                if (plant == null || (plant.transform.position - center).sqrMagnitude > r2) continue;

                // Any status other than healthy counts as a problem and is left out of the growing
                // count and the upcoming list.
                if (plant.GetStatus() != Plant.Status.Healthy) { s.Problem++; continue; }
                s.Growing++;

                // Plants whose growth time can't be read still count as growing but join no group.
                if (!Crops.Growth(plant, out _, out double seconds)) continue;

                // The localized name is used when a localization instance exists, and the raw name
                // otherwise.
                string name = Localization.instance != null ? Localization.instance.Localize(plant.m_name) : plant.m_name;
                if (!growing.TryGetValue(name, out Group g))
                    growing[name] = g = new Group { Soonest = seconds };
                g.Count++;
                if (seconds < g.Soonest) g.Soonest = seconds;
            }

            // Groups are ordered by their soonest-ready plant, and only the first three are kept.
            foreach (KeyValuePair<string, Group> kv in growing.OrderBy(kv => kv.Value.Soonest).Take(3))
                s.Next.Add(new Upcoming { Name = kv.Key, Count = kv.Value.Count, Seconds = kv.Value.Soonest });

            Last = s;
        }

        internal class Summary
        {
            public int Ready, Growing, Problem;
            public readonly List<Upcoming> Next = new List<Upcoming>();
            public readonly List<Shortage> Short = new List<Shortage>();
        }

        private class Need { public ItemDrop Seed; public int Amount; }
        private class Group { public int Count; public double Soonest; }

        internal struct Shortage { public string Seed; public int Missing; public string Source; }
        internal struct Upcoming { public string Name; public int Count; public double Seconds; }
    }
}
