/*
 * Keeps one lazily created object that carries game data between levels and loads the content each
 * level needs. Init must run first, because it stores the ContentManager and Effect that every
 * loader uses, creates the file manager and tip screens, and places the menu icons. The level
 * loaders first build distinct lists of tile textures, doodad models and item and crate models
 * from a Level. They load each asset once and assign the shared result back to tiles, doodads,
 * items and crates, looking up per-asset data in repositories held on the singleton. LoadModel
 * underlies every model load, and on Android it caches by asset name until Reset clears that cache
 * along with the per-level static flags.
 */
using MideRo.Graphics;
using MideRo.FileManager;
using MideRo.Graphics._2d.ModelBillBoards;
using MideRo.Graphics.DustPositioned;
using MideRo.Graphics.FoliagePositioned;
using MideRo.Graphics.ModelBase;
using FennoLia.Phone;
using MideRo.Logics.Enemies;
using MideRo.Localization;
using MideRo.Others;
using MideRo.Screens.Manager;
using MideRo.World;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Linq.Expressions;

namespace MideRo.Logics
{
    public class PersistedBetweenLevels
    {
        /// <summary>
        /// Set by Init and used by every loader below, so no loading method can run before Init has
        /// been called.
        /// </summary>
        ContentManager _content;
        /// <summary>
        /// Not touched by Reset, so its value carries over from one level to the next.
        /// </summary>
        internal int CheatPlayerSpeed = 1;

        /// <summary>
        /// The Lazy below uses the default thread-safe mode, so the first read of Instance builds
        /// the object exactly once. The constructor is still public, but the loaders read
        /// repositories and call LoadModel through Instance, so even a separately built object
        /// works against the singleton's data.
        /// </summary>
        public static PersistedBetweenLevels Instance { get { return Lazy.Value; } }
        private static readonly Lazy<PersistedBetweenLevels> Lazy = new Lazy<PersistedBetweenLevels>(() => { return new PersistedBetweenLevels(); });
        /// <summary>
        /// The effect is cloned onto every mesh part by LoadModel; a later Init replaces it only
        /// for models loaded after that call.
        /// </summary>
        Effect _effect;
        public LoadingTipScreens LoadingTipScreens;
        public IFileManager FileManager;
        /// <summary>
        /// This static flag and the others below, except Contrast, are set back to their defaults
        /// by Reset. Code that reads them during a level sees the values for the current level
        /// only.
        /// </summary>
        public static bool UpdateCameraPosition = false;
        public static bool LastTimeCameraRight = false;
        /// <summary>
        /// A null value marks the indexes as not yet chosen for the current level; Reset puts null
        /// back.
        /// </summary>
        public static List<int> ItemsIndexes = null;
        public bool ShowedFbNotification;
        public static float Contrast = 1f;
        public static bool RenderWithNoTextures = false;
        public static bool IsFixupCameraActive = false;
        public static bool TreeWindRandomized = false;
        public static bool ItemsRandomized = false;
        public Dictionary<LocalizationStrings, string> EnglishLocalization;
        public Dictionary<LocalizationStrings, string> PolishLocalization;
        public Dictionary<LocalizationStrings, string> FrenchLocalization;
        /// <summary>
        /// Of these repositories, this class reads the following. TextureParamsHelpersRepository is
        /// read for specular settings, and ModelsBoundingSpheresRepository for doodad, item and
        /// crate spheres. ModelsWithBillBoards supplies billboard metadata, and
        /// FbxWrongTexturesRepository, keyed by lowercased asset name, supplies diffuse fallbacks.
        /// None of them is filled in this file, so they must be populated before the loaders that
        /// index into them run.
        /// </summary>
        public List<TextureParamsHelper> TextureParamsHelpersRepository { get; set; }
        public List<DoodadSizeHelper> DoodadLargeSizeHelpersRepository { get; set; }
        public List<EnemyBboxSizeHelper> EnemyBboxSizeHelpersRepository { get; set; }
        public List<DoodadSizeHelper> DoodadSmallSizeHelpersRepository { get; set; }
        public List<string> AndroidWrongLightingModels { get; set; }
        public HashSet<string> AndroidHiresTextures { get; set; }
        public HashSet<string> DoodadAffectedByWindRepository { get; set; }
        public HashSet<string> ModelWrongFrustumRepository { get; set; }
        public HashSet<string> ModelsWithLevelOfDetail { get; set; }
        public Dictionary<string, ModelBillboardMetadata> ModelsWithBillBoards { get; set; }
        public Dictionary<string, BoundingSphere> ModelsBoundingSpheresRepository { get; set; }
        public Dictionary<string, BoundingBoxSimplified> ModelsBoundingBoxesEnemyRepository { get; set; }
        public HashSet<string> ModelsDisabledShadowsRepository { get; set; }
        public HashSet<string> ModelsDisabledReflectionsRepository { get; set; }
        public Dictionary<string, FbxTextureHelper> FbxWrongTexturesRepository { get; set; }
        public Dictionary<PhoneQualityLevels, List<string>> PhoneQualityMappingRepository { get; set; }
        public Dictionary<string, EnemyDistanceHelper> EnemyDistanceHelpersRepository { get; set; }
        public Dictionary<string, float> EnemyLifebarHelpersRepository { get; set; }
        public Dictionary<string, ModelTransparencyKind> ModelsCameraTransparentRepository { get; set; }
        public List<List<Vector3>> CrowMovementRepository { get; set; }
        public Vector2 FacebookIconPosition;
        public Vector2 InstagramIconPosition;
        public Vector2 SpeakerPosition;
        public Vector2 GoogleSignInOutPosition;

