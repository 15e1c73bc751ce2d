/*
 * Draws a cube-mapped sky as a large cube that follows the camera. The constructor loads the cube
 * model, the named cube texture and the sky effect. Draw swaps the sky effect onto the model on
 * first use and then sets the per-frame matrices, and Dispose releases the mesh buffers and
 * effects.
 */
using System;
using System.IO;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using MideRo.Others;
using MideRo.World;

namespace MideRo.Graphics
{
    public class Skybox : IDisposable
    {
        public String Name { get; private set; }

        private Matrix _scaleMatrix;
        /// <summary>
        /// Uniform scale applied to the cube model in Draw.
        /// </summary>
        private const float Size = 200;

        private Level _level;
        /// <summary>
        /// Set once the first part is configured, so the effect swap and the texture and fog setup
        /// run only once; later fog changes on the level are not picked up.
        /// </summary>
        private bool _done;

        private readonly Model _skyBox;
        private readonly TextureCube _skyBoxTexture;
        private readonly Effect _skyBoxEffect;

        public Skybox(GraphicsDevice device, string skyboxTexture, ContentManager Content, Level level)
        {
            // Paths are built with the platform separator, for example Content/Effects/cube where
            // the separator is '/'.
            _skyBox = Content.Load<Model>(String.Format("Content{0}Effects{0}cube", Path.DirectorySeparatorChar));
            _skyBoxTexture = Content.Load<TextureCube>(String.Format("Content{0}Skyboxes{0}", Path.DirectorySeparatorChar) + skyboxTexture);
            _skyBoxEffect = LibraryOthers.LoadEffect("Skybox", Content, device);

		    Name = skyboxTexture;
            _scaleMatrix = Matrix.CreateScale(Size);
            _level = level;
        }

        public void Dispose()
        {
            // Disposes each mesh's effects, then each part's vertex buffer, index buffer and
            // effect.
            foreach (ModelMesh mesh in _skyBox.Meshes)
            {
                foreach (Effect effect in mesh.Effects)
                    effect.Dispose();

                foreach(ModelMeshPart meshPart in mesh.MeshParts)
                {
                    meshPart.VertexBuffer.Dispose();
                    meshPart.IndexBuffer.Dispose();
                    meshPart.Effect.Dispose();
                }
            }
        }

        public void Draw(Matrix view, Matrix projection, Vector3 cameraPosition)
        {
            foreach (EffectPass pass in _skyBoxEffect.CurrentTechnique.Passes)
            {
                foreach (ModelMesh mesh in _skyBox.Meshes)
                {
                    foreach (ModelMeshPart part in mesh.MeshParts)
                    {
                        if (!_done)
                        {
                            part.Effect = _skyBoxEffect;
                            part.Effect.Parameters["SkyBoxTexture"].SetValue(_skyBoxTexture);
                            part.Effect.Parameters["FogColor"].SetValue(_level.FogColor.Value);
                            part.Effect.Parameters["fogMultiplier"].SetValue(_level.FogMultiplier);
                            _done = true;
                        }

                        // Centring the scaled cube on the camera each frame keeps the viewer
                        // inside it however far they move.
                        part.Effect.Parameters["World"].SetValue(_scaleMatrix * Matrix.CreateTranslation(cameraPosition));
                        part.Effect.Parameters["View"].SetValue(view);
                        part.Effect.Parameters["Projection"].SetValue(projection);
                        part.Effect.Parameters["CameraPosition"].SetValue(cameraPosition);
                    }
                    mesh.Draw();
                }
            }
        }
    }
}
