/*
 * Holds the sun's position, colour, power and light-space matrices for the renderer. The
 * constructor places the light with GetBestSunLightPosition and builds a fixed 60° square
 * perspective projection, plus a view that looks at the origin, multiplying them into
 * LightsViewProjection. Changing Position does not refresh the matrices: UpdateLightTest does so
 * itself, and other callers need UpdatePositionMatrices. UpdateDayNightCycle blends DiffuseColor
 * between hourly colours from a table. The class also forwards bloom presets to the
 * post-processing shader and resets normal-map state across textures.
 */
using System;
using System.Collections.Generic;
using MideRo.Graphics.ModelBase;
using MideRo.Graphics.PostProcessing;
using MideRo.Logics;
using MideRo.World;
using Microsoft.Xna.Framework;

namespace MideRo.Graphics
{
    public class SunLight
    {
        /// <summary>
        /// Assigning Position directly leaves LightsView and LightsViewProjection unchanged until
        /// UpdatePositionMatrices is called.
        /// </summary>
        public Vector3 Position;
        public Matrix LightsViewProjection { get; private set; }
        public Matrix LightsView { get; private set; }
        public Matrix LightsProjection { get; private set; }
        public float LightPower = 1f;
        public Vector4 DiffuseColor = Color.White.ToVector4();
        public Vector3 Direction = new Vector3(3, -2, 5);
        public float CurrentDayTime { get; set; }
        public float StartDayTime { get; set; }
        public bool IsDayNightCycleActive { get; set; }
        public int DayNight24HInGameSeconds { get; set; }

        /// <summary>
        /// The getter reads the preset the shader currently holds. The setter is ignored when
        /// Settings.BloomLevel is 0 or below, so reading back afterwards may not return the value
        /// that was assigned.
        /// </summary>
        public int BloomPresetId
        {
            get => (int)_postProcessingShader.Bloom.PresetChosen;
            set
            {
                if (Settings.BloomLevel > 0)
                {
                    _postProcessingShader.Bloom.SetBloom((BloomPresets)value);
                }
            }
        }

        private PostProcessingShader _postProcessingShader;

        public SunLight(Level level, PostProcessingShader postProcessingShader)
        {
            _postProcessingShader = postProcessingShader;
            UpdatePosition(level);
            // Field of view is 60°, aspect ratio 1, near plane 1 and far plane 1000.
            LightsProjection = Matrix.CreatePerspectiveFieldOfView(MathHelper.ToRadians(60), 1, 1, 1000);
            LightsView = Matrix.CreateLookAt(Position, Vector3.Zero, new Vector3(0, 1, 0));
            // View is multiplied before projection, matching the row-vector order of XNA matrices.
            LightsViewProjection = LightsView * LightsProjection;
        }

        /// <summary>
        /// Method for testing the best possible light position for the level
        /// </summary>
        public void UpdateLightTest(float x, float y, float z, float lightPower)
        {
            Position = new Vector3(Position.X + x, Position.Y + y, Position.Z + z);
            LightPower += lightPower;
            LightsView = Matrix.CreateLookAt(Position, Vector3.Zero, new Vector3(0, 1, 0));
            LightsViewProjection = LightsView * LightsProjection; //сразу короче только её нам и передавать шейдере , но так было удобнее для эксперементов   
            GameConsole.Instance.WriteLine($"light pos x={Position.X} y={Position.Y} z={Position.Z} power={LightPower}");
        }
        
        public void UpdatePosition(Level level)
        {
            Position = GetBestSunLightPosition(level);
        }

        /// <summary>
        /// An empty or null tile list gives (150,40,-50). Otherwise X is half of the largest tile X
        /// among tiles whose texture set name is not "sample", Y is 20 and Z is the negated level
        /// height. Because maxX starts at 0, negative tile X values never win.
        /// </summary>
        public Vector3 GetBestSunLightPosition(Level level)
        {
            var maxX = 0;
            if (level.Tiles == null || level.TilesCount == 0)
            {
                return new Vector3(150, 40, -50);
            }
            foreach (var tile in level.Tiles)
            {
                if (tile.TextureSet.Name != "sample")
                    if (tile.X > maxX)
                        maxX = tile.X;
            }
            // maxX / 2 is integer division, so a largest X of 61 gives 30.
            return new Vector3(maxX / 2, 20, -level.LevelSize.Y);
        }

        public void UpdatePositionMatrices()
        {
            LightsView = Matrix.CreateLookAt(Position, Vector3.Zero, new Vector3(0, 1, 0));
            LightsViewProjection = LightsView * LightsProjection; //we will pass only this matrix to the shader
        }

