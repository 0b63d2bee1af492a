/*
 * When its GameObject is destroyed, passes the stored Tier, BattleCount and ArmorCount, plus a
 * spawn point, to ForgePatches.SpawnIdolsFromRagdoll.
 */
using UnityEngine;

namespace ForgingPotential
{
    internal class FoPRagdollIdolDrop : MonoBehaviour
    {
        public int Tier;
        public int BattleCount;
        public int ArmorCount;

        private bool _spawned;

        private void OnDestroy()
        {
            // _spawned stops a second spawn, and the empty catch keeps a spawn error out of
            // teardown.
            if (_spawned) return;
            _spawned = true;
            try
            {
                Vector3 pos = transform.position + Vector3.up * 0.25f;
                ForgePatches.SpawnIdolsFromRagdoll(pos, Tier, BattleCount, ArmorCount);
            }
            catch { }
        }
    }
}
