using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using MideRo.Audio;
using MideRo.Graphics._2d.ModelBillBoards;
using MideRo.Graphics.Leaf;
using MideRo.Localization;
using MideRo.Logics;
using MideRo.Logics.Enemies;
using MideRo.Phone;
using MideRo.Player;
using MideRo.World;

namespace MideRo.Others
{
    /// <summary>
    /// Shared helpers: screen and geometry maths, text and time formatting, content loading, and
    /// the Fill methods that read the configuration files under Data/Conf from the phone's assets.
    /// </summary>
    public static class LibraryOthers
    {
        #region Geometry and screen

        /// <summary>
        /// Maps a position laid out for the fixed resolution (xRes, yRes) onto the device screen.
        /// </summary>
        public static Vector2 TransformFixedResolutionToReal(Vector2 position)
        {
            return new Vector2(position.X * Settings.xDeviceRes / Settings.xRes, position.Y * Settings.yDeviceRes / Settings.yRes);
        }

        /// <summary>
        /// Maps a rectangle laid out for the fixed resolution onto the device's back buffer.
        /// </summary>
        public static Rectangle TransformFixedResolutionToReal(GraphicsDevice device, Rectangle rectangle)
        {
            float scaleX = (float)device.PresentationParameters.BackBufferWidth / Settings.xRes;
            float scaleY = (float)device.PresentationParameters.BackBufferHeight / Settings.yRes;
            return new Rectangle((int)(rectangle.X * scaleX), (int)(rectangle.Y * scaleY),
                                 (int)(rectangle.Width * scaleX), (int)(rectangle.Height * scaleY));
        }

        /// <summary>
        /// Maps a device screen position, such as a touch, into the fixed resolution layout.
        /// </summary>
        public static Vector2 TransformRealResolutionToFixed(this Vector2 position)
        {
            return new Vector2(position.X * Settings.xRes / Settings.xDeviceRes, position.Y * Settings.yRes / Settings.yDeviceRes);
        }

        public static Point TransformRealResolutionToFixed(Point point)
        {
            return new Point(point.X * Settings.xRes / Settings.xDeviceRes, point.Y * Settings.yRes / Settings.yDeviceRes);
        }

        public static float DegreesToRadians(float degrees)
        {
            return MathHelper.ToRadians(degrees);
        }

        /// <summary>
        /// The distance along each axis, all positive.
        /// </summary>
        public static Vector3 Vector3AbsDistance(Vector3 first, Vector3 second)
        {
            return new Vector3(Math.Abs(first.X - second.X), Math.Abs(first.Y - second.Y), Math.Abs(first.Z - second.Z));
        }

        /// <summary>
        /// The largest distance along one axis: (1, 5, 2) apart gives 5.
        /// </summary>
        public static float MaxDistance(Vector3 first, Vector3 second)
        {
            var distance = Vector3AbsDistance(first, second);
            return Math.Max(distance.X, Math.Max(distance.Y, distance.Z));
        }

        /// <summary>
        /// Where the ray meets the triangle (edges included), or null when it misses it or the
        /// triangle lies behind the origin.
        /// </summary>
        public static Vector3? GetRayTriangleIntersectionPoint(Vector3 rayOrigin, Vector3 rayDirection, Vector3 vertex0, Vector3 vertex1, Vector3 vertex2)
        {
            if (!IntersectRayTriangle(rayOrigin, rayDirection, vertex0, vertex1, vertex2, out float u, out float v, out float distance))
            {
                return null;
            }
            return rayOrigin + rayDirection * distance;
        }

        /// <summary>
        /// As GetRayTriangleIntersectionPoint, for the player's downward rays, which start at
        /// int.MaxValue height: the point is taken on the triangle itself, since origin plus
        /// distance at that height keeps no fraction of the ground height in a float. The player
        /// and tile are not needed for this.
        /// </summary>
        public static Vector3? GetRayTriangleIntersectionPointPlayer(Vector3 rayOrigin, Vector3 rayDirection, Vector3 vertex0, Vector3 vertex1, Vector3 vertex2, Player.Player player, LevelTile tile)
        {
            if (!IntersectRayTriangle(rayOrigin, rayDirection, vertex0, vertex1, vertex2, out float u, out float v, out float distance))
            {
                return null;
            }
            return vertex0 + u * (vertex1 - vertex0) + v * (vertex2 - vertex0);
        }

