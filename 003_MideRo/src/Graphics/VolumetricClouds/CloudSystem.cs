#region Using Statements
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
#endregion

namespace MideRo.Graphics.VolumetricClouds
{
    /// <summary>
    /// Holds one shared textured quad plus a per-instance matrix buffer, so every cloud billboard
    /// in the group can be drawn as an instance of that quad in a single batch.
    /// </summary>
    public class CloudSystem
    {
        // shader parameter bindings
        private EffectParameter _lightColorParameter;
        private EffectParameter _partTextureParameter;
        private EffectParameter _eyePositionParameter;
        private EffectParameter _vpParameter;
        private EffectParameter _worldParameter;

        /// <summary>
        /// Defines an explicit vertex declaration for the Cloudsystem instances.
        /// It describes all the transform matrices of the instances.
        /// </summary>
        protected static VertexDeclaration InstanceVertexDeclaration = new VertexDeclaration(
                new VertexElement[]
                {
                    new VertexElement(0,  VertexElementFormat.Vector4, VertexElementUsage.BlendWeight, 0),
                    new VertexElement(16, VertexElementFormat.Vector4, VertexElementUsage.BlendWeight, 1),
                    new VertexElement(32, VertexElementFormat.Vector4, VertexElementUsage.BlendWeight, 2),
                    new VertexElement(48, VertexElementFormat.Vector4, VertexElementUsage.BlendWeight, 3)
                });

        public Microsoft.Xna.Framework.Vector3 Position = Microsoft.Xna.Framework.Vector3.Zero;
        public Microsoft.Xna.Framework.Vector3 Scale = Microsoft.Xna.Framework.Vector3.One;
        public Quaternion Rotation = Quaternion.Identity;
        public Vector2 Size = Vector2.One * 0.5f;
        public Matrix World = Matrix.Identity;

        public Color Color = Color.White;

        /// <summary>
        /// Defines the vertexbuffer to use for the instancing.
        /// </summary>
        protected DynamicVertexBuffer InstanceVertexBuffer;

        private bool _done;

        /// <summary>
        /// The VertexBuffer of the 3D-Model.
        /// </summary>
        public VertexBuffer ModelVertexBuffer;
        public int VertCount;

        // ReSharper disable once InconsistentNaming
        public IndexBuffer IndexBuffer;

        /// <summary>
        /// Contains all the transform Matrices of the instanced VertexBuffer.
        /// When calling the CalcVertexBuffer function this dictionary gets translated to a VertexBuffer,
        /// so you do not have to fill a VertexBuffer yourself.
        /// </summary>
        public Dictionary<CloudElement, Matrix> InstanceTransformMatrices = new Dictionary<CloudElement, Matrix>();

        public Dictionary<int, CloudElement> Instances = new Dictionary<int, CloudElement>();

        // ReSharper disable once InconsistentNaming
        private readonly Texture2D _texture;

        /// <summary>
        /// The instanced-compatible Effect.
        /// </summary>
        public Effect Effect;

        private readonly GraphicsDevice _device;

        #region RasterizerState & BlendState

        private readonly RasterizerState _rasterizerStateSkybox = new RasterizerState { CullMode = CullMode.CullCounterClockwiseFace };

        public BlendState ThisBlendState = BlendState.NonPremultiplied;

        public DepthStencilState ThisDepthStencilState = DepthStencilState.Default;

        #endregion RasterizerState & BlendState

