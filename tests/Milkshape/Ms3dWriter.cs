using System.IO;
using System.Text;

namespace MideRo.Tests.Milkshape
{
    /// <summary>
    /// Writes MilkShape 3D (.ms3d, version 4) files: a box standing on y = 0, on one joint whose
    /// position keys (one every 4 frames up to lastFrame, at 24 frames per second) lift it by
    /// bob and put it down again. Used by the tests and by tools/Ms3dPlaceholders, which makes the
    /// game's placeholder models.
    /// </summary>
    public static class Ms3dWriter
    {
        // The box's faces: corners (bit 0: +x, bit 1: +y, bit 2: +z), counter-clockwise from
        // outside as MilkShape writes them, and normal.
        private static readonly int[][] Faces =
        {
            new[] { 0, 4, 6, 2, -1, 0, 0 }, new[] { 1, 3, 7, 5, 1, 0, 0 },
            new[] { 0, 1, 5, 4, 0, -1, 0 }, new[] { 2, 6, 7, 3, 0, 1, 0 },
            new[] { 0, 2, 3, 1, 0, 0, -1 }, new[] { 4, 5, 7, 6, 0, 0, 1 }
        };

        public static byte[] Box(float halfWidth, float height, int lastFrame, float bob, string texture)
        {
            var stream = new MemoryStream();
            var w = new BinaryWriter(stream);
            w.Write(Encoding.ASCII.GetBytes("MS3D000000"));
            w.Write(4);

            w.Write((ushort)8);
            for (int i = 0; i < 8; i++)
            {
                w.Write((byte)0);
                w.Write((i & 1) == 0 ? -halfWidth : halfWidth);
                w.Write((i & 2) == 0 ? 0f : height);
                w.Write((i & 4) == 0 ? -halfWidth : halfWidth);
                w.Write((sbyte)0); // joint 0
                w.Write((byte)0);
            }

            w.Write((ushort)12);
            foreach (var face in Faces)
            {
                foreach (var corners in new[] { new[] { 0, 1, 2 }, new[] { 0, 2, 3 } })
                {
                    w.Write((ushort)0);
                    foreach (int c in corners) w.Write((ushort)face[c]);
                    for (int c = 0; c < 3; c++) { w.Write((float)face[4]); w.Write((float)face[5]); w.Write((float)face[6]); }
                    foreach (int c in corners) w.Write(c == 1 || c == 2 ? 1f : 0f); // s
                    foreach (int c in corners) w.Write(c >= 2 ? 1f : 0f); // t
                    w.Write((byte)1);
                    w.Write((byte)0);
                }
            }

            w.Write((ushort)1);
            w.Write((byte)0);
            w.Write(Text("box", 32));
            w.Write((ushort)12);
            for (int i = 0; i < 12; i++) w.Write((ushort)i);
            w.Write((sbyte)(texture == null ? -1 : 0));

            w.Write((ushort)(texture == null ? 0 : 1));
            if (texture != null)
            {
                w.Write(Text("box", 32));
                w.Write(new byte[16 * 4]); // ambient, diffuse, specular, emissive
                w.Write(0f); // shininess
                w.Write(1f); // transparency
                w.Write((byte)0);
                w.Write(Text(texture, 128));
                w.Write(Text("", 128));
            }

            w.Write(24f);
            w.Write(0f);
            w.Write(lastFrame);

            w.Write((ushort)1);
            w.Write((byte)0);
            w.Write(Text("root", 32));
            w.Write(Text("", 32));
            for (int i = 0; i < 6; i++) w.Write(0f); // rotation, position
            int keys = (lastFrame + 3) / 4 + 1;
            w.Write((ushort)2);
            w.Write((ushort)keys);
            foreach (float time in new[] { 0f, lastFrame / 24f })
            {
                w.Write(time);
                w.Write(0f); w.Write(0f); w.Write(0f);
            }
            for (int k = 0; k < keys; k++)
            {
                w.Write(k * 4 / 24f);
                w.Write(0f); w.Write(k % 2 * bob); w.Write(0f);
            }
            return stream.ToArray();
        }

        private static byte[] Text(string text, int size)
        {
            var bytes = new byte[size];
            Encoding.ASCII.GetBytes(text, 0, text.Length, bytes, 0);
            return bytes;
        }
    }
}
