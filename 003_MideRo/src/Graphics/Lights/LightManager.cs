/*
 * Collects the point lights for each frame and writes them into shader parameters. Update rebuilds
 * Lights in priority order and stops adding once AvailableLightsNumber is reached. The order is:
 * level-defined lights near the player, then three orbiting lights while the resurrection
 * particles are active, then boss fireball and laser lights on level 11, then item lights.
 * SetEffectParameters copies that list into numbered effect parameters slot by slot and zeroes the
 * intensity of unused slots. On Android, Update also switches the main shader technique depending
 * on whether any light was collected.
 */
namespace MideRo.Graphics.Lights
{
    using MideRo.Graphics.ResurrectionParticles;
    using MideRo.Logics;
    using MideRo.Logics.Boss;
    using MideRo.Player;
    using MideRo.World;
    using Microsoft.Xna.Framework;
    using Microsoft.Xna.Framework.Graphics;
    using System;
    using System.Collections.Generic;
    using System.Linq;

    public class LightManager
    {
        #region Fields
        /// <summary>
        /// Parameter names such as "Light3Position", built once in the constructor with one per
        /// slot and indexed by slot number.
        /// </summary>
        private List<string> _lightPositionStrings;
        private List<string> _lightColorStrings;
        private List<string> _lightIntensityStrings;
        private ResParticleSystem _resParticleSystem;
        /// <summary>
        /// Three fixed-colour lights that circle the player. A position of Vector3.Zero marks them
        /// as not yet placed.
        /// </summary>
        private List<LightWithAngle> _resLights;
        #endregion

        #region Constructor
        public LightManager(int availableLightsNumber, ResParticleSystem resParticleSystem)
        {
            AvailableLightsNumber = availableLightsNumber;
            this.Lights = new List<Light>(AvailableLightsNumber);
            _lightPositionStrings = new List<string>();
            _lightColorStrings = new List<string>();
            _lightIntensityStrings = new List<string>();
            for(int i = 0; i < availableLightsNumber; i++)
            {
                _lightPositionStrings.Add("Light" + i.ToString() + "Position");
                _lightColorStrings.Add("Light" + i.ToString() + "Color");
                _lightIntensityStrings.Add("Light" + i.ToString() + "Intensity");
            }

            _resParticleSystem = resParticleSystem;
            _resLights = new List<LightWithAngle>
            {
                new LightWithAngle
                {
                    // Each has intensity 0.3. Positions start at zero so that the first active
                    // update places them.
                    Light = new Light(Vector3.Zero, new Color(0, 196, 253).ToVector4(), 0.3f)
                },
                new LightWithAngle
                {
                    Light = new Light(Vector3.Zero, new Color(255, 191, 14).ToVector4(), 0.3f)
                },
                new LightWithAngle
                {
                    Light = new Light(Vector3.Zero, new Color(255, 0, 0).ToVector4(), 0.3f)
                }
            };
        }
        #endregion

        #region Properties
        public int AvailableLightsNumber { get; private set; }
        public List<Light> Lights { get; set; }
        #endregion

