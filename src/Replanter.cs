/*
 * Keeps a static list of replant jobs: Queue fills it from picked crops, and Update drains it.
 * Each job falls due one second after queuing and plants the crop's replant piece. If that piece's
 * seeds are missing and ReplantWithHarvest is on, a piece using the harvested item is planted
 * instead; otherwise the job is retried every half second for about four seconds before it counts
 * as short. The counts are reported once the list is empty, 0.4 s after the last job ran, then
 * reset.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace FarmHand
{
    /// <summary>
    /// Replants harvested crops a moment after they are picked. If the seed is
    /// missing, the harvest itself may be planted instead; a job that still cannot
    /// be paid for after a few seconds is counted as short.
    /// </summary>
    internal class Replanter : MonoBehaviour
    {
        private const float Delay = 1f;
        private const float GiveUpAfter = 4f;

        private static readonly List<Job> Jobs = new List<Job>();
        private static int _planted;
        private static int _short;
        private static int _alt;
        private static float _reportAt;

        private struct Job
        {
            public Piece Piece;
            public string Harvest;
            public Vector3 Pos;
            public float At;
            public float Queued;
        }

        /// <summary>
        /// Regrowing crops and crops without a replant piece get no job. The harvest prefab name is
        /// kept so a piece using it can be found later.
        /// </summary>
        public static void Queue(Pickable pickable)
        {
            if (!Plugin.Replant.Value || !FarmMode.On || !Plugin.Helpers || pickable == null) return;
            if (NewCrops.Regrows(pickable)) return;

            Piece piece = Crops.ReplantPiece(pickable);
            if (piece == null) return;

            Jobs.Add(new Job
            {
                Piece = piece,
                Harvest = pickable.m_itemPrefab != null ? pickable.m_itemPrefab.name : null,
                Pos = pickable.transform.position,
                At = Time.time + Delay,
                Queued = Time.time
            });
        }

        private void Update()
        {
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                // Pending jobs are dropped when there is no local player.
                Jobs.Clear();
                return;
            }
            if (Plugin.Enabled.Value)
            {
                CropIndex.RescueStuck();
            }

            // Walking backwards lets due jobs be removed. A retried job re-added at the end lies
            // past i, so it is not seen again this frame.
            for (int i = Jobs.Count - 1; i >= 0; i--)
            {
                if (Time.time < Jobs[i].At) continue;
                Job job = Jobs[i];
                Jobs.RemoveAt(i);
                try
                {
                    PlantJob(player, job);
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("Replant failed: " + e.Message);
                }
                // Each job handled pushes the report back, so one set of messages sums up a whole
                // burst.
                _reportAt = Time.time + 0.4f;
            }

            if (Jobs.Count == 0 && _reportAt > 0f && Time.time >= _reportAt)
            {
                _reportAt = 0f;
                if (_planted > 0)
                {
                    player.Message(MessageHud.MessageType.TopLeft, Lang.T("replanted", _planted));
                }
                if (_alt > 0)
                {
                    player.Message(MessageHud.MessageType.TopLeft, Lang.T("replant_alt", _alt));
                }
                if (_short > 0)
                {
                    player.Message(MessageHud.MessageType.TopLeft, Lang.T("replant_short", _short));
                }
                _planted = _short = _alt = 0;
            }
        }

        private static void PlantJob(Player player, Job job)
        {
            Piece piece = job.Piece;
            bool usedHarvest = false;
            bool freeBuild = ZoneSystem.instance.GetGlobalKey(piece.FreeBuildKey());

            // A job that cannot be paid for is re-added, due in 0.5 s, until GiveUpAfter has
            // passed since it was queued. Since it first falls due at 1 s, attempts come at
            // roughly 1, 1.5, 2, 2.5, 3, 3.5 and 4 s before it counts as short.
            if (!freeBuild && !player.HaveRequirements(piece, Player.RequirementMode.CanBuild))
            {
                Piece alternative = Plugin.ReplantWithHarvest.Value ? Crops.PieceUsing(job.Harvest) : null;
                if (alternative != null && alternative != piece && player.HaveRequirements(alternative, Player.RequirementMode.CanBuild))
                {
                    piece = alternative;
                    usedHarvest = true;
                }
                else
                {
                    if (Time.time - job.Queued < GiveUpAfter)
                    {
                        job.At = Time.time + 0.5f;
                        Jobs.Add(job);
                        return;
                    }
                    _short++;
                    return;
                }
            }

            job.Piece = piece;
            Vector3 pos = job.Pos;
            pos.y = GridPlanter.Ground(pos);

            Plant plant = job.Piece.GetComponent<Plant>();
            Heightmap hm = Heightmap.FindHeightmap(pos);
            // A spot whose soil is no longer cultivated is skipped without being counted.
            if (plant != null && hm != null && plant.m_needCultivatedGround && !hm.IsCultivated(pos)) return;

            // A random yaw in 22.5 degree steps, one of 16 directions (Range excludes 16).
            Quaternion rotation = Quaternion.Euler(0f, UnityEngine.Random.Range(0, 16) * 22.5f, 0f);
            bool cheat = player.GetInventory().ItemCheated(job.Piece.m_resources) && !PlayerProfile.s_bypassCheatChecks;
            player.PlacePiece(job.Piece, pos, rotation, false, cheat);

            // Seeds are taken only outside free build, after the piece is placed.
            if (!freeBuild)
            {
                player.ConsumeResources(job.Piece.m_resources, 0);
            }

            if (usedHarvest) _alt++;
            else _planted++;
        }
    }
}