        public CloudSystem(Effect volumetricCloudEffect, Texture2D tex, GraphicsDevice device)
        {
            _device = device;
            _texture = tex;

            Effect = volumetricCloudEffect;
            InitEffectParameters();
            // The technique is picked by name, so the effect must define "BasicTextureH".
            Effect.CurrentTechnique = Effect.Techniques["BasicTextureH"];

            // Every corner sits at Vector3.Zero, so the four vertices differ only by texture
            // coordinate, and any spreading of the corners into a visible quad has to happen in
            // the effect.
            var verts = new List<VertexPositionTexture>();
            var ind = new List<int>();

            Vector2 texcoords = Vector2.Zero;

            // Two triangles, 0-1-2 and 2-3-0, share the diagonal from corner 0 to corner 2 and
            // together cover the quad.
            ind.Add(0); ind.Add(1); ind.Add(2);
            ind.Add(2); ind.Add(3); ind.Add(0);

            // Corners run (1,1), (0,1), (0,0), (1,0), so the index order above depends on this
            // order of texture coordinates.
            for (int i = 0; i < 4; i++)
            {
                switch (i)
                {
                    case 0:
                        texcoords = new Vector2(1, 1);
                        break;
                    case 1:
                        texcoords = new Vector2(0, 1);
                        break;
                    case 2:
                        texcoords = new Vector2(0, 0);
                        break;
                    case 3:
                        texcoords = new Vector2(1, 0);
                        break;
                }

                verts.Add(new VertexPositionTexture(Vector3.Zero, texcoords));
            }

            VertCount = verts.Count;

            ModelVertexBuffer = new VertexBuffer(device, typeof(VertexPositionTexture), VertCount, BufferUsage.WriteOnly);
            ModelVertexBuffer.SetData(verts.ToArray());

            // Only six indices are stored, but they are written as 32-bit values, so the buffer's
            // element size must stay ThirtyTwoBits to match the int array.
            IndexBuffer = new IndexBuffer(device, IndexElementSize.ThirtyTwoBits, ind.Count, BufferUsage.WriteOnly);
            IndexBuffer.SetData(ind.ToArray());
        }

        /// <summary>
        /// Parameters are looked up by name once here, so later updates avoid a string lookup on
        /// every frame.
        /// </summary>
        private void InitEffectParameters()
        {
            //initializing cache index
            _worldParameter = Effect.Parameters["World"];
            _lightColorParameter = Effect.Parameters["lightColor"];
            _partTextureParameter = Effect.Parameters["partTexture"];
            _eyePositionParameter = Effect.Parameters["EyePosition"];
            _vpParameter = Effect.Parameters["vp"];
        }

        public void Draw(GameTime gameTime, Camera camera)
        {

        }

        /// <summary>
        /// Compiles the VertexBuffer.
        /// This method must be called every time a model bloc is added or removed.
        /// The right time to call this method is after these operations.
        /// </summary>
        public void CalcVertexBuffer()
        {
            // The old buffer is released before it is replaced, so rebuilding after each add or
            // remove does not pile up GPU buffers.
            InstanceVertexBuffer?.Dispose();
            if (InstanceTransformMatrices.Count == 0)
            {
                InstanceVertexBuffer = null;
                return;
            }

            // Each instance takes 64 bytes, four Vector4 rows at offsets 0, 16, 32 and 48 (the
            // BlendWeight 0 to 3 elements), which is exactly one Matrix.
            InstanceVertexBuffer = new DynamicVertexBuffer(_device, InstanceVertexDeclaration,
                InstanceTransformMatrices.Count, BufferUsage.WriteOnly);

            // The order follows the dictionary's enumeration of Values, so the instance order is
            // not tied to any CloudElement key.
            InstanceVertexBuffer.SetData(InstanceTransformMatrices.Values.ToArray(), 0,
                InstanceTransformMatrices.Count, SetDataOptions.Discard);
        }

        public void Rotate(Vector3 axis, float angle)
        {
            // The axis is taken in the group's local frame and turned into world space by the
            // current rotation. With Rotation at identity, the axis is used unchanged.
            axis = Vector3.Transform(axis, Rotation);
            // The new turn is multiplied on the left of the old rotation. Normalizing keeps the
            // quaternion at unit length as repeated calls add rounding drift.
            Rotation = Quaternion.Normalize(Quaternion.CreateFromAxisAngle(axis, angle) * Rotation);
        }
    }
}