        public PersistedBetweenLevels()
        { }

        /// <summary>
        /// Calling this more than once is allowed. Content and effect are replaced each time, while
        /// the tip screens and file manager are built only on the first call, when they are still
        /// null.
        /// </summary>
        public void Init(ContentManager content, Effect effect, ScreenManager screenManager)
        {
            _content = content;
            _effect = effect;
            if (LoadingTipScreens == null)
            {
                LoadingTipScreens = new LoadingTipScreens(screenManager);
            }
            #region FileManager Init
            if (FileManager == null)
            {
                InitManager();
            }
            #endregion
            #region positions of icons

            // Android positions use device resolution, other phones the scaled resolution. For
            // resolution kinds other than 480p and 720p the positions are not set here and keep
            // their previous or default values.
            if (Settings.PhoneType == PhoneType.Android)
            {
                // Example at a 1920x1080 Android device: sign-in at (1620, 955), Facebook at (25,
                // 955), Instagram at (175, 955) and speaker at (1795, 955).
                GoogleSignInOutPosition = new Vector2(Settings.xDeviceRes - 300, Settings.yDeviceRes - 125);

                FacebookIconPosition = new Vector2(25f, Settings.yDeviceRes - 125);
                InstagramIconPosition = new Vector2(FacebookIconPosition.X + 150f, Settings.yDeviceRes - 125);
                SpeakerPosition = new Vector2(Settings.xDeviceRes - 125, Settings.yDeviceRes - 125);
            }
            else
            {
                if (Settings.ResolutionKind == ResolutionKinds.r480p)
                {
                    FacebookIconPosition = new Vector2(15f, Settings.yRes - 65);
                    InstagramIconPosition = new Vector2(FacebookIconPosition.X + 150f, Settings.yRes - 65);
                    SpeakerPosition = new Vector2(Settings.xRes - 65, Settings.yRes - 65);
                }
                else if (Settings.ResolutionKind == ResolutionKinds.r720p)
                {
                    FacebookIconPosition = new Vector2(25f, Settings.yRes - 125);
                    InstagramIconPosition = new Vector2(FacebookIconPosition.X + 150f, Settings.yRes - 125);
                    SpeakerPosition = new Vector2(Settings.xRes - 125, Settings.yRes - 125);
                }
            }
            #endregion            
        }

        public void InitManager()
        {
            // An AndroidManager is created whatever the PhoneType setting is.
            FileManager = new Phone.Android.AndroidManager();
        }


        /// <summary>
        /// Clears per-level static flags before the next level; on Android it also drops the model
        /// cache, so models from the finished level are not returned again.
        /// </summary>
        public void Reset()
        {
            UpdateCameraPosition = false;
            RenderWithNoTextures = false; //for iphone
            ItemWasSpawned = false;
            ForceUpdateCamera = false;
            LastTimeCameraRight = false; //for enemy rotation when turn around
            IsFixupCameraActive = false;
            TreeWindRandomized = false;
            ItemsRandomized = false;            
            ItemsIndexes = null;
            if(Settings.PhoneType == PhoneType.Android)
            {
                // Emptying the cache is safe here because LoadModel re-adds each model the next
                // time it is loaded on Android.
                _loadedModels.Clear();
            }
        }


