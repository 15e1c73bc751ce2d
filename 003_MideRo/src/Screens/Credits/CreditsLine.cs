/*
 * Models one scrolling credits line. It starts at a left margin and a row derived from its index,
 * moves upward each time Update is given elapsed seconds, and recomputes its opacity from its
 * current height.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Input.Touch;

namespace MideRo.Screens.Credits
{
    class CreditsLine
    {
        public Vector2 Position;
        public string Text;
        public float AlphaColor;

        const int _distanceLeft480p = 100;
        const int _distanceLeft720p = 200;

        public CreditsLine(string line, int counter)
        {
            Text = line;
            // Rows are 30 px apart starting at y 200; e.g. counter 6 starts at y 380, with x 100
            // at 480p and 200 otherwise.
            Position = new Vector2(Settings.ResolutionKind == Others.ResolutionKinds.r480p ? _distanceLeft480p : _distanceLeft720p,
                _distanceLeft720p + (counter * 30));
        }

        internal void Update(float timeDifference)
        {
            // Moves up 10 px per second of elapsed time.
            Position.Y -= timeDifference * 10;

            //fade in/out text.Y
            float fadeInFaze = Settings.yRes*0.66f;

            //static zone
            if (Position.Y < fadeInFaze)
            {
                AlphaColor = 1.0f;
            }
                //fade in/out zone
            else
            {
                //position continuum
                float positionContinuum = Position.Y/fadeInFaze;

                if (positionContinuum >= 2)
                {
                    AlphaColor = 0;
                }
                else
                {
                    float val = (positionContinuum - 1)*2;
                    AlphaColor = 1.0f - val;
                }
            }

            // Lines that scroll above the top cutoff for the current resolution are hidden.
            if ((Settings.ResolutionKind == Others.ResolutionKinds.r480p && Position.Y < 215) || (Settings.ResolutionKind == Others.ResolutionKinds.r720p && Position.Y < 342))
            {
                AlphaColor = 0;
            }
        }
    }
}
