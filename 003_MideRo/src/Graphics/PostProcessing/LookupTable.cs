/*
 * Loads a color lookup table stored as a 2D image and copies its pixels into a cubic 3D texture
 * whose edge length is derived from the pixel count.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using System;

namespace MideRo.Graphics.PostProcessing
{
    public class LookupTable
    {
        public Texture3D Resource { get; private set; }
        public int Size { get; private set; }
        public static string[] Filenames { get; private set; }

        public string Name { get; private set; }
        public string Filename { get; private set; }

        public LookupTable(string filename, ContentManager content, GraphicsDevice device)
        {
            Name = filename;

            var lut =
                content.Load<Texture2D>("LookupTables\\" + filename);

            Create(lut, filename, device);
        }

        private void Create(Texture2D lookupTableTexture2D, string filename, GraphicsDevice device)
        {
            // The edge is the cube root of the pixel count, snapped to the nearest power of two so
            // that floating error cannot truncate it: a 256 x 16 image has 4096 pixels, and a cube
            // root of 15.99 cast to 15 still rounds through log2 to Size 16.
            var size1 = (int)Math.Pow(lookupTableTexture2D.Width * lookupTableTexture2D.Height, 1 / 3.0);
            Size = (int)Math.Pow(2, Math.Round(Math.Log(size1, 2)));

            var lookupTableColor = new Color[Size * Size * Size];
            Resource = new Texture3D(device, Size, Size, Size, false, SurfaceFormat.Color);

            // Pixels are copied in the 2D texture's row order straight into the volume, with no
            // reordering.
            lookupTableTexture2D.GetData(lookupTableColor);
            Resource.SetData(lookupTableColor);

            Resource.Name = filename;
        }
    }
}