        //timespan how many seconds until new hour
        TimeSpan _timeOfLastHourUpdate = new TimeSpan(0);
        /// <summary>
        /// Collects the distinct item and crate kinds a level needs, loads one model for each, then
        /// gives every item and crate in the level its model, textures and bounding spheres.
        /// modelsItems is replaced with a new dictionary, but modelsCrates is only added to, so the
        /// caller must pass a non-null one with no entries for these crate kinds, or Add throws.
        /// </summary>
        public void FillCratesItemsBasedOn(Level level, ref Dictionary<int, BasicModel> modelsItems, ref Dictionary<int, BasicModel> modelsCrates)
        {
            #region fill lists
            List<ItemKind> itemKindsList = new List<ItemKind>();
            List<CrateKind> crateKindsList = new List<CrateKind>();
            foreach (ICrateItem ic in level.ItemsCrates)
            {
                if (ic is Item)
                {
                    Item item = ic as Item;
                    if (!itemKindsList.Contains(item.ItemKind))
                    {
                        itemKindsList.Add(item.ItemKind);
                    }
                }
                else if (ic is BonusCrate)
                {
                    BonusCrate bc = ic as BonusCrate;
                    if (!crateKindsList.Contains(bc.CrateKind)) //gdy  - crate
                    {
                        crateKindsList.Add(bc.CrateKind);
                    }
                    // An item held inside a crate gets its model loaded now, even when no loose
                    // item of that kind is in the level, so it can be shown when the crate
                    // releases it.
                    if (bc.ItemKindContained != null)
                    {
                        if (!itemKindsList.Contains(bc.ItemKindContained.Value)) //gdy - item w crate
                        {
                            itemKindsList.Add(bc.ItemKindContained.Value);
                        }
                    }
                }
            }
            // Enemy drops are added to the item kinds for the same reason. Their models are loaded
            // here, but the assignment loop below only covers level.ItemsCrates.
            foreach (Doodad d in level.Doodads)
            {
                if (d.IsEnemy)
                {
                    if (d.EnemyLogics.ItemToSpawn != null)
                    {
                        if (!itemKindsList.Contains(d.EnemyLogics.ItemToSpawn.Value)) // gdy  - item od enemies
                        {
                            itemKindsList.Add(d.EnemyLogics.ItemToSpawn.Value);
                        }
                    }
                }
            }
            #endregion
            #region fill modelsItems and modelsCrates
            modelsItems = new Dictionary<int, BasicModel>();
            foreach (ItemKind ik in itemKindsList)
            {
                BasicModel bm = new BasicModel();
                // Item models live at Models/Specials/<kind>/<kind>, using the platform directory
                // separator.
                bm.Model = Instance.LoadModel(string.Format("Models{0}Specials{1}{2}{3}{4}", Path.DirectorySeparatorChar, Path.DirectorySeparatorChar, ik.ToString(), Path.DirectorySeparatorChar, ik.ToString()),
                                               out bm.Textures);
                bm.ModelName = ik.ToString();
                modelsItems.Add((int)ik, bm);
            }
            foreach (CrateKind ck in crateKindsList)
            {
                BasicModel bm = new BasicModel();
                // Crate folders and files carry a crate_ prefix, while ModelName below stores only
                // the bare kind name.
                bm.Model = Instance.LoadModel(string.Format("Models{0}Specials{1}crate_{2}{3}crate_{4}", Path.DirectorySeparatorChar, Path.DirectorySeparatorChar, ck.ToString(), Path.DirectorySeparatorChar, ck.ToString()),
                                               out bm.Textures);
                bm.ModelName = ck.ToString();
                modelsCrates.Add((int)ck, bm);
            }            
            #endregion
            #region set textures and bounding sphere for items and crates
            // This loop relies on the fill loops above: every kind it indexes is present because
            // it was collected from the same ItemsCrates list.
            foreach (ICrateItem ic in level.ItemsCrates)
            {
                if (ic is Item)
                {
                    Item item = ic as Item;
                    item.SetModelAndTextures(modelsItems[(int)item.ItemKind]);
                    // Sphere repository keys are lowercase, so the kind name is lowercased; a
                    // missing key throws KeyNotFoundException.
                    item.SetBoundingSphereFromRepo(Instance.ModelsBoundingSpheresRepository[item.ItemKind.ToString().ToLower()], true);
                    item.BoundingSphereVisibility = item.BoundingSphere;

                }
                else if (ic is BonusCrate)
                {
                    BonusCrate bc = ic as BonusCrate;
                    bc.SetModelAndTextures(modelsCrates[(int)bc.CrateKind]);
                    bc.SetBoundingSphereFromRepo(Instance.ModelsBoundingSpheresRepository["crate_" + bc.CrateKind.ToString().ToLower()], true);
                    // A crate's visibility sphere keeps the centre but doubles the radius; for
                    // example, a radius of 0.4 becomes 0.8. Items use their collision sphere
                    // unchanged.
                    bc.BoundingSphereVisibility = new BoundingSphere(bc.BoundingSphere.Center, bc.BoundingSphere.Radius * 2f);
                }
            }
            #endregion            
            GameConsole.Instance.WriteLine("Loaded " + modelsItems.Count.ToString() + modelsCrates.Count.ToString() + " items/crates.");
        }

        /// <summary>
        /// Links each doodad to its model by position in modelsDoodads, the list built by
        /// FillModelsListBasedOn. The first entry with a matching name wins. If no name matches,
        /// ModelId keeps whatever value it already had.
        /// </summary>
        public void SetModelIDs(ref Level level, ref List<ModelNamed> modelsDoodads)
        {
            foreach (Doodad d in level.Doodads)
            {
                for (int i = 0; i < modelsDoodads.Count; i++)
                {
                    if (modelsDoodads[i].ModelName == d.ModelName)
                    {
                        d.ModelId = i;
                        break;
                    }
                }
                // The repository key is the model name as stored, not lowercased. Doodads without
                // a sphere entry keep their ModelId but get no model or sphere from this method.
                if (Instance.ModelsBoundingSpheresRepository.ContainsKey(d.ModelName))
                {
                    d.SetModelAndTextures(modelsDoodads[d.ModelId]);
                    d.SetBoundingSphereFromRepo(Instance.ModelsBoundingSpheresRepository[d.ModelName], false);
                    // Doodads with a radius under 0.5 are marked small. A flag that is already
                    // true is never cleared here.
                    if (!d.IsSmallModel && d.BoundingSphere.Radius < 0.5f)
                    {
                        d.IsSmallModel = true;
                    }
                }
            }
        }

