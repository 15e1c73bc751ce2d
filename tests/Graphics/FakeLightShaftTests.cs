/*
 * Checks that drawing a fake light shaft writes the level's fog range and the shaft's transparency
 * into the effect of every mesh of its model. It borrows the graphics device and screen manager
 * from the shared "Started game" fixture, builds a two-mesh model by hand, and calls DrawModel
 * once with the FakeLightShaft technique.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using MideRo.Graphics;
using MideRo.Tests.Levels;
using MideRo.World;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Xunit;

namespace MideRo.Tests.Graphics
{
    [Collection("Started game")]
    public class FakeLightShaftTests
    {
        private readonly LevelFileTests.Device _device;

        public FakeLightShaftTests(LevelFileTests.Device device)
        {
            _device = device;
        }

        [Fact]
        public void EveryMeshOfTheShaftGetsTheLevelsFogAndTheShaftsTransparency()
        {
            // Two meshes of one empty part each, with the game's effect: nothing is drawn, the parameters are set.
            var device = _device.GraphicsDevice;
            var bone = new ModelBone();
            var meshes = new List<ModelMesh>();
            var textures = new List<TextureSet>();
            var content = new ContentManager(_device.ScreenManager.Game.Services, "Content");
            for (int i = 0; i < 2; i++)
            {
                var part = new ModelMeshPart();
                meshes.Add(new ModelMesh(device, new List<ModelMeshPart> { part }) { ParentBone = bone });
                // Each part gets its own clone of the loaded effect, so a value written into one
                // mesh's effect can't turn up through the other; without Clone both would share
                // the content manager's cached instance of "Effects/effects".
                part.Effect = content.Load<Effect>("Effects/effects").Clone();
                textures.Add(new TextureSet { Diffuse = new Texture2D(device, 1, 1) });
            }
            var shaft = new FakeLightShaft(Vector3.Zero, Vector3.Zero, 1);
            shaft.SetModelAndTextures(new Model(device, new List<ModelBone> { bone }, meshes), textures);
            // GetUninitializedObject skips Level's constructor, so no level file is needed; only
            // the four fields set below hold values, the rest keep their defaults.
            var level = (Level)RuntimeHelpers.GetUninitializedObject(typeof(Level));
            level.FogColor = Color.Gray.ToVector4();
            level.FogNear = 5;
            level.FogFar = 40;
            level.RenderShadowMap = true;

            shaft.DrawModel(new Camera(device), level, 1f, Technique.FakeLightShaft, null);

            Assert.All(meshes, mesh => Assert.Equal((5f, 40f, 0.3f),
                (mesh.Effects[0].Parameters["FogNear"].GetValueSingle(), mesh.Effects[0].Parameters["FogFar"].GetValueSingle(),
                 mesh.Effects[0].Parameters["transparency"].GetValueSingle())));
        }
    }
}
