using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MideRo.Logics;
using MideRo.Others;
using MideRo.World;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace MideRo.Graphics.Water
{
    /// <summary>
    /// The level's water: one horizontal rectangle at WaterHeightY, drawn with waves from a bump
    /// map over a reflection map and a refraction map, which WaterThreadedDrawCalls fills. It
    /// also keeps which tiles, doodads and items are drawn into those maps.
    /// </summary>
    public class Water : IDisposable
    {
        // Things this far past the rectangle's far X edge, or this far beside its Z edges, can
        // still show in the water, as in Reflections.
        private const float ReflectionRangeX = 15f;
        private const float ReflectionRangeZ = 5f;
        // With IgnoreSmallWaterAreas, stretches of fewer tiles than this get no maps drawn.
        private const int MinimalWaterAreaTiles = 4;

        private GraphicsDevice _device;
        private Effect _effect;
        private Texture2D _waterBumpMap;
        private VertexBuffer _vertexBuffer;
        private bool _isRectangleDefined;
        private Level _level;
        private HashSet<ICrateItem> _itemsCratesInWater = new HashSet<ICrateItem>();

        public float WaterPointX1 { get; private set; }
        public float WaterPointX2 { get; private set; }
        /// <summary>
        /// Z1 is the edge nearer zero and Z2 the farther one, since level Z runs negative.
        /// </summary>
        public float WaterPointZ1 { get; private set; }
        public float WaterPointZ2 { get; private set; }
        public float WaterHeightY { get; private set; }
        public Color WaterColor { get; private set; }
        public float WaveLength { get; private set; }
        public float WaveHeight { get; private set; }
        public float WindForce { get; private set; }
        public Vector3 WindDirection { get; private set; }

        public RenderTarget2D ReflectionRenderTarget { get; private set; }
        public RenderTarget2D RefractionRenderTarget { get; private set; }

        public List<WaterArea> WaterAreas { get; private set; }
        public List<int> LevelDoodadsIndexesWater { get; private set; }
        public List<int> LevelDoodadsIndexesWaterToDraw { get; set; }

        /// <summary>
        /// Positions in ItemsCrates of the items and crates near the water. They are looked up on
        /// every read, because ItemsCrates is re-sorted after PrepareItemsCratesForWater.
        /// </summary>
        public List<int> LevelItemsCratesIndexesWater
        {
            get
            {
                var indexes = new List<int>();
                if (_level != null)
                {
                    var itemsCrates = _level.ItemsCrates;
                    for (int i = 0; i < itemsCrates.Count; i++)
                    {
                        if (_itemsCratesInWater.Contains(itemsCrates[i]))
                        {
                            indexes.Add(i);
                        }
                    }
                }
                return indexes;
            }
        }

        public Water(GraphicsDevice device)
        {
            _device = device;
            WaterColor = new Color(Settings.WaterR, Settings.WaterG, Settings.WaterB);
            WindDirection = new Vector3(Settings.WaterWindDirectionX, Settings.WaterWindDirectionY, Settings.WaterWindDirectionZ);
            WaveLength = Settings.WaterWaveLength;
            WaveHeight = Settings.WaterWaveHeight;
            WindForce = Settings.WaterWindForce;
            WaterAreas = new List<WaterArea>();
            LevelDoodadsIndexesWater = new List<int>();
        }

        public void DefineWaterRectanglePointsOnly(float x1, float z1, float x2, float z2, float y)
        {
            WaterPointX1 = x1;
            WaterPointZ1 = z1;
            WaterPointX2 = x2;
            WaterPointZ2 = z2;
            WaterHeightY = y;
            _isRectangleDefined = true;
        }

        public void SetWaterAdvancedProperties(int r, int g, int b, float waveLength, float waveHeight, float windForce, float windDirX, float windDirY, float windDirZ)
        {
            WaterColor = new Color(r, g, b);
            WaveLength = waveLength;
            WaveHeight = waveHeight;
            WindForce = windForce;
            WindDirection = new Vector3(windDirX, windDirY, windDirZ);
        }

        public void SetWater(GraphicsDevice device, PresentationParameters pp, ContentManager content)
        {
            _device = device;
            _effect = LibraryOthers.LoadEffect("Water", content, device);
            _waterBumpMap = content.Load<Texture2D>(string.Format("Textures{0}waterbump", Path.DirectorySeparatorChar));

            // Lower qualities draw the maps smaller: quarter size per axis up to quality 1, half
            // size at quality 2.
            int div = Settings.WaterQuality >= 3 ? 1 : Settings.WaterQuality == 2 ? 2 : 4;
            ReflectionRenderTarget = new RenderTarget2D(device, Settings.xRenderRes / div, Settings.yRenderRes / div, false,
                pp.BackBufferFormat, pp.DepthStencilFormat);
            RefractionRenderTarget = new RenderTarget2D(device, Settings.xRenderRes / div, Settings.yRenderRes / div, false,
                pp.BackBufferFormat, pp.DepthStencilFormat);
        }

        /// <summary>
        /// Builds the surface from the points as two triangles, wound clockwise seen from above
        /// like the floor tiles. U runs along X and V along -Z, spanning the rectangle once.
        /// </summary>
        public void DefineWaterRectangle()
        {
            var nearLeft = new VertexPositionTexture(new Vector3(WaterPointX1, WaterHeightY, WaterPointZ1), new Vector2(0, 0));
            var farLeft = new VertexPositionTexture(new Vector3(WaterPointX1, WaterHeightY, WaterPointZ2), new Vector2(0, 1));
            var farRight = new VertexPositionTexture(new Vector3(WaterPointX2, WaterHeightY, WaterPointZ2), new Vector2(1, 1));
            var nearRight = new VertexPositionTexture(new Vector3(WaterPointX2, WaterHeightY, WaterPointZ1), new Vector2(1, 0));
            var vertices = new[] { nearLeft, farLeft, farRight, nearLeft, farRight, nearRight };
            _vertexBuffer?.Dispose();
            _vertexBuffer = new VertexBuffer(_device, VertexPositionTexture.VertexDeclaration, vertices.Length, BufferUsage.WriteOnly);
            _vertexBuffer.SetData(vertices);
        }

        /// <summary>
        /// Marks the tiles lying fully under the surface, splits the submerged tiles into water
        /// areas along X, and lists the doodads and items near the water. Tile heights must be
        /// final, so this runs after the Y analysis.
        /// </summary>
        public void PrepareWater(Level level)
        {
            if (!level.IsWaterDefined)
            {
                return;
            }

            var submerged = new List<LevelTile>();
            var aboveSurface = new List<LevelTile>();
            foreach (var tile in level.Tiles.Where(t => !t.IsSampleTexture).OrderBy(t => t.X))
            {
                // A tile spans X..X+1 and -Z-1..-Z in the world; its centre decides.
                if (IsInRectangle(tile.X + 0.5f, -tile.Z - 0.5f))
                {
                    tile.IsUnderWaterTile = tile.MaxVertexY < WaterHeightY;
                    if (tile.AverageY < WaterHeightY)
                    {
                        submerged.Add(tile);
                    }
                }
                if (tile.MaxVertexY >= WaterHeightY && IsNearWater(tile.X, -tile.Z))
                {
                    aboveSurface.Add(tile);
                }
            }

            WaterAreas = new List<WaterArea>();
            int start = 0;
            for (int i = 1; i <= submerged.Count; i++)
            {
                // A gap of a whole column on X ends the area.
                if (i < submerged.Count && submerged[i].X <= submerged[i - 1].X + 1)
                {
                    continue;
                }
                var areaTiles = submerged.GetRange(start, i - start);
                start = i;
                if (Settings.IgnoreSmallWaterAreas && areaTiles.Count < MinimalWaterAreaTiles)
                {
                    continue;
                }
                int minX = areaTiles[0].X;
                int maxX = areaTiles[areaTiles.Count - 1].X;
                var mirrored = aboveSurface.Where(t => t.X > minX && t.X < maxX + ReflectionRangeX).ToList();
                WaterAreas.Add(new WaterArea(areaTiles, mirrored, WaterHeightY));
            }

            LevelDoodadsIndexesWater = level.Doodads.Where(d => d.IsActive && IsNearWater(d.Position.X, d.Position.Z))
                .Select(d => d.Index).ToList();
            PrepareItemsCratesForWater(level);
        }

        public void PrepareItemsCratesForWater(Level level)
        {
            _level = level;
            _itemsCratesInWater = new HashSet<ICrateItem>(level.ItemsCrates.Where(ic => IsNearWater(ic.Position.X, ic.Position.Z)));
        }

        /// <summary>
        /// A removed doodad stops being drawn into the maps from the next list refresh on.
        /// </summary>
        public void DoodadSetInactive(int doodadIndex)
        {
            LevelDoodadsIndexesWater.Remove(doodadIndex);
        }

        /// <summary>
        /// True when the position lies inside the rectangle, edges included, and not above the
        /// surface. Nothing is in the water before a rectangle is defined.
        /// </summary>
        public bool IsExactlyInWaterBounds(Vector3 position)
        {
            return _isRectangleDefined && IsInRectangle(position.X, position.Z) && position.Y <= WaterHeightY;
        }

        private bool IsInRectangle(float x, float z)
        {
            return x >= WaterPointX1 && x <= WaterPointX2 && z <= WaterPointZ1 && z >= WaterPointZ2;
        }

        private bool IsNearWater(float x, float z)
        {
            return x > WaterPointX1 && x < WaterPointX2 + ReflectionRangeX
                && z < WaterPointZ1 + ReflectionRangeZ && z > WaterPointZ2 - ReflectionRangeZ;
        }

        /// <summary>
        /// The clip plane at the surface, in the form Reflections uses: false keeps the side drawn
        /// into the reflection map, true the side drawn into the refraction map.
        /// </summary>
        public Plane CreateClipPlane(bool clipSide)
        {
            var plane = new Vector4(0, -1, 0, WaterHeightY);
            if (clipSide)
            {
                plane *= -1;
            }
            return new Plane(plane);
        }

        /// <summary>
        /// Draws the surface. Time is in tenths of a second and moves the waves along the wind.
        /// </summary>
        public void DrawWater(float time, Camera cam, Level level)
        {
            _effect.CurrentTechnique = _effect.Techniques["Water"];
            _effect.Parameters["xWorld"].SetValue(Matrix.Identity);
            _effect.Parameters["xView"].SetValue(cam.ViewMatrix);
            _effect.Parameters["xProjection"].SetValue(cam.ProjectionMatrix);
            _effect.Parameters["xReflectionView"].SetValue(cam.ReflectionViewMatrix);
            _effect.Parameters["xReflectionMap"].SetValue(ReflectionRenderTarget);
            _effect.Parameters["xRefractionMap"].SetValue(RefractionRenderTarget);
            _effect.Parameters["xWaterBumpMap"].SetValue(_waterBumpMap);
            _effect.Parameters["xWaveLength"].SetValue(WaveLength);
            _effect.Parameters["xWaveHeight"].SetValue(WaveHeight);
            _effect.Parameters["xWindForce"].SetValue(WindForce);
            _effect.Parameters["xWindDirection"].SetValue(WindDirection);
            _effect.Parameters["xTime"].SetValue(time);
            _effect.Parameters["xCamPos"].SetValue(cam.CameraPosition);
            _effect.Parameters["xWaterColor"].SetValue(WaterColor.ToVector4());
            _effect.Parameters["FogColor"].SetValue(level.FogColor.Value);
            _effect.Parameters["FogNear"].SetValue(level.FogNear);
            _effect.Parameters["FogFar"].SetValue(level.FogFar);

            foreach (EffectPass pass in _effect.CurrentTechnique.Passes)
            {
                pass.Apply();
                _device.SetVertexBuffer(_vertexBuffer);
                _device.DrawPrimitives(PrimitiveType.TriangleList, 0, 2);
            }
        }

        public void Dispose()
        {
            // Levels without water never built these, and a second call finds them disposed.
            if (_vertexBuffer is {IsDisposed: false})
            {
                _vertexBuffer.Dispose();
            }
            if (ReflectionRenderTarget is {IsDisposed: false})
            {
                ReflectionRenderTarget.Dispose();
            }
            if (RefractionRenderTarget is {IsDisposed: false})
            {
                RefractionRenderTarget.Dispose();
            }
        }
    }
}