        /// <summary>
        /// Method to update sunlight color according to in-game time-of-day
        /// </summary>
        public void UpdateDayNightCycle(TimeSpan currentDayTime, float oldHour, TimeSpan oldHourUpdate, int intervalUpdate)
        {
            TimeSpan Delta = currentDayTime - oldHourUpdate;
            // A zero elapsed time leaves DiffuseColor unchanged.
            if (Delta.TotalMilliseconds == 0) return;
            Vector3 currentColor = GetRGBValuesForTime(oldHour);
            // The next hour wraps to 1 only once it goes past 24, so 23 goes to 24 and 24 goes to
            // 1. Hours 0 and 24 share the same colour.
            Vector3 newColor = GetRGBValuesForTime((oldHour + 1) > 24 ? 1 : (oldHour + 1));

            double milliSecFactor = Convert.ToDouble(Delta.TotalMilliseconds / 1000) / Convert.ToDouble(intervalUpdate);
            double deltaH = ((newColor.X - currentColor.X) * milliSecFactor) + currentColor.X;
            double deltaS = ((newColor.Y - currentColor.Y) * milliSecFactor) + currentColor.Y;
            double deltaL = ((newColor.Z - currentColor.Z) * milliSecFactor) + currentColor.Z;
            DiffuseColor = Color.FromNonPremultiplied((int)deltaH, (int)deltaS, (int)deltaL, 255).ToVector4();

        }

        /// <summary>
        /// The hour is truncated to an int, so 18.7 uses the entry for 18. Values outside 0–24 keep
        /// the default white (255,255,255).
        /// </summary>
        private Vector3 GetRGBValuesForTime(float currentDayTime)
        {
            Vector3 vRGB = new Vector3(255, 255, 255);

            switch ((int)currentDayTime)
            {
                //midnight
                case 0: vRGB = new Vector3(12, 39, 120); break;
                //sunrise
                case 1: vRGB = new Vector3(15, 49, 150); break;
                case 2: vRGB = new Vector3(20, 60, 180); break;
                case 3: vRGB = new Vector3(30, 70, 225); break;
                case 4: vRGB = new Vector3(60, 107, 235); break;
                case 5: vRGB = new Vector3(90, 143, 245); break;
                case 6: vRGB = new Vector3(118, 181, 255); break;
                //morning
                case 7: vRGB = new Vector3(141, 193, 254); break;
                case 8: vRGB = new Vector3(164, 206, 253); break;
                case 9: vRGB = new Vector3(186, 218, 253); break;
                case 10: vRGB = new Vector3(209, 230, 252); break;
                case 11: vRGB = new Vector3(232, 243, 251); break;
                //noon
                case 12: vRGB = new Vector3(255, 255, 250); break;
                case 13: vRGB = new Vector3(255, 255, 250); break;
                //afternoon
                case 14: vRGB = new Vector3(255, 235, 235); break;
                case 15: vRGB = new Vector3(255, 222, 220); break;
                case 16: vRGB = new Vector3(255, 190, 189); break;
                case 17: vRGB = new Vector3(255, 157, 156); break;
                case 18: vRGB = new Vector3(255, 125, 123); break;
                //dusk
                case 19: vRGB = new Vector3(170, 40, 40); break;
                case 20: vRGB = new Vector3(85, 0, 0); break;
                //night
                case 21: vRGB = new Vector3(0, 0, 0); break;
                case 22: vRGB = new Vector3(4, 13, 40); break;
                case 23: vRGB = new Vector3(8, 26, 80); break;
                case 24: vRGB = new Vector3(12, 39, 120); break;
            }

            return vRGB;
        }

        /// <summary>
        /// Nulls every reachable normal map and clears IsNormalMapLoaded on the given texture list,
        /// the doodad models, the level's tiles and the level's doodads. This makes the next
        /// FillNormalMap call on each texture try loading again. Null textures are skipped in every
        /// group except the first list.
        /// </summary>
        public void ClearNormalMapMemoryEditor(Level level, ref List<ModelNamed> modelsDoodads, ref List<TextureSet> textures)
        {
            foreach (var texture in textures)
            {
                texture.NormalMap = null;
                texture.IsNormalMapLoaded = false;
            }
            foreach (var model in modelsDoodads)
            {
                foreach (var texture in model.Textures)
                {
                    if (texture != null)
                    {
                        texture.NormalMap = null;
                        texture.IsNormalMapLoaded = false;
                    }
                }
            }

            foreach (var tile in level.Tiles)
            {
                if (tile.TextureSet != null)
                {
                    tile.TextureSet.NormalMap = null;
                    tile.TextureSet.IsNormalMapLoaded = false;
                }
            }

            foreach (var doodad in level.Doodads)
            {
                if (doodad.Textures != null)
                {
                    foreach (var texture in doodad.Textures)
                    {
                        if (texture != null)
                        {
                            texture.NormalMap = null;
                            texture.IsNormalMapLoaded = false;
                        }
                    }
                }
            }
        }
    }
}
