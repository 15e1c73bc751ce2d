/*
 * Shows one checkpoint text billboard above a given point, lets it bob, then shrinks it away.
 * SetActive places the text 0.6 above the point and sets shrinking to start two seconds later by
 * wall clock. Each update then lowers the size by the elapsed game seconds until it falls below
 * 0.01. At that point the system turns inactive and restores full size for the next activation.
 */
using MideRo.Graphics.Abstract;
using MideRo.Logics;
using MideRo.Player;
using MideRo.World;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System;

namespace MideRo.Graphics._2d.CheckPointText
{
    internal class CheckPointTextSystem : ParticlesInstanced, IDisposable, IParticles2D
    {
        /// <summary>
        /// The single element this system renders, reused for every activation.
        /// </summary>
        private CheckPointTextElement _checkPointTextElement = new CheckPointTextElement();
        private readonly Camera _cam;
        private readonly Level _level;
        private const float Size = 1f;
        private const float SizeTurningInactive = 0.01f;
        private DateTime? _startDisappearing;

        public CheckPointTextSystem(Camera cam, Effect bbEffect, GraphicsDevice graphicsDevice, Texture2D texture2D, Level level) : base(bbEffect, graphicsDevice, texture2D)
        {
            _cam = cam;
            _level = level;
            _customSize = Size;

            UpdateSingleElement(_checkPointTextElement);
        }

        public void Draw(GameTime gameTime)
        {
            Draw(gameTime, _cam, _level);
        }

        public string GetName()
        {
            return GetType().Name;
        }

        public void Update(Player.Player player, GameTime gameTime, GameLogic gameLogic)
        {
            if (IsActive)
            {
                float amount = (float)gameTime.ElapsedGameTime.TotalSeconds;

                // A null _startDisappearing compares as false, so nothing shrinks before the first
                // SetActive; shrinking from 1 at one unit per second takes about 0.99 s to drop
                // below 0.01.
                if (_startDisappearing < DateTime.Now)
                {
                    _customSize -= amount;
                }

                _checkPointTextElement.Update(amount);
                UpdateSingleElement(_checkPointTextElement);

                if (_customSize < SizeTurningInactive)
                {
                    IsActive = false;
                    _customSize = Size;
                }
            }
        }

        /// <summary>
        /// Split-path counterpart of Update: it animates and shrinks the text but leaves uploading
        /// the element to UpdateBuffers.
        /// </summary>
        public void UpdateVertices(Player.Player player, GameTime gameTime, GameLogic gameLogic)
        {
            if (IsActive)
            {
                float amount = (float)gameTime.ElapsedGameTime.TotalSeconds;

                if (_startDisappearing < DateTime.Now)
                {
                    _customSize -= amount;
                }

                _checkPointTextElement.Update(amount);

                if (_customSize < SizeTurningInactive)
                {
                    IsActive = false;
                    _customSize = Size;
                }
            }
        }

        public void UpdateBuffers(GameTime gameTime, GameLogic gameLogic)
        {
            if (IsActive)
            {
                UpdateSingleElement(_checkPointTextElement);
            }
        }

        internal void SetActive(Vector3 position)
        {
            IsActive = true;
            _checkPointTextElement.SetPosition(new Vector3(position.X, position.Y + 0.6f, position.Z));
            UpdateSingleElement(_checkPointTextElement);
            _startDisappearing = DateTime.Now.AddMilliseconds(2000);
        }
    }
}