        /// <summary>
        /// Moller-Trumbore: u and v are the hit's barycentric coordinates along the edges from
        /// vertex0, distance is how far along the ray it lies.
        /// </summary>
        private static bool IntersectRayTriangle(Vector3 rayOrigin, Vector3 rayDirection, Vector3 vertex0, Vector3 vertex1, Vector3 vertex2, out float u, out float v, out float distance)
        {
            u = v = distance = 0f;
            var edge1 = vertex1 - vertex0;
            var edge2 = vertex2 - vertex0;
            var p = Vector3.Cross(rayDirection, edge2);
            float determinant = Vector3.Dot(edge1, p);
            // A ray parallel to the triangle's plane never meets it.
            if (Math.Abs(determinant) < 1e-8f)
            {
                return false;
            }
            float inverse = 1f / determinant;
            var t = rayOrigin - vertex0;
            u = Vector3.Dot(t, p) * inverse;
            if (u < 0f || u > 1f)
            {
                return false;
            }
            var q = Vector3.Cross(t, edge1);
            v = Vector3.Dot(rayDirection, q) * inverse;
            if (v < 0f || u + v > 1f)
            {
                return false;
            }
            distance = Vector3.Dot(edge2, q) * inverse;
            return distance >= 0f;
        }

        /// <summary>
        /// An enemy model's bounding box scale, or null when the model has none of its own.
        /// </summary>
        public static EnemyBboxSizeHelper GetEnemyScaleModifier(string modelName, List<EnemyBboxSizeHelper> repository)
        {
            return repository?.FirstOrDefault(h => h.DoodadName == modelName);
        }

        #endregion

        #region Text and time

        /// <summary>
        /// Milliseconds as minutes, seconds and milliseconds: 83450 gives "01:23.450".
        /// </summary>
        public static string PrepareTime(long milliseconds)
        {
            var time = TimeSpan.FromMilliseconds(milliseconds);
            return string.Format("{0:00}:{1:00}.{2:000}", (int)time.TotalMinutes, time.Seconds, time.Milliseconds);
        }

        private const string PolishChars = "ąćęłńóśźżĄĆĘŁŃÓŚŹŻ";
        private const string LatinChars = "acelnoszzACELNOSZZ";

        /// <summary>
        /// Replaces Polish letters with their plain Latin ones, for fonts that lack them.
        /// </summary>
        public static string RemovePolishChars(string text)
        {
            var chars = text.ToCharArray();
            for (int i = 0; i < chars.Length; i++)
            {
                int index = PolishChars.IndexOf(chars[i]);
                if (index >= 0)
                {
                    chars[i] = LatinChars[index];
                }
            }
            return new string(chars);
        }

        /// <summary>
        /// As MainMenuScreen.StartNewGame finds the intro: phones by the file name alone
        /// ("Cut1.xml" for cut1), elsewhere under Data/Levels/CutScenes.
        /// </summary>
        public static string PrepareCutScenePath(LevelEnum level)
        {
            string name = level.ToString();
            string fileName = char.ToUpperInvariant(name[0]) + name.Substring(1) + ".xml";
            if (!Settings.IsPhone)
            {
                return Settings.PathToLevels + "CutScenes" + Path.DirectorySeparatorChar + fileName;
            }
            return fileName;
        }

        public static bool IsCutScene(LevelEnum level)
        {
            return LevelManager.Instance.GetLevelMetadataForLevelId((int)level).LevelKind == LevelKind.CutScene;
        }

        #endregion

        #region Content and input

        /// <summary>
        /// Loads Effects/&lt;name&gt; through the content manager, beside the other effects.
        /// </summary>
        public static Effect LoadEffect(string effectName, ContentManager content, GraphicsDevice device)
        {
            return content.Load<Effect>("Effects" + Path.DirectorySeparatorChar + effectName);
        }

        /// <summary>
        /// Whether the built asset (.xnb) exists in the given folder under the content root.
        /// </summary>
        public static bool ContentFileExists(ContentManager content, string folder, string assetName)
        {
            try
            {
                using (TitleContainer.OpenStream(Path.Combine(content.RootDirectory, folder, assetName + ".xnb")))
                {
                    return true;
                }
            }
            catch (IOException)
            {
                return false;
            }
        }