        /// <summary>
        /// Advances the level clock by one in-game hour each time hourInSec real seconds pass, then
        /// lets the sun light update using the time of the last hour step.
        /// </summary>
        public void UpdateDayTime(GameTime gameTime, Level level)
        { 

            // A zero TimeSpan means no hour has been counted yet. The first call only records the
            // current time and returns. If TotalGameTime is still zero, the next call does the
            // same again.
            if(_timeOfLastHourUpdate == new TimeSpan(0)){ _timeOfLastHourUpdate = gameTime.TotalGameTime; return; }
            // Integer division: for example, 480 seconds per day gives 20 seconds per in-game
            // hour, and 500 also gives 20.
            int hourInSec = level.SunLight.DayNight24HInGameSeconds / 24; //game has 24*X (x=number)s in 24 hours           
            
            // The comparison is strict, so with hourInSec 20 the hour changes on the first frame
            // more than 20 seconds after the last step. Any extra time beyond that is dropped,
            // because the new stamp is the current time.
            if (gameTime.TotalGameTime - _timeOfLastHourUpdate > new TimeSpan(0, 0, hourInSec))
            {       
                _timeOfLastHourUpdate = gameTime.TotalGameTime; 
                // The clock runs from 1 to 24: it wraps from exactly 24 back to 1, so 0 is never
                // produced by this step.
                if(level.SunLight.CurrentDayTime==24f)
                {
                    level.SunLight.CurrentDayTime = 1f;
                }
                else { level.SunLight.CurrentDayTime += 1f; }
                GameConsole.Instance.WriteLine("Current time in game is " + level.SunLight.CurrentDayTime);
            }
            level.SunLight.UpdateDayNightCycle(gameTime.TotalGameTime, level.SunLight.CurrentDayTime, _timeOfLastHourUpdate, hourInSec);
        }

        /// <summary>
        /// Loads one TextureSet per distinct tile texture name, then replaces each tile's
        /// TextureSet with the loaded one. Tiles that share a name end up sharing one object, and
        /// the returned dictionary holds the same instances.
        /// </summary>
        public Dictionary<string, TextureSet> FillTexturesBasedOn(Level level)
        {
            #region prepare texture names list from level
            var texturesList = new List<string>();
            foreach (LevelTile tile in level.Tiles)
            {
                if (!texturesList.Contains(tile.TextureSet.Name))
                {
                    if (tile.TextureSet.Name != null)
                    {
                        texturesList.Add(tile.TextureSet.Name);
                    }
                }
            }
            #endregion
            #region load textures from file and return
            var textures = new Dictionary<string, TextureSet>();
            foreach (string s in texturesList) //je wszystkie nazwy 
            {
                TextureSet ts = new TextureSet(level.Device, s, _content, true);
                // Textures with a matching entry in TextureParamsHelpersRepository get their
                // specular reflection power applied; others keep the TextureSet defaults.
                var rechArgs = LibraryOthers.GetTextureSpecularReflection(s, Instance.TextureParamsHelpersRepository);
                if(rechArgs != null)
                {
                    ts.SetSpecularReflectionPower(rechArgs);
                }
                textures.Add(s, ts);
            }
            GameConsole.Instance.WriteLine("Loaded " + texturesList.Count + " textures.");

            #endregion
            #region assign textureset to level
            foreach (LevelTile tile in level.Tiles)
            {
                tile.TextureSet = textures[tile.TextureSet.Name]; // po tym jak dodam do slownika powyzej na pewno je znajdzie
            }
            #endregion

            return textures;
        }

