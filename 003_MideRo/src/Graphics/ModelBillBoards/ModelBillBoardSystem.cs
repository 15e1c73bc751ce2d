/*
 * Draws flat billboards for doodads listed in Drawings.DoodadsBillBoardsToDraw. Their
 * ModelBillBoardElement objects come from a pool that grows by one element for each doodad the
 * pool can't yet cover. PrepareBillBoards fills pool slots in order and collects the ones used
 * this run into _billBoardElementsBuffer. It then removes and disposes pool elements whose Id
 * appears in Drawings.DoodadsToDrawAll. UpdateBuffers refreshes the buffered elements, and Draw
 * renders the pool elements that are in that buffer and have a texture. Update does both steps in
 * one call. UpdateVertices and UpdateBuffers each skip their work while the other's flag is set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MideRo.Graphics.Abstract;
using MideRo.Logics;
using MideRo.Player;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using MideRo.World;

namespace MideRo.Graphics.ModelBillBoards
{
    public class ModelBillBoardSystem : IParticles2D, IDisposable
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
        /// <summary>
        /// Pool of elements, reused slot by slot and grown on demand.
        /// </summary>
        private readonly List<ModelBillBoardElement> _billBoardElements;
        private readonly Camera _camera;
        private readonly Effect _billboardEffect;
        private readonly GraphicsDevice _device;
        private readonly Level _level;
        /// <summary>
        /// Elements filled in the latest PrepareBillBoards run; Draw and UpdateBuffers act only on
        /// these.
        /// </summary>
        private List<ModelBillBoardElement> _billBoardElementsBuffer = new List<ModelBillBoardElement>();
        /// <summary>
        /// Set only around PrepareBillBoards in UpdateVertices; UpdateBuffers does nothing while it
        /// is true.
        /// </summary>
        private bool _isUpdatingVertices;
        /// <summary>
        /// Set only during the UpdateBuffers loop; UpdateVertices does nothing while it is true.
        /// </summary>
        private bool _isUpdatingBuffers;

        public const int BillboardVerticesCount = 4;
        private const int NoTriangles = 2;

        public string GetName()
        {
            // Returns the runtime type name.
            return GetType().Name;
        }

        public ModelBillBoardSystem(Level level, Camera camera, Effect effect, GraphicsDevice device)
        {
            _level = level;
            _camera = camera;
            _billboardEffect = effect;
            _device = device;

            _billBoardElements = new List<ModelBillBoardElement>();

            InitEffectParameters();
        }

        private void InitEffectParameters()
        {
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

        public void Dispose()
        {
            // Frees the vertex buffer of every element still in the pool.
            foreach (var bb in _billBoardElements)
            {
                bb.VertexBuffer.Dispose();
            }
        }

        public void Update(Player.Player player, GameTime gameTime, GameLogic gameLogic)
        {
            // Calls PrepareBillBoards directly, without setting _isUpdatingVertices, and then
            // refreshes the buffers.
            PrepareBillBoards(Drawings.DoodadsBillBoardsToDraw);
            UpdateBuffers(gameTime, gameLogic);
        }

        public void UpdateVertices(Player.Player player, GameTime gameTime, GameLogic gameLogic)
        {
            if (!_isUpdatingBuffers)
            {
                _isUpdatingVertices = true;
                PrepareBillBoards(Drawings.DoodadsBillBoardsToDraw);
                _isUpdatingVertices = false;
            }
        }

        public void UpdateBuffers(GameTime gameTime, GameLogic gameLogic)
        {
            if (!_isUpdatingVertices)
            {
                _isUpdatingBuffers = true;

                // Iterating a ToArray copy means a list change during the loop can't break the
                // enumeration.
                foreach (var bb in _billBoardElementsBuffer.ToArray())
                {
                    if (bb != null)
                    {
                        bb.UpdateBuffer();
                    }
                }

                _isUpdatingBuffers = false;
            }
        }

        /// <summary>
        /// The input is copied before use, so changes to the caller's list during this run don't
        /// affect it.
        /// </summary>
        private void PrepareBillBoards(List<int> doodBillsToUpdate)
        {
            //get all needed to draw soon doodads as list
            var elementsToUpdate = new List<int>(doodBillsToUpdate);
            _billBoardElementsBuffer.Clear();

            //prepare billboarding buffer structures
            var billBoardNotCreatedCount = _billBoardElements.Count;
            var actualBillboardIndex = 0;
            // Doodads without a billboard are skipped and use no slot.
            for (var i = 0; i < elementsToUpdate.Count; i++)
            {
                if (_level.Doodads[elementsToUpdate[i]].BillBoard != null)
                {
                    //this value == doodad index
                    if (billBoardNotCreatedCount > 0)
                    {
                        _billBoardElements[actualBillboardIndex].Update(_level.Doodads[elementsToUpdate[i]]);
                        _billBoardElementsBuffer.Add(_billBoardElements[actualBillboardIndex]);

                        billBoardNotCreatedCount--;
                        actualBillboardIndex++;
                    }
                    else
                    {
                        _billBoardElements.Add(new ModelBillBoardElement(_device, _level.Doodads[elementsToUpdate[i]]));
                        //it will be created and updated at next run
                    }
                }
            }

            //remove old billboards
            var diff = _billBoardElements.Select(s => s.Id).Intersect(Drawings.DoodadsToDrawAll).ToList();
            if (diff.Any())
            {
                foreach (var bb in _billBoardElements.Where(b => diff.Contains((b.Id))).ToList())
                {
                    _billBoardElements.Remove(bb);
                    bb.Dispose();
                }
            }
        }

        public void Draw(GameTime gameTime)
        {
            // A value of 0 or less turns billboard drawing off.
            if (Settings.IsBillBoardingEnabled > 0)
            {
                var first = false;

                _billboardEffect.CurrentTechnique = _billboardTechnique;
                foreach (var bb in _billBoardElements)
                {
                    // Only pool elements used this run that have a texture are drawn.
                    if (bb.Texture != null && _billBoardElementsBuffer.Contains(bb))
                    {
                        // Shared device state and camera and fog parameters are set once, before
                        // the first drawn billboard.
                        if (!first)
                        {
                            _device.BlendState = BlendState.AlphaBlend;
                            _device.DepthStencilState = DepthStencilState.Default;
                            _device.RasterizerState = RasterizerState.CullNone;
                            _device.SamplerStates[0] = SamplerState.LinearClamp;

                            _viewParameter.SetValue(_camera.ViewMatrix);
                            _projectionParameter.SetValue(_camera.ProjectionMatrix);
                            _cameraPositionParameter.SetValue(_camera.CameraPosition);
                            _allowedRotationDirectionParameter.SetValue(Vector3.Up);
                            _worldParameter.SetValue(Matrix.Identity);

                            _fogColorParameter.SetValue(_level.FogColor.Value);
                            _fogNearParameter.SetValue(_level.FogNear);
                            _fogFarParameter.SetValue(_level.FogFar);
                        }

                        // Scale and texture vary per billboard, so they are set on every draw.
                        _scaleParameter.SetValue(bb.Scale);
                        _billboardTextureParameter.SetValue(bb.Texture);

                        foreach (var bbPass in _billboardEffect.CurrentTechnique.Passes)
                        {
                            bbPass.Apply();
                            _device.SetVertexBuffer(bb.VertexBuffer);
                            _device.Indices = Settings.Instance.IndexBuffer;
                            _device.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, BillboardVerticesCount, 0, NoTriangles);
                        }

                        first = true;
                    }
                }

                // The blend state goes back to opaque only if something was drawn.
                if (first)
                {
                    _device.BlendState = BlendState.Opaque;
                }
            }
        }

        internal bool IsBillboardVisible(int index)
        {
            // An empty pool returns false at once; otherwise the result is true when any pooled
            // element's Id equals the index.
            if (_billBoardElements == null || !_billBoardElements.Any())
            {
                return false;
            }

            return _billBoardElements.Any(x => x.Id == index);
        }
    }
}
