/*
 * Plays a sequence of textures as an animation on a camera-facing billboard that turns only about
 * the up axis. ParticlesManager loads the frame lists once, creates particles through Add with a
 * per-kind scale and offset, advances them in Update and removes finished ones, then draws them in
 * Draw. Every particle made by Add plays once: it stops on its last frame, is flagged ToDelete,
 * and is dropped on the next Update. All particles share one effect, and Draw relies on the first
 * drawn particle to set up device and effect state for the rest.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System.Collections.Generic;
using System.IO;
using Microsoft.Xna.Framework.Content;
using MideRo.Logics;

namespace MideRo.Graphics
{
	public class Particles2D
	{
		private readonly VertexDeclaration _vertexDeclaration = VertexPositionTexture.VertexDeclaration;

		//EFFECT PARAMETERS
		private EffectParameter _worldParameter;
		/// <summary>
		/// These handles are looked up by name once in InitEffectParameters, so the names must
		/// match the effect's parameters.
		/// </summary>
		private EffectParameter _viewParameter;
		private EffectParameter _projectionParameter;
		private EffectParameter _cameraPositionParameter;
		private EffectParameter _allowedRotationDirectionParameter;
		private EffectParameter _scaleParameter;
		private EffectParameter _billboardTextureParameter;
		private EffectTechnique _billboardTechnique;

		/// <summary>
		/// The manager passes the same effect to every particle, so parameter values set by one
		/// particle stay for the next.
		/// </summary>
		private readonly Effect _billboardEffect;

		private readonly Camera _camera;
		private readonly GraphicsDevice _device;
		//A primitive container
		private readonly VertexPositionTexture[] _billboardVertices;
		/// <summary>
		/// Filled once in the constructor and disposed by ParticlesManager.Dispose.
		/// </summary>
		public VertexBuffer VertexBuffer { get; set; }
		/// <summary>
		/// Returns 0 when Textures is null.
		/// </summary>
		public int Framecount
		{
			get
			{
				return this.Textures == null ? 0 : this.Textures.Count;
			}
		}
		/// <summary>
		/// Index into Textures of the frame being shown.
		/// </summary>
		public int Frame { get; set; }
		/// <summary>
		/// Time gathered since the last frame change; the part beyond one frame period is carried
		/// over.
		/// </summary>
		public float TotalElapsed { get; set; }
		public bool Paused { get; set; }
		public float Depth { get; set; }
		public float Rotation { get; private set; }
		public Vector3 Position { get; private set; }
		public List<Texture2D> Textures { get; private set; }
		public float Scale { get; private set; }
		public float TimePerFrame { get; private set; }
		public ParticlesKind ParticlesKind { get; private set; }
		public const int BillboardVerticesCount = 4;
		/// <summary>
		/// True makes the animation stop at its last frame and flag itself for deletion instead of
		/// looping.
		/// </summary>
		private readonly bool _displayOnce;
		public Particles2D(ParticlesKind particlesKind, int framesPerSecond, Vector3 position, float scale,
		                   int rotation, List<Texture2D> textures, Effect bbEffect, Camera camera,
		                   GraphicsDevice device, bool displayOnce)
		{
			this.ParticlesKind = particlesKind;
			// At 30 frames per second each frame lasts about 0.0333 s.
			this.TimePerFrame = 1.0f / framesPerSecond;
			this.Position = position;
			this.Scale = scale;
			this.Rotation = rotation;
			this.Textures = textures;
			_billboardEffect = bbEffect;
			_camera = camera;
			_device = device;
			_displayOnce = displayOnce;
			InitEffectParameters();
			_billboardVertices = new VertexPositionTexture[4];
			// All four vertices sit at Position and differ only in texture coordinates.
			_billboardVertices[0] = new VertexPositionTexture(Position, Vector2.Zero);
			_billboardVertices[1] = new VertexPositionTexture(Position, Vector2.One);
			_billboardVertices[2] = new VertexPositionTexture(Position, Vector2.UnitX);
			_billboardVertices[3] = new VertexPositionTexture(Position, Vector2.UnitY);
			// The buffer is written once here and never updated, so the billboard keeps the
			// position it had at construction.
			VertexBuffer = new VertexBuffer(_device, _vertexDeclaration, BillboardVerticesCount, BufferUsage.WriteOnly);
			VertexBuffer.SetData(_billboardVertices);
		}
		void InitEffectParameters()
		{
			_worldParameter = _billboardEffect.Parameters["xWorld"];
			_viewParameter = _billboardEffect.Parameters["xView"];
			_projectionParameter = _billboardEffect.Parameters["xProjection"];
			_cameraPositionParameter = _billboardEffect.Parameters["xCamPos"];
			_allowedRotationDirectionParameter = _billboardEffect.Parameters["xAllowedRotDir"];
			_scaleParameter = _billboardEffect.Parameters["scale"];
			_billboardTextureParameter = _billboardEffect.Parameters["xBillboardTexture"];
			_billboardTechnique = _billboardEffect.Techniques["CylBillboard"];
		}
		/// <summary>
		/// At most one frame advances per call, however large elapsed is; the leftover time makes
		/// the next calls catch up. With a period of 0.0333 s, an elapsed of 0.05 s advances one
		/// frame and leaves 0.0167 s.
		/// </summary>
		public void UpdateFrame(float elapsed)
		{
			if (this.Paused)
				return;
			this.TotalElapsed += elapsed;
			// The comparison is strict, so time exactly equal to one period does not yet advance.
			if (this.TotalElapsed > TimePerFrame)
			{
				if (_displayOnce)
				{
					if (Frame < Framecount - 1)
						Frame++;
					else
						this.ToDelete = true;
				}
				else
				{
					this.Frame++;
					// Wraps to the start: with 23 frames, frame 22 moves to 0. With no textures,
					// the modulo by zero throws.
					this.Frame = this.Frame % Framecount;
				}
				this.TotalElapsed -= TimePerFrame;
			}
		}

		/// <summary>
		/// Set at the end of a play-once run; the manager skips drawing such particles and removes
		/// them.
		/// </summary>
		public bool ToDelete { get; set; }
		public bool IsPaused
		{
			get
			{
				return this.Paused;
			}
		}
		/// <summary>
		/// Leaves Paused and ToDelete as they are.
		/// </summary>
		public void Reset()
		{
			this.Frame = 0;
			this.TotalElapsed = 0.0f;
		}
		public void Stop() { this.Pause(); this.Reset(); }
		public void Play() { this.Paused = false; }
		public void Pause() { this.Paused = true; }
		/// <summary>
		/// Device and effect state is set only when done is false. The manager passes the previous
		/// return value, so only the first particle in a frame sets it up. The rest reuse it and
		/// change only the texture, scale and blend state. The manager sets opaque blending back
		/// once all are drawn.
		/// </summary>
		public bool Draw(bool done)
		{
			this._device.BlendState = BlendState.AlphaBlend;
			if (!done)
			{
				this._device.DepthStencilState = DepthStencilState.Default;
				this._device.RasterizerState = RasterizerState.CullNone;
				this._device.SamplerStates[0] = SamplerState.LinearClamp;
				this._billboardEffect.CurrentTechnique = _billboardTechnique;
				_worldParameter.SetValue(Matrix.Identity);
				_viewParameter.SetValue(_camera.ViewMatrix);
				_projectionParameter.SetValue(_camera.ProjectionMatrix);
				_cameraPositionParameter.SetValue(_camera.CameraPosition);
				_allowedRotationDirectionParameter.SetValue(new Vector3(0, 1, 0));
			}
			// Scale and frame texture change from particle to particle, so they are set on every
			// call.
			_scaleParameter.SetValue(Scale);
			_billboardTextureParameter.SetValue(Textures[Frame]);
			foreach (EffectPass pass in _billboardEffect.CurrentTechnique.Passes)
			{
				pass.Apply();
				_device.SetVertexBuffer(this.VertexBuffer);
				// Indices come from a shared buffer, which must describe the quad's two triangles
				// over the four vertices.
				_device.Indices = Settings.Instance.IndexBuffer;
				_device.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, BillboardVerticesCount, 0, 2);
			}
			// Always true, so every later particle in the same Draw pass skips the setup.
			return true;
		}
	}
	public class ParticlesManager : IDisposable
	{
		private readonly Effect _effect;
		private readonly Camera _camera;
		private readonly GraphicsDevice _graphicsDevice;
		public List<Particles2D> Particles { get; set; }
		/// <summary>
		/// Keyed by the integer value of the kind; diamond and life particles share one list
		/// instance.
		/// </summary>
		private readonly Dictionary<int, List<Texture2D>> _particlesDictionary;
		/// <summary>
		/// Loads 23 fire frames and 11 gnats frames, with the directory separator of the running
		/// platform in the asset names.
		/// </summary>
		public ParticlesManager(Effect effect, Camera camera, GraphicsDevice graphicsDevice, ContentManager content)
		{
			this._effect = effect;
			this._camera = camera;
			this._graphicsDevice = graphicsDevice;
			this.Particles = new List<Particles2D>();
			_particlesDictionary = new Dictionary<int, List<Texture2D>>();

			var list1 = new List<Texture2D>();
			int j;
			for (j = 1; j <= 23; j++)
			{
				list1.Add(content.Load<Texture2D>(string.Format("Interface{0}Particles{1}fire{2}fire (", Path.DirectorySeparatorChar, Path.DirectorySeparatorChar, Path.DirectorySeparatorChar) + j + ")"));
			}
			_particlesDictionary.Add((int)ParticlesKind.DiamondParticles, list1);
			_particlesDictionary.Add((int)ParticlesKind.LifeParticles, list1);

			var list2 = new List<Texture2D>();
			for (j = 1; j <= 11; j++)
			{
				list2.Add(content.Load<Texture2D>(string.Format("Interface{0}Particles{1}gnats{2}gnats (", Path.DirectorySeparatorChar, Path.DirectorySeparatorChar, Path.DirectorySeparatorChar) + j + ")"));
			}
			_particlesDictionary.Add((int)ParticlesKind.WaterSplash, list2);
		}
		public void Dispose()
		{
			// Only particles still in the list have their buffers disposed here.
			foreach (var particle in this.Particles)
			{
				particle.VertexBuffer.Dispose();
			}
		}

		/// <summary>
		/// Matches any particle within 0.3 on both X and Z, whatever its height; the kind argument
		/// is not compared. A particle at (1, 0, 1) matches a query at (1.2, 5, 0.9).
		/// </summary>
		public bool ContainsParticles(Vector3 position, ParticlesKind kind)
		{
			foreach (var particle2D in this.Particles)
			{
				if (Math.Abs(particle2D.Position.X - position.X) < 0.3f && Math.Abs(particle2D.Position.Z - position.Z) < 0.3f)
					return true;
			}
			return false;
		}

		public void Add(Vector3 position, ParticlesKind kind)
		{
			float scale = 1.0f;
			if (kind == ParticlesKind.DiamondParticles || kind == ParticlesKind.LifeParticles)
			{
				scale = 0.5f;
			}

			// Diamond and life particles keep the given position; water splash moves 0.5 along X
			// and 0.1 down, and any other kind moves 0.85 down.
			if (kind == ParticlesKind.DiamondParticles || kind == ParticlesKind.LifeParticles)
				position = new Vector3(position.X, position.Y, position.Z);
			else if (kind == ParticlesKind.WaterSplash)
				position = new Vector3(position.X + 0.5f, position.Y - 0.1f, position.Z);
			else
				position = new Vector3(position.X, position.Y - 0.85f, position.Z);
			// A kind with no texture list in the dictionary throws here. At 30 frames per second,
			// the 23 fire frames last about 0.77 s and the 11 gnats frames about 0.37 s before
			// deletion.
			this.Particles.Add(new Particles2D(kind, 30, position, scale, 0, this._particlesDictionary[(int)kind],
			                                   this._effect, this._camera, this._graphicsDevice,
			                                   true));
		}
		public void Update(GameTime gameTime)
		{
			float elapsed = (float)gameTime.ElapsedGameTime.TotalSeconds;
			// Finished particles are collected first because removing from the list inside its
			// foreach would throw.
			var toRemove = new List<Particles2D>();
			
			foreach (var particle in this.Particles)
			{
				particle.UpdateFrame(elapsed);
				if (particle.ToDelete)
					toRemove.Add(particle);
			}

			foreach (var particle in toRemove)
			{
				this.Particles.Remove(particle);
			}
		}
		public void Draw()
		{
			// Starting false makes the first drawn particle set up device and effect state.
			bool done = false;
			foreach(var particle in this.Particles)
			{
				if (!particle.ToDelete)
					done = particle.Draw(done);
			}
			// Opaque blending is restored only when at least one particle was drawn, since only
			// Particles2D.Draw switches to alpha blending.
			if (done)
				this._graphicsDevice.BlendState = BlendState.Opaque;
		}
		public ParticlesKind GetProperParticlesKind(Item item)
		{
			switch (item.ItemKind)
			{
				// Only ItemKind.life gives life particles. Every other kind gives diamond
				// particles.
				case ItemKind.life:
					return ParticlesKind.LifeParticles;
				default:
					return ParticlesKind.DiamondParticles;
			}
		}
	}
}