        /// <summary>
        /// Each get builds a new dictionary, so callers may change the result without affecting
        /// later reads. The keys here, in GrassNamePath and in FlowerNamePath must stay distinct
        /// across all three, because FillFoliageTextures merges them with Add.
        /// </summary>
        public Dictionary<string, string> DryGrassNamePath
        {
            get
            {
                var dictionary = new Dictionary<string, string>();
                dictionary.Add("grass_dry_short_01", string.Format("Billboards{0}DryGrass{1}grass_dry_short_01", Path.DirectorySeparatorChar, Path.DirectorySeparatorChar));
                dictionary.Add("grass_dry_medium_01", string.Format("Billboards{0}DryGrass{1}grass_dry_medium_01", Path.DirectorySeparatorChar, Path.DirectorySeparatorChar));
                dictionary.Add("grass_dry_tall_01", string.Format("Billboards{0}DryGrass{1}grass_dry_tall_01", Path.DirectorySeparatorChar, Path.DirectorySeparatorChar));
                dictionary.Add("grain", string.Format("Billboards{0}DryGrass{1}grain", Path.DirectorySeparatorChar, Path.DirectorySeparatorChar));
                return dictionary;
            }
        }
        public Dictionary<string, string> GrassNamePath
        {
            get
            {
                var dictionary = new Dictionary<string, string>();
                dictionary.Add("billboardgrass0001", string.Format("Billboards{0}Grass{1}billboardgrass0001", Path.DirectorySeparatorChar, Path.DirectorySeparatorChar));
                dictionary.Add("billboardgrass0002", string.Format("Billboards{0}Grass{1}billboardgrass0002", Path.DirectorySeparatorChar, Path.DirectorySeparatorChar));
                dictionary.Add("foxtails_01", string.Format("Billboards{0}Grass{1}foxtails_01", Path.DirectorySeparatorChar, Path.DirectorySeparatorChar));
                dictionary.Add("grass", string.Format("Billboards{0}Grass{1}grass", Path.DirectorySeparatorChar, Path.DirectorySeparatorChar));
                dictionary.Add("grass_lush_soft_01_a", string.Format("Billboards{0}Grass{1}grass_lush_soft_01_a", Path.DirectorySeparatorChar, Path.DirectorySeparatorChar));
                dictionary.Add("grass_lush_soft_01_b", string.Format("Billboards{0}Grass{1}grass_lush_soft_01_b", Path.DirectorySeparatorChar, Path.DirectorySeparatorChar));
                dictionary.Add("grass2", string.Format("Billboards{0}Grass{1}grass2", Path.DirectorySeparatorChar, Path.DirectorySeparatorChar));
                return dictionary;
            }
        }
        public Dictionary<string, string> FlowerNamePath
        {
            get
            {
                var dictionary = new Dictionary<string, string>();
                dictionary.Add("beargrass_flower_01_white", string.Format("Billboards{0}Flowers{1}beargrass_flower_01_white", Path.DirectorySeparatorChar, Path.DirectorySeparatorChar));
                dictionary.Add("beargrass_flower_01_yellow", string.Format("Billboards{0}Flowers{1}beargrass_flower_01_yellow", Path.DirectorySeparatorChar, Path.DirectorySeparatorChar));
                dictionary.Add("billboardblueflowers", string.Format("Billboards{0}Flowers{1}billboardblueflowers", Path.DirectorySeparatorChar, Path.DirectorySeparatorChar));
                dictionary.Add("billboardredflowers", string.Format("Billboards{0}Flowers{1}billboardredflowers", Path.DirectorySeparatorChar, Path.DirectorySeparatorChar));
                dictionary.Add("royal_catchfly_01_red", string.Format("Billboards{0}Flowers{1}royal_catchfly_01_red", Path.DirectorySeparatorChar, Path.DirectorySeparatorChar));
                dictionary.Add("tulip_01_orange", string.Format("Billboards{0}Flowers{1}tulip_01_orange", Path.DirectorySeparatorChar, Path.DirectorySeparatorChar));
                dictionary.Add("tulip_01_purple", string.Format("Billboards{0}Flowers{1}tulip_01_purple", Path.DirectorySeparatorChar, Path.DirectorySeparatorChar));
                dictionary.Add("tulip_01_red", string.Format("Billboards{0}Flowers{1}tulip_01_red", Path.DirectorySeparatorChar, Path.DirectorySeparatorChar));
                dictionary.Add("tulip_01_white", string.Format("Billboards{0}Flowers{1}tulip_01_white", Path.DirectorySeparatorChar, Path.DirectorySeparatorChar));
                dictionary.Add("tulip_01_yellow", string.Format("Billboards{0}Flowers{1}tulip_01_yellow", Path.DirectorySeparatorChar, Path.DirectorySeparatorChar));
                return dictionary;
            }
        }
        /// <summary>
        /// Loads one texture per distinct foliage name found in the elements. Names listed in the
        /// three name-path properties use their mapped path; any other name is loaded from
        /// Billboards/Others/&lt;name&gt;.
        /// </summary>
        public Dictionary<string, Texture2D> FillFoliageTextures(List<FoliageElement> elements)
        {
            Dictionary<string, Texture2D> grassTextures = new Dictionary<string, Texture2D>();
            var uniqueFolageNames = elements.Select(s => s.FoliageName).Distinct();

            // Adding a name that appears in more than one of the three properties would throw
            // here.
            Dictionary<string, string> namePath = new Dictionary<string, string>();
            foreach (KeyValuePair<string, string> kvp in Instance.DryGrassNamePath)
            {
                namePath.Add(kvp.Key, kvp.Value);
            }
            foreach (KeyValuePair<string, string> kvp in Instance.GrassNamePath)
            {
                namePath.Add(kvp.Key, kvp.Value);
            }
            foreach (KeyValuePair<string, string> kvp in Instance.FlowerNamePath)
            {
                namePath.Add(kvp.Key, kvp.Value);
            }

            foreach (string txName in uniqueFolageNames)
            {
                if (namePath.ContainsKey(txName))
                {
                    grassTextures.Add(txName, _content.Load<Texture2D>(namePath[txName]));
                }
                else
                {
                    grassTextures.Add(txName, _content.Load<Texture2D>(string.Format("Billboards{0}Others{1}", Path.DirectorySeparatorChar, Path.DirectorySeparatorChar) + txName));                    
                }
            }
            return grassTextures;
        }
        /// <summary>
        /// List order follows the enumeration order of DryGrassNamePath.
        /// </summary>
        public List<Texture2D> FillDryGrassList()
        {
            var texturesList = new List<Texture2D>();
            foreach (KeyValuePair<string, string> kvp in DryGrassNamePath)
            {
                texturesList.Add(_content.Load<Texture2D>(kvp.Value));
            }
            return texturesList;
        }
        /// <summary>
        /// The order differs from GrassNamePath, and the two billboardgrass textures are not
        /// loaded. Callers indexing this list get grass2 at 0 through grass_lush_soft_01_b at 4.
        /// </summary>
        public List<Texture2D> FillGrassList()
        {
            var texturesList = new List<Texture2D>();
            string path = string.Format("Billboards{0}Grass{1}", Path.DirectorySeparatorChar, Path.DirectorySeparatorChar);
            texturesList.Add(_content.Load<Texture2D>(path + "grass2"));
            texturesList.Add(_content.Load<Texture2D>(path + "grass"));
            texturesList.Add(_content.Load<Texture2D>(path + "foxtails_01"));
            texturesList.Add(_content.Load<Texture2D>(path + "grass_lush_soft_01_a"));
            texturesList.Add(_content.Load<Texture2D>(path + "grass_lush_soft_01_b"));
            return texturesList;
        }
        public List<Texture2D> FillFlowersList()
        {
            var texturesList = new List<Texture2D>();
            foreach (KeyValuePair<string, string> kvp in FlowerNamePath)
            {
                texturesList.Add(_content.Load<Texture2D>(kvp.Value));
            }
            return texturesList;
        }


