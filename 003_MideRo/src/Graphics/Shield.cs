/*
 * Draws a small model that circles the player, bobs up and down, spins, and can fade out over a
 * timed window. Each frame, Update moves it along a circle around the player's position and
 * between two heights. Update then rebuilds WorldMatrix through UpdateWorldMatrix and lowers
 * Transparency as TransparencyEndTime approaches, hiding the model once that time passes.
 * DrawModel pushes that matrix into every effect of the model, along with camera or sun-light
 * matrices, fog, lighting, texture and clip-plane values, before drawing each mesh.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using MideRo.Logics;
using MideRo.Player;
using MideRo.World;

namespace MideRo.Graphics
{
	public class Shield : ModelBase.BasicModel
	{
        public Matrix WorldMatrix { get; set; }
        public DateTime TransparencyEndTime { get; set; }
	    public const int TransparencyTimeMilisecs = 2000;
        public float Transparency { get; set; }
		public bool IsVisible { get; set; }

	    /// <summary>
	    /// Built once from the constructor's Scale of 0.035, so changing Scale later does not
	    /// affect WorldMatrix.
	    /// </summary>
	    private readonly Matrix _scaleMatrix;
	    /// <summary>
	    /// Orbit angle in degrees; Update converts it to radians for the cosine and sine.
	    /// </summary>
	    private float _rotationAroundPlayer;
	    private float _maxY;
	    private float _minY;
	    private bool _bounceDown;
	    private float _rotationRadius = 0.5f;
	    private const float _bounceSpeed = 0.0002f;
	    private const float _rotationAroundSpeed = 60;
	    private const bool _blinkRed = false;

	    public Shield(ModelBase.BasicModel model)
		{
			Model = model.Model;
			Textures = model.Textures;

            Scale = 0.035f;
            Transparency = 1.0f;
			_rotationAroundPlayer = 0;
			_scaleMatrix = Matrix.CreateScale(Scale, Scale, Scale);
        }

		public void DrawModel(Camera cam, Level lev, float ambientPower, 
			Technique technique, Plane? plane)
		{
			// Both counters run across all meshes, so the n-th effect overall uses parameter list
			// n and texture slot n.
			int texturesCounter = 0;

			int techniqueNum = 0; // meshes may use more than one technique
			foreach (var mesh in Model.Meshes)
			{
				foreach (var currentEffect in mesh.Effects)
				{
					currentEffect.CurrentTechnique = EffectTechniques[techniqueNum][technique];

                    // With shadows off, the camera matrices are used. With shadows on, the sun
                    // light's view and projection replace them whenever the level's
                    // RenderShadowMap is false.
                    if (Settings.ShadowsQuality <= 0)
					{
						ViewParameterList[techniqueNum].SetValue(cam.ViewMatrix);
						ProjectionParameterList[techniqueNum].SetValue(cam.ProjectionMatrix);
					}
					else
					{
						if (lev.RenderShadowMap)
						{
							ViewParameterList[techniqueNum].SetValue(cam.ViewMatrix);
							ProjectionParameterList[techniqueNum].SetValue(cam.ProjectionMatrix);
						}
						else
						{
							ViewParameterList[techniqueNum].SetValue(lev.SunLight.LightsView);
							ProjectionParameterList[techniqueNum].SetValue(lev.SunLight.LightsProjection);
						}
					}

					WorldParameterList[techniqueNum].SetValue(ModelTransforms[mesh.ParentBone.Index] * WorldMatrix);
                    ForceRedParameterList[techniqueNum].SetValue(false);

                    FogColorParameterList[techniqueNum].SetValue(lev.FogColor.Value);
					FogNearParameterList[techniqueNum].SetValue(lev.FogNear);
					FogFarParameterList[techniqueNum].SetValue(lev.FogFar);

                    TransparencyParameterList[techniqueNum].SetValue(Transparency);

                    var currentTexturesCounter = texturesCounter++;

					// Texture and world-view-projection are skipped while RenderWithNoTextures is
					// set, though the texture slot counter still advances.
					if (!PersistedBetweenLevels.RenderWithNoTextures)
					{
						TextureParameterList[techniqueNum]
							.SetValue(Textures[currentTexturesCounter].Diffuse);

						WorldViewProjectionParameterList[techniqueNum]
							.SetValue(ModelTransforms[mesh.ParentBone.Index] * WorldMatrix *
							          cam.ViewMatrix * cam.ProjectionMatrix);
				    }
					EyeVectorParameterList[techniqueNum].SetValue(cam.CameraPositionVector4);

                    if (Settings.MainShaderTechUsed == Technique.TexturedShadowed ||
                        Settings.MainShaderTechUsed == Technique.TexturedShadowedBM_30)
					{
						LightsWorldViewProjectionParameterList[techniqueNum]
							.SetValue(lev.SunLight.LightsViewProjection);

						// The shadow map is bound only when a shadowed technique is in use and the
						// level's RenderShadowMap is true.
						if (lev.RenderShadowMap)
						{
							ShadowMapParameterList[techniqueNum].SetValue(lev.ShadowMapTexture2D);
						}
					}

					if (Settings.ArePhoneLightsEnabled || !Settings.IsPhone)
                    lev.LightManager.SetEffectParameters(currentEffect);
					
					LightDirectionParameterList[techniqueNum].SetValue(lev.SunLight.Direction);

					if (plane != null)
					{
						// The plane is passed as (normal, -D); for example, normal (0,1,0) with D
						// = -2 becomes (0,1,0,2).
						ClipPlane0ParameterList[techniqueNum]
							.SetValue(new Vector4(plane.Value.Normal, -plane.Value.D));
						ClippingParameterList[techniqueNum].SetValue(true);
					}
					else
					{
						ClippingParameterList[techniqueNum].SetValue(false);
					}

					techniqueNum++;
				}

				// Drawn only after every effect of this mesh has its parameters set.
				mesh.Draw();
			}
		}

        public void UpdateWorldMatrix()
		{
            // Row-vector order applies scale first, then rotations about X, Y and Z, then
            // translation to Position. The quaternion term is the identity and changes nothing.
            WorldMatrix =
                _scaleMatrix *
                Matrix.CreateRotationX(Rotation.X) *
                Matrix.CreateRotationY(Rotation.Y) *
                Matrix.CreateRotationZ(Rotation.Z) *
                Matrix.CreateFromQuaternion(Quaternion.Identity) *
                Matrix.CreateTranslation(Position);
		}

		public void Update(GameTime gameTime, Vector3 playerPosition, PlayerFacing playerFacing)
		{
			// The bobbing band runs from 0.3 to 0.7 units above the player's Y; for example,
			// player Y 1.0 gives 1.3 to 1.7.
			_maxY = playerPosition.Y + 0.5f + 0.2f;
			_minY = playerPosition.Y + 0.5f - 0.2f;

			var deltaTime = (float)gameTime.ElapsedGameTime.TotalSeconds;

			// The orbit radius is 0.5 when the player faces ahead or back, and 0.75 otherwise.
			if (playerFacing == PlayerFacing.Ahead || playerFacing == PlayerFacing.Back)
				_rotationRadius = 0.5f;
			else
				_rotationRadius = 0.75f;

			// 60 degrees per second gives a full circle every 6 seconds, which at 60 fps is about
			// 1 degree per frame.
			_rotationAroundPlayer += deltaTime * _rotationAroundSpeed;

			Position.X = (float) (playerPosition.X + _rotationRadius * Math.Cos(_rotationAroundPlayer * Math.PI / 180));
			Position.Z = (float) (playerPosition.Z + _rotationRadius * Math.Sin(_rotationAroundPlayer * Math.PI / 180));

			// Spin about Y grows by one radian per second of game time.
			Rotation = new Vector3(Rotation.X, Rotation.Y + deltaTime, Rotation.Z);

			// Clamping first keeps the shield inside the band after the player moves vertically.
			if (Position.Y > _maxY)
				Position.Y = _maxY;

			if (Position.Y < _minY)
				Position.Y = _minY;

			// 0.0002 units per millisecond is about 0.0033 per 16.7 ms frame, so crossing the 0.4
			// band takes 2 seconds each way; the direction flips at each bound.
			var bounceStep = _bounceSpeed*(float) gameTime.ElapsedGameTime.TotalMilliseconds;

			if (_bounceDown)
			{
				Position.Y = Position.Y - bounceStep;

				if (Position.Y <= _minY)
				{
					_bounceDown = false;
				}
			}
			else
			{
				Position.Y = Position.Y + bounceStep;

				if (Position.Y >= _maxY)
				{
					_bounceDown = true;
				}
			}

			UpdateWorldMatrix();

			// The fade runs only once an end time is set; default(DateTime) means no fade. It uses
			// the wall clock, not gameTime.
			if (TransparencyEndTime != default(DateTime))
			{
				var timeSpan = TransparencyEndTime - DateTime.Now;

				// Remaining time divided by 2000 ms: 500 ms left gives 0.25, and an end time more
				// than 2000 ms ahead gives a value above 1.
				var newColor = (float) (timeSpan.TotalMilliseconds/TransparencyTimeMilisecs);

			    // At or past the end time, the shield becomes fully transparent and IsVisible is
			    // cleared.
			    if (timeSpan.TotalMilliseconds <= 0)
			    {
			        newColor = 0;
			        IsVisible = false;
			    }
                
                Transparency = newColor;
            }
		}
	}
}
