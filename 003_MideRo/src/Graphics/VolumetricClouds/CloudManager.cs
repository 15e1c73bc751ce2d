using System;
using System.Collections.Generic;
using System.IO;
using MideRo.Others;
using MideRo.World;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace MideRo.Graphics.VolumetricClouds
{
    /// <summary>
    /// Scatters clouds over the level's sky, one CloudSystem per cloud, each a cluster of
    /// billboards sharing one grey. Rotate turns every cloud about its own centre, Update turns
    /// that into its world matrix, and Draw draws the clouds inside the view.
    /// </summary>
    public class CloudManager : IDisposable
    {
        // At an amount of 1 a level gets one cloud per 20 tiles of length.
        private const float CloudsPerTileX = 0.05f;
        private const int ElementsPerCloud = 12;
        private const float CloudRadius = 6f;
        private const float MinCloudY = 10f;
        private const float MaxCloudY = 20f;

        private readonly Camera _camera;
        private readonly GraphicsDevice _device;
        private readonly Effect _effect;
        private readonly Texture2D _texture;
        private readonly List<CloudSystem> _cloudSystems = new List<CloudSystem>();

        public bool AreCloudsEnabled { get; private set; }
        public float CloudsAmountModifier { get; private set; }
        public float MinCloudColor { get; private set; }
        public float MaxCloudColor { get; private set; }

        public CloudManager(Camera camera, ContentManager content, GraphicsDevice device)
        {
            _camera = camera;
            _device = device;
            _effect = LibraryOthers.LoadEffect("VolumetricClouds", content, device);
            _texture = content.Load<Texture2D>(string.Format("Billboards{0}Clouds{0}cloud", Path.DirectorySeparatorChar));
        }

        /// <summary>
        /// Builds the clouds from level.CloudMetadata. A min colour above the max is reported
        /// and leaves the level without clouds.
        /// </summary>
        public void Init(Level level)
        {
            CloudsAmountModifier = level.CloudMetadata.CloudsAmountModifier;
            MinCloudColor = level.CloudMetadata.MinCloudColor;
            MaxCloudColor = level.CloudMetadata.MaxCloudColor;
            if (MinCloudColor > MaxCloudColor)
            {
                LibraryErrorMessages.PrintError(LibraryErrorMessages.ErrorMessages.WrongCloudColorParameters);
                return;
            }

            var random = new Random();
            int count = (int)(level.LevelSize.X * CloudsPerTileX * CloudsAmountModifier);
            for (int i = 0; i < count; i++)
            {
                var system = new CloudSystem(_effect, _texture, _device);
                // Level Z runs negative, from 0 to -LevelSize.Y.
                system.Position = new Vector3((float)random.NextDouble() * level.LevelSize.X,
                    MinCloudY + (float)random.NextDouble() * (MaxCloudY - MinCloudY),
                    -(float)random.NextDouble() * level.LevelSize.Y);
                float grey = MinCloudColor + (float)random.NextDouble() * (MaxCloudColor - MinCloudColor);
                system.Color = new Color(grey, grey, grey);

                // Flattened cluster: wide on X, half as deep, a third as high.
                for (int j = 0; j < ElementsPerCloud; j++)
                {
                    var offset = new Vector3(((float)random.NextDouble() * 2 - 1) * CloudRadius,
                        ((float)random.NextDouble() * 2 - 1) * CloudRadius / 3,
                        ((float)random.NextDouble() * 2 - 1) * CloudRadius / 2);
                    var element = new CloudElement(offset, CloudRadius / 3 * (1 + (float)random.NextDouble()));
                    system.Instances.Add(j, element);
                    system.InstanceTransformMatrices.Add(element, element.Transform);
                }
                system.CalcVertexBuffer();
                _cloudSystems.Add(system);
            }
            AreCloudsEnabled = _cloudSystems.Count > 0;
        }

        public void Rotate(Vector3 axis, float angle)
        {
            foreach (var system in _cloudSystems)
            {
                system.Rotate(axis, angle);
            }
        }

        public void Update(GameTime gameTime)
        {
            foreach (var system in _cloudSystems)
            {
                system.World = Matrix.CreateScale(system.Scale) * Matrix.CreateFromQuaternion(system.Rotation) *
                               Matrix.CreateTranslation(system.Position);
            }
        }

        public void Draw(GameTime gameTime)
        {
            foreach (var system in _cloudSystems)
            {
                // Twice the radius holds the cluster with its largest billboards.
                if (_camera.FastBoundingFrustum.Intersects(new BoundingSphere(system.Position, CloudRadius * 2)))
                {
                    system.Draw(gameTime, _camera);
                }
            }
        }

        public void Dispose()
        {
            foreach (var system in _cloudSystems)
            {
                system.ModelVertexBuffer.Dispose();
                system.IndexBuffer.Dispose();
            }
            _cloudSystems.Clear();
        }
    }
}