        #region Logic
        public void Update(Level level, Camera cam, Player player)
        {
            // Rebuilt from scratch on each call, so the list holds only the current frame's
            // lights.
            this.Lights.Clear();
            if (level.LevelDefinedLights != null && level.LevelDefinedLights.Any())
            {
                foreach (Light light in level.LevelDefinedLights)
                {
                    // Only lights inside an X window around the player are used, from
                    // PlayerPositionFrustumDoodads behind to ViewUpwardsFrustum ahead. Once slots
                    // run out, the lights earliest in level order are the ones kept.
                    if (light.Position.X > player.Position.X - Settings.PlayerPositionFrustumDoodads
                        && light.Position.X < player.Position.X + Settings.ViewUpwardsFrustum)
                    {
                        if (this.Lights.Count >= AvailableLightsNumber)
                        {
                            break;
                        }

                        this.Lights.Add(light);
                    }
                }
            }

            if (level.LevelKind != MideRo.World.LevelKind.CutScene)
            {
                if (_resParticleSystem != null && _resParticleSystem.IsActive)
                {
                    // Positions are moved before the lights are added, so the shader receives this
                    // frame's orbit.
                    UpdateResParticleLights(player.Position);
                    foreach (LightWithAngle l in _resLights)
                    {
                        if (this.Lights.Count < AvailableLightsNumber)
                        {
                            this.Lights.Add(l.Light);
                        }
                    }
                }
                else if (_resParticleSystem != null && !_resParticleSystem.IsActive)
                {
                    // Resetting the positions to zero makes the next activation start a fresh
                    // orbit through the initialisation branch.
                    _resLights.ForEach(x => x.Light.Position = Vector3.Zero);
                }
            }

            // Boss projectile lights are added only on the level with id 11, and each one is
            // capped by the remaining slots.
            if(level.Metadata.LevelId == 11)
            {
                if (BossController.Instance.FireBallsToLight != null)
                {
                    foreach (Vector3 pos in BossController.Instance.FireBallsToLight)
                    {
                        if (this.Lights.Count < AvailableLightsNumber)
                        {
                            var fireBallLight = new Light(pos, new Color(255, 255, 14).ToVector4(), 0.3f);

                            this.Lights.Add(fireBallLight);
                        }
                    }
                }

                if(BossController.Instance.LasersToLight != null)
                {
                    foreach (Vector3 pos in BossController.Instance.LasersToLight)
                    {
                        if (this.Lights.Count < AvailableLightsNumber)
                        {
                            var laserLight = new Light(pos, new Color(62, 72, 204).ToVector4(), 0.4f);

                            this.Lights.Add(laserLight);
                        }
                    }
                }
            }

            // Items counted here take the slots left after the lights above; crate items below
            // share whatever slots remain.
            List<Item> itemsLight = new List<Item>();

            if (level.ItemsToDisappear != null && level.ItemsToDisappear.Any())
            {
                foreach (Item item in level.ItemsToDisappear)
                {
                    // Disappearing items are kept while lights plus chosen items stay under the
                    // cap. They go into the item list rather than into Lights, so they pass
                    // through the same spacing rules below.
                    if (this.Lights.Count + itemsLight.Count < AvailableLightsNumber)
                    {
                        itemsLight.Add(item);
                    }
                }
            }

            // Taken before any item light is added, so it counts only the non-item lights. For
            // example, with a cap of 8 and 5 lights, 3 slots remain; if one disappearing item is
            // already chosen, two more crate items fit.
            int remainingSlots = GetRemainingSlots(this.Lights);

            if (PersistedBetweenLevels.ItemsIndexes != null && PersistedBetweenLevels.ItemsIndexes.Any())
            {
                foreach (int index in PersistedBetweenLevels.ItemsIndexes)
                {
                    // Indexes past the crate list are skipped. The window here is narrower than
                    // for level lights: a third of the distance behind and half of the distance
                    // ahead.
                    if (index < level.ItemsCrates.Count)
                    {
                        ICrateItem itemCrate = level.ItemsCrates[index];
                        Item item = itemCrate as Item;
                        if (item != null
                            && item.Position.X > player.Position.X - Settings.PlayerPositionFrustumDoodads / 3
                            && item.Position.X < player.Position.X + Settings.ViewUpwardsFrustum / 2)
                        {
                            if (itemsLight.Count >= remainingSlots)
                            {
                                break;
                            }
                            itemsLight.Add(item);
                        }
                    }
                }
            }

            float lastCherryX = float.MinValue;
            float lastDiamondX = float.MinValue;
            // Lights of one kind are spaced by X in list order. Life items at X 10, 11 and 12 give
            // lights at 10 and 12, because 11 is not more than 1.5 past 10 while 12 is. Kinds
            // other than life and diamond get no light. No further cap check is needed here
            // because itemsLight was already bounded above.
            foreach(var item in itemsLight)
            {
                switch(item.ItemKind)
                {
                    case MideRo.Logics.ItemKind.life:
                        {
                            if (item.Position.X > lastCherryX + 1.5f)
                            {
                                lastCherryX = item.Position.X;
                                Light light = new Light(item);
                                // A removed item fades its light with its shrinking scale; a
                                // life item at scale 0.1 gives half intensity (0.1 / 0.2).
                                if (item.RemovedTime != default(DateTime))
                                {
                                    light.Intensity *= (float)(item.Scale / 0.2f);
                                }
                                this.Lights.Add(light);
                            }
                            break;
                        }
                    case MideRo.Logics.ItemKind.diamond:
                        {
                            if(item.Position.X > lastDiamondX + 1.5f)
                            {
                                lastDiamondX = item.Position.X;
                                Light light = new Light(item);
                                if (item.RemovedTime != default(DateTime))
                                {
                                    // A removed diamond's intensity is scaled by its Scale
                                    // directly, so a scale of 0.5 halves it.
                                    light.Intensity *= (float)(item.Scale / 1f);
                                }
                                this.Lights.Add(light);
                            }
                            break;
                        }
                }
            }

            if (Settings.PhoneType == FennoLia.Phone.PhoneType.Android)
            {
                if (!this.Lights.Any())
                {
                    // With no lights the plain textured technique is chosen; any light selects the
                    // lit technique.
                    Settings.MainShaderTechUsed = Technique.Textured;
                }
                else
                {
                    Settings.MainShaderTechUsed = Technique.TexturedWithLights;
                }
            }
        }

