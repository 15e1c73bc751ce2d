using System;
using System.Runtime.InteropServices;
using MideRo.Others;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Graphics.PackedVector;

namespace MideRo.Graphics.SmokeFireParticles
{
    /// <summary>
    /// One kind of smoke or fire, drawn by the game as a component. Each particle is a quad whose
    /// four vertices hold its start position, velocity, random values and birth time; the shader
    /// moves, turns, grows and fades it from those, so the CPU only adds particles and retires the
    /// ones older than Duration. Particles sit in a ring: active ones from _firstActive to
    /// _firstNew, ones not yet uploaded from _firstNew to _firstFree. Subclasses give the settings.
    /// </summary>
    public abstract class SmokeFireParticleSystem : DrawableGameComponent
    {
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct ParticleVertex : IVertexType
        {
            public Short2 Corner;
            public Vector3 Position;
            public Vector3 Velocity;
            public Color Random;
            public float Time;

            public static readonly VertexDeclaration Declaration = new VertexDeclaration(
                new VertexElement(0, VertexElementFormat.Short2, VertexElementUsage.Position, 0),
                new VertexElement(4, VertexElementFormat.Vector3, VertexElementUsage.Position, 1),
                new VertexElement(16, VertexElementFormat.Vector3, VertexElementUsage.Normal, 0),
                new VertexElement(28, VertexElementFormat.Color, VertexElementUsage.Color, 0),
                new VertexElement(32, VertexElementFormat.Single, VertexElementUsage.TextureCoordinate, 0));

            VertexDeclaration IVertexType.VertexDeclaration
            {
                get { return Declaration; }
            }
        }

        private const int VerticesPerParticle = 4;
        private static readonly Short2[] Corners = { new Short2(-1, -1), new Short2(1, -1), new Short2(1, 1), new Short2(-1, 1) };

        private readonly SmokeFireParticleSettings _settings = new SmokeFireParticleSettings();
        private readonly ContentManager _content;
        private readonly ParticleVertex[] _particles;
        private readonly Random _random = new Random();
        private Effect _effect;
        private EffectParameter _viewParameter;
        private EffectParameter _projectionParameter;
        private EffectParameter _viewportScaleParameter;
        private EffectParameter _timeParameter;
        private DynamicVertexBuffer _vertexBuffer;
        private IndexBuffer _indexBuffer;
        private int _firstActive;
        private int _firstNew;
        private int _firstFree;
        /// <summary>
        /// Seconds since the system was last empty; restarted then, so it never grows large enough
        /// to lose float precision.
        /// </summary>
        private float _currentTime;

        protected SmokeFireParticleSystem(Game game, ContentManager content)
            : base(game)
        {
            _content = content;
            InitializeSettings(_settings);
            _particles = new ParticleVertex[_settings.MaxParticles * VerticesPerParticle];
            for (int i = 0; i < _particles.Length; i++)
            {
                _particles[i].Corner = Corners[i % VerticesPerParticle];
            }
        }

        protected abstract void InitializeSettings(SmokeFireParticleSettings settings);

        protected override void LoadContent()
        {
            // Each system sets its own constants, so it draws with its own copy of the effect.
            _effect = LibraryOthers.LoadEffect("SmokeFireParticleEffect", _content, GraphicsDevice).Clone();
            EffectParameterCollection parameters = _effect.Parameters;
            _viewParameter = parameters["View"];
            _projectionParameter = parameters["Projection"];
            _viewportScaleParameter = parameters["ViewportScale"];
            _timeParameter = parameters["CurrentTime"];
            parameters["Duration"].SetValue((float)_settings.Duration.TotalSeconds);
            parameters["DurationRandomness"].SetValue(_settings.DurationRandomness);
            parameters["Gravity"].SetValue(_settings.Gravity);
            parameters["EndVelocity"].SetValue(_settings.EndVelocity);
            parameters["MinColor"].SetValue(_settings.MinColor.ToVector4());
            parameters["MaxColor"].SetValue(_settings.MaxColor.ToVector4());
            parameters["RotateSpeed"].SetValue(new Vector2(_settings.MinRotateSpeed, _settings.MaxRotateSpeed));
            parameters["StartSize"].SetValue(new Vector2(_settings.MinStartSize, _settings.MaxStartSize));
            parameters["EndSize"].SetValue(new Vector2(_settings.MinEndSize, _settings.MaxEndSize));
            parameters["Texture"].SetValue(_content.Load<Texture2D>(_settings.TextureName));
            _effect.CurrentTechnique = _effect.Techniques["Particles"];

            _vertexBuffer = new DynamicVertexBuffer(GraphicsDevice, ParticleVertex.Declaration, _particles.Length, BufferUsage.WriteOnly);
            var indices = new ushort[_settings.MaxParticles * 6];
            for (int i = 0; i < _settings.MaxParticles; i++)
            {
                int vertex = i * VerticesPerParticle;
                indices[i * 6 + 0] = (ushort)vertex;
                indices[i * 6 + 1] = (ushort)(vertex + 1);
                indices[i * 6 + 2] = (ushort)(vertex + 2);
                indices[i * 6 + 3] = (ushort)vertex;
                indices[i * 6 + 4] = (ushort)(vertex + 2);
                indices[i * 6 + 5] = (ushort)(vertex + 3);
            }
            _indexBuffer = new IndexBuffer(GraphicsDevice, IndexElementSize.SixteenBits, indices.Length, BufferUsage.WriteOnly);
            _indexBuffer.SetData(indices);
        }

