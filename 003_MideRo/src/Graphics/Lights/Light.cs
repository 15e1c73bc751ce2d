/*
 * Describes one point light as a position, a colour vector and an intensity, built either from a
 * pickup item or from explicit values. It converts to and from a flat float array for the level
 * editor grid. The array layout is X, Y, Z, then red, green and blue as 0–255 byte values, then
 * intensity, then the editor id.
 */
namespace MideRo.Graphics.Lights
{
    using global::MideRo.Logics;
    using Microsoft.Xna.Framework;
    using Microsoft.Xna.Framework.Graphics;
    using System.Collections.Generic;
    using System.Linq;

    public class Light : IEditorGrid
    {
        #region Contructors
        /// <summary>
        /// Item lights sit at the item's original height: while bouncing the current offset from
        /// OrgPosition is applied in the opposite direction. Only life and diamond get a colour;
        /// other kinds leave Color at its default zero vector.
        /// </summary>
        public Light(Item item)
        {
            Position = item.Position;
            float offsetY = 0;
            if(item.BounceDown != null)
            {
                // Offset example: OrgPosition.Y 1.0 and Position.Y 1.2 give -0.2. When not
                // bouncing down, the light sits at 1.0; when bouncing down, it sits at 1.4.
                offsetY = item.OrgPosition.Y - item.Position.Y;
                if(item.BounceDown == true)
                {
                    offsetY *= -1f;
                }
            }
            this.Position = new Vector3(Position.X, Position.Y + offsetY, Position.Z);

            // Phones get 0.45, and other platforms get 0.25.
            Intensity = 0.45f;
            if(!Settings.IsPhone)
            {
                Intensity = 0.25f;
            }

            switch(item.ItemKind)
            {
                case MideRo.Logics.ItemKind.life:
                    {
                        Color = Microsoft.Xna.Framework.Color.Red.ToVector4();
                        break;
                    }
                case MideRo.Logics.ItemKind.diamond:
                    {
                        Color = Microsoft.Xna.Framework.Color.CornflowerBlue.ToVector4();
                        break;
                    }
            }
            this.IsItemLight = true;
        }

        public Light(Vector3 position, Vector4 color, float intensity)
        {
            this.Position = position;
            this.Color = color;
            this.Intensity = intensity;

            // Item lights leave EditorId null. EditorReturnAsArray reads EditorId.Value, so it
            // needs the id to be set.
            this.EditorId = -1;
        }
        #endregion

        #region Properties
        public Vector3 Position { get; set; }

        public Vector4 Color { get; set; }

        public float Intensity { get; set; }

        public bool IsItemLight { get; private set; }

        public int? EditorId { get; set; }
        #endregion

        #region IEditorGrid Members
        public float[] EditorReturnAsArray()
        {
            // Converting through Color turns 0–1 channels into 0–255 bytes; for example, 0.5
            // becomes about 128.
            Color color = new Color(this.Color);
            var result = new List<float>();
            result.Add(Position.X);
            result.Add(Position.Y);
            result.Add(Position.Z);
            result.Add(color.R);
            result.Add(color.G);
            result.Add(color.B);
            result.Add(Intensity);
            result.Add(this.EditorId.Value);
            return result.ToArray();
        }

        public void EditorSetValuesFromArray(float[] arr)
        {
            var setting = arr.ToList();
            var pos = new Vector3(setting[0], setting[1], setting[2]);
            // Reads only the first seven entries, so the editor id in the last slot is not written
            // back. Colour channels are cast to int as 0–255 values.
            Color col = new Color((int)setting[3], (int)setting[4], (int)setting[5]);
            float intensity = setting[6];
            this.Position = pos;
            this.Color = col.ToVector4();
            this.Intensity = intensity;
        }
        #endregion
    }
}
