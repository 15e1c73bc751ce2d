/*
 * Provides a quad that covers the whole viewport for post-processing passes. The constructor
 * builds a vertex layout of a position followed by a three-component texture coordinate, then
 * fills a vertex buffer with four corners at clip-space ±1; Draw binds that buffer, draws it as a
 * two-triangle strip and unbinds it. The layout lives in a static field that each new instance
 * rebuilds.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace MideRo.Graphics.PostProcessing.DepthOfField
{
    public class FullScreenQuad
    {
        private VertexBuffer _vertexBuffer;

        private static VertexDeclaration _vertexDeclaration;

        private struct QuadVertex : IVertexType
        {
            public Vector3 Position;

            /// <summary>
            /// X and Y are the texture coordinate, with V running downwards so clip-space y = 1
            /// maps to v = 0; Z holds a per-corner number from 0 to 3.
            /// </summary>
            public Vector3 TexCoordAndCornerIndex;

            public VertexDeclaration VertexDeclaration
            {
                // Returns the shared static layout, so a FullScreenQuad constructor has to have
                // created it before vertices are uploaded.
                get { return FullScreenQuad.VertexDeclaration; }
            }
        }

        public VertexBuffer VertexBuffer
        {
            get { return _vertexBuffer; }
        }

        public static VertexDeclaration VertexDeclaration
        {
            get { return _vertexDeclaration; }
        }



        public FullScreenQuad(GraphicsDevice graphicsDevice)
        {
            // The declaration has to exist before the buffer, because its vertex stride is used
            // when the buffer is created.
            CreateVertexDeclaration();

            CreateFullScreenQuad(graphicsDevice);
        }



        public void Draw(GraphicsDevice graphicsDevice)
        {
            graphicsDevice.SetVertexBuffer(_vertexBuffer);

            // Four vertices in strip order give two triangles, vertices 0-1-2 and 1-2-3, together
            // covering the rectangle.
            graphicsDevice.DrawPrimitives(PrimitiveType.TriangleStrip, 0, 2);

            // Unbinding leaves no vertex buffer set for whatever draws next.
            graphicsDevice.SetVertexBuffer(null);
        }



        private void CreateVertexDeclaration()
        {
            var vertexElements = new List<VertexElement>
            {
                new VertexElement
                {
                    // The second element starts at byte 12, right after the position's three
                    // 4-byte floats, giving a 24-byte stride.
                    Offset = 0,
                    UsageIndex = 0,
                    VertexElementFormat = VertexElementFormat.Vector3,
                    VertexElementUsage = VertexElementUsage.Position
                },
                new VertexElement
                {
                    Offset = 12,
                    UsageIndex = 0,
                    VertexElementFormat = VertexElementFormat.Vector3,
                    VertexElementUsage = VertexElementUsage.TextureCoordinate
                }
            };

            _vertexDeclaration = new VertexDeclaration(vertexElements.ToArray());
        }

        private void CreateFullScreenQuad(GraphicsDevice graphicsDevice)
        {
            _vertexBuffer = new VertexBuffer(graphicsDevice, typeof (QuadVertex),
                _vertexDeclaration.VertexStride * 4, BufferUsage.None);

            QuadVertex[] quadVertices = new QuadVertex[4];

            // Corners go top-right, bottom-right, top-left, bottom-left, the order a triangle
            // strip uses to cover the rectangle; every position has z = 1.
            quadVertices[0].Position = new Vector3(1f, 1f, 1f);
            quadVertices[0].TexCoordAndCornerIndex = new Vector3(1.0f, 0f, 1f);

            quadVertices[1].Position = new Vector3(1f, -1f, 1f);
            quadVertices[1].TexCoordAndCornerIndex = new Vector3(1.0f, 1.0f, 2f);

            quadVertices[2].Position = new Vector3(-1f, 1f, 1f);
            quadVertices[2].TexCoordAndCornerIndex = new Vector3(0f, 0f, 0f);

            quadVertices[3].Position = new Vector3(-1f, -1f, 1f);
            quadVertices[3].TexCoordAndCornerIndex = new Vector3(0f, 1.0f, 3f);

            _vertexBuffer.SetData(quadVertices);
        }
    }
}
