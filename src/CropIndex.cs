using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace FarmHand
{
    // The crops of the loaded world: ripe crops that can be picked, and seedlings. Other parts read
    // these lists instead of scanning the world themselves.
    internal static class CropIndex
    {
        private static readonly MethodInfo GrowMethod = AccessTools.Method(typeof(Plant), "Grow");
        private static readonly List<Pickable> RipeList = new List<Pickable>();
        private static readonly List<Plant> PlantList = new List<Plant>();
        private static float _scannedAt = -10f;
        private static float _rescuedAt = -10f;

        public static IEnumerable<Pickable> Ripe => RipeList;

        /// The world's seedlings. The game's placement ghost is not one: its ZNetView is not valid.
        public static IEnumerable<Plant> Plants => PlantList;

        /// Unforced, the scan is skipped while the last one is less than a second old.
        public static void Refresh(bool force = true)
        {
            if (!force && Time.time - _scannedAt < 1f) return;
            _scannedAt = Time.time;
            RipeList.Clear();
            PlantList.Clear();
            foreach (Pickable pickable in Object.FindObjectsOfType<Pickable>())
                if (Crops.IsCrop(pickable) && pickable.CanBePicked()) RipeList.Add(pickable);
            foreach (Plant plant in Object.FindObjectsOfType<Plant>())
            {
                ZNetView nview = plant.GetComponent<ZNetView>();
                if (nview != null && nview.IsValid()) PlantList.Add(plant);
            }
        }

        /// A fresh snapshot, so picking from it doesn't change what is being walked.
        public static List<Pickable> RipeAround(Vector3 centre, float radius)
        {
            Refresh();
            float r2 = radius * radius;
            return RipeList.Where(p => p != null && (p.transform.position - centre).sqrMagnitude <= r2).ToList();
        }

        /// <summary>
        /// At most every 5 s: a healthy seedling whose grow time ran out more than a minute ago was
        /// passed over by the game's own periodic check, so it is grown through the game's own method.
        /// </summary>
        public static void RescueStuck()
        {
            if (GrowMethod == null || Time.time - _rescuedAt < 5f) return;
            _rescuedAt = Time.time;
            Refresh(false);
            int grown = 0;
            foreach (Plant plant in PlantList.ToList())
            {
                if (plant == null || plant.GetStatus() != Plant.Status.Healthy) continue;
                if (plant.TimeSincePlanted() - plant.GetGrowTime() <= 60) continue;
                GrowMethod.Invoke(plant, null);
                grown++;
            }
            if (grown > 0) Plugin.Log.LogInfo($"Grew {grown} stuck crops");
        }
    }
}
