/*
 * Renders scene depth into a shadow map for one frame and returns the texture that later passes
 * sample. DrawShadows either redraws into the caller's target or returns the target kept from the
 * last full draw. It returns the kept target when only static shadows are wanted and no refresh is
 * pending. A full draw renders doodads first. Unless static-only mode is set, it then draws the
 * dynamic objects, the player and a cut-scene model. It finishes with the transparent doodads, and
 * may then run DrawSoftShadows as a horizontal and then a vertical blur through the GaussianBlur
 * targets.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using MideRo.Logics;
using MideRo.Logics.CutScene;
using MideRo.Player;
using MideRo.World;

namespace MideRo.Graphics
{
	public class ShadowRenderer : IDisposable
	{
		private readonly Level _level;
		private readonly Camera _cam;
		private readonly Player.Player _player;
		private readonly Effect _effect;
		private readonly float _ambientLightPower;
		private readonly GaussianBlur _gaussianBlur;
	    /// <summary>
	    /// Reference to the target from the last refreshing draw, stored before any blur, so
	    /// static-only frames can reuse it without drawing again.
	    /// </summary>
	    private RenderTarget2D _shadowMapBackup;

        public ShadowRenderer(Level level, Camera camera, Player.Player player, Effect effect, float ambientLightPower, GaussianBlur gaussianBlur)
        {
            _level = level;
            _cam = camera;
            _player = player;
            _effect = effect;
            _ambientLightPower = ambientLightPower;
            _gaussianBlur = gaussianBlur;
        }

        public RenderTarget2D DrawShadows(GameTime gameTime,GraphicsDevice device, RasterizerState _rasterizerState, RasterizerState backupRasterizerState, RenderTarget2D shadowMap)
        {
			// Outside static-only mode the map is rebuilt on every call, so the refresh flag is
			// forced on here.
			if (!Settings.DrawOnlyStaticShadows)
				Drawings.UpdateStaticShadows = true;

            if (Drawings.UpdateStaticShadows)
            {
				//Set the render target as our shadow map, we are drawing the depth into this texture
				device.SetRenderTarget(shadowMap);

				device.Clear(Color.CornflowerBlue);
			}
            else
            {
                // Cached path: if no refreshing draw has happened yet, the backup is still null
                // and the caller's target is returned unchanged. The rasterizer and texture flag
                // are reset here as well, matching the state the full path leaves behind.
                if (_shadowMapBackup != null)
                    shadowMap = _shadowMapBackup;

				device.RasterizerState = backupRasterizerState;
				PersistedBetweenLevels.RenderWithNoTextures = false;
				return shadowMap;
            }

            Drawings.DrawDoodads(gameTime, _level, _cam, _ambientLightPower, Technique.TexturedNoShading, _player, null, true);

			if (!Settings.DrawOnlyStaticShadows)
			{
				Drawings.DrawCheckPoints(gameTime, _level, _cam, _ambientLightPower, Technique.TexturedNoShading, _player, null);
				Drawings.DrawCheckPointsToRemove(gameTime, _level, _cam, _ambientLightPower, Technique.TexturedNoShading, _player, null);
				Drawings.DrawItemsCrates(gameTime, _level, _cam, _ambientLightPower, Technique.TexturedNoShading, _player, null);
				Drawings.DrawItemsToRemove(gameTime, _level, _cam, _ambientLightPower, Technique.TexturedNoShading, _player, null);

				// The player and the cut-scene model use the caller's rasterizer state, which is
				// swapped back before the transparent doodads are drawn.
				device.RasterizerState = _rasterizerState;
				Drawings.DrawPlayer(gameTime, _cam, _ambientLightPower, _player, _level, Technique.TexturedNoShading, null, _effect);

                if (CutSceneController.Instance.IsFatherDwarfVisible && CutSceneController.Instance.IsFatherDwarfActive)
                {
					var sModelData = CutSceneController.Instance.FatherDwarf;
					sModelData.Model.Render(_cam, sModelData.PlayerFacing, sModelData.Position, sModelData.Scale, sModelData.RotationQuaternion,
						sModelData.CustomRotation, Vector3.Zero, _level, _ambientLightPower, Technique.TexturedNoShading, _effect, null, _player.MovingRightBoss);
				}
			}

			device.RasterizerState = backupRasterizerState;

			Drawings.DrawDoodadsTransparent(gameTime, _level, _cam, _ambientLightPower, Technique.TexturedNoShading, _player, null, true);

			PersistedBetweenLevels.RenderWithNoTextures = false;

			//Reset render target back to null. 
			device.SetRenderTarget(null);

			device.Clear(Color.CornflowerBlue);

			// Stored before blurring, so cached frames return the unblurred depth map.
			if(Drawings.UpdateStaticShadows)
			    _shadowMapBackup = shadowMap;

            // The blur runs only when soft shadows are on and quality is above zero. Afterwards
            // blend, depth and sampler states are set back to opaque defaults for the main pass.
            if (Settings.SoftShadows && Settings.ShadowsQuality > 0)
            {
                shadowMap = DrawSoftShadows(shadowMap, device);

				device.BlendState = BlendState.Opaque;
				device.DepthStencilState = DepthStencilState.Default;
				device.SamplerStates[0] = SamplerState.LinearWrap;
			}

		    return shadowMap;
		}

        private RenderTarget2D DrawSoftShadows(RenderTarget2D shadowMap, GraphicsDevice device)
        {
            device.SetRenderTarget(_gaussianBlur.GaussianHRT);
            // Horizontal pass: the x step is one viewport pixel in texture units (1/1280 ≈ 0.00078
            // at 1280 wide) and the y step is 0.
            _gaussianBlur.SetBlurEffectParameters(1.0f / device.Viewport.Width, 0);
            _gaussianBlur.DrawQuad(shadowMap);

            device.SetRenderTarget(_gaussianBlur.GaussianVRT);
            // The vertical pass reads the horizontal result, so the two one-dimensional passes
            // together give a 2D blur.
            _gaussianBlur.SetBlurEffectParameters(0, 1.0f / device.Viewport.Height);
            _gaussianBlur.DrawQuad(_gaussianBlur.GaussianHRT);

            // Unbinding lets callers sample GaussianVRT. The returned texture belongs to the blur
            // object, not to the caller.
            device.SetRenderTarget(null);

            shadowMap = _gaussianBlur.GaussianVRT;

            return shadowMap;
        }

	    public void Dispose()
	    {
	        if (_shadowMapBackup != null && !_shadowMapBackup.IsDisposed)
	            _shadowMapBackup.Dispose();
	    }

	}
}