        /// <summary>
        /// Builds one ModelNamed per distinct doodad model name, in order of first appearance in
        /// level.Doodads. SetModelIDs relies on this order for its indexes. Each model is loaded
        /// from Models/Doodads/&lt;name&gt;/&lt;name&gt;.
        /// </summary>
        public List<ModelNamed> FillModelsListBasedOn(Level level)
        {
            var modelsList = new List<ModelNamed>();
            foreach (Doodad dood in level.Doodads)
            {
                if (modelsList.FirstOrDefault(tt => tt.ModelName == dood.ModelName) == null)
                {
                    var mn = new ModelNamed();

                    string rootPath = string.Format("Models{0}Doodads{1}", Path.DirectorySeparatorChar, Path.DirectorySeparatorChar);

                    mn.Model = LoadModel(rootPath + dood.ModelName + Path.DirectorySeparatorChar + dood.ModelName,//nazwa
                                         out mn.Textures);//tablica textur

                    mn.ModelName = dood.ModelName;
                    // Billboards load only when the setting is above zero and metadata exists. A
                    // low-detail doodad always takes its billboard texture, scale and rotation
                    // flag from its high-detail model's name.
                    if (Settings.IsBillBoardingEnabled > 0)
                    {
                        if (Instance.ModelsWithBillBoards.ContainsKey(dood.ModelName) ||
                            (dood.IsLowDetailModel && Instance.ModelsWithBillBoards.ContainsKey(dood.HighDetailModelName)))
                        {
                            string modelName = dood.ModelName;
                            if (dood.IsLowDetailModel) { modelName = dood.HighDetailModelName; }
                            mn.BillBoard = _content.Load<Texture2D>(string.Format("Billboards{0}Models{1}{2}", Path.DirectorySeparatorChar, Path.DirectorySeparatorChar, modelName));
                            mn.BillBoardScale = Instance.ModelsWithBillBoards[modelName].Scale;
                            mn.BillBoardIgnoreRotation = Instance.ModelsWithBillBoards[modelName].IgnoreRotation;
                        }
                    }
                    modelsList.Add(mn);
                }
            }
            GameConsole.Instance.WriteLine("Loaded " + modelsList.Count.ToString() + " models.");
            return modelsList;
        }
 
