/*
 * Runs every falling leaf in a level. The constructor builds the leaves once, for each doodad
 * whose model name maps to a LeafTreeMapping. Per-frame work then uses arrays that
 * PostUpdateNonSync copies from working lists. That copy must run before Update,
 * InvokeLeavesFalling or Draw can see any leaves, because _leafElements is null until then. Leaves
 * can be advanced in one call with Update, or in two steps: UpdateVertices picks the leaves and
 * sets a flag, then UpdateBuffers moves them and clears it. Draw renders the visible leaves as
 * billboards and picks each texture by kind and frame.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MideRo.Graphics.Abstract;
using MideRo.Logics;
using MideRo.Player;
using MideRo.World;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using MideRo.Graphics.LeavesOnGround;
using MideRo.Others;
using MideRo.Screens.Manager;

namespace MideRo.Graphics.Leaf
{
    public class LeafSystem : IDisposable, IParticles2D
    {
        private EffectParameter _worldParameter;
        private EffectParameter _viewParameter;
        private EffectParameter _projectionParameter;
        private EffectParameter _cameraPositionParameter;
        private EffectParameter _allowedRotationDirectionParameter;
        private EffectParameter _scaleParameter;
        private EffectParameter _billboardTextureParameter;
        private EffectParameter _fogColorParameter;
        private EffectParameter _fogNearParameter;
        private EffectParameter _fogFarParameter;
        private EffectTechnique _billboardTechnique;

        private LeavesOnGroundSystem _leavesOnGroundSystem; //for copying leaves from tree to the ground
        /// <summary>
        /// Array copy of _leafElementsTemp, made by PostUpdateNonSync; null before the first copy.
        /// </summary>
        private LeafElement[] _leafElements;
        /// <summary>
        /// Master leaf list, built once in the constructor and never rebuilt here.
        /// </summary>
        private readonly List<LeafElement> _leafElementsTemp;
        private readonly Camera _camera;
        private readonly Effect _billboardEffect;
        private readonly GraphicsDevice _device;
        private readonly List<Texture2D> _greenLeafTextures;
        private readonly List<Texture2D> _yellowLeafTextures;
        private readonly List<Texture2D> _brownLeafTextures;
        private readonly Random _random;
        /// <summary>
        /// Array copy of _leavesToDrawTemp that Draw iterates; refreshed only by PostUpdateNonSync.
        /// </summary>
        private LeafElement[] _leavesToDraw;
        /// <summary>
        /// Refilled by both Update and UpdateVertices with the active leaves of doodads listed in
        /// GameLogic.DoodIndexes.
        /// </summary>
        private readonly List<LeafElement> _leavesToDrawTemp;
        private readonly float _minimalLevelY;
        private Level _level;
        /// <summary>
        /// Set by UpdateVertices and cleared by UpdateBuffers, so the two alternate; UpdateVertices
        /// does nothing while a pass is still pending.
        /// </summary>
        private bool _waitingForBufferUpdate;
        private const int NoTriangles = 2;
        private const int BillboardVerticesCount = 4;


        public string GetName()
        {
            // Returns the runtime type name, so a subclass would report its own name.
            return GetType().Name;
        }

        public LeafSystem(Level level, Camera camera, LeavesOnGroundSystem leavesOnGroundSystem, List<Texture2D> greenLeafTextures, List<Texture2D> yellowLeafTextures, List<Texture2D> brownLeafTextures, Effect bbEffect, GraphicsDevice device)
        {
            _level = level;
            _camera = camera;
            _billboardEffect = bbEffect;
            _device = device;
            _greenLeafTextures = greenLeafTextures;
            _yellowLeafTextures = yellowLeafTextures;
            _brownLeafTextures = brownLeafTextures;
            _leavesOnGroundSystem = leavesOnGroundSystem;
            // One Random serves leaf placement here and is handed to every LeafElement.
            _random = new Random();
            _leavesToDrawTemp = new List<LeafElement>();

            _minimalLevelY = level.MinimalLevelY; //for leaves offset
            // Leaves built here reach Update and Draw only after PostUpdateNonSync copies them
            // into _leafElements.
            _leafElementsTemp = PrepareLeaves(level);
            InitEffectParameters();
        }

        public void Dispose()
        {
            // Stops each leaf and disposes its buffer; a leaf held in both arrays is visited
            // twice.
            if (_leafElements != null)
            {
                foreach (var le in _leafElements)
                {
                    le.IsActive = false;
                    le.VertexBuffer.Dispose();
                }
            }

            if (_leavesToDraw != null)
            {
                foreach (var le in _leavesToDraw)
                {
                    le.IsActive = false;
                    le.VertexBuffer.Dispose();
                }
            }
        }

        private void InitEffectParameters()
        {
            // Parameters and the technique are looked up by name once; Draw reuses these handles.
            _worldParameter = _billboardEffect.Parameters["xWorld"];
            _viewParameter = _billboardEffect.Parameters["xView"];
            _projectionParameter = _billboardEffect.Parameters["xProjection"];
            _cameraPositionParameter = _billboardEffect.Parameters["xCamPos"];
            _allowedRotationDirectionParameter = _billboardEffect.Parameters["xAllowedRotDir"];
            _scaleParameter = _billboardEffect.Parameters["scale"];
            _billboardTextureParameter = _billboardEffect.Parameters["xBillboardTexture"];
            _fogColorParameter = _billboardEffect.Parameters["FogColor"];
            _fogNearParameter = _billboardEffect.Parameters["FogNear"];
            _fogFarParameter = _billboardEffect.Parameters["FogFar"];

            _billboardTechnique = _billboardEffect.Techniques["CylBillboard"];
        }

        private List<LeafElement> PrepareLeaves(Level level)
        {
            var elements = new List<LeafElement>();
            // Replaces any earlier list; it ends up holding the index of each doodad that got
            // leaves.
            level.DoodadsWithLeaves = new List<int>();

            foreach (var doodad in level.Doodads)
            {
                // Doodads with no mapping get no leaves and are not listed.
                var mapping = doodad.ModelName.GetLeafTreeMapping(RenderingGameScreen.LeafTreeMappingsRepository);

                if (mapping != null)
                {
                    foreach (var element in PrepareLeavesForTree(doodad, mapping))
                    {
                        elements.Add(element);
                    }

                    level.DoodadsWithLeaves.Add(doodad.Index);
                }
            }

            return elements;
        }

        private List<LeafElement> PrepareLeavesForTree(Doodad doodad, LeafTreeMapping mapping)
        {
            var elements = new List<LeafElement>();
            // Next(Max) gives 0 to Max - 1, and the inclusive loop adds one more. Example: Max 10
            // yields 1 to 10 leaves; Max 0 still yields one leaf.
            var leavesCount = _random.Next(Settings.MaxLeavesPerTree);

            for (int leafI = 0; leafI <= leavesCount; leafI++)
            {
                var position = new Vector3(doodad.Position.X, doodad.Position.Y, doodad.Position.Z);
                // Y is set absolutely from mapping height times scale, not offset from the
                // doodad's Y. Example: height 4 at scale 1.5 gives 6, minus 0.02 to 0.98.
                position.Y = mapping.LeavesAtNormalScaleY*doodad.Scale - _random.Next(1, 50)/50f;
                // Next(-100, 100) yields -100 to 99, so X and Z shift by -1.00 to 0.99.
                position.X = position.X + _random.Next(-100, 100)/100f;
                position.Z = position.Z + _random.Next(-100, 100)/100f;
                var element = new LeafElement(position, _device, mapping.Kind, GetMaxFrames(mapping.Kind, _greenLeafTextures, _yellowLeafTextures, _brownLeafTextures), doodad.Index, _random, _minimalLevelY, _leavesOnGroundSystem);
                elements.Add(element);
            }

            doodad.HasLeaves = true;
            return elements;
        }

        private int GetMaxFrames(LeafKinds kind, List<Texture2D> greenLeafTextures, List<Texture2D> yellowLeafTextures, List<Texture2D> brownLeafTextures)
        {
            // The frame count is the size of the texture list for the kind; any other kind gets 0.
            switch (kind)
            {
                case LeafKinds.Brown:
                    return brownLeafTextures.Count;

                case LeafKinds.Green:
                    return greenLeafTextures.Count;

                case LeafKinds.Yellow:
                    return yellowLeafTextures.Count;
            }

            return 0;
        }

        public void Update(Player.Player player, GameTime gameTime, GameLogic _gameLogic)
        {
            // Frame time in seconds; it drives both fall distance and frame timing in LeafElement.
            var amount = (float) gameTime.ElapsedGameTime.TotalSeconds;

            // _leafElements is read with no null check, so PostUpdateNonSync must already have
            // run.
            if (_gameLogic != null && _leafElements.Any())
            {
                _leavesToDrawTemp.Clear();
                var iter = 0;

                foreach (var le in _leafElements)
                {
                    // Active leaves of listed doodads are queued, moved and tested for visibility.
                    // Inactive leaves get a chance to restart. Active leaves of unlisted doodads
                    // are left untouched.
                    if (le.IsActive && _gameLogic.DoodIndexes.Contains(le.DoodadIndex))
                    {
                        _leavesToDrawTemp.Add(le);
                        le.Update(amount, _device);
                        le.UpdateIsVisible(_camera, _level);
                    }
                    else if (!le.IsActive)
                    {
                        le.ProcessInactivity(_random);
                    }

                    iter++;
                }
            }
        }

        public void UpdateVertices(Player.Player player, GameTime gameTime, GameLogic _gameLogic)
        {
            // Unlike Update, this walks the master list and only selects or restarts leaves;
            // movement waits for UpdateBuffers.
            if (!_waitingForBufferUpdate && _gameLogic != null && _leafElementsTemp.Any())
            {
                _leavesToDrawTemp.Clear();

                foreach (var le in _leafElementsTemp)
                {
                    if (le.IsActive && _gameLogic.DoodIndexes.Contains(le.DoodadIndex))
                    {
                        _leavesToDrawTemp.Add(le);
                    }
                    else if (!le.IsActive)
                    {
                        le.ProcessInactivity(_random);
                    }
                }

                _waitingForBufferUpdate = true;
            }
        }

        public void UpdateBuffers(GameTime gameTime, GameLogic _gameLogic)
        {
            // Runs only after UpdateVertices set the flag. It moves active leaves of listed
            // doodads, then clears the flag so the next selection pass can run.
            if (_leafElements != null && _waitingForBufferUpdate)
            {
                var amount = (float) gameTime.ElapsedGameTime.TotalSeconds;

                foreach (var le in _leafElements)
                {
                    if (le.IsActive && _gameLogic.DoodIndexes.Contains(le.DoodadIndex))
                    {
                        le.Update(amount, _device);
                        le.UpdateIsVisible(_camera, _level);
                    }
                }

                _waitingForBufferUpdate = false;
            }
        }

        public void Draw(GameTime gameTime)
        {
            // A setting of 0 or less turns leaf drawing off entirely.
            if (Settings.MaxLeavesPerTree > 0)
            {
                var first = false;

                if (_leavesToDraw != null)
                {
                    foreach (var le in _leavesToDraw)
                    {
                        if (le != null && le.IsVisible)
                        {
                            _billboardEffect.CurrentTechnique = _billboardTechnique;

                            // Device state and shared effect parameters are set once, before the
                            // first visible leaf; if no leaf is visible, nothing is changed.
                            if (!first)
                            {
                                _device.BlendState = BlendState.AlphaBlend;
                                _device.DepthStencilState = DepthStencilState.Default;
                                _device.RasterizerState = RasterizerState.CullNone;
                                _device.SamplerStates[0] = SamplerState.LinearClamp;

                                _worldParameter.SetValue(Matrix.Identity);
                                _viewParameter.SetValue(_camera.ViewMatrix);
                                _projectionParameter.SetValue(_camera.ProjectionMatrix);
                                _cameraPositionParameter.SetValue(_camera.CameraPosition);
                                _allowedRotationDirectionParameter.SetValue(Vector3.Up);
                                _scaleParameter.SetValue(0.3f);
                                _fogColorParameter.SetValue(_level.FogColor.Value);
                                _fogNearParameter.SetValue(_level.FogNear);
                                _fogFarParameter.SetValue(_level.FogFar);
                            }

                            switch (le.Kind)
                            {
                                case LeafKinds.Green:
                                    _billboardTextureParameter.SetValue(_greenLeafTextures[le.CurrentFrame]);
                                    break;

                                case LeafKinds.Brown:
                                    _billboardTextureParameter.SetValue(_brownLeafTextures[le.CurrentFrame]);
                                    break;

                                // Any kind other than Green or Brown draws from the yellow
                                // textures.
                                default:
                                    _billboardTextureParameter.SetValue(_yellowLeafTextures[le.CurrentFrame]);
                                    break;
                            }

                            foreach (var bbPass in _billboardEffect.CurrentTechnique.Passes)
                            {
                                bbPass.Apply();
                                _device.SetVertexBuffer(le.VertexBuffer);
                                _device.Indices = Settings.Instance.IndexBuffer;
                                // Four vertices and two triangles, using the index buffer shared
                                // through Settings.Instance.
                                _device.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, 4, 0, 2);
                            }

                            first = true;
                        }
                    }

                    // The blend state goes back to opaque only if at least one leaf was drawn.
                    if (first)
                    {
                        _device.BlendState = BlendState.Opaque;
                    }
                }
            }
        }

        /// <summary>
        /// Stops the leaves of doodad i and frees their buffers; LeafElement.Update rebuilds a
        /// buffer if such a leaf runs again.
        /// </summary>
        public void RemoveOldLeavesBuffers(int i)
        {
            if (_leafElements != null)
            {
                foreach (var le in _leafElements)
                {
                    if (le.DoodadIndex == i)
                    {
                        le.IsActive = false;
                        le.VertexBuffer.Dispose();
                    }
                }
            }
        }

        public void InvokeLeavesFalling(Doodad dood)
        {
            // Restarts every leaf of the doodad from its spawn point, whether or not it was still
            // falling.
            foreach (var le in _leafElements.Where(le => le.DoodadIndex == dood.Index))
            {
                le.MakeActive(_random);
            }
        }

        internal void PostUpdateNonSync()
        {
            // Fresh arrays hold the same leaf objects, so later Clear and Add calls on the lists
            // don't change what Draw and Update iterate.
            if (_leavesToDrawTemp != null)
            {
                _leavesToDraw = new LeafElement[_leavesToDrawTemp.Count()];
                _leavesToDrawTemp.CopyTo(_leavesToDraw);
            }

            if (_leafElementsTemp != null)
            {
                _leafElements = new LeafElement[_leafElementsTemp.Count];
                _leafElementsTemp.CopyTo(_leafElements);
            }
        }
    }
}
