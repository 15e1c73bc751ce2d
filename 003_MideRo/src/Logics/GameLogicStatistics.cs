/*
 * Holds per-stage timing counters as public long fields that callers fill in, and turns them into
 * log strings. UpdateParticleX is not stored: it is recomputed on every read as the sum of
 * UpdateParticleDictionary, so the dictionary is its only source. Times prints every counter
 * unconditionally, while CriticalTimes and ParticlesTime keep only entries strictly above 1000,
 * plus a total.
 */
namespace MideRo.Logics
{
    using System.Collections.Generic;
    using System.Linq;

    public class GameLogicStatistics
    {
        public long UpdateCamera = 0;

        public long PrepareTilesDoodads = 0;

        /// <summary>
        /// Summed afresh on each access, so an empty dictionary gives 0 and the value always
        /// matches the per-key entries; it is read-only and cannot be assigned.
        /// </summary>
        public long UpdateParticleX => UpdateParticleDictionary.Select(d => d.Value).Sum();

        /// <summary>
        /// Keys are printed verbatim as labels by ParticlesTime and CriticalTimes, so they should
        /// be readable names.
        /// </summary>
        public Dictionary<string, long> UpdateParticleDictionary = new Dictionary<string, long>();

        public long SimulateWind = 0;

        public long ItemsCratesLogic = 0;

        public long UpdateDoodadsRotableMovable = 0;

        public long UpdateParticlesManager = 0;

        public long UpdateVerticesPhone = 0;

        public long Total = 0;

        public string ParticlesTime()
        {
            // The aggregate always leads even when no key passes the filter, e.g. {a=500, b=1500}
            // gives "ALL=2000 b=1500 ".
            var time = string.Format("ALL={0} ", UpdateParticleX);
            foreach (var kvp in UpdateParticleDictionary)
            {
                if (kvp.Value > 1000)
                {
                    time += string.Format("{0}={1} ", kvp.Key, kvp.Value);
                }
            }

            return time;
        }

        public string Times()
        {
            return string.Format(
                "UpdateCamera={0} PrepareTilesDoodads={1} UpdateParticleX={2} SimulateWind={3} ItemsCratesLogic={4} UpdateDoodadsRotableMovable={5} UpdateParticlesManager={6} UpdateVerticesPhone={7} Total={8}",
                UpdateCamera,
                PrepareTilesDoodads,
                UpdateParticleX,
                SimulateWind,
                ItemsCratesLogic,
                UpdateDoodadsRotableMovable,
                UpdateParticlesManager,
                UpdateVerticesPhone,
                Total);
        }

        public string CriticalTimes()
        {
            // Each counter is appended, followed by a space, only when strictly above 1000;
            // UpdateVerticesPhone has no check here and never appears, and Total is always
            // appended last, so a quiet frame yields just "Total=N".
            var text = string.Empty;
            if (UpdateCamera > 1000)
            {
                text += string.Format("UpdateCamera={0}", UpdateCamera) + " ";
            }

            if (PrepareTilesDoodads > 1000)
            {
                text += string.Format("PrepareTilesDoodads={0}", PrepareTilesDoodads) + " ";
            }

            if (UpdateParticleX > 1000)
            {
                text += string.Format("UpdateParticleX={0}", UpdateParticleX) + " ";
            }

            if (SimulateWind > 1000)
            {
                text += string.Format("SimulateWind={0}", SimulateWind) + " ";
            }

            if (ItemsCratesLogic > 1000)
            {
                text += string.Format("ItemsCratesLogic={0}", ItemsCratesLogic) + " ";
            }

            if (UpdateDoodadsRotableMovable > 1000)
            {
                text += string.Format("UpdateDoodadsRotableMovable={0}", UpdateDoodadsRotableMovable) + " ";
            }

            if (UpdateParticlesManager > 1000)
            {
                text += string.Format("UpdateParticlesManager={0}", UpdateParticlesManager) + " ";
            }

            // Per-key particle entries follow the aggregate, so a key above 1000 shows both inside
            // UpdateParticleX and on its own.
            foreach (var kvp in UpdateParticleDictionary)
            {
                if (kvp.Value > 1000)
                {
                    text += string.Format(kvp.Key + "=" + kvp.Value, new object[0]) + " ";
                }
            }

            text += string.Format("Total={0}", Total);
            return text;
        }
    }
}
