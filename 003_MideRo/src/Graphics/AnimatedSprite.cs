/*
 * Plays a frame-by-frame sprite animation from a list of textures. The caller passes elapsed time
 * to UpdateFrame, which advances Frame at a fixed interval per frame. DrawFrame then draws the
 * current frame, or a chosen one, through a SpriteBatch. Play, Pause, Stop and Reset change the
 * Paused flag and rewind Frame and TotalElapsed, and UpdateFrame reads all three.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace MideRo.Graphics
{
    class AnimatedSprite
    {
        public AnimatedSprite(int framesPerSecond, Vector2 origin, float scale, int rotation, List<Texture2D> textures)
        {
            // Seconds per frame, so 10 fps gives 0.1; the float cast makes this a fractional
            // division rather than an integer one.
            TimePerFrame = 1 / (float)framesPerSecond;
            Origin = origin;
            // This constructor sets only ScaleFloat, so ScaleVector2 stays null and DrawFrame
            // makes a single draw call.
            ScaleFloat = scale;
            Rotation = rotation;
            Textures = textures;
        }

        public AnimatedSprite(int framesPerSecond, Vector2 origin, Vector2 scale, int rotation, List<Texture2D> textures)
        {
            TimePerFrame = 1 / (float)framesPerSecond;
            Origin = origin;
            ScaleVector2 = scale;
            Rotation = rotation;
            Textures = textures;
        }

        public int Framecount => Textures?.Count ?? 0;
        public int Frame { get; set; }
        public float TotalElapsed { get; set; }
        public bool Paused { get; set; }
        public float Depth { get; set; }
        public float Rotation { get; private set; }
        public Vector2 Origin { get; private set; }
        public List<Texture2D> Textures { get; private set; }
        public float? ScaleFloat { get; private set; }
        public Vector2? ScaleVector2 { get; private set; }
        public float TimePerFrame { get; private set; }

        public void UpdateFrame(float elapsed)
        {
            if (Paused) return;
            TotalElapsed += elapsed;
            // The test is strictly greater, and at most one frame advances per call: with 0.1s
            // frames and 0.25s elapsed, Frame advances once and 0.15 carries over to the next
            // call.
            if (TotalElapsed > TimePerFrame)
            {
                Frame++;
                // Keep the Frame between 0 and the total frames, minus one.
                Frame %= Framecount;
                TotalElapsed -= TimePerFrame;
            }
        }

        public void DrawFrame(SpriteBatch batch, Vector2 screenPos, SpriteEffects effects)
        {
            DrawFrame(batch, Frame, screenPos, effects);
        }

        /// <summary>
        /// Draws the whole texture (null source rectangle) untinted with Color.White; frame indexes
        /// Textures directly and is not wrapped.
        /// </summary>
        public void DrawFrame(SpriteBatch batch, int frame, Vector2 screenPos, SpriteEffects effects)
        {
            var texture = Textures[frame];
            if (ScaleFloat != null)
                batch.Draw(texture, screenPos, null, Color.White, Rotation, Origin, ScaleFloat.Value, effects, Depth);
            if (ScaleVector2 != null)
                batch.Draw(texture, screenPos, null, Color.White, Rotation, Origin, ScaleVector2.Value, effects, Depth);
        }

        public bool IsPaused => Paused;

        public void Reset()
        {
            Frame = 0;
            TotalElapsed = 0;
        }
        public void Stop()
        {
            Pause();
            Reset();
        }
        public void Play()
        {
            Paused = false;
        }
        public void Pause()
        {
            Paused = true;
        }
    }
}
