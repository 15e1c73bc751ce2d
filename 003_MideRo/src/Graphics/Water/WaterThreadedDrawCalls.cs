using MideRo.Graphics.FoliagePositioned;
using MideRo.World;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace MideRo.Graphics.Water
{
    /// <summary>
    /// Draws the scene into the water's reflection and refraction maps, before the main scene.
    /// What goes in follows the water quality: the player always, doodads and items from 2, the
    /// reflection itself from 3 (the camera keeps the reflected view from there on), the floor
    /// and foliage from 4.
    /// </summary>
    public class WaterThreadedDrawCalls
    {
        private readonly Level _level;
        private readonly Camera _cam;
        private readonly Player.Player _player;
        private readonly Effect _effect;
        private readonly float _ambientLightPower;
        private bool _drawReflectionNext = true;

        /// <summary>
        /// Set when the visible set changes; the next call then draws both maps even when it
        /// alternates.
        /// </summary>
        public bool ForceRenderAll { get; set; }

        public WaterThreadedDrawCalls(Level level, Camera camera, Player.Player player, Effect effect, float ambientLightPower)
        {
            _level = level;
            _cam = camera;
            _player = player;
            _effect = effect;
            _ambientLightPower = ambientLightPower;
            ForceRenderAll = true;
        }

        /// <summary>
        /// With alternate set (the inline path of slower devices) one map is drawn per call, in
        /// turn, unless ForceRenderAll asks for both.
        /// </summary>
        public void DrawWater(GameTime gameTime, GraphicsDevice device, RasterizerState rasterizerState, RasterizerState backupRasterizerState,
            bool alternate, Technique technique, FoliageSystem foliageSystem)
        {
            bool drawAll = ForceRenderAll || !alternate;
            ForceRenderAll = false;

            if (drawAll || _drawReflectionNext)
            {
                DrawReflectionMap(gameTime, device, rasterizerState, backupRasterizerState, technique, foliageSystem);
            }
            if (drawAll || !_drawReflectionNext)
            {
                DrawRefractionMap(gameTime, device, rasterizerState, backupRasterizerState, technique);
            }
            _drawReflectionNext = !_drawReflectionNext;

            device.SetRenderTarget(null);
        }

        private void DrawReflectionMap(GameTime gameTime, GraphicsDevice device, RasterizerState rasterizerState,
            RasterizerState backupRasterizerState, Technique technique, FoliageSystem foliageSystem)
        {
            device.SetRenderTarget(_level.Water.ReflectionRenderTarget);
            device.Clear(ClearOptions.Target | ClearOptions.DepthBuffer, new Color(_level.FogColor.Value), 1.0f, 0);
            if (Settings.WaterQuality < 3)
            {
                return;
            }

            // Everything below reads the camera's view, so it is swapped for the mirrored view
            // and restored afterwards, as Reflections does.
            var originalView = _cam.ViewMatrix;
            _cam.ViewMatrix = _cam.ReflectionViewMatrix;
            if (_player.DrawSkyboxSector)
            {
                Drawings.DrawSkybox(_cam, _level, device);
            }
            DrawScene(gameTime, device, rasterizerState, backupRasterizerState, technique, _level.Water.CreateClipPlane(false), true);
            if (Settings.WaterQuality >= 4 && foliageSystem != null)
            {
                foliageSystem.DrawReflections(gameTime, _level);
            }
            _cam.ViewMatrix = originalView;
        }

        private void DrawRefractionMap(GameTime gameTime, GraphicsDevice device, RasterizerState rasterizerState,
            RasterizerState backupRasterizerState, Technique technique)
        {
            device.SetRenderTarget(_level.Water.RefractionRenderTarget);
            device.Clear(ClearOptions.Target | ClearOptions.DepthBuffer, _level.Water.WaterColor, 1.0f, 0);
            DrawScene(gameTime, device, rasterizerState, backupRasterizerState, technique, _level.Water.CreateClipPlane(true), false);
        }

        private void DrawScene(GameTime gameTime, GraphicsDevice device, RasterizerState rasterizerState, RasterizerState backupRasterizerState,
            Technique technique, Plane plane, bool isReflection)
        {
            if (Settings.WaterQuality >= 4)
            {
                Drawings.DrawFloorWater(gameTime, _level, _cam, _ambientLightPower, technique, _player, plane, isReflection);
            }
            if (Settings.WaterQuality > 1)
            {
                // With a plane these draw the water lists: LevelDoodadsIndexesWaterToDraw and
                // LevelItemsCratesIndexesWater.
                Drawings.DrawDoodads(gameTime, _level, _cam, _ambientLightPower, technique, _player, plane, false);
                Drawings.DrawItemsCrates(gameTime, _level, _cam, _ambientLightPower, technique, _player, plane);
            }

            // Only the player uses the caller's rasterizer state, as in ShadowRenderer.
            device.RasterizerState = rasterizerState;
            Drawings.DrawPlayer(gameTime, _cam, _ambientLightPower, _player, _level, technique, plane, _effect);
            device.RasterizerState = backupRasterizerState;
        }
    }
}
