/*
 * Holds the game's global configuration, mostly as static members: relative data-file paths,
 * quality and resolution options, view distances, sound state and tuning constants. The singleton
 * Instance is created on first access; its constructor reads the CPU core count, the autorun
 * settings and the device identity. SetPhoneSettings then picks a PhoneQualityLevel from a saved
 * Configuration, a device-name lookup or a timed CPU benchmark. It applies the matching preset
 * through SetOptions, which also fixes the output and render resolutions and calls
 * SetViewDistance, and it chooses the main shader technique last. Static values read before
 * SetPhoneSettings runs are still the field initializers' defaults.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Media;
using PlatformerServices.Domain;
using PlatformerServicesMono.Repository;
using MideRo.Logics;
using System.Collections.Concurrent;
using MideRo.Graphics;
using MideRo.Phone;
using MideRo.FileManager;
using MideRo.Player;
using System.Linq;
using MideRo.Others;
using MideRo.Localization;

namespace MideRo
{
    public class Settings
    {
        /// <summary>
        /// Six 16-bit indices forming two triangles, (0,2,1) and (0,1,3), which share the edge
        /// between vertices 0 and 1, so four vertices draw one quad. CreateIndexBuffer allocates
        /// exactly six entries, so this array's length must stay at six.
        /// </summary>
        public static short[] StandardIndexes = new short[]{
            0, 2, 1, 0, 1, 3
        };

        /// <summary>
        /// Null until CreateIndexBuffer is called with a graphics device.
        /// </summary>
        public IndexBuffer IndexBuffer;
        /// <summary>
        /// Frame cap used by the phone setup: SetPhoneSettings sets it to 30, or to 24 when the
        /// saved configuration asks to conserve battery.
        /// </summary>
        public static int LimitFps = 30;

        /// <summary>
        /// Output resolution. SetOptions always sets it to 800x480 or 1280x720. While it is still
        /// 0, the constructor's resolution check falls through to ResolutionKinds.Other.
        /// </summary>
        public static int xRes, yRes;

        /// <summary>
        /// Render resolution, which SetOptions may set below the output resolution; for example,
        /// 1280x720 output with a 960x540 render size.
        /// </summary>
        public static int xRenderRes, yRenderRes;
        public static int xDeviceRes, yDeviceRes;

        public static int? BatteryLevel = null;

        /// <summary>
        /// Lazily created singleton: the first get runs the private constructor, which also fills
        /// several static fields (core count, autorun settings, device manufacturer and name).
        /// </summary>
        public static Settings Instance
        {
            get
            {
                if (instance == null)
                    instance = new Settings();

                return instance;
            }
        }

        /// <summary>
        /// Rebuilt on every get, unlike the readonly paths below. The trailing separator lets a
        /// file name be appended directly, giving "Data/Effects/" where the separator is '/'.
        /// </summary>
        public static string PathToEffects
        {
            get
            {
                return string.Format("Data{0}Effects{1}", Path.DirectorySeparatorChar,
                                     Path.DirectorySeparatorChar);
            }
        }

      

        /// <summary>
        /// Relative paths built once at type initialization with Path.DirectorySeparatorChar, so
        /// the same code works with either separator. Folder paths end with a separator; file
        /// paths, such as the menu level below, do not.
        /// </summary>
        public static readonly string PathToLevels = string.Format("Data{0}Levels{1}", Path.DirectorySeparatorChar,
                                                             Path.DirectorySeparatorChar);

        public static readonly string PathToLevelsMenu = string.Format("Data{0}Levels{1}Menu{2}test.xml", Path.DirectorySeparatorChar,
                                                             Path.DirectorySeparatorChar, Path.DirectorySeparatorChar);

        /// <summary>
        /// English by default; only SetPhoneSettings overwrites it, and only when a saved
        /// configuration is supplied.
        /// </summary>
        public static LocalizationLanguages Language = LocalizationLanguages.English;

        public static readonly string PathToXmlSpecularReflection = string.Format("Data{0}Conf{1}reflectionSpecular.xml",
                                                                                  Path.DirectorySeparatorChar,
                                                                                  Path.DirectorySeparatorChar);

        

        /// <summary>
        /// Unlike the Conf entries, the two settings files sit directly under the Data folder.
        /// </summary>
        public static readonly string PathToXmlSettings = string.Format("Data{0}settings.xml",
                                                                        Path.DirectorySeparatorChar);

        public static readonly string PathToXmlSettingsWP = string.Format("Data{0}settingsWP.xml",
                                                                        Path.DirectorySeparatorChar);

        public static readonly string PathToXmlLocalization = string.Format("Data{0}Conf{1}localization.xml",
                                                               Path.DirectorySeparatorChar,
                                                               Path.DirectorySeparatorChar);

        public static readonly string PathToXmlLargeDoodads = string.Format("Data{0}Conf{1}largeModels.xml",
                                                                   Path.DirectorySeparatorChar,
                                                                   Path.DirectorySeparatorChar);

        public static readonly string PathToXmlSmallDoodads = string.Format("Data{0}Conf{1}smallModels.xml",
                                                                   Path.DirectorySeparatorChar,
                                                                   Path.DirectorySeparatorChar);

        public static readonly string PathToXmlWrongFrustum = string.Format("Data{0}Conf{1}wrongFrustumModels.xml",
                                                                Path.DirectorySeparatorChar,
                                                                Path.DirectorySeparatorChar);

        public static readonly string PathToXmlWindAffectedModels = string.Format("Data{0}Conf{1}windAffectedModels.xml",
                                                                Path.DirectorySeparatorChar,
                                                                Path.DirectorySeparatorChar);

        public static readonly string PathToXmlSoundMappings = string.Format("Data{0}Conf{1}soundMappings.xml",
                                                                Path.DirectorySeparatorChar,
                                                                Path.DirectorySeparatorChar);

        public static readonly string PathToXmlSoundToLevelMappings = string.Format("Data{0}Conf{1}soundToLevelMappings.xml",
                                                                Path.DirectorySeparatorChar,
                                                                Path.DirectorySeparatorChar);

        public static readonly string PathToXmlEnemiesCustomBoundingBoxes = string.Format("Data{0}Conf{1}enemyCustomSizeBoundingBoxes.xml",
                                                                Path.DirectorySeparatorChar,
                                                                Path.DirectorySeparatorChar);

        public static readonly string PathToXmlLeafTreeMappings = string.Format("Data{0}Conf{1}leafTreeMappings.xml",
                                                               Path.DirectorySeparatorChar,
                                                               Path.DirectorySeparatorChar);

        public static readonly string PathToXmlBoundingSpheres = string.Format("Data{0}Conf{1}boundingSpheresData.xml",
                                                               Path.DirectorySeparatorChar,
                                                               Path.DirectorySeparatorChar);

        public static readonly string PathToXmlEnemyBoundingBoxes = string.Format("Data{0}Conf{1}boundingBoxesEnemyData.xml",
                                                               Path.DirectorySeparatorChar,
                                                               Path.DirectorySeparatorChar);

        public static readonly string PathToXmlDisabledShadows = string.Format("Data{0}Conf{1}disabledShadows.xml",
                                                              Path.DirectorySeparatorChar,
                                                              Path.DirectorySeparatorChar);

        public static readonly string PathToXmlDisabledReflections = string.Format("Data{0}Conf{1}disabledReflections.xml",
                                                              Path.DirectorySeparatorChar,
                                                              Path.DirectorySeparatorChar);

        public static readonly string PathToXmlFbxWrongTextures = string.Format("Data{0}Conf{1}FbxInvalidTextures.xml",
                                                              Path.DirectorySeparatorChar,
                                                              Path.DirectorySeparatorChar);

        public static readonly string PathToXmlPhoneQualityMapping = string.Format("Data{0}Conf{1}PhoneQualityMapping.xml",
                                                              Path.DirectorySeparatorChar,
                                                              Path.DirectorySeparatorChar);

        public static readonly string PathToXmlAutorunSettings = string.Format("Data{0}Conf{1}autorunSettings.xml",
                                                              Path.DirectorySeparatorChar,
                                                              Path.DirectorySeparatorChar);

        public static readonly string PathToXmlEnemyDistanceHelpers = string.Format("Data{0}Conf{1}movingEnemiesAttackDistance.xml",
                                                              Path.DirectorySeparatorChar,
                                                              Path.DirectorySeparatorChar);

        public static readonly string PathToXmlEnemyLifebarPositionHelpers = string.Format("Data{0}Conf{1}LifebarPositionMappings.xml",
                                                              Path.DirectorySeparatorChar,
                                                              Path.DirectorySeparatorChar);

        public static readonly string PathToXmlLevelOfDetailEnabledModels = string.Format("Data{0}Conf{1}LevelOfDetailModels.xml",
                                                              Path.DirectorySeparatorChar,
                                                              Path.DirectorySeparatorChar);

        public static readonly string PathToXmlBillBoardEnabledModels = string.Format("Data{0}Conf{1}billboardModels.xml",
                                                              Path.DirectorySeparatorChar,
                                                              Path.DirectorySeparatorChar);

        public static readonly string PathToXmlCameraModelsTransparencies = string.Format("Data{0}Conf{1}modelsCameraTransparent.xml",
                                                              Path.DirectorySeparatorChar,
                                                              Path.DirectorySeparatorChar);

        public static readonly string PathToXmlCrowsMovement = string.Format("Data{0}Conf{1}crowsMovement.xml",
                                                              Path.DirectorySeparatorChar,
                                                              Path.DirectorySeparatorChar);

        public static readonly string PathToXmlAndroidWrongLightingModels = string.Format("Data{0}Conf{1}androidWrongLightingModels.xml",
                                                              Path.DirectorySeparatorChar,
                                                              Path.DirectorySeparatorChar);

        public static readonly string PathToXmlAndroidHiresTextures = string.Format("Data{0}Conf{1}hiresTextures.xml",
                                                              Path.DirectorySeparatorChar,
                                                              Path.DirectorySeparatorChar);

        /// <summary>
        /// Set to r480p at the start of SetPhoneSettings, then recomputed from xRes/yRes in both
        /// the constructor and SetOptions.
        /// </summary>
        public static ResolutionKinds ResolutionKind { get; private set; }

        public static ViewDistanceEnum ViewDistance { get; private set; }

        public static bool IsFullScreen { get; private set; }

        public static bool IsHiresModeEnabled { get; private set; }

        public static bool SSAOEnabled { get; private set; }

        public static bool DrawOnlyStaticShadows = false;

        public static bool AreLowQualityParticlesEnabled { get; private set; }

        /// <summary>
        /// SetOptions resets this to 50 on every call and only the two ultra-low-CPU presets lower
        /// it to 0.
        /// </summary>
        public static int MaxPositionedParticles = 50;

        /// <summary>
        /// Stays 1 until the constructor stores Environment.ProcessorCount.
        /// AssignAndroidQualityLevel reads it, so calling that method before Instance exists forces
        /// VeryLow.
        /// </summary>
        public static int LogicalProcessorsNumber = 1;

        public static bool UseSmoothCamera = true;

        /// <summary>
        /// The quality integers below are set per preset by SetOptions; WaterQuality and
        /// ReflectionsQuality use values 0 to 3 across the presets.
        /// </summary>
        public static int ReflectionsQuality { get; private set; }

        public static int WaterQuality { get; private set; }

        public static int AntiAliasingQuality { get; private set; }

        public static int AnisotropicFilteringQuality { get; private set; }

        public static bool IsFoliageEnabled = true;

        /// <summary>
        /// Only the VeryHigh preset turns this on; on Android it makes SetPhoneSettings switch the
        /// main technique to TexturedWithLights.
        /// </summary>
        public static bool ArePhoneLightsEnabled = false;

        public static bool IsDepthOfFieldEnabled { get; private set; }

        public static bool AreCrowsEnabled { get; private set; }

        public static int FakeShadowsLevel { get; private set; }

        public static bool BumpMappingEnabled { get; private set; }

        public static bool UnlockFramerate { get; private set; }

        public static bool SoftShadows { get; private set; }

        public static int BloomLevel { get; private set; }

        public static int ScrapsNumber { get; private set; }

        public static int MaxGrassPerTile { get; private set; }

        public static int MaxLeavesPerTree { get; private set; }

        public static int MaxDustAtOnce { get; private set; }

        public static int MaxItemParticlesPerItem { get; private set; }

        public static int MaxCrystalParticlesPerCrystal { get; private set; }

        /// <summary>
        /// Null means not decided yet; the getter then fills it from IsPhone.
        /// </summary>
        private static bool? _isSoundEnabled = null;

        /// <summary>
        /// Re-entrancy guard for the IsSoundEnabled setter, exposed read-only through
        /// IsSoundStateBeingChanged.
        /// </summary>
        private static bool _isSoundStateBeingChanged = false;

        /// <summary>
        /// Changing this value also mutes or unmutes the MediaPlayer and pauses or resumes it;
        /// reading it first defaults it to IsPhone (true).
        /// </summary>
        public static bool IsSoundEnabled
        {
            get
            {
                if (!_isSoundEnabled.HasValue)
                    _isSoundEnabled = IsPhone;

                return _isSoundEnabled.Value;
            }
            set
            {
                // A null backing value differs from both true and false, so the first assignment
                // always gets through this check.
                if (_isSoundEnabled != value)
                {
                    try
                    {

                        // While one change is in progress, a nested assignment does nothing.
                        if (!_isSoundStateBeingChanged)
                        {
                            _isSoundStateBeingChanged = true;

                            _isSoundEnabled = value;

                            // Enabling clears the mute before resuming; disabling mutes, then
                            // pauses.
                            if (_isSoundEnabled.Value)
                            {
                                MediaPlayer.IsMuted = false;
                                MediaPlayer.Resume();
                            }
                            else
                            {
                                MediaPlayer.IsMuted = true;
                                MediaPlayer.Pause();
                            }
                        }
                    }
                    catch (Exception)
                    {
                    // I'm afraid I'll ignore any sound-related exception for now.
                    }
                    finally
                    {
                        // Runs on every path that passed the equality check, including after a
                        // swallowed MediaPlayer exception, so the guard is not left set.
                        _isSoundStateBeingChanged = false;
                    }
                }
            }
        }

        public static bool PhoneHasPhysicalKeys { get; internal set; }

        public static bool IsSmokeFireParticleSystemEnabled { get; private set; }

        public static bool AreCloudsEnabled { get; private set; }

        public static bool AreResurrectionParticlesEnabled{ get; private set; }

        public static bool AreEndLevelParticlesEnabled { get; private set; }

        public static bool AreLeavesOnGroundEnabled { get; private set; }

        /// <summary>
        /// An integer, not a flag: the presets set 2 at the lowest levels, 1 for Low to High and 0
        /// for VeryHigh.
        /// </summary>
        public static int IsBillBoardingEnabled { get; private set; }

        public static PhoneQualityLevels PhoneQualityLevel { get; private set; }

        /// <summary>
        /// True only while the IsSoundEnabled setter is changing MediaPlayer state.
        /// </summary>
        public static bool IsSoundStateBeingChanged
        {
            get { return _isSoundStateBeingChanged; }
        }

        public static int ShadowsQuality;

        /// <summary>
        /// Constant true, so the phone-only paths in the constructor run and IsSoundEnabled
        /// defaults to true.
        /// </summary>
        public static bool IsPhone
        {
            get {
                return true;
            }
        }

        /// <summary>
        /// Constant Android. It decides which quality-detection branch SetPhoneSettings takes,
        /// whether phone lights change the technique, and DefaultMusicVolume.
        /// </summary>
        public static FennoLia.Phone.PhoneType PhoneType
        {
            get {
                return FennoLia.Phone.PhoneType.Android;
            }
        }

        /// <summary>
        /// Compares against the device name read in the constructor; before that the name is empty,
        /// so this returns true.
        /// </summary>
        public static bool IsRealPhone
        {
            get
            { return IsPhone && PhoneDeviceName != "Virtual"; }
        }

        /// <summary>
        /// Computed at the end of SetPhoneSettings; false until then.
        /// </summary>
        public static bool IsSlowMulticorePhone { get; private set; }

        public static bool AreSampleTilesVisibleOnPc { get; private set; }

        /// <summary>
        /// SetOptions uses the 720p, 600p and 540p render sizes only when this equals
        /// ResolutionKinds.r720p; any other value leads to 800x480 output.
        /// </summary>
        public ResolutionKinds PrefferedResolution { get; set; }

        public static float CurrentResolutionScaleRatio = 1.0f;
       
        public const bool SubmitPhoneBenchmarkResults = true;

        /// <summary>
        /// Chosen from ShadowsQuality, BumpMappingEnabled and, on Android, ArePhoneLightsEnabled,
        /// in both the constructor and SetPhoneSettings.
        /// </summary>
        public static Technique MainShaderTechUsed { get; set; }

        public Configuration Configuration { get; set; }

        /// <summary>
        /// Empty until the constructor reads the device identity; AssignQualityLevel returns Medium
        /// while either this or the name is empty.
        /// </summary>
        public static string PhoneDeviceManufacturer = string.Empty;

        public static string PhoneDeviceName = string.Empty;

        /// <summary>
        /// Filled by the constructor from LibraryOthers.FillAutorunSettings.
        /// </summary>
        public static AutorunSettings AutorunSettings = null;

        /// <summary>
        /// Picks the quality level, then applies the preset and the frame cap, then the shader
        /// technique. A null conf means first run: the level is detected rather than read, and the
        /// language is left unchanged.
        /// </summary>
        public void SetPhoneSettings(Configuration conf)
        {
            // Provisional value only; SetOptions recomputes ResolutionKind from the chosen
            // resolution.
            ResolutionKind = ResolutionKinds.r480p;

            // Set PhoneQualityLevel and other settings
            if (conf == null)
            {
                // The mapping repository must be filled before AssignQualityLevel, which searches
                // it by device name.
                if (PhoneType == FennoLia.Phone.PhoneType.WindowsPhone_Pc)
                {
                    PersistedBetweenLevels.Instance.PhoneQualityMappingRepository = LibraryOthers.FillPhoneQualityLevelsRepository();
                    PhoneQualityLevel = AssignQualityLevel(PhoneDeviceManufacturer, PhoneDeviceName);
                }
                else if (PhoneType == FennoLia.Phone.PhoneType.Android)
                {
                    // Blocks the caller while the CPU benchmark runs its six timed passes over a
                    // million vectors.
                    PhoneQualityLevel = AssignAndroidQualityLevel();
                }
                LimitFps = 30;
            }
            else
            {
                // Casts the stored integers straight to the enums, so the saved values must match
                // the enum values.
                PhoneQualityLevel = (PhoneQualityLevels)conf.QualityLevel;

                if (conf.ConserveBattery)
                {
                    LimitFps = 24;
                }
                else
                {
                    LimitFps = 30;
                }

                Settings.Language = (LocalizationLanguages)conf.Language;
            }

            // Must run before the technique choice below, because it sets ShadowsQuality and
            // BumpMappingEnabled.
            SetOptions(PhoneQualityLevel);

            // The four rules cover every combination of shadows on or off and bump mapping on or
            // off. Every SetOptions preset sets ShadowsQuality to 0 and BumpMappingEnabled to
            // false, so a preset gives Textured, unless the Android lights rule below replaces it.
            if (ShadowsQuality > 0)
                MainShaderTechUsed = Technique.TexturedShadowed;
            if (BumpMappingEnabled && ShadowsQuality > 0)
                MainShaderTechUsed = Technique.TexturedShadowedBM_30;
            if (BumpMappingEnabled && ShadowsQuality == 0)
                MainShaderTechUsed = Technique.TexturedBM;
            if (!BumpMappingEnabled && ShadowsQuality == 0)
                MainShaderTechUsed = Technique.Textured;

            // Checked last, so it overrides the previous choice; with the VeryHigh preset on
            // Android the result is TexturedWithLights.
            if (PhoneType == FennoLia.Phone.PhoneType.Android && ArePhoneLightsEnabled)
                MainShaderTechUsed = Technique.TexturedWithLights;

            // Requires exactly four logical cores and a level below VeryLow in the enum's
            // underlying order, so which levels count depends on how PhoneQualityLevels is
            // ordered.
            IsSlowMulticorePhone = LogicalProcessorsNumber == 4 && IsPhone && PhoneQualityLevel < PhoneQualityLevels.VeryLow;
        }

        /// <summary>
        /// Private so that Instance is the only way to create the object. It fills static state
        /// that SetPhoneSettings and AssignAndroidQualityLevel rely on.
        /// </summary>
        private Settings()
        {
            // Overwrites the default of 1; the Android quality heuristic and IsSlowMulticorePhone
            // depend on this count.
            LogicalProcessorsNumber = Environment.ProcessorCount;

            AutorunSettings = LibraryOthers.FillAutorunSettings();

            if (!Settings.IsPhone)
            {
                AreLowQualityParticlesEnabled = false;
            }

            GameConsole.Instance.WriteLine("Found " + Environment.ProcessorCount + " logical CPU cores");

            if (Settings.IsPhone)
            {
                // Read here so that AssignQualityLevel, IsRealPhone and the benchmark record have
                // the device identity.
                PhoneDeviceManufacturer = PhoneHelpersLibrary.Instance.GetPhoneManufacturer();

                PhoneDeviceName = PhoneHelpersLibrary.Instance.GetPhoneName();
            }


            // Uses whatever static values exist at construction time; with the defaults
            // (ShadowsQuality 0, bump mapping off) the result is Textured. SetPhoneSettings
            // repeats this choice after applying a preset.
            if (Settings.ShadowsQuality > 0)
                Settings.MainShaderTechUsed = Technique.TexturedShadowed;
            if (Settings.BumpMappingEnabled && Settings.ShadowsQuality > 0)
                Settings.MainShaderTechUsed = Technique.TexturedShadowedBM_30;
            if (Settings.BumpMappingEnabled && Settings.ShadowsQuality == 0)
                Settings.MainShaderTechUsed = Technique.TexturedBM;
            if (!Settings.BumpMappingEnabled && Settings.ShadowsQuality == 0)
                Settings.MainShaderTechUsed = Technique.Textured;

            // Either dimension matching is enough to pick a tier, so 800x600 gives r480p; with
            // both still 0 the result is Other.
            if (xRes == 800 || yRes == 480)
                ResolutionKind = ResolutionKinds.r480p;
            else if (xRes == 1280 || yRes == 720)
                ResolutionKind = ResolutionKinds.r720p;
            else if (xRes == 1920 || yRes == 1080)
                ResolutionKind = ResolutionKinds.r1080p;
            else
                ResolutionKind = ResolutionKinds.Other;
        }

        /// <summary>
        /// Maps the phone culture's two-letter language code to a supported language; every other
        /// code, including languages with no case here, gets English.
        /// </summary>
        public static Localization.LocalizationLanguages GetDefaultLanguage()
        {
            // Uppercasing with the invariant culture makes the match independent of the code's
            // case.
            switch (PhoneHelpersLibrary.Instance.GetPhoneCulture().TwoLetterISOLanguageName.ToUpperInvariant())
            {
                case "EN":
                    return Localization.LocalizationLanguages.English;
                case "FR":
                    return Localization.LocalizationLanguages.French;
                case "PL":
                    return Localization.LocalizationLanguages.Polish;
                default:
                    return Localization.LocalizationLanguages.English;
            }
        }

        /// <summary>
        /// Turns benchmark timings into a quality level, then caps it by core count. Larger times
        /// mean a slower device, so the thresholds descend from VeryLow to VeryHigh.
        /// </summary>
        public static PhoneQualityLevels AssignAndroidQualityLevel()
        {
            var toReturn = PhoneQualityLevels.Medium;

            var calcBench = CalculateBenchmark();

            // Mean of the four slowest of six passes; for example, passes of 40, 42, 45, 50, 60
            // and 70 ms give (70+60+50+45)/4 = 56.25, truncated to 56, which falls in the Low
            // band.
            var upper4 = calcBench.Upper4;

            // Bands: above 65 gives VeryLow, 51 to 65 Low, 21 to 50 Medium, 7 to 20 High, and 6 or
            // less VeryHigh.
            if (upper4 > 65)
                toReturn = PhoneQualityLevels.VeryLow;
            else if (upper4 <= 65 && upper4 > 50)
                toReturn = PhoneQualityLevels.Low;
            else if (upper4 <= 50 && upper4 > 20)
                toReturn = PhoneQualityLevels.Medium;
            else if (upper4 <= 20 && upper4 > 6)
                toReturn = PhoneQualityLevels.High;
            else if (upper4 <= 6)
                toReturn = PhoneQualityLevels.VeryHigh;

            // Override for crappy phones here
            if (LogicalProcessorsNumber < 4)
                toReturn = PhoneQualityLevels.VeryLow;
            // Runs after the under-four check. A device with 4 to 7 cores and a benchmark above
            // Medium, in enum order, is held at Medium; devices with 8 or more cores keep the
            // benchmark result.
            if (LogicalProcessorsNumber < 8)
                if (toReturn > PhoneQualityLevels.Medium)
                    toReturn = PhoneQualityLevels.Medium;
            
            // Logs all four statistics, including the ones the decision ignores.
            GameConsole.Instance.WriteLine(string.Format("avg = {0} min = {1} max = {2} upper4 = {3}", calcBench.Average, calcBench.Min, calcBench.Max, calcBench.Upper4));

            return toReturn;
            
        }

        /// <summary>
        /// Times six passes of a multiply-and-add over one million random vectors on a separate
        /// long-running task, waits for it and summarizes the per-pass milliseconds. It also starts
        /// an unawaited upload of the result.
        /// </summary>
        private static BenchmarkData CalculateBenchmark()
        {
            Vector2 result = new Vector2();
            ConcurrentBag<int> results = new ConcurrentBag<int>();

            Vector2[] data = new Vector2[1000000];
            float[] multiplier = new float[1000000];

            // A fixed seed produces the same input data on every device, so only speed differs
            // between runs.
            var rnd = new Random(0);

            // The input arrays are filled before the stopwatch starts, so generating the data is
            // not timed.
            for (int i = 0; i < 1000000; i++)
            {
                var x = (float)rnd.NextDouble() * 100;
                var y = (float)rnd.NextDouble() * 100;

                data[i] = new Vector2(x, y);

                multiplier[i] = (float)rnd.NextDouble();
            }
 
            Stopwatch sw = new Stopwatch();

            // LongRunning asks the scheduler for a dedicated thread; the t.Wait below still makes
            // the caller block until all six passes finish.
            Task t = new Task(() =>
            {
                for (int j = 0; j < 6; j++)
                {
                    sw.Start();

                    Vector2 result2 = new Vector2();

                    for (int i = 0; i < 1000000; i++)
                    {
                        Vector2.Multiply(ref data[i], multiplier[i], out result2);
                        // Each element is scaled into result2 and added into the captured result,
                        // which carries over from one pass to the next.
                        Vector2.Add(ref result, ref result2, out result);
                    }

                    sw.Stop();

                    // Elapsed time is truncated to whole milliseconds, and the bag always ends
                    // with six entries, so the statistics below always have data.
                    results.Add((int)sw.ElapsedMilliseconds);

                    sw.Reset();
                }
            },
  TaskCreationOptions.LongRunning);

            t.Start();
            t.Wait();

            // Average and Upper4 are truncated to int; Upper4 averages the four largest times,
            // which are the slowest passes.
            var toReturn = new BenchmarkData
            {
                Average = (int)(results.Average()),
                Min = results.Min(),
                Max = results.Max(),
                Upper4 = (int)results.OrderByDescending(x => x).Take(4).Average(),
                PhoneName = PhoneDeviceName
            };

            // Fire-and-forget: the upload starts and this method returns without waiting, so
            // neither its completion nor any exception from it reaches the caller.
            Task.Factory.StartNew(async () =>
                    {
                        await BenchmarkRepository.Instance.CreateBenchResultIfMissing(toReturn);
                    });

            return toReturn;
        }


        /// <summary>
        /// Applies one quality preset to the static options, then derives the output and render
        /// resolution from it, the view distances and ResolutionKind. A level matching no branch
        /// leaves the previous option values and uses the r480p default.
        /// </summary>
        private void SetOptions(PhoneQualityLevels level)
        {
            ResolutionPreferred resolution = ResolutionPreferred.r480p;

            // Reset on every call so that a previous ultra-low preset's 0 does not carry over to
            // another level.
            Settings.MaxPositionedParticles = 50;

            #region Ultra low android cpu

            // Ultra low specs
            if (level == PhoneQualityLevels.Low_UltraLowCpu)
            {
                resolution = ResolutionPreferred.r300p;

                BumpMappingEnabled = false;
                WaterQuality = 3; // Shader
                ReflectionsQuality = 1; // Scene and Final blur   
                AnisotropicFilteringQuality = 0;
                ShadowsQuality = 0;
                BloomLevel = 0;
                ScrapsNumber = 5;

                MaxGrassPerTile = 0;
                MaxLeavesPerTree = 0;
                MaxDustAtOnce = 0;
                MaxItemParticlesPerItem = 0;
                AreCloudsEnabled = false;

                AreResurrectionParticlesEnabled = true;
                IsSmokeFireParticleSystemEnabled = false;

                AreLowQualityParticlesEnabled = true;
                IsBillBoardingEnabled = 2;
                AreCrowsEnabled = false;
                FakeShadowsLevel = 1;
                ArePhoneLightsEnabled = false;
                IsHiresModeEnabled = false; // ugly...
                AreLeavesOnGroundEnabled = false;
                MaxCrystalParticlesPerCrystal = 0;
                AreEndLevelParticlesEnabled = true;

                MaxPositionedParticles = 0;

                ViewDistance = ViewDistanceEnum.Low;
            }

            if (level == PhoneQualityLevels.UltraLow_UltraLowCpu)
            {
                resolution = ResolutionPreferred.r300p; // textures performance problems

                BumpMappingEnabled = false;
                WaterQuality = 1; // Shader
                ReflectionsQuality = 0; // Scene and Final blur   
                AnisotropicFilteringQuality = 0;
                ShadowsQuality = 0;
                BloomLevel = 0;
                ScrapsNumber = 0;
                MaxGrassPerTile = 0;
                MaxLeavesPerTree = 0;
                MaxDustAtOnce = 0;
                MaxItemParticlesPerItem = 0;
                AreCloudsEnabled = false;  
                AreResurrectionParticlesEnabled = true;
            
                IsSmokeFireParticleSystemEnabled = false;

                AreLowQualityParticlesEnabled = true;
                IsBillBoardingEnabled = 2;
                AreCrowsEnabled = false;
                FakeShadowsLevel = 1;
                ArePhoneLightsEnabled = false;
                IsHiresModeEnabled = false;
                AreLeavesOnGroundEnabled = false;
                MaxCrystalParticlesPerCrystal = 0;
                AreEndLevelParticlesEnabled = true;

                MaxPositionedParticles = 0;

                ViewDistance = ViewDistanceEnum.Low;
            }

            #endregion low / ultra low

            // Low specs
            // Nokia x3
            // Huawei u8815
            if (level == PhoneQualityLevels.VeryLow)
            {
                resolution = ResolutionPreferred.r300p;

                BumpMappingEnabled = false;
                WaterQuality = 0; // Shader
                ReflectionsQuality = 0; // Scene and Final blur   
                AnisotropicFilteringQuality = 0;
                ShadowsQuality = 0;
                BloomLevel = 0;
                ScrapsNumber = 0;
                MaxGrassPerTile = 0;
                MaxLeavesPerTree = 0;
                MaxDustAtOnce = 0;
                MaxItemParticlesPerItem = 0;
                AreCloudsEnabled = false;
                AreResurrectionParticlesEnabled = true;
                IsSmokeFireParticleSystemEnabled = false;

                AreLowQualityParticlesEnabled = true;
                IsBillBoardingEnabled = 2;
                AreCrowsEnabled = false;
                FakeShadowsLevel = 1;
                ArePhoneLightsEnabled = false;
                IsHiresModeEnabled = false;
                AreLeavesOnGroundEnabled = false;
                MaxCrystalParticlesPerCrystal = 0;
                AreEndLevelParticlesEnabled = true;

                ViewDistance = ViewDistanceEnum.Low;
            }
            else if (level == PhoneQualityLevels.Low)
            {
                resolution = ResolutionPreferred.r480p;

                BumpMappingEnabled = false;
                WaterQuality = 1; // Shader
                ReflectionsQuality = 1; // Scene and Final blur   
                AnisotropicFilteringQuality = 0;
                ShadowsQuality = 0;
                BloomLevel = 0;
                ScrapsNumber = 5;
                
                MaxGrassPerTile = 4;
                MaxLeavesPerTree = 3;
                MaxDustAtOnce = 5;
                MaxItemParticlesPerItem = 5;
                AreCloudsEnabled = false;
                AreResurrectionParticlesEnabled = true;
                IsSmokeFireParticleSystemEnabled = false;

                AreLowQualityParticlesEnabled = false;
                IsBillBoardingEnabled = 1;
                AreCrowsEnabled = true;
                FakeShadowsLevel = 2;
                ArePhoneLightsEnabled = false;
                IsHiresModeEnabled = false;
                AreLeavesOnGroundEnabled = false;
                MaxCrystalParticlesPerCrystal = 5;
                AreEndLevelParticlesEnabled = true;

                ViewDistance = ViewDistanceEnum.Medium;
            }
            // Middle range specs
            else if (level == PhoneQualityLevels.Medium)
            {
                resolution = ResolutionPreferred.r540p;

                BumpMappingEnabled = false;
                WaterQuality = 1; // Shader
                ReflectionsQuality = 2; // Scene and Final blur   
                AnisotropicFilteringQuality = 0;
                ShadowsQuality = 0;
                BloomLevel = 2;
                ScrapsNumber = 5;
                
                MaxGrassPerTile = 5;
                MaxLeavesPerTree = 5;
                MaxDustAtOnce = 5;
                MaxItemParticlesPerItem = 4;
                AreCloudsEnabled = false;
                AreResurrectionParticlesEnabled = true;
                IsSmokeFireParticleSystemEnabled = false;

                AreLowQualityParticlesEnabled = false;
                IsBillBoardingEnabled = 1;
                AreCrowsEnabled = true;
                FakeShadowsLevel = 2;
                ArePhoneLightsEnabled = false;
                IsHiresModeEnabled = true;
                AreLeavesOnGroundEnabled = true;
                MaxCrystalParticlesPerCrystal = 5;
                AreEndLevelParticlesEnabled = true;

                ViewDistance = ViewDistanceEnum.VeryHigh;
            }
            // High specs
            else if (level == PhoneQualityLevels.High)
            {
                resolution = ResolutionPreferred.r600p;

                BumpMappingEnabled = false;
                WaterQuality = 2; // Shader
                ReflectionsQuality = 2; // Scene and Final blur   
                AnisotropicFilteringQuality = 0;
                ShadowsQuality = 0;
                BloomLevel = 2;
                ScrapsNumber = 5;
                
                MaxGrassPerTile = 5;
                MaxLeavesPerTree = 6;
                MaxDustAtOnce = 12;
                MaxItemParticlesPerItem = 5;
                AreCloudsEnabled = false;
                AreResurrectionParticlesEnabled = true;
                IsSmokeFireParticleSystemEnabled = false;

                AreLowQualityParticlesEnabled = false;
                IsBillBoardingEnabled = 1;
                AreCrowsEnabled = true;
                FakeShadowsLevel = 2;
                ArePhoneLightsEnabled = false;
                IsHiresModeEnabled = true;
                AreLeavesOnGroundEnabled = true;
                MaxCrystalParticlesPerCrystal = 5;
                AreEndLevelParticlesEnabled = true;

                ViewDistance = ViewDistanceEnum.Ultra;
            }
            // Very high specs - NoKia Lumia 900, 800
            else if (level == PhoneQualityLevels.VeryHigh)
            {
                resolution = ResolutionPreferred.r720p;

                BumpMappingEnabled = false;
                WaterQuality = 3; // Shader
                ReflectionsQuality = 3; // Scene and Final blur   
                AnisotropicFilteringQuality = 0;
                ShadowsQuality = 0;
                BloomLevel = 2;
                ScrapsNumber = 5;
                
                MaxGrassPerTile = 5;
                MaxLeavesPerTree = 6;
                MaxDustAtOnce = 12;
                MaxItemParticlesPerItem = 5;
                AreCloudsEnabled = false;
                AreResurrectionParticlesEnabled = true;
                IsSmokeFireParticleSystemEnabled = false;

                AreLowQualityParticlesEnabled = false;
                IsBillBoardingEnabled = 0;
                AreCrowsEnabled = true;
                FakeShadowsLevel = 2;
                ArePhoneLightsEnabled = true;
                IsHiresModeEnabled = true;
                AreLeavesOnGroundEnabled = true;
                MaxCrystalParticlesPerCrystal = 5;
                AreEndLevelParticlesEnabled = true;

                ViewDistance = ViewDistanceEnum.Extreme;
            }
            
            // Goes through the IsSoundEnabled setter, so if sound was off this also unmutes and
            // resumes the MediaPlayer.
            IsSoundEnabled = true;
         
            IsDepthOfFieldEnabled = false;

            // The preset's resolution tier and PrefferedResolution together decide the sizes. For
            // example, Medium (r540p) with PrefferedResolution r720p gives 1280x720 output
            // rendered at 960x540, while Medium with any other preference falls to the final else
            // and gives 800x480 output with an 800x450 render.
            if (resolution == ResolutionPreferred.r720p && PrefferedResolution == ResolutionKinds.r720p)
            {
                xRes = 1280;
                yRes = 720;
                xRenderRes =   xRes;
                yRenderRes = yRes;
            }
            else if (resolution == ResolutionPreferred.r600p && PrefferedResolution == ResolutionKinds.r720p)
            {
                xRes = 1280;
                yRes = 720;
                xRenderRes = 1066;
                yRenderRes = 600;
            }
            else if (resolution == ResolutionPreferred.r540p && PrefferedResolution == ResolutionKinds.r720p)
            {
                xRes = 1280;
                yRes = 720;
                xRenderRes = 960;
                yRenderRes = 540;
            }
            else if (resolution == ResolutionPreferred.r300p)
            {
                xRes = 800;
                yRes = 480;
                xRenderRes = 532;
                yRenderRes = 300;
            }
            else
            {
                xRes = 800;
                yRes = 480;
                xRenderRes = xRes;
                yRenderRes = 450;
                
            }

            IsFullScreen = false;
            AntiAliasingQuality = 0;

            // Must follow the preset branches, which set ViewDistance.
            SetViewDistance(ViewDistance);


            #region Set Resolution enum

            // After the block above xRes is always 800 or 1280, so this yields r480p or r720p;
            // unlike the constructor, the fallback here is r480p instead of Other.
            if (xRes == 800 || yRes == 480)
                ResolutionKind = ResolutionKinds.r480p;
            else if (xRes == 1280 || yRes == 720)
                ResolutionKind = ResolutionKinds.r720p;
            else if (xRes == 1920 || yRes == 1080)
                ResolutionKind = ResolutionKinds.r1080p;
            else
                ResolutionKind = ResolutionKinds.r480p;

                        #endregion
        }

        /// <summary>
        /// Looks up the device name in the phone quality repository filled by
        /// LibraryOthers.FillPhoneQualityLevelsRepository, returning Medium when either input is
        /// null or empty or the name is not found. The manufacturer is only checked for emptiness.
        /// </summary>
        public static PhoneQualityLevels AssignQualityLevel(string phoneDeviceManufacturer, string phoneDeviceName)
        {
            var toReturn = PhoneQualityLevels.Medium;

            // Check if the phoneDeviceManufacturer and phoneDeviceName exist in the repository
            // Go through the PhoneQualityLevels and look for correct phoneDeviceManufacturer
            // Overwrite the default phone manufacturer with the one found in repo

            if (string.IsNullOrEmpty(phoneDeviceManufacturer) || string.IsNullOrEmpty(phoneDeviceName))
                return toReturn;

            // Exact, case-sensitive match through List.Contains; when several levels list the
            // name, the first entry in the repository's enumeration order wins.
            var result = PersistedBetweenLevels.Instance.PhoneQualityMappingRepository
                    .FirstOrDefault(t => t.Value.Contains(phoneDeviceName));

            // FirstOrDefault returns the default pair when nothing matched, which is detected
            // here.
            if (result.Equals(default(KeyValuePair<PhoneQualityLevels, List<string>>)))
                return toReturn;

            return result.Key;
        }

        /// <summary>
        /// Sets the visibility distances for one view-distance level. A value with no case leaves
        /// the previous distances unchanged but still recomputes the large-model distance.
        /// </summary>
        private void SetViewDistance(ViewDistanceEnum viewDistance)
        {
            switch (viewDistance)
            {
                case ViewDistanceEnum.VeryLow:
                    ViewUpwardsFrustum = 25;
                    ViewUpwardsFrustumModels = 20;
                    ViewUpwardsFrustumForSmallModels = 9;
                    ViewUpwardsFrustumForGrass = 10;
                    DistanceParticles = 10;
                    break;

                case ViewDistanceEnum.Low:
                    ViewUpwardsFrustum = 30;
                    ViewUpwardsFrustumModels = 20;
                    ViewUpwardsFrustumForSmallModels = 10;
                    ViewUpwardsFrustumForGrass = 20;
                    DistanceParticles = 10;
                    break;

                case ViewDistanceEnum.Medium:
                    ViewUpwardsFrustum = 40;
                    ViewUpwardsFrustumModels = 25;
                    ViewUpwardsFrustumForSmallModels = 10;
                    ViewUpwardsFrustumForGrass = 30;
                    DistanceParticles = 15;
                    break;

                case ViewDistanceEnum.High:
                    ViewUpwardsFrustum = 45;
                    ViewUpwardsFrustumModels = 35;
                    ViewUpwardsFrustumForSmallModels = 15;
                    ViewUpwardsFrustumForGrass = 40;
                    DistanceParticles = 20;
                    break;

                case ViewDistanceEnum.VeryHigh:
                    ViewUpwardsFrustum = 50;
                    ViewUpwardsFrustumModels = 35;
                    ViewUpwardsFrustumForSmallModels = 20;
                    ViewUpwardsFrustumForGrass = 50;
                    DistanceParticles = 30;
                    break;

                case ViewDistanceEnum.Ultra:
                    ViewUpwardsFrustum = 55;
                    ViewUpwardsFrustumModels = 40;
                    ViewUpwardsFrustumForSmallModels = 30;
                    ViewUpwardsFrustumForGrass = 55;
                    DistanceParticles = 30;
                    break;

                case ViewDistanceEnum.Extreme:
                    ViewUpwardsFrustum = 55;
                    ViewUpwardsFrustumModels = 55;
                    ViewUpwardsFrustumForSmallModels = 45;
                    ViewUpwardsFrustumForGrass = 55;
                    DistanceParticles = 30;
                    break;

            }

            // Always 20 beyond the base distance; for example, Extreme's 55 gives 75.
            ViewUpwardsFrustumForLargeModels = ViewUpwardsFrustum + 20;
        }

        /// <summary>
        /// Below only for shadows
        /// </summary>
        public static int GetShadowMapResolutionX()
        {
            // Covers 0, 1 and negative values, so only 2 to 5 reach the switch.
            if (ShadowsQuality <= 1) // Otherwise we'll see cut outs in the shadows
                return 1024;

            // Level 3 returns 2048 + 682 = 2730; any level above 5 falls to the default of 128.
            switch (ShadowsQuality)
            {
                case 2:
                    return 2048;
                case 3:
                    return 2048 + 682;
                case 4:
                    return 3276;
                case 5:
                    return 4096;
                default:
                    return 128;
            }
        }

        /// <summary>
        /// Mirrors GetShadowMapResolutionX case by case, so the shadow map is always square.
        /// </summary>
        public static int GetShadowMapResolutionY()
        {
            if (ShadowsQuality <= 1) // Otherwise we'll see cut outs in the shadows
                return 1024;

            switch (ShadowsQuality)
            {
                case 2:
                    return 2048;
                case 3:
                    return 2048 + 682;
                case 4:
                    return 3276;
                case 5:
                    return 4096;
                default:
                    return 128;
            }
        }

        /// <summary>
        /// 0.1 on Android and 0.2 otherwise; PhoneType is a constant getter, so this initializer
        /// does not depend on the order in which the static fields are initialized.
        /// </summary>
        public static float DefaultMusicVolume = (Settings.PhoneType == FennoLia.Phone.PhoneType.Android) ? 0.1f : 0.2f;

        public const float MoveBackwardsAllowedDistance = 4.0f;

        public const float SoundEmitterMaxDistance = 30f;

        public const float ScrapFallingSpeed = 0.0015f;
        public const float CrateFallingSpeed = 0.01f;
        public const int EnemyAttackedBlinkRed = 500;
        public const int RemoveCrateAfterTime = 500;
        public const int RemoveItemAfterTime = 500;
        public const int CutSceneSingleLetterTimeUpdate = 75;
        public const int CutSceneWholeTextTimeWait = 1250;
        public const float ItemRemoveRotation = 0.1f;
        public const float ItemRemoveScale = 0.001f;
        public const float EnemyRemoveScale = 0.0015f;

        public const int ShowInterfaceOnPickupTime = 2000;

        public const float FoliageWindSpeed = 0.000015f;
        public const float FoliageWindMovementMax = 0.05f;

        public const float ItemBouncePositionSpeed = 0.000115f;
        public const float ItemBounceRotationSpeed = 0.0003f;
        public const float ItemBounceAmplitude = 0.25f;

        public const float DefaultSpecularPower = 0.85f;
        public const float DefaultReflectionPower = 2f;

        public const int MaxSimultanousItemCrystalParticles = 40;
        public const int FakeExplosionTimeMs = 1500;
        public const float GhostTransparency = 0.5f;
        public const float DoodSmallBboxRadius = 0.75f;

        /// <summary>
        /// These initial distances stay in effect until SetViewDistance overwrites them through
        /// SetOptions.
        /// </summary>
        public static float ViewUpwardsFrustum = 30.0f;
        public static float ViewUpwardsFrustumModels = 20.0f;
        public static float ViewUpwardsFrustumForLargeModels = 60.0f;
        public static float ViewUpwardsFrustumForSmallModels = 10.0f;
        public static float ViewUpwardsFrustumForGrass = 15.0f;

        public static float DistanceParticles = 10f;

        public const float PlayerPositionFrustumDoodadsStandard = 10f;
        public const float SmallModelRadius = 0.5f;
        public const float PlayerPositionSmallModels = 3f;
        public const float LeafMaxDistance = 20f;
        public const int CameraPointsToCheck = 10; // per distance between camera and target
        public static float PlayerPositionFrustumDoodads = 10f;
        public const float PlayerPositionFrustumForLargeDoodads = 30f;
        public const float PlayerPositionFrustumTiles = 3f;
        public const float SmokeFireFrustum = 10f;

        public const float DefaultEnemyScaleBboxModifier = 0.9f;
        //// WATER ////

        public const int WaterR = 58;
        public const int WaterG = 86;
        public const int WaterB = 96;
        public const float WaterWindDirectionX = 0f;
        public const float WaterWindDirectionY = 0f; 
        public const float WaterWindDirectionZ = 1f;
        public const float WaterWaveLength = 0.1f;
        public const float WaterWaveHeight = 0.2f;
        public const float WaterWindForce = 0.005f;
        public const bool IgnoreSmallWaterAreas = true;

        public static bool IsDynamicFogDistanceEnabled = true;
        #region Singleton

        /// <summary>
        /// Backing field for Instance; it stays null until the first get.
        /// </summary>
        private static Settings instance;

        #endregion

        /// <summary>
        /// Requires a live GraphicsDevice. Each call replaces IndexBuffer with a new buffer holding
        /// the six StandardIndexes.
        /// </summary>
        public void CreateIndexBuffer(GraphicsDevice device)
        {
            // The element size, SixteenBits, matches the short[] source, and the count of 6
            // matches StandardIndexes.
            IndexBuffer = new IndexBuffer(device, IndexElementSize.SixteenBits, 6, BufferUsage.WriteOnly);
            IndexBuffer.SetData(StandardIndexes);
        }

        /// <summary>
        /// Turns clouds on, which none of the SetOptions presets do; calling SetOptions afterwards
        /// turns them off again.
        /// </summary>
        public static void SetValuesForEditor()
        {
            AreCloudsEnabled = true;
        }
    }
}
