/*
 * Checks level pieces that need no graphics: which ambient sound set AudioManager picks for each
 * level code, that level music is loaded as a Song, the colour of a life item's light and the
 * shield's orbit radius for two facings. For the sound test the Level is made without running its
 * constructor, and only Metadata and an empty Doodads list are set on it by reflection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using MideRo.Audio;
using MideRo.Audio.AudioLevel;
using MideRo.Graphics;
using MideRo.Graphics.Lights;
using MideRo.Graphics.ModelBase;
using MideRo.Logics;
using MideRo.Player;
using MideRo.World;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Media;
using Xunit;

namespace MideRo.Tests.Levels
{
    public class LevelSoundsLightsAndShieldTests
    {
        /// <summary>
        /// Records every Load request and returns the type's default, so loading runs with no
        /// content files.
        /// </summary>
        private class RecordingContent : ContentManager
        {
            public readonly List<(Type Type, string Name)> Asked = new List<(Type, string)>();

            public RecordingContent() : base(new GameServiceContainer())
            {
            }

            public override T Load<T>(string assetName)
            {
                Asked.Add((typeof(T), assetName));
                return default;
            }
        }

        [Theory]
        [InlineData("ThePursuit", typeof(PursuitSounds))]
        [InlineData("town2", typeof(GhostTownSounds))]
        [InlineData("MagesDimension", typeof(MagesDimensionSounds))]
        [InlineData("MesosoicPark", typeof(MesosoicSounds))]
        [InlineData("RockyPassage", typeof(RockyPassageSounds))]
        [InlineData("oldForest", typeof(OldForestSounds))]
        [InlineData("warpRoom", typeof(WarpRoomSounds))]
        public void EachLevelCodeGetsItsOwnAmbientSounds(string levelCode, Type expected)
        {
            // GetUninitializedObject skips Level's constructor, so every field stays at its
            // default except the two properties set below.
            var level = (Level)RuntimeHelpers.GetUninitializedObject(typeof(Level));
            typeof(Level).GetProperty(nameof(Level.Metadata)).SetValue(level, LevelManager.Instance.GetLevelMetadataForLevelCodeName(levelCode));
            typeof(Level).GetProperty(nameof(Level.Doodads)).SetValue(level, new List<Doodad>());
            var audio = new AudioManager { SoundsGeneralDictionary = new Dictionary<int, SoundElement>(), SoundsDictionary = new Dictionary<int, SoundElement>() };

            audio.LoadSoundsForLevel(level, null, null);

            // The chosen sound set is read from AudioManager's private _audioLevel field.
            var chosen = typeof(AudioManager).GetField("_audioLevel", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(audio);
            Assert.IsType(expected, chosen);
        }

        [Fact]
        public void LevelMusicIsLoadedAsASong()
        {
            var content = new RecordingContent();

            new MusicElement { MusicKind = MusicKind.LevelMusic, Name = "theme" }.Load(content);

            // There must be exactly one request: a Song at Audio/Music/theme, joined with the
            // platform's path separator.
            Assert.Equal((typeof(Song), Path.Combine("Audio", "Music", "theme")), Assert.Single(content.Asked));
        }

        [Fact]
        public void ALifeItemGivesARedLight()
        {
            Assert.Equal(Color.Red.ToVector4(), new Light(new Item(Vector3.Zero, ItemKind.life)).Color);
        }

        [Theory]
        [InlineData(PlayerFacing.Ahead, 0.5f)]
        [InlineData(PlayerFacing.Left, 0.75f)]
        public void TheShieldOrbitsCloserWhenThePlayerFacesAlongTheRun(PlayerFacing facing, float radius)
        {
            var shield = new Shield(new BasicModel());

            // After one update at time zero with the player at the origin, the shield's X must
            // equal the expected radius.
            shield.Update(new GameTime(), Vector3.Zero, facing);

            Assert.Equal(radius, shield.Position.X, 4);
        }
    }
}