        /// <summary>
        /// Loads the 12 animation frames for one leaf colour. Any kind other than Brown, Green or
        /// Yellow gives an empty list.
        /// </summary>
        public List<Texture2D> FillLeavesList(Graphics.Leaf.LeafKinds kinds)
        {
            var texturesList = new List<Texture2D>();
            for (int i = 0; i < 12; i++) //jest 12 klatek
            {
                string number = i.ToString();
                // Numbers below 10 are padded and then prefixed with frame_0, so frame 3 loads
                // frame_003 and frame 11 loads frame_011.
                if (i < 10) number = "0" + number;
                if (kinds == Graphics.Leaf.LeafKinds.Brown)
                {
                    texturesList.Add(_content.Load<Texture2D>(string.Format("Billboards{0}Leaves{1}brown{2}frame_0", Path.DirectorySeparatorChar, Path.DirectorySeparatorChar, Path.DirectorySeparatorChar) + number));
                }
                else if (kinds == Graphics.Leaf.LeafKinds.Green)
                {
                    texturesList.Add(_content.Load<Texture2D>(string.Format("Billboards{0}Leaves{1}green{2}frame_0", Path.DirectorySeparatorChar, Path.DirectorySeparatorChar, Path.DirectorySeparatorChar) + number));
                }
                else if (kinds == Graphics.Leaf.LeafKinds.Yellow)
                {
                    texturesList.Add(_content.Load<Texture2D>(string.Format("Billboards{0}Leaves{1}yellow{2}frame_0", Path.DirectorySeparatorChar, Path.DirectorySeparatorChar, Path.DirectorySeparatorChar) + number));                 
                }
            }
            return texturesList;
        }

        /// <summary>
        /// DiamondParticles uses the blue dust texture and LifeParticles the red one;
        /// FillParticlesPositioned reuses entries from this result.
        /// </summary>
        public Dictionary<ParticlesKind, Texture2D> FillParticles()
        {
            var particlesTexturesList = new Dictionary<ParticlesKind, Texture2D>();
            string path = string.Format("Billboards{0}Dust{1}", Path.DirectorySeparatorChar, Path.DirectorySeparatorChar);
            particlesTexturesList.Add(ParticlesKind.Green, _content.Load<Texture2D>(path + "green"));            
            particlesTexturesList.Add(ParticlesKind.GreenBlue, _content.Load<Texture2D>(path + "greenblue"));
            particlesTexturesList.Add(ParticlesKind.LightBlue, _content.Load<Texture2D>(path + "lightBlue"));
            particlesTexturesList.Add(ParticlesKind.DiamondParticles, _content.Load<Texture2D>(path + "blue"));
            particlesTexturesList.Add(ParticlesKind.LifeParticles, _content.Load<Texture2D>(path + "red"));
            return particlesTexturesList;
        }
        /// <summary>
        /// Must get the dictionary from FillParticles. The Green and Red positioned kinds reuse
        /// that dictionary's Green and LifeParticles textures rather than loading their own, and a
        /// missing key throws.
        /// </summary>
        public Dictionary<DustPositionedKind, Texture2D> FillParticlesPositioned(Dictionary<ParticlesKind, Texture2D> dicParticlesTextures)
        {
            var particlesTexturesList = new Dictionary<DustPositionedKind, Texture2D>();
            string path = string.Format("Billboards{0}Dust{1}", Path.DirectorySeparatorChar, Path.DirectorySeparatorChar);
            particlesTexturesList.Add(DustPositionedKind.Blue, _content.Load<Texture2D>(path + "blue2"));
            particlesTexturesList.Add(DustPositionedKind.Gray, _content.Load<Texture2D>(path + "dust1"));
            particlesTexturesList.Add(DustPositionedKind.Green, dicParticlesTextures[ParticlesKind.Green]);
            particlesTexturesList.Add(DustPositionedKind.Red, dicParticlesTextures[ParticlesKind.LifeParticles]);
            particlesTexturesList.Add(DustPositionedKind.Yellow, _content.Load<Texture2D>(path + "yellow"));
            return particlesTexturesList;
        }

        /// <summary>
        /// Loads one model per OtherModels value, keyed by the enum's integer value. On Android the
        /// name is lowercased for both the path and ModelName; fire and bird are read from Doodads,
        /// everything else from Specials.
        /// </summary>
        public Dictionary<int, BasicModel> FillOtherModels()
        {
            var dicOtherModels = new Dictionary<int, BasicModel>();
            // Keys are the enum's integer values, so the caller can index the result with
            // (int)OtherModels.
            foreach (OtherModels om in Enum.GetValues(typeof(OtherModels)))
            {
                var bm = new BasicModel();
                string modelName = om.ToString();
                if (Settings.PhoneType == PhoneType.Android)
                {
                    modelName = modelName.ToLower();
                }
                string folder = "Specials";
                if(om == OtherModels.fire || om == OtherModels.bird) { folder = "Doodads"; }
                bm.Model = LoadModel(string.Format("Models{0}{1}{2}{3}{4}{5}",
                    Path.DirectorySeparatorChar, folder, Path.DirectorySeparatorChar, modelName, Path.DirectorySeparatorChar, modelName),
                                      out bm.Textures);
                // On Android the stored ModelName is lowercase as well, so comparisons against it
                // must use the lowercased form there.
                bm.ModelName = modelName;
                dicOtherModels.Add((int)om, bm);

            }
            GameConsole.Instance.WriteLine("Data->Loaded " + dicOtherModels.Count.ToString() + " other models.");
            return dicOtherModels;
        }