        public override void Update(GameTime gameTime)
        {
            _currentTime += (float)gameTime.ElapsedGameTime.TotalSeconds;

            // Particles are born in order, so the oldest are at the front of the active range.
            float duration = (float)_settings.Duration.TotalSeconds;
            while (_firstActive != _firstNew && _currentTime - _particles[_firstActive * VerticesPerParticle].Time >= duration)
            {
                _firstActive = (_firstActive + 1) % _settings.MaxParticles;
            }

            if (_firstActive == _firstFree)
            {
                _currentTime = 0;
            }
        }

        public override void Draw(GameTime gameTime)
        {
            if (_firstNew != _firstFree)
            {
                UploadParticles(_firstNew, _firstFree);
                _firstNew = _firstFree;
            }

            if (_firstActive == _firstFree)
            {
                return;
            }

            GraphicsDevice.BlendState = _settings.BlendState;
            // Particles are tested against the scene's depth but do not hide each other.
            GraphicsDevice.DepthStencilState = DepthStencilState.DepthRead;
            // Sizes are in world units; this turns them into screen space for the viewport's shape.
            _viewportScaleParameter.SetValue(new Vector2(0.5f / GraphicsDevice.Viewport.AspectRatio, -0.5f));
            _timeParameter.SetValue(_currentTime);
            GraphicsDevice.SetVertexBuffer(_vertexBuffer);
            GraphicsDevice.Indices = _indexBuffer;

            foreach (EffectPass pass in _effect.CurrentTechnique.Passes)
            {
                pass.Apply();
                if (_firstActive < _firstFree)
                {
                    DrawParticles(_firstActive, _firstFree);
                }
                else
                {
                    // The active range wraps past the end of the ring: two draws.
                    DrawParticles(_firstActive, _settings.MaxParticles);
                    DrawParticles(0, _firstFree);
                }
            }

            GraphicsDevice.DepthStencilState = DepthStencilState.Default;
        }

        /// <summary>
        /// Adds one particle at position, moving with the given velocity (scaled by
        /// EmitterVelocitySensitivity) plus a random spread. It is dropped while the ring is full.
        /// </summary>
        public void AddParticle(Vector3 position, Vector3 velocity)
        {
            int nextFree = (_firstFree + 1) % _settings.MaxParticles;
            if (nextFree == _firstActive)
            {
                return;
            }

            velocity *= _settings.EmitterVelocitySensitivity;
            float horizontalVelocity = MathHelper.Lerp(_settings.MinHorizontalVelocity, _settings.MaxHorizontalVelocity, (float)_random.NextDouble());
            double horizontalAngle = _random.NextDouble() * MathHelper.TwoPi;
            velocity.X += horizontalVelocity * (float)Math.Cos(horizontalAngle);
            velocity.Z += horizontalVelocity * (float)Math.Sin(horizontalAngle);
            velocity.Y += MathHelper.Lerp(_settings.MinVerticalVelocity, _settings.MaxVerticalVelocity, (float)_random.NextDouble());

            // Random values the shader uses to pick duration, colour, rotation and size.
            var randomValues = new Color((byte)_random.Next(256), (byte)_random.Next(256), (byte)_random.Next(256), (byte)_random.Next(256));
            for (int i = 0; i < VerticesPerParticle; i++)
            {
                int vertex = _firstFree * VerticesPerParticle + i;
                _particles[vertex].Position = position;
                _particles[vertex].Velocity = velocity;
                _particles[vertex].Random = randomValues;
                _particles[vertex].Time = _currentTime;
            }

            _firstFree = nextFree;
        }

        public void SetCamera(Matrix view, Matrix projection)
        {
            _viewParameter.SetValue(view);
            _projectionParameter.SetValue(projection);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Otherwise the game would go on updating and drawing a disposed system.
                Game.Components.Remove(this);
                _vertexBuffer?.Dispose();
                _indexBuffer?.Dispose();
                _effect?.Dispose();
            }
            base.Dispose(disposing);
        }

        private void UploadParticles(int first, int end)
        {
            if (first < end)
            {
                UploadRange(first, end);
            }
            else
            {
                UploadRange(first, _settings.MaxParticles);
                UploadRange(0, end);
            }
        }

        private void UploadRange(int first, int end)
        {
            if (end > first)
            {
                int stride = ParticleVertex.Declaration.VertexStride;
                _vertexBuffer.SetData(first * VerticesPerParticle * stride, _particles, first * VerticesPerParticle,
                    (end - first) * VerticesPerParticle, stride, SetDataOptions.NoOverwrite);
            }
        }

        private void DrawParticles(int first, int end)
        {
            if (end > first)
            {
                GraphicsDevice.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, first * 6, (end - first) * 2);
            }
        }
    }
}
