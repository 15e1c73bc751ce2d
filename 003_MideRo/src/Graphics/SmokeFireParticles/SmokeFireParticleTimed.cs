using System;
using Microsoft.Xna.Framework;

namespace MideRo.Graphics.SmokeFireParticles
{
    /// <summary>
    /// An emitter point that the manager switches off once TimeToDisplay has passed since it first
    /// emitted (StartDrawingTime).
    /// </summary>
    public class SmokeFireParticleTimed : SmokeFireParticle
    {
        public DateTime? StartDrawingTime { get; set; }
        public TimeSpan TimeToDisplay { get; private set; }

        public SmokeFireParticleTimed(SmokeFireParticleState state, Vector3 pos, bool isActive, TimeSpan timeToDisplay)
            : base(state, pos, isActive)
        {
            TimeToDisplay = timeToDisplay;
        }
    }
}
