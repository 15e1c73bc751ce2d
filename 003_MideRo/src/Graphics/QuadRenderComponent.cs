/*
 * A drawable game component that keeps one four-vertex textured quad and draws it between two
 * corner points with whatever effect pass is active. LoadContent builds the vertex array with
 * fixed texture coordinates and a six-entry index list. Render then rewrites only the X and Y of
 * each position from the two corners and draws two triangles. Render reads verts and ib, so it
 * must not be called before LoadContent has run.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace MideRo.Graphics
{
    public class QuadRenderComponent : DrawableGameComponent
    {
        VertexDeclaration vertexDecl;
        /// <summary>
        /// Only X and Y are overwritten by Render, so Z stays at the 0 set in LoadContent.
        /// </summary>
        VertexPositionTexture[] verts;
        /// <summary>
        /// Two triangles, (0,1,2) and (2,3,0), share the diagonal from vertex 0 to vertex 2 and
        /// together cover the rectangle.
        /// </summary>
        short[] ib;
        #region Constructor
        public QuadRenderComponent(Game game)
            : base(game)
        {

        }
        #endregion
        #region Initialization
        protected override void LoadContent()
        {
            base.LoadContent();
            IGraphicsDeviceService graphics =
            (IGraphicsDeviceService)Game.Services.GetService(typeof(IGraphicsDeviceService));
            vertexDecl = VertexPositionTexture.VertexDeclaration;
            verts = new VertexPositionTexture[4];
            //Vertex declaration:
            verts[0] = new VertexPositionTexture(new Vector3(0, 0, 0),
             new Vector2(1, 1));
            // Texture coordinates are fixed per vertex: 0 gets (1,1), 1 gets (0,1), 2 gets (0,0)
            // and 3 gets (1,0).
            verts[1] = new VertexPositionTexture(new Vector3(0, 0, 0),
             new Vector2(0, 1));
            verts[2] = new VertexPositionTexture(new Vector3(0, 0, 0),
             new Vector2(0, 0));
            verts[3] = new VertexPositionTexture(new Vector3(0, 0, 0),
             new Vector2(1, 0));
            //index buffer
            ib = new short[] { 0, 1, 2, 2, 3, 0 };
        }
        protected override void UnloadContent()
        {
            base.UnloadContent();
            if (vertexDecl != null)
                vertexDecl.Dispose();
            vertexDecl = null;
        }
        #endregion
        #region DrawFullScreenQuad
        /// <summary>
        /// v1 and v2 are opposite corners. Vertex 1 sits at v1, vertex 3 at v2, vertex 0 at (v2.X,
        /// v1.Y) and vertex 2 at (v1.X, v2.Y). With v1 = (-1,-1) and v2 = (1,1), vertex 1 is at
        /// (-1,-1) with texture coordinate (0,1).
        /// </summary>
        public void Render(Vector2 v1, Vector2 v2)
        {
            IGraphicsDeviceService graphics =
            (IGraphicsDeviceService)Game.Services.GetService(typeof
            (IGraphicsDeviceService));

            GraphicsDevice device = graphics.GraphicsDevice;
            // Sampler 0 is forced to point sampling with wrapping on every call, replacing
            // whatever the caller had set.
            device.SamplerStates[0] = SamplerState.PointWrap;
            verts[0].Position.X = v2.X;
            verts[0].Position.Y = v1.Y;
            verts[1].Position.X = v1.X;
            verts[1].Position.Y = v1.Y;
            verts[2].Position.X = v1.X;
            verts[2].Position.Y = v2.Y;
            verts[3].Position.X = v2.X;
            verts[3].Position.Y = v2.Y;
            // Draw the quad
            device.DrawUserIndexedPrimitives(PrimitiveType.TriangleList, verts, 0, 4, ib, 0, 2);
        }
        #endregion
    }
}