        public static bool IsAnyGamePadButtonPressed(GamePadState gamePadState, PlayerIndex playerIndex)
        {
            return Enum.GetValues(typeof(Buttons)).Cast<Buttons>().Any(gamePadState.IsButtonDown);
        }

        /// <summary>
        /// Drops the crates that have no tile under them: Level.BoundCratesToTiles binds every
        /// crate to its tile when the level is read back, and throws for such a crate.
        /// </summary>
        public static List<ICrateItem> ProcessWrongItemsCrates(List<ICrateItem> itemsCrates, Level level)
        {
            return itemsCrates.Where(ic => !(ic is BonusCrate) || level.FindTile(ic.OrgPosition.X, -ic.OrgPosition.Z) != null).ToList();
        }

        #endregion

        #region Look-ups

        /// <summary>
        /// The texture's specular and reflection powers, or null when it has none listed (or the
        /// list is not read yet).
        /// </summary>
        public static TextureParamsHelper GetTextureSpecularReflection(string textureName, List<TextureParamsHelper> repository)
        {
            return repository?.FirstOrDefault(t => t.TextureName == textureName);
        }

        public static DoodadSizeHelper GetLargeDoodadSize(string modelName, List<DoodadSizeHelper> repository)
        {
            return repository?.FirstOrDefault(d => d.DoodadName == modelName);
        }

        public static DoodadSizeHelper GetSmallDoodadSize(string modelName, List<DoodadSizeHelper> repository)
        {
            return repository?.FirstOrDefault(d => d.DoodadName == modelName);
        }

        public static bool GetWrongFrustumDoodad(string modelName)
        {
            return PersistedBetweenLevels.Instance.ModelWrongFrustumRepository?.Contains(modelName) == true;
        }

        public static LeafTreeMapping GetLeafTreeMapping(this string modelName, List<LeafTreeMapping> repository)
        {
            return repository?.FirstOrDefault(m => m.TreeName == modelName);
        }

        #endregion

        #region Fill methods (Data/Conf)

        private static XElement ReadConf(string path)
        {
            return PhoneFileSystemHelper.Instance.GetXmlFile2(path, DataFolders.DataConf);
        }

        private static string ReadName(XElement element)
        {
            return element.Attribute("name").Value;
        }

        private static float Float(XElement element, string attribute)
        {
            return XmlParsingHelper.ParseStringToFloat(element.Attribute(attribute));
        }

        /// <summary>
        /// The name attribute of every element under the root.
        /// </summary>
        private static HashSet<string> ReadNames(string path)
        {
            return new HashSet<string>(ReadConf(path).Elements().Select(ReadName));
        }

        public static List<TextureParamsHelper> FillTextureParamsRepository()
        {
            return ReadConf(Settings.PathToXmlSpecularReflection).Elements("texture")
                .Select(t => new TextureParamsHelper(ReadName(t), Float(t, "specular"), Float(t, "reflection"))).ToList();
        }

        public static List<DoodadSizeHelper> FillDoodadLargeSizeHelpersRepository()
        {
            return ReadDoodadSizes(Settings.PathToXmlLargeDoodads);
        }

        public static List<DoodadSizeHelper> FillDoodadSmallSizeHelpersRepository()
        {
            return ReadDoodadSizes(Settings.PathToXmlSmallDoodads);
        }

        private static List<DoodadSizeHelper> ReadDoodadSizes(string path)
        {
            return ReadConf(path).Elements("model").Select(m => new DoodadSizeHelper(ReadName(m), Float(m, "scale"))).ToList();
        }

        public static HashSet<string> FillWrongFrustumDoodadsRepository()
        {
            return ReadNames(Settings.PathToXmlWrongFrustum);
        }

        public static HashSet<string> FillWindAffectedModelsRepository()
        {
            return ReadNames(Settings.PathToXmlWindAffectedModels);
        }

        public static HashSet<string> FillModelsDisabledShadowsRepository()
        {
            return ReadNames(Settings.PathToXmlDisabledShadows);
        }

        public static HashSet<string> FillModelsDisabledReflectionsRepository()
        {
            return ReadNames(Settings.PathToXmlDisabledReflections);
        }

        public static HashSet<string> FillLevelOfDetailEnabledModelsRepository()
        {
            return ReadNames(Settings.PathToXmlLevelOfDetailEnabledModels);
        }