        /// <summary>
        /// Places the three resurrection lights 0.25 above the player's height on a circle of
        /// radius 0.75 in the XZ plane.
        /// </summary>
        private void UpdateResParticleLights(Vector3 playerPosition)
        {
            var sinCosHeightOffset = playerPosition.Y + 0.25f;
            if (_resLights.Any(x => x.Light.Position == Vector3.Zero)) /// Initialize positions
            {
                // If any light is still at zero, all three are placed at the angle-0 point (player
                // X, player Z + 0.75). They are given angles 0, 2 and 4 radians, about a third of
                // a turn apart.
                float currentAngle = 0;
                float startX = playerPosition.X;
                float startZ = playerPosition.Z;
                startX += (float)Math.Sin(currentAngle) * 0.75f;
                startZ += (float)Math.Cos(currentAngle) * 0.75f;
                foreach (LightWithAngle l in _resLights)
                {
                    l.Light.Position = new Vector3(startX, sinCosHeightOffset, startZ);
                    l.Angle = currentAngle;
                    currentAngle += 2;
                }
            }
            else /// Update position on movement
            {
                float shapeSize = 0.75f;
                float startX = playerPosition.X;
                float startZ = playerPosition.Z;

                foreach (LightWithAngle l in _resLights)
                {
                    var lightX = l.Light.Position.X;
                    var lightZ = l.Light.Position.Z;
                    // Each later call recentres the orbit on the player and adds 0.029 radians, so
                    // one full lap takes about 217 calls.
                    lightX = startX + (float)Math.Sin(l.Angle) * shapeSize;
                    lightZ = startZ + (float)Math.Cos(l.Angle) * shapeSize;

                    l.Light.Position = new Vector3(lightX, sinCosHeightOffset, lightZ);
                    l.Angle += 0.029f;
                }
            }
        }

        private int GetRemainingSlots(IEnumerable<Light> lights)
        {
            // The cap minus the lights already held. This is never negative here, because every
            // earlier addition checks the cap.
            return AvailableLightsNumber - lights.Count();
        }

        public void SetEffectParameters(Effect currentEffect)
        {
            // The first loop writes slots 0 to Lights.Count - 1. The second zeroes the intensity
            // of every slot up to 9, so the name lists need at least 10 entries and the effect
            // must define all ten.
            int i = 0;
            for (; i < this.Lights.Count; i++)
            {
                currentEffect.Parameters[_lightPositionStrings[i]].SetValue(this.Lights[i].Position);
                currentEffect.Parameters[_lightColorStrings[i]].SetValue(this.Lights[i].Color);
                currentEffect.Parameters[_lightIntensityStrings[i]].SetValue(this.Lights[i].Intensity);
            }

            for (; i < 10; i++)//From here lights not used
            {
                currentEffect.Parameters[_lightIntensityStrings[i]].SetValue(0f);
            }
        }
        #endregion
    }

    /// <summary>
    /// Pairs a light with its current orbit angle in radians.
    /// </summary>
    class LightWithAngle
    {
        public Light Light;

        public float Angle;
    }
}