        /// <summary>
        /// Holds the Android model cache, keyed by exact asset name; the same asset written with
        /// different case or separators is cached twice.
        /// </summary>
        Dictionary<string, ModelTextures> _loadedModels = new Dictionary<string, ModelTextures>();
        /// <summary>
        /// Loads a model with one TextureSet per effect of each mesh, in mesh then effect order,
        /// and replaces every mesh part effect with a clone of the shared effect. On Android the
        /// result is cached by asset name, so a second call for the same name returns the same
        /// Model and the same textures list instance; callers that modify the list or its
        /// TextureSets change the cached copy too.
        /// </summary>
        public Model LoadModel(string assetName, out List<TextureSet> textures)
        {
            // The cache is checked only on Android, and Reset clears it only on Android, so on
            // other phone types every call loads the asset again through the content manager.
            if (Settings.PhoneType == PhoneType.Android)
            {
                if (_loadedModels.ContainsKey(assetName))
                {
                    var mt = _loadedModels[assetName];
                    textures = mt.Textures;
                    return mt.Model;
                }
            }
            

            // Textures must be read before the effects are swapped below, because this loop reads
            // each Texture from the original BasicEffect of every mesh.
            Model model = _content.Load<Model>(assetName);

            textures = new List<TextureSet>();
            foreach (ModelMesh mesh in model.Meshes)
            {
                foreach (BasicEffect currentEffect in mesh.Effects)
                {       
                    TextureSet textureSet = new TextureSet
                    {
                        Diffuse = currentEffect.Texture,
                    };
                    // On phones, a missing diffuse is looked up in the fallback repository by
                    // lowercased asset name. The index used is textures.Count, which counts
                    // effects across all meshes so far. For example, the first effect of a second
                    // mesh after a two-effect mesh is index 2.
                    if (Settings.IsPhone && textureSet.Diffuse == null && Instance.FbxWrongTexturesRepository.ContainsKey(assetName.ToLower()))
                    {
                        var wrongTextures = Instance.FbxWrongTexturesRepository[assetName.ToLower()];
                        if (wrongTextures.IndexPathDictionary.ContainsKey(textures.Count))
                        {
                            string path = wrongTextures.IndexPathDictionary[textures.Count];
                            textureSet.Diffuse = _content.Load<Texture2D>(path);
                        }
                    }                                  
                    textures.Add(textureSet);
                }
            }

            // Normal maps are loaded only for single-mesh models, and textures[i] is paired with
            // MeshParts[i] of that mesh. Entries with no diffuse get no normal map.
            if (model.Meshes.Count == 1 && Settings.BumpMappingEnabled)
            {
                for (int i = 0; i < textures.Count; i++) //fill for diffuse only
                {
                    if (textures[i].Diffuse != null)
                    {
                        var matTagObj = model.Meshes[0].MeshParts[i].Tag;
                        string modelNameFullPath = assetName;
                        // The folder is cut just after the last backslash or forward slash, keeping
                        // that separator. Example: "Models\Doodads\tree\tree" gives
                        // "Models\Doodads\tree\", then "Models\Doodads\tree\bark_NORM" for a Tag of
                        // "bark".
                        modelNameFullPath = modelNameFullPath.Substring(0, modelNameFullPath.LastIndexOfAny(new[] { '\\', '/' }) + 1);
                        var norm = _content.Load<Texture2D>(modelNameFullPath + matTagObj + "_NORM");
                        textures[i].NormalMap = norm;
                        // The part's Tag becomes the TextureSet name and is also the key for its
                        // specular reflection settings.
                        textures[i].Name = matTagObj.ToString();
                        var pow = LibraryOthers.GetTextureSpecularReflection(matTagObj.ToString(), this.TextureParamsHelpersRepository);
                        if(pow != null)
                        {
                            textures[i].SetSpecularReflectionPower(pow);
                        }
                    }
                }
            }            

            foreach (ModelMesh mesh in model.Meshes)
            {
                foreach (ModelMeshPart meshPart in mesh.MeshParts)
                {
                    // Each part gets its own clone, so parameters set on one part's effect don't
                    // change any other part or the shared effect.
                    meshPart.Effect = _effect.Clone();
                }
            }
            if (Settings.PhoneType == PhoneType.Android)
            {                
                // The entry is added after the effects are swapped, so a cache hit returns a model
                // that already has its cloned effects.
                _loadedModels.Add(assetName, new ModelTextures { Model = model, Textures = textures });
            }
            return model;
        }

        /// <summary>
        /// This and ForceUpdateCamera are static, so every instance shares them; Reset sets both to
        /// false.
        /// </summary>
        public static bool ItemWasSpawned { get; set; }
        public static bool ForceUpdateCamera { get; set; }
    }

}
