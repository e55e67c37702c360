using System.Collections.Generic;
using UnityEngine;

namespace ObbeVio
{
    /// <summary>
    /// Duplicates every denizen that appears while the player holds the angry perk.
    ///
    /// Spawn calls nest, so Enter/Exit keep a depth counter and one pass at the outermost exit
    /// clones everything collected during the outermost call. Denizen.OnEnable collects each
    /// instance that a spawn call activated; name filtering keeps doors, traps and bosses out.
    /// </summary>
    internal static class AngryDoubler
    {
        /// <summary>
        /// Copies get the scale the original had when it activated.
        /// </summary>
        private struct Spawned
        {
            internal Denizen Denizen;
            internal Vector3 Scale;
        }

        private static readonly List<Spawned> Pending = new List<Spawned>();
        private static int _depth;
        private static bool _cloning;

        internal static void Enter() { _depth++; }

        internal static void Exit()
        {
            // Never drops below 0 if Exit runs without a matching Enter.
            if (_depth > 0) _depth--;
            if (_depth > 0 || Pending.Count == 0) return;

            // Pending is emptied before cloning, so a throw mid-batch leaves nothing stale for the
            // next spawn.
            List<Spawned> batch = new List<Spawned>(Pending);
            Pending.Clear();

            // The player may have lost the perk or died since the spawn started.
            if (!AngryController.Active) return;

            // Stops each copy's own OnEnable from queueing it, which would duplicate copies
            // without end.
            _cloning = true;
            try
            {
                for (int i = 0; i < batch.Count; i++) Duplicate(batch[i]);
            }
            catch (System.Exception e)
            {
                AwfulBindingsPlugin.Log.LogWarning("Angry: duplicating denizens failed: " + e.Message);
            }
            finally
            {
                _cloning = false;
            }
        }

        /// <summary>Called from Denizen.OnEnable for every instance that becomes active.</summary>
        internal static void Collect(Denizen d)
        {
            // Only inside a patched spawn call, so denizens enabled elsewhere are never
            // duplicated.
            if (_cloning || _depth <= 0 || d == null) return;
            if (!AngryController.Active) return;

            // An object "Abc(Clone)" of class Foo gives "abc(clone)|foo".
            string name = (d.gameObject.name + "|" + d.GetType().Name).ToLowerInvariant();
            if (AngryNames.ContainsAny(name, AngryNames.Excluded)) return;

            Pending.Add(new Spawned { Denizen = d, Scale = d.transform.localScale });
        }

        /// <summary>
        /// Clones the spawned instance and places the copies beside it, alternating sides, so
        /// they don't overlap.
        /// </summary>
        private static void Duplicate(Spawned s)
        {
            Denizen src = s.Denizen;
            // Skips instances destroyed or deactivated since they were queued.
            if (src == null || !src.gameObject.activeInHierarchy) return;

            int extra = Mathf.Clamp(AngryConfig.ExtraCopies.Value, 0, 5);
            if (extra == 0) return;

            Transform t = src.transform;
            float radius = 0.5f;
            Collider col = src.GetComponentInChildren<Collider>();
            // Half the diagonal of the first child collider's bounds, clamped to 0.3..3.
            if (col != null) radius = Mathf.Clamp(col.bounds.extents.magnitude, 0.3f, 3f);

            for (int i = 0; i < extra; i++)
            {
                // With radius 0.5 the step is 1.2, so offsets run +1.2, -1.2, +2.4, -2.4, +3.6.
                float side = (radius * 2f + 0.2f) * (1 + i / 2) * (i % 2 == 0 ? 1f : -1f);
                GameObject copy = Object.Instantiate(src.gameObject, t.position + t.right * side, t.rotation, t.parent);
                // Instantiate appends "(Clone)". Restoring the name keeps name filters and logs
                // matching the original.
                copy.name = src.gameObject.name;
                copy.transform.localScale = s.Scale;
            }

            AngryNames.Note("doubles", src.gameObject.name + " (" + src.GetType().Name + ")");
        }
    }
}