        public static HashSet<string> FillHiresTextures()
        {
            return ReadNames(Settings.PathToXmlAndroidHiresTextures);
        }

        public static List<string> FillAndroidWrongLightingModelsRepository()
        {
            return ReadNames(Settings.PathToXmlAndroidWrongLightingModels).ToList();
        }

        /// <summary>
        /// Sounds for every level, keyed by their SoundActionItem value.
        /// </summary>
        public static Dictionary<int, SoundElement> FillSoundMappingsDictionary()
        {
            return ReadSounds(ReadConf(Settings.PathToXmlSoundMappings).Elements("sound"));
        }

        /// <summary>
        /// The sounds listed for one level (by its LevelEnum name); none for a level not listed.
        /// </summary>
        public static Dictionary<int, SoundElement> FillSoundMappingsPerLevelDictionary(LevelEnum level)
        {
            var xLevel = ReadConf(Settings.PathToXmlSoundToLevelMappings).Elements("level")
                .FirstOrDefault(l => ReadName(l) == level.ToString());
            return ReadSounds(xLevel == null ? Enumerable.Empty<XElement>() : xLevel.Elements("sound"));
        }

        /// <summary>
        /// Needs action, name, basic and looped; category (GeneralSoundCategory) and models (a
        /// comma-separated list) are for sounds that models make.
        /// </summary>
        private static Dictionary<int, SoundElement> ReadSounds(IEnumerable<XElement> xSounds)
        {
            var sounds = new Dictionary<int, SoundElement>();
            foreach (XElement xSound in xSounds)
            {
                var sound = new SoundElement
                {
                    Name = ReadName(xSound),
                    SoundActionItem = (SoundActionItem)Enum.Parse(typeof(SoundActionItem), xSound.Attribute("action").Value),
                    IsBasic = XmlParsingHelper.ParseStringToBool(xSound.Attribute("basic")),
                    IsLooped = XmlParsingHelper.ParseStringToBool(xSound.Attribute("looped"))
                };
                if (xSound.Attribute("category") != null)
                {
                    sound.GeneralSoundCategory = (GeneralSoundCategory)Enum.Parse(typeof(GeneralSoundCategory), xSound.Attribute("category").Value);
                }
                sound.SetModelName(XmlParsingHelper.ParseString(xSound.Attribute("models")));
                sounds.Add((int)sound.SoundActionItem, sound);
            }
            return sounds;
        }

        public static List<EnemyBboxSizeHelper> FillEnemyBboxSizeHelpersRepository()
        {
            return ReadConf(Settings.PathToXmlEnemiesCustomBoundingBoxes).Elements("enemy")
                .Select(e => new EnemyBboxSizeHelper(ReadName(e), Float(e, "scale"))).ToList();
        }

        public static List<LeafTreeMapping> FillLeafTreeMappingsRepository()
        {
            return ReadConf(Settings.PathToXmlLeafTreeMappings).Elements("tree")
                .Select(t => new LeafTreeMapping(ReadName(t), Float(t, "leavesY"), (LeafKinds)Enum.Parse(typeof(LeafKinds), t.Attribute("kind").Value)))
                .ToList();
        }

        public static Dictionary<string, BoundingSphere> FillModelsBoundingSpheresRepository()
        {
            return ReadConf(Settings.PathToXmlBoundingSpheres).Elements("model").ToDictionary(ReadName,
                m => new BoundingSphere(new Vector3(Float(m, "x"), Float(m, "y"), Float(m, "z")), Float(m, "radius")));
        }

        public static Dictionary<string, BoundingBoxSimplified> FillModelsBoundingBoxesEnemyRepository()
        {
            return ReadConf(Settings.PathToXmlEnemyBoundingBoxes).Elements("model").ToDictionary(ReadName,
                m => new BoundingBoxSimplified(new Vector3(Float(m, "minX"), Float(m, "minY"), Float(m, "minZ")),
                                               new Vector3(Float(m, "maxX"), Float(m, "maxY"), Float(m, "maxZ"))));
        }

        /// <summary>
        /// Keyed by the model's asset path in lower case, as PersistedBetweenLevels.LoadModel looks
        /// it up.
        /// </summary>
        public static Dictionary<string, FbxTextureHelper> FillFbxWrongTexturesRepository()
        {
            return ReadConf(Settings.PathToXmlFbxWrongTextures).Elements("model")
                .ToDictionary(ReadName, m => new FbxTextureHelper(m.Elements("texture")));
        }

