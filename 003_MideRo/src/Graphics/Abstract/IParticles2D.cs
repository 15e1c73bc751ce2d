/*
 * A named, disposable particle effect that is updated with the player and game logic, rebuilds its
 * vertices and buffers, and draws itself.
 */
using System;
using MideRo.Logics;
using MideRo.Player;
using Microsoft.Xna.Framework;

namespace MideRo.Graphics.Abstract
{
    public interface IParticles2D : IDisposable
    {
        string GetName();
        void Update(Player.Player player, GameTime gameTime, GameLogic gameLogic);
        void UpdateVertices(Player.Player player, GameTime gameTime, GameLogic gameLogic);
        void UpdateBuffers(GameTime gameTime, GameLogic gameLogic);
        void Draw(GameTime gameTime);
    }
}
