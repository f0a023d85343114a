/*
 * When the local player picks a ripe crop by hand in farm mode, the spot is queued for replanting.
 * If MassHarvest is on, every other pickable ripe crop within HarvestRadius is picked for the
 * player and queued too. The Prefix decides before the game's Interact runs, while the crop can
 * still be picked, and passes the answer to the Postfix in __state.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace FarmHand
{
    /// <summary>
    /// Picking a ripe crop by hand also picks the ripe crops around it, and queues
    /// each picked spot for replanting.
    /// </summary>
    [HarmonyPatch(typeof(Pickable), "Interact")]
    internal static class MassHarvestPatch
    {
        /// <summary>
        /// Blocks the Interact calls made in the loop from starting another sweep.
        /// </summary>
        private static bool _busy;

        private static bool Active
        {
            get { return FarmMode.On && Plugin.Helpers; }
        }

        private static void Prefix(Pickable __instance, Humanoid character, bool repeat, ref bool __state)
        {
            __state = !repeat && character == Player.m_localPlayer && Active &&
                      Crops.IsCrop(__instance) && __instance.CanBePicked();
        }

        private static void Postfix(Pickable __instance, Humanoid character, bool __state)
        {
            if (!__state || _busy) return;
            Player player = (Player)character;
            _busy = true;

            try
            {
                // The hand-picked crop is queued even with MassHarvest off. The count starts at 1
                // for it, and the message appears only when a neighbour was picked.
                Replanter.Queue(__instance);
                if (!Plugin.MassHarvest.Value) return;

                int picked = 1;
                Vector3 centre = __instance.transform.position;
                float radius = Plugin.HarvestRadius.Value;
                foreach (Pickable other in CropIndex.RipeAround(centre, radius))
                {
                    if (other == __instance || !other.CanBePicked()) continue;
                    Replanter.Queue(other);
                    other.Interact(player, false, false);
                    picked++;
                }

                if (picked > 1)
                {
                    player.Message(MessageHud.MessageType.TopLeft, Lang.T("harvested", picked));
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Mass harvest failed: " + e);
            }
            finally
            {
                _busy = false;
            }
        }
    }
}
