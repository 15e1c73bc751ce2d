/*
 * Loads the box that Ms3dWriter.Box writes and checks MilkshapeModel's parsing, its skinned-vertex
 * animation and its run speed on autorun levels. Load copies the bytes into the Assets folder
 * under the app's base directory and points the Android file system helper at an Activity's asset
 * manager. It then opens the model by its asset path.
 */
using System;
using System.IO;
using System.Linq;
using Android.App;
using MideRo.Others.Milkshape;
using MideRo.Phone;
using MideRo.Phone.Android;
using MideRo.Player;
using MideRo.World;
using Microsoft.Xna.Framework;
using Xunit;

namespace MideRo.Tests.Milkshape
{
    public class MilkshapeModelTests
    {
        [Fact]
        public void LoadsTheVerticesTrianglesAndJointOfAnMs3dFile()
        {
            var model = Load("load.ms3d", Ms3dWriter.Box(30, 50, 8, 2, null));

            Assert.Equal(8, model.Vertices.Length);
            Assert.Equal(50, model.Vertices.Max(v => v.vertex[1]));
            // 6 faces × 2 triangles × 3 corners = 36, so skinned vertices are one per triangle
            // corner, not the 8 shared positions.
            Assert.Equal(12 * 3, model.SkinnedVertices.Length);
            Assert.All(model.Vertices, v => Assert.Equal(new[] { 0, -1, -1, -1 }, v.boneIDs));
        }

        [Fact]
        public void AdvancingMovesTheSkinnedVerticesAndWrapsAtAnimBoundMax()
        {
            // The joint's keys lift the box by 2 at frame 4 and put it down at frame 8.
            var model = Load("advance.ms3d", Ms3dWriter.Box(30, 50, 8, 2, null));
            model.animBoundMin = 0;
            model.animBoundMax = 8;

            // Keys sit at frames 0, 4 and 8 with lifts 0, 2 and 0; frame 2 is halfway between the
            // first two, so the box rises by 1 to span y 1..51.
            model.AdvanceAnimation(2, Vector3.Zero, AnimationKinds.Stand, LevelKind.Regular, false);
            Assert.Equal(1f, model.SkinnedVertices.Min(v => v.Position.Y), 3);
            Assert.Equal(51f, model.SkinnedVertices.Max(v => v.Position.Y), 3);

            // 2 + 7 = 9 passes animBoundMax 8, and the time restarts at 0 instead of carrying the
            // extra frame.
            model.AdvanceAnimation(7, Vector3.Zero, AnimationKinds.Stand, LevelKind.Regular, false);
            Assert.Equal(0f, model.currentTime);
            Assert.Equal(0f, model.SkinnedVertices.Min(v => v.Position.Y), 3);
        }

        [Fact]
        public void OnAnAutorunLevelTheRunPlaysAsFastAsTheHeroRuns()
        {
            Settings.AutorunSettings = new AutorunSettings();
            var model = Load("autorun.ms3d", Ms3dWriter.Box(30, 50, 8, 2, null));
            model.animBoundMax = 8;

            // The same one-frame step on an autorun Run advances 2 frames with the last argument
            // false, and 3 with it true, taking the time from 2 to 5.
            model.AdvanceAnimation(1, Vector3.Zero, AnimationKinds.Run, LevelKind.Autorun, false);
            Assert.Equal(2f, model.currentTime);
            model.AdvanceAnimation(1, Vector3.Zero, AnimationKinds.Run, LevelKind.Autorun, true);
            Assert.Equal(5f, model.currentTime);
        }

        /// <summary>
        /// Puts the file among the assets that the stand-in AssetManager reads and loads it.
        /// </summary>
        private static MilkshapeModel Load(string name, byte[] file)
        {
            string path = Path.Combine("Data", "Tests", name);
            string onDisk = Path.Combine(AppContext.BaseDirectory, "Assets", path);
            Directory.CreateDirectory(Path.GetDirectoryName(onDisk));
            File.WriteAllBytes(onDisk, file);
            ((AndroidFileSystemHelper)PhoneFileSystemHelper.Instance).SetAssetManager(new Activity().Assets);
            return new MilkshapeModel(path, null, false);
        }
    }
}
