/*
 * Renders planar reflections for a level by drawing reflective tile areas with an effect that
 * samples a render target holding the mirrored scene. At construction the target is sized from the
 * quality setting, the effect parameters are looked up, and the doodads near or assigned to any
 * area are collected once. Each frame, PrepareDoodadsPlayerToDraw narrows that set and refreshes
 * each listed area's reflection view. DrawReflectionMap then renders the mirrored doodads, player
 * and father dwarf into the target, and DrawReflections draws the areas sampling it.
 * Drawings.ReflectiveAreasToDrawList chooses which areas take part in each step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MideRo.Logics.CutScene;
using MideRo.Others;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using MideRo.Player;
using MideRo.World;

namespace MideRo.Graphics.Reflections
{
    public class Reflections : IDisposable
    {
        // in case we overdraw when we use an alfa mask texture
        private readonly Color _backgroundColor = Color.FromNonPremultiplied(255, 255, 255, 150);
        // reflection stuff
        private Vector3 _planeNormalDirection = new Vector3(0,-1,0);

        private EffectParameter _viewParameter;
        private EffectParameter _reflectionViewParameter;
        private EffectParameter _projectionParameter;
        private EffectParameter _reflectionMapParameter;
        private EffectParameter _worldParameter;
        private EffectParameter _mixReflectionAmountParameter;
        private EffectTechnique _reflectionTechnique;
        
        private GraphicsDevice _device;
        private RenderTarget2D _reflectionRenderTarget;
        
        private Effect _effect;
        /// <summary>
        /// Indexes of every doodad found reflective at construction; the list is not changed
        /// afterwards.
        /// </summary>
        private readonly List<int> _levelDoodadsIndexesReflections;
        /// <summary>
        /// Reflective doodads that were also in the last non-null list passed to
        /// PrepareDoodadsPlayerToDraw.
        /// </summary>
        public List<int> LevelDoodadsIndexesToDraw { get; set; }
        private readonly List<ReflectionsArea> _reflectionsAreas;
        private readonly Camera _cam;
        private readonly Level _level;

        /// <summary>
        /// Lets DrawReflections set the world matrix to identity only on its first call.
        /// </summary>
        private bool _done;
        /// <summary>
        /// Updated only in cut-scene levels; DrawReflectionMap draws the player into the reflection
        /// only while it is true.
        /// </summary>
        public bool IsPlayerOnArea;

        public Reflections(GraphicsDevice device, PresentationParameters pp, ContentManager content, Level level, Camera cam)
        {
            _device = device;
            _level = level;
            _cam = cam;

            // The effect must be loaded before InitEffectParameters looks up its parameters, and
            // the areas must be assigned before FindReflectiveDoodadsInLevel reads them.
            SetReflectionsSettings(device, pp, content);
            InitEffectParameters();
            _reflectionsAreas = level.ReflectionsAreas;
            _levelDoodadsIndexesReflections = FindReflectiveDoodadsInLevel(level);
            LevelDoodadsIndexesToDraw = new List<int>();
        }

        /// <summary>
        /// A doodad qualifies by its position inside an area that has no id list, or by its editor
        /// id appearing in some area's list; the else-if keeps each index to one entry.
        /// </summary>
        private List<int> FindReflectiveDoodadsInLevel(Level level)
        {
            List<int> doodIndexes = new List<int>();
            foreach (Doodad d in level.Doodads)
            {
                if (IsInReflectionBounds(d))
                {
                    doodIndexes.Add(d.Index);
                }
                else if (IsInPredefinedReflectionBounds(d))
                {
                    doodIndexes.Add(d.Index);
                }
            }
            return doodIndexes;
        }

        private bool IsInPredefinedReflectionBounds(Doodad dood)
        {
            foreach (ReflectionsArea area in _reflectionsAreas)
            {
                if (area.DoodEditorIdsToDisplay != null &&
                    area.DoodEditorIdsToDisplay.Contains(dood.EditorId))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Only areas without an id list are checked, with strict and widened bounds: for MinX 10,
        /// MaxX 20, MinZ 0, MaxZ 8, X must lie in (10, 35) and Z in (-5, 13).
        /// </summary>
        private bool IsInReflectionBounds(Doodad dood)
        {
            foreach (var area in _reflectionsAreas)
            {
                if (area.DoodEditorIdsToDisplay == null &&
                    dood.Position.X < area.MaxX + 15 && dood.Position.X > area.MinX
                    && dood.Position.Z < area.MaxZ + 5 && dood.Position.Z > area.MinZ - 5)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Also disposes the vertex buffers of the areas taken from the level.
        /// </summary>
        public void Dispose()
        {
            if (_reflectionRenderTarget is {IsDisposed: false})
            {
                _reflectionRenderTarget.Dispose();
            }
            if (_reflectionsAreas != null)
            {
                foreach (ReflectionsArea area in _reflectionsAreas)
                {
                    area.Dispose();
                }
            }
        }
        
        void InitEffectParameters()
        {
            _viewParameter = _effect.Parameters["xView"];
            _reflectionViewParameter = _effect.Parameters["xReflectionView"];
            _projectionParameter = _effect.Parameters["xProjection"];
            _reflectionMapParameter = _effect.Parameters["xReflectionMap"];
            _worldParameter = _effect.Parameters["xWorld"];
            _mixReflectionAmountParameter = _effect.Parameters["xReflectionAmount"];
            _reflectionTechnique = _effect.Techniques["Reflections"];
        }

        /// <summary>
        /// 1 gives a quarter of the render resolution, 2 a half, and any other value full size; at
        /// 1920x1080, quality 1 yields a 480x270 target, with integer division dropping remainders.
        /// </summary>
        void SetReflectionsSettings(GraphicsDevice device, PresentationParameters pp, ContentManager content)
        {
            var div = 1;
            
            if (Settings.ReflectionsQuality == 1)
            {
                div = 4;
            }
            else if (Settings.ReflectionsQuality == 2)
            {
                div = 2;
            }
            else if (Settings.ReflectionsQuality > 2)
            {
                div = 1;
            }
            
            _reflectionRenderTarget = new RenderTarget2D(device,
                Settings.xRenderRes / div, Settings.yRenderRes / div, false, //mipmap false
                pp.BackBufferFormat, pp.DepthStencilFormat);

            _effect = LibraryOthers.LoadEffect("Reflections", content, device);

            _device = device;
        }

        /// <summary>
        /// The plane sits at the average height of the listed areas, or zero if none are listed.
        /// With normal (0,-1,0) and distance h the plane is -y + h = 0, that is y = h. clipSide
        /// negates all four components, so the plane stays the same but the side counted as
        /// positive is flipped.
        /// </summary>
        private Plane CreatePlane(bool clipSide)
        {
            {
                var reflectiveAreas = _reflectionsAreas.Where(r => Drawings.ReflectiveAreasToDrawList.Contains(r.Id)).ToList();
                float planeHeight = 0;
                if (reflectiveAreas.Any())
                {
                    planeHeight = reflectiveAreas.Average(a => a.Height);
                }

                _planeNormalDirection.Normalize();
                var surPlane = new Vector4(_planeNormalDirection,
                    planeHeight);

                if (clipSide)
                    surPlane *= -1;

                return new Plane(surPlane);
            }
        }

        private void StartDrawingReflectionMap()
        {
            // Clearing colour and depth keeps the previous frame's mirrored image from remaining.
            _device.SetRenderTarget(_reflectionRenderTarget);
            // managed to move the clear outside the level->draw call now...
            _device.Clear(ClearOptions.Target | ClearOptions.DepthBuffer, _backgroundColor, 1.0f, 0);
        }

        private void EndDrawingReflectionMap(Camera cam, Level lev)
        {
            // Release the render target
            _device.SetRenderTarget(null);
        }

        /// <summary>
        /// Must run after DrawReflectionMap has released the render target, because the same target
        /// is bound here as the texture the effect samples.
        /// </summary>
        public void DrawReflections(float time, Camera cam, Level lev)
        {
            _effect.CurrentTechnique = _reflectionTechnique;

            if (!_done)
            {
                _worldParameter.SetValue(Matrix.Identity);
                _done = true;
            }

            _viewParameter.SetValue(cam.ViewMatrix);
            _projectionParameter.SetValue(cam.ProjectionMatrix);

            _reflectionMapParameter.SetValue(_reflectionRenderTarget);

            // Each listed area uses its own reflection view and mix amount, set in
            // PrepareDoodadsPlayerToDraw, and is drawn as PolyCount triangles from its vertex
            // buffer.
            foreach (int reflectionAreaId in Drawings.ReflectiveAreasToDrawList)
            {
                var chosenArea =
                    _reflectionsAreas.FirstOrDefault(r =>
                        r.Id == reflectionAreaId);
                
                _reflectionViewParameter.SetValue(chosenArea.ReflectionViewMatrix);

                _mixReflectionAmountParameter.SetValue(chosenArea.ReflectionAmount);

                foreach (EffectPass pass in _effect.CurrentTechnique.Passes)
                {
                    _effect.CurrentTechnique.Passes[0].Apply();
                    // send vertices of transparent surface
                    _device.SetVertexBuffer(chosenArea.VertexBuffer);
                    _device.DrawPrimitives(PrimitiveType.TriangleList, 0, chosenArea.PolyCount);
                }
            }
        }

        /// <summary>
        /// A null list leaves the doodad subset, the area views and the player flag unchanged.
        /// </summary>
        public void PrepareDoodadsPlayerToDraw(List<int> doodIndexes, Camera cam, Vector3 playerPosition)
        {
            if (doodIndexes != null)
            {
                // Intersect also drops duplicates, so each index appears once.
                LevelDoodadsIndexesToDraw = _levelDoodadsIndexesReflections.Intersect(doodIndexes).ToList();
                bool isPlayerOnArea = false;
                foreach (int reflectionAreaId in Drawings.ReflectiveAreasToDrawList)
                {
                    var chosenArea =
                        _reflectionsAreas.FirstOrDefault(r =>
                            r.Id == reflectionAreaId);

                    if (chosenArea != null)
                    {
                        // The mirror height passed to the camera is 0.15 below the area's tile
                        // height; for example, a height of 2.0 passes 1.85.
                        chosenArea.ReflectionViewMatrix =
                            cam.GetReflectionViewMatrix(chosenArea.Height + -0.15f);
                    }
                }

                // Outside cut scenes IsPlayerOnArea keeps its last value. Inside, the player
                // counts if strictly within any area widened by 3 on MaxX and on both Z sides.
                if (_level.LevelKind == LevelKind.CutScene)
                {
                    foreach(var area in _reflectionsAreas)
                    {
                        if (playerPosition.X < area.MaxX + 3 && playerPosition.X > area.MinX
                                                               && playerPosition.Z < area.MaxZ + 3 && playerPosition.Z > area.MinZ - 3)
                        {
                            isPlayerOnArea = true;
                        }
                    }
                    IsPlayerOnArea = isPlayerOnArea;
                }
            }
        }

        /// <summary>
        /// The level's RenderShadowMap flag and the camera view are swapped only for this pass and
        /// restored at the end, so later drawing sees the normal view and the back buffer.
        /// </summary>
        public void DrawReflectionMap(GameTime gameTime, Player.Player player, RasterizerState rasterizerState, Effect effect)
        {
            _level.RenderShadowMap = true;
            float time = 0;
            var originalRasterizer = _device.RasterizerState;
            Technique technique = Technique.TexturedNoShading;
            StartDrawingReflectionMap();
            var clipPlane = CreatePlane(false);
            var originalView = _cam.ViewMatrix;
            _cam.ViewMatrix = _cam.ReflectionViewMatrix;
            Drawings.DrawDoodadsReflections(_level, _cam, time, technique, clipPlane, this);
            // Doodads were drawn with the device's original rasterizer; the passed state applies
            // only to the player and father dwarf.
            _device.RasterizerState = rasterizerState;
            
            if (IsPlayerOnArea)
            {
                Drawings.DrawPlayer(gameTime, _cam, time, player, _level, technique, null, effect);
            }
            
            if (CutSceneController.Instance.IsFatherDwarfVisible && CutSceneController.Instance.IsFatherDwarfActive)
            {
                var fathDwarf = CutSceneController.Instance.FatherDwarf;
                fathDwarf.Model.Render(_cam, fathDwarf.PlayerFacing, fathDwarf.Position, fathDwarf.Scale, fathDwarf.RotationQuaternion, fathDwarf.CustomRotation, Vector3.Zero, _level, time, technique, effect, null, false);
            }
            _device.RasterizerState = originalRasterizer;
            
            _cam.ViewMatrix = originalView;
            EndDrawingReflectionMap(_cam, _level);
            _level.RenderShadowMap = false;
        }
    }
}
