// J17: a normal stage gets one data center and two signal towers 2 s in, spread over the ground; the kill quota.
using System;
using System.Collections.Generic;
using RoR2;
using UnityEngine;
using Xunit;

namespace BiomassConstructor.Tests
{
    public class J17_StageObjectives
    {
        /// <summary>
        /// Data centers are gathered before signal towers, each in list order; the ring check
        /// further down compares index i with ring point i, so it depends on this order.
        /// </summary>
        private static List<Vector3> ObjectivePositions()
        {
            var positions = new List<Vector3>();
            foreach (BiomassDataCenterController dc in BiomassExpansionManager.ActiveDataCenters) positions.Add(dc.transform.position);
            foreach (BiomassSignalTowerController tower in BiomassExpansionManager.ActiveSignalTowers) positions.Add(tower.transform.position);
            return positions;
        }

        [Fact]
        public void StageObjectives()
        {
            CharacterMaster player = Game.NewRun();
            // A new run's first stage sets a quota of 28 kills; the foggyswamp stage below expects
            // 34.
            Assert.Equal(28, BiomassExpansionManager.StageKillQuota);
            // Nothing exists at 1.8 s and everything exists at 2.1 s, which brackets the 2 s spawn
            // point.
            UnityEngine.Host.Run(1.8f);
            Assert.Empty(BiomassExpansionManager.ActiveDataCenters);
            UnityEngine.Host.Run(0.3f);
            Assert.Single(BiomassExpansionManager.ActiveDataCenters);
            Assert.Equal(2, BiomassExpansionManager.ActiveSignalTowers.Count);
            // The chat announcement must state the counts, one data center and two towers.
            Assert.Contains(Chat.HostMessages, m => m.Contains("1 <color=#7CE882>Data Center</color> and 2"));
            // On the default node grid (30 m apart on y = 0): node points, pairwise at least 38 m apart.
            List<Vector3> positions = ObjectivePositions();
            foreach (Vector3 p in positions)
            {
                // Each x and z must be a multiple of 30 to three decimals, which puts every
                // objective exactly on a node, and y is the node height 0 raised by 0.05.
                Assert.Equal(0f, p.x % 30f, 3);
                Assert.Equal(0f, p.z % 30f, 3);
                Assert.Equal(0.05f, p.y, 3);
            }
            // A 38 m minimum rejects adjacent nodes (30 m apart) but allows diagonal ones (about
            // 42.4 m), so no two objectives share a node or sit on orthogonal neighbours.
            for (int i = 0; i < positions.Count; i++)
                for (int j = i + 1; j < positions.Count; j++)
                    Assert.True(Vector3.Distance(positions[i], positions[j]) >= 38f, positions[i] + " " + positions[j]);

            // The next stage has no nodes: the points lie on the 32 m ring around the player, at 0, 120 and 240 degrees.
            player.GetBody().transform.position = new Vector3(10f, 0f, -5f);
            // An empty node list forces the fallback placement on a ring around the player.
            Stage.HostStartStage("foggyswamp", Array.Empty<Vector3>());
            Assert.Equal(34, BiomassExpansionManager.StageKillQuota);
            UnityEngine.Host.Run(2.1f);
            positions = ObjectivePositions();
            Assert.Equal(3, positions.Count);
            for (int i = 0; i < 3; i++)
            {
                // Example: i = 1 gives 120 degrees, so expected is (10 − 16, 0.05, −5 + 27.71) =
                // (−6, 0.05, 22.71).
                float angle = i / 3f * Mathf.PI * 2f;
                Vector3 expected = new Vector3(10f + Mathf.Cos(angle) * 32f, 0.05f, -5f + Mathf.Sin(angle) * 32f);
                Assert.True(Vector3.Distance(expected, positions[i]) < 0.01f, positions[i].ToString());
            }
            Assert.Empty(UnityEngine.Host.Exceptions);
        }

        [Fact]
        public void SpecialScenesGetNone()
        {
            // Each scene gets a fresh run and 3 s, past the 2 s spawn point, and must then show no
            // tracked objectives, no stray controllers in the scene and no exceptions.
            foreach (string scene in new[] { "bazaar", "arena", "goldshores", "mysteryspace" })
            {
                Game.NewRun(scene);
                UnityEngine.Host.Run(3f);
                Assert.Empty(BiomassExpansionManager.ActiveDataCenters);
                Assert.Empty(BiomassExpansionManager.ActiveSignalTowers);
                Assert.Empty(UnityEngine.Object.FindObjectsOfType<BiomassDataCenterController>());
                Assert.Empty(UnityEngine.Host.Exceptions);
            }
        }
    }
}