        public static Dictionary<PhoneQualityLevels, List<string>> FillPhoneQualityLevelsRepository()
        {
            return ReadConf(Settings.PathToXmlPhoneQualityMapping).Elements("quality").ToDictionary(
                q => (PhoneQualityLevels)Enum.Parse(typeof(PhoneQualityLevels), q.Attribute("level").Value),
                q => q.Elements("phone").Select(ReadName).ToList());
        }

        public static AutorunSettings FillAutorunSettings()
        {
            var xAutorun = ReadConf(Settings.PathToXmlAutorunSettings);
            return new AutorunSettings
            {
                AutorunSpeedNormalModifier = Float(xAutorun, "speedNormalModifier"),
                AutorunSpeedBoostModifier = Float(xAutorun, "speedBoostModifier"),
                AutorunSpeedBoostTime = XmlParsingHelper.ParseStringToInt(xAutorun.Attribute("speedBoostTime")),
                AutorunTurnSpeedModifier = Float(xAutorun, "turnSpeedModifier"),
                AutorunJumpBoost = Float(xAutorun, "jumpBoost")
            };
        }

        public static Dictionary<string, EnemyDistanceHelper> FillEnemyDistanceHelpers()
        {
            return ReadConf(Settings.PathToXmlEnemyDistanceHelpers).Elements("enemy").ToDictionary(ReadName,
                e => new EnemyDistanceHelper { MovingX = Float(e, "movingX"), MovingY = Float(e, "movingY"), MovingZ = Float(e, "movingZ") });
        }

        /// <summary>
        /// The life bar's height above each enemy model at scale 1.
        /// </summary>
        public static Dictionary<string, float> FillEnemyLifebarPositionHelpers()
        {
            return ReadConf(Settings.PathToXmlEnemyLifebarPositionHelpers).Elements("enemy").ToDictionary(ReadName, e => Float(e, "y"));
        }

        public static Dictionary<string, ModelBillboardMetadata> FillBillBoardEnabledModelsRepository()
        {
            return ReadConf(Settings.PathToXmlBillBoardEnabledModels).Elements("model").ToDictionary(ReadName,
                m => new ModelBillboardMetadata { Scale = Float(m, "scale"), IgnoreRotation = XmlParsingHelper.ParseStringToBool(m.Attribute("ignoreRotation")) });
        }

        public static Dictionary<string, ModelTransparencyKind> FillCameraModelsTransparenciesRepository()
        {
            return ReadConf(Settings.PathToXmlCameraModelsTransparencies).Elements("model").ToDictionary(ReadName,
                m => (ModelTransparencyKind)Enum.Parse(typeof(ModelTransparencyKind), m.Attribute("kind").Value));
        }

        /// <summary>
        /// One list of points per flight path, each point an offset from where the crows start.
        /// </summary>
        public static List<List<Vector3>> FillCrowMovementRepository()
        {
            return ReadConf(Settings.PathToXmlCrowsMovement).Elements("path")
                .Select(p => p.Elements("point").Select(v => new Vector3(Float(v, "x"), Float(v, "y"), Float(v, "z"))).ToList())
                .ToList();
        }

        /// <summary>
        /// Fills the English, French and Polish tables from one file, each text element holding
        /// the key and its en, fr and pl texts. English is published last, since GetText fills the
        /// tables while it is null.
        /// </summary>
        public static void FillLocalizationDictionaries()
        {
            var english = new Dictionary<LocalizationStrings, string>();
            var french = new Dictionary<LocalizationStrings, string>();
            var polish = new Dictionary<LocalizationStrings, string>();
            foreach (XElement text in ReadConf(Settings.PathToXmlLocalization).Elements("text"))
            {
                var key = (LocalizationStrings)Enum.Parse(typeof(LocalizationStrings), text.Attribute("key").Value);
                english.Add(key, text.Attribute("en").Value);
                french.Add(key, text.Attribute("fr").Value);
                polish.Add(key, text.Attribute("pl").Value);
            }
            PersistedBetweenLevels.Instance.FrenchLocalization = french;
            PersistedBetweenLevels.Instance.PolishLocalization = polish;
            PersistedBetweenLevels.Instance.EnglishLocalization = english;
        }

        #endregion
    }
}
