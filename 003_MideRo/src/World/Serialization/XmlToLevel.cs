/*
 * Turns a level's XML element into a configured Level and the entity lists built from it, with one
 * static reader per section of that element. ReadPreliminaryData writes level-wide settings
 * straight onto the passed Level: size, kind, music, behaviours, sun, fog, water, clouds, and the
 * starting and finish tiles. The other readers each look up one named child element, log a start
 * message to GameConsole and return a new list, which is empty when the section is absent. Where
 * the code checks for it, float.MaxValue or int.MaxValue from XmlParsingHelper marks an absent or
 * unparsable attribute, which is then either replaced by a default or used to reject the entry.
 * ReadDoodadsData links doodads through level.Tiles, so tiles must already be on the level by
 * then, and ReadCheckPointsData marks tiles inside the array it is handed.
 */
using MideRo.Audio;
using MideRo.Graphics;
using MideRo.Graphics.DustPositioned;
using MideRo.Graphics.FoliagePositioned;
using MideRo.Graphics.Lights;
using MideRo.Graphics.Reflections;
using MideRo.Graphics.VolumetricClouds;
using MideRo.Graphics.Dust;
using MideRo.Logics;
using MideRo.Logics.Enemies;
using MideRo.Others;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace MideRo.World.Serialization
{
    /// <summary>
    /// Reads level's data from XElement into Level
    /// </summary>
    class XmlToLevel
    {
        /// <summary>
        /// Only the name attribute of the passed element itself is read, so the caller must pass
        /// the level root element and not its parent. If that attribute is missing, reading Value
        /// throws NullReferenceException.
        /// </summary>
        public static string GetLevelCodeName(XElement xDoc)
        {
            XElement xLevel = xDoc;
            return xLevel.Attribute("name").Value;
        }

        /// <summary>
        /// load level data - prelims, that's needed for Tiles.
        /// </summary>
        internal static void ReadPreliminaryData(XElement xDoc, Level level, ref Camera cam, GameServiceContainer services, GraphicsDevice device)
        {
            int sizeX = -1;
            int sizeZ = -1;
            
            XElement xLevel = xDoc;

            // The level's name attribute is required here as well. The size and kind attributes
            // that follow go through XmlParsingHelper, which returns its own result for missing
            // input instead of throwing.
            level.Codename = xLevel.Attribute("name").Value;
            sizeX = XmlParsingHelper.ParseStringToInt(xLevel.Attribute("sizeX"));
            // The second dimension comes from the sizeY attribute but is stored as the Z extent,
            // in the Y field of the LevelSize Point.
            sizeZ = XmlParsingHelper.ParseStringToInt(xLevel.Attribute("sizeY"));
            level.LevelSize = new Point(sizeX, sizeZ);
            if (xLevel.Attribute("kind") != null)
            {
                // The integer is cast straight to LevelKind with no range check, so any number is
                // accepted. A level with no kind attribute is treated as Regular.
                level.LevelKind = (LevelKind)XmlParsingHelper.ParseStringToInt(xLevel.Attribute("kind"));
            }
            else
                level.LevelKind = LevelKind.Regular;
            if (xLevel.Attribute("lastEditTimeUTC")!=null)
            {
                // DateTime.Parse throws FormatException on text it cannot read. Without the
                // attribute, LastChangeTimeUtc keeps whatever value the Level already had.
                level.LastChangeTimeUtc = DateTime.Parse(xLevel.Attribute("lastEditTimeUTC").Value);
            }
            if (xLevel.Attribute("musicMainTheme")!=null)
            {
                // A music entry is created only when the XML names one. The main theme and the
                // ambient track are built the same way and differ only in the MusicKind they are
                // given.
                level.MusicMainTheme = new MusicElement()
                {
                    Name = xLevel.Attribute("musicMainTheme").Value
                };
                level.MusicMainTheme.MusicKind = MusicKind.LevelMusic;
            }
            if (xLevel.Attribute("musicAmbient") != null)
            {
                level.MusicAmbient = new MusicElement()
                {
                    Name = xLevel.Attribute("musicAmbient").Value
                };
                level.MusicAmbient.MusicKind = MusicKind.AmbientSound;
            }

            XElement xBehaviours = xLevel.Element("specificBehaviors");

            if (xBehaviours!=null)
            {                
                // Each of the first five flags is read only while it is still false, so once any
                // element sets it with "t" a later element cannot clear it. For example,
                // smokeFire="f" followed by smokeFire="t" gives true, and "t" followed by "f" also
                // gives true. Any value other than "t" leaves the flag false.
                foreach (XElement behaviourElement in xBehaviours.Elements())
                {
                    if (!level.SmokeFireBehavior && behaviourElement.Attribute("smokeFire") != null)
                    {
                        level.SmokeFireBehavior = behaviourElement.Attribute("smokeFire").Value == "t";
                    }
                    if (!level.CrystalParticlesBehavior && behaviourElement.Attribute("crystalParticles") != null)
                    {
                        level.CrystalParticlesBehavior = behaviourElement.Attribute("crystalParticles").Value == "t";
                    }
                    if (!level.DefaultGrassDisabled && behaviourElement.Attribute("disabledDefaultFoliage") != null)
                    {
                        level.DefaultGrassDisabled = behaviourElement.Attribute("disabledDefaultFoliage").Value == "t";
                    }
                    if (!level.AllowBacktracking && behaviourElement.Attribute("allowBacktracking") != null)
                    {
                        level.AllowBacktracking = behaviourElement.Attribute("allowBacktracking").Value == "t";
                    }
                    if (!level.InitFatherDwarf && behaviourElement.Attribute("initFatherDwarf") != null)
                    {
                        level.InitFatherDwarf = behaviourElement.Attribute("initFatherDwarf").Value == "t";
                    }
                    if (behaviourElement.Attribute("dust") !=null)
                    {
                        // Dust is parsed by enum member name, ignoring case. Unlike the flags
                        // above, a later element overwrites an earlier one, and an unknown name
                        // makes Enum.Parse throw ArgumentException.
                        level.DustBehavior = (DustElementKinds)Enum.Parse(typeof(DustElementKinds), behaviourElement.Attribute("dust").Value, true);
                    }
                }
            }

            XElement xStartPos = xLevel.Element("startingTile");
            if (xStartPos != null)
            {
                // Only the x and z grid coordinates of the starting tile are passed on here, as a
                // Point. The tiles themselves are not loaded yet, which is why this data counts as
                // preliminary.
                level.SetPreliminaryStartingTile(new Point(XmlParsingHelper.ParseStringToInt(xStartPos.Attribute("x")), XmlParsingHelper.ParseStringToInt(xStartPos.Attribute("z"))));
            }

            XElement xSkybox = xLevel.Element("skybox");
            if (xSkybox != null)
            {
                // The skybox element must carry a name attribute. Each skybox gets its own new
                // ContentManager built on the passed service container.
                level.Skybox = new Skybox(device, xSkybox.Attribute("name").Value, new ContentManager(services), level);
            }

            XElement xSunLight = xLevel.Element("sunlight");
            if (xSunLight != null)
            {
                float posX = XmlParsingHelper.ParseStringToFloat(xSunLight.Attribute("posX"));
                float posY = XmlParsingHelper.ParseStringToFloat(xSunLight.Attribute("posY"));
                float posZ = XmlParsingHelper.ParseStringToFloat(xSunLight.Attribute("posZ"));
                float dirX = XmlParsingHelper.ParseStringToFloat(xSunLight.Attribute("dirX"));
                float dirY = XmlParsingHelper.ParseStringToFloat(xSunLight.Attribute("dirY"));
                float dirZ = XmlParsingHelper.ParseStringToFloat(xSunLight.Attribute("dirZ"));
                float power = XmlParsingHelper.ParseStringToFloat(xSunLight.Attribute("power"));
                int bloomPreset = XmlParsingHelper.ParseStringToInt(xSunLight.Attribute("bloomPreset"));
                // isCycleActive decides which attributes matter: with a day cycle the colour
                // attributes are not read, and without one the cycle timing attributes are not
                // read.
                bool isDayCyclePresent = XmlParsingHelper.ParseStringToBool(xSunLight.Attribute("isCycleActive"));
                
                if (isDayCyclePresent)
                {
                    float customStartTime = XmlParsingHelper.ParseStringToFloat(xSunLight.Attribute("cycleStart"));
                    int lengthIngameSeconds = XmlParsingHelper.ParseStringToInt(xSunLight.Attribute("dayTime"));
                    // The start time and the current time are both set to the configured start, so
                    // the cycle begins at that point rather than at any earlier value.
                    level.SunLight.StartDayTime = customStartTime;
                    level.SunLight.CurrentDayTime = customStartTime;
                    level.SunLight.DayNight24HInGameSeconds = lengthIngameSeconds;
                }
                else
                {
                    int r = XmlParsingHelper.ParseStringToInt(xSunLight.Attribute("colR"));
                    int g = XmlParsingHelper.ParseStringToInt(xSunLight.Attribute("colG"));
                    int b = XmlParsingHelper.ParseStringToInt(xSunLight.Attribute("colB"));
                    // With alpha 255, FromNonPremultiplied leaves the channels unchanged, and
                    // ToVector4 scales them to 0..1. For example, r=255, g=128, b=0 gives roughly
                    // (1, 0.5, 0, 1).
                    level.SunLight.DiffuseColor = Color.FromNonPremultiplied(r, g, b, 255).ToVector4();
                }                             

                level.SunLight.IsDayNightCycleActive = isDayCyclePresent;
                level.SunLight.Position = new Vector3(posX, posY, posZ);
                // The direction is replaced only when all three components parsed, meaning none is
                // float.MaxValue. Otherwise the sun keeps the direction it already had.
                if (dirX!=float.MaxValue && dirY!=float.MaxValue && dirZ!=float.MaxValue)
                {
                    level.SunLight.Direction = new Vector3(dirX, dirY, dirZ);
                }
                level.SunLight.LightPower = power;
                level.SunLight.BloomPresetId = bloomPreset;
            }
            else
            {
                // Defaults used when there is no sunlight element. The Direction and BloomPresetId
                // set in the branch above are left untouched here.
                level.SunLight.IsDayNightCycleActive = false;
                level.SunLight.Position = new Vector3(150,20,-20);
                level.SunLight.LightPower = 1;
                level.SunLight.DiffuseColor = Color.FromNonPremultiplied(255, 255, 255, 255).ToVector4();
            }

            XElement xFog = xLevel.Element("fog");
            if (xFog != null)
            {
                float w = XmlParsingHelper.ParseStringToFloat(xFog.Attribute("w"));
                float x = XmlParsingHelper.ParseStringToFloat(xFog.Attribute("x"));
                float y = XmlParsingHelper.ParseStringToFloat(xFog.Attribute("y"));
                float z = XmlParsingHelper.ParseStringToFloat(xFog.Attribute("z"));
                int near = XmlParsingHelper.ParseStringToInt(xFog.Attribute("near"));
                int far = XmlParsingHelper.ParseStringToInt(xFog.Attribute("far"));
                // The attributes are read in the order w, x, y, z but stored as Vector4(x, y, z,
                // w), so w is the fourth component. FogNear and FogFar take whole numbers only.
                level.FogColor = new Vector4(x, y, z, w);
                level.FogNear = near;
                level.FogFar = far;
            }
            else
            {
                level.SetBasicFogSettings();
            }

            XElement xWater = xLevel.Element("water");
            if (xWater != null)
            {
               
                float x1 = XmlParsingHelper.ParseStringToFloat(xWater.Attribute("x1"));
                float x2 = XmlParsingHelper.ParseStringToFloat(xWater.Attribute("x2"));
                float z1 = XmlParsingHelper.ParseStringToFloat(xWater.Attribute("z1"));
                float z2 = XmlParsingHelper.ParseStringToFloat(xWater.Attribute("z2"));
                float y = XmlParsingHelper.ParseStringToFloat(xWater.Attribute("y"));
                int r = XmlParsingHelper.ParseStringToInt(xWater.Attribute("r"));
                int g = XmlParsingHelper.ParseStringToInt(xWater.Attribute("g"));
                int b = XmlParsingHelper.ParseStringToInt(xWater.Attribute("b"));
                float windDirX = XmlParsingHelper.ParseStringToFloat(xWater.Attribute("windDirX"));
                float windDirY = XmlParsingHelper.ParseStringToFloat(xWater.Attribute("windDirY"));
                float windDirZ = XmlParsingHelper.ParseStringToFloat(xWater.Attribute("windDirZ"));
                float waveLength = XmlParsingHelper.ParseStringToFloat(xWater.Attribute("waveLength"));
                float waveHeight = XmlParsingHelper.ParseStringToFloat(xWater.Attribute("waveHeight"));
                float windForce = XmlParsingHelper.ParseStringToFloat(xWater.Attribute("windForce"));

                // Both bounds checks always run, so a rectangle that is wrong on both axes logs
                // both errors before the single "water not loaded" line.
                bool noWater = false;

                if (x1 >= x2)
                {
                    noWater = true;
                    GameConsole.Instance.WriteLine(LibraryErrorMessages.PrintError(LibraryErrorMessages.ErrorMessages.WrongWaterValuesX));
                }
                // Besides requiring x1 < x2, the rectangle needs z1 > z2. For example, x1=0,
                // x2=20, z1=0, z2=-30 loads, while z1=-30, z2=0 is rejected.
                if (z1<=z2)
                {
                    noWater = true;
                    GameConsole.Instance.WriteLine(LibraryErrorMessages.PrintError(LibraryErrorMessages.ErrorMessages.WrongWaterValuesZ));
                }
                if (noWater)
                {
                    GameConsole.Instance.WriteLine("Level->ERROR water not loaded");
                }
                else
                {
                    // The rectangle is set before the defaults below are applied, because its
                    // corner values have no fallback: they either passed the checks or the water
                    // was skipped.
                    level.Water.DefineWaterRectanglePointsOnly(x1, z1, x2, z2, y);
                    // Each missing colour or wave value gets a fixed default. A water element with
                    // only corners and y therefore gets colour (58, 86, 96), wind direction (0, 0,
                    // 1), wave length 0.1, wave height 0.2 and wind force 0.005.
                    if (r==int.MaxValue)
                    {
                        r = 58;
                    }
                    if (g == int.MaxValue)
                    {
                        g = 86;
                    }
                    if (b == int.MaxValue)
                    {
                        b = 96;
                    }
                    if (windDirX == float.MaxValue)
                    {
                        windDirX = 0;
                    }
                    if (windDirY == float.MaxValue)
                    {
                        windDirY = 0;
                    }
                    if (windDirZ == float.MaxValue)
                    {
                        windDirZ = 1;
                    }
                    if (waveLength == float.MaxValue)
                    {
                        waveLength = 0.1f;
                    }
                    if (waveHeight==float.MaxValue)
                    {
                        waveHeight = 0.2f;
                    }
                    if (windForce==float.MaxValue)
                    {
                        windForce = 0.005f;
                    }
                    level.Water.SetWaterAdvancedProperties(r, g, b, waveLength, waveHeight, windForce, windDirX, windDirY, windDirZ);
                    // IsWaterDefined becomes true only on this path. A level with a rejected
                    // rectangle or no water element leaves it as it was.
                    level.IsWaterDefined = true;
                }
            }

            XElement xClouds = xLevel.Element("clouds");
            // When clouds are disabled in Settings the element is ignored completely, and
            // CloudMetadata is not assigned here.
            if (xClouds!=null && Settings.AreCloudsEnabled)
            {
                level.CloudMetadata = new CloudMetadata();
                float amount = XmlParsingHelper.ParseStringToFloat(xClouds.Attribute("amount"));
                float minColorModifier = XmlParsingHelper.ParseStringToFloat(xClouds.Attribute("minColor"));
                float maxColorModifier = XmlParsingHelper.ParseStringToFloat(xClouds.Attribute("maxColor"));

                level.CloudMetadata.CloudsAmountModifier = amount;
                level.CloudMetadata.MinCloudColor = minColorModifier;
                level.CloudMetadata.MaxCloudColor = maxColorModifier;
            }

            XElement xFinishTiles = xLevel.Element("finishTiles");
            if (xFinishTiles!=null)
            {                                                                
                // Duplicate finish points are dropped while order is kept. For example, finishTile
                // entries (3,4), (3,4), (5,1) give [(3,4), (5,1)].
                List<XElement> finishTilesTmp = xFinishTiles.Elements("finishTile").ToList();
                List<Point> finishTiles = new List<Point>();

                if (finishTilesTmp != null)
                {
                    for (int i = 0; i < finishTilesTmp.Count; i++)
                    {
                        var point = new Point(XmlParsingHelper.ParseStringToInt(finishTilesTmp[i].Attribute("x")), XmlParsingHelper.ParseStringToInt(finishTilesTmp[i].Attribute("z")));
                        if (!finishTiles.Contains(point))
                        {
                            finishTiles.Add(point);
                        }
                    }
                    level.SetPreliminaryFinishTiles(finishTiles);
                }
                
            }
        }

        /// <summary>
        /// Load tiles - terrain data
        /// </summary>
        /// <returns>Returns floors as a list of LevelTile</returns>
        internal static List<LevelTile> ReadTilesData(XElement xDoc, Level level, ref Camera cam, GameServiceContainer services, GraphicsDevice device, Effect effect)
        {
            // Builds one LevelTile per tile element. A tile is returned only if its coordinates
            // and texture pass CheckFloorParams.
            GameConsole.Instance.WriteLine("Level->Start reading tiles data.");
            // Unlike the other sections, tiles is required: without a tiles element, Element
            // returns null and this line throws NullReferenceException.
            List<XElement> xTiles = xDoc.Element("tiles").Elements("tile").ToList();
            List<LevelTile> floors = new List<LevelTile>();

            int tilesCount = 0;

            foreach (XElement xtile in xTiles)
            {
                int x = XmlParsingHelper.ParseStringToInt(xtile.Attribute("x"));
                int z = XmlParsingHelper.ParseStringToInt(xtile.Attribute("z"));
                // Tiles without a texture attribute use the "sample" texture.
                string texture = "sample";
                if (xtile.Attribute("texture") != null)
                {
                    texture = XmlParsingHelper.ParseString(xtile.Attribute("texture"));
                }
                // Only the value 1 later makes a tile standable or a jumping place. Any other
                // number, including the helper's result for a missing attribute, counts as false.
                int canStand = XmlParsingHelper.ParseStringToInt(xtile.Attribute("canStand"));
                int canJump = 0;
                if (xtile.Attribute("jump") != null)
                {
                    canJump = XmlParsingHelper.ParseStringToInt(xtile.Attribute("jump"));
                }

                string crateBlocked = string.Empty;
                if (xtile.Attribute("crateBlocked")!=null)
                {
                    crateBlocked = XmlParsingHelper.ParseString(xtile.Attribute("crateBlocked"));
                }

                // Only the presence of deathPlace matters; its value is never read.
                bool deathPlace = false;
                if (xtile.Attribute("deathPlace")!=null)
                {
                    deathPlace = true;
                }

                bool isFloating = false;
                float floatingY0 = 0;
                float elevatorDistance = 0;
                float elevatorSpeed = 0;
                int boundToDoodad = -1;
                float boundToDoodadFixY = 0;
                // The value of the floating attribute itself is the tile's base height. The
                // elevator attributes are read only for floating tiles.
                if (xtile.Attribute("floating") != null)
                {
                    isFloating = true;
                    floatingY0 = XmlParsingHelper.ParseStringToFloat(xtile.Attribute("floating"));                    
                    elevatorSpeed = XmlParsingHelper.ParseStringToFloat(xtile.Attribute("elevatorSpeed"));
                    elevatorDistance = XmlParsingHelper.ParseStringToFloat(xtile.Attribute("elevatorDistance"));
                    // Either large constant marks an unparsed value. It becomes 0, which turns off
                    // elevator motion further down.
                    if (elevatorSpeed == 3.402823e+38f || elevatorSpeed == float.MaxValue)
                    {
                        elevatorSpeed = 0;
                    }
                    if (elevatorDistance == 3.402823e+38 || elevatorDistance == float.MaxValue)
                    {
                        elevatorDistance = 0;
                    }
                }

                // An id of -1 means the tile is not bound to a doodad; any other id is resolved
                // against doodad EditorIds in ReadDoodadsData.
                if (xtile.Attribute("boundToDoodadEditorId") != null)
                {
                    boundToDoodad = XmlParsingHelper.ParseStringToInt(xtile.Attribute("boundToDoodadEditorId"));
                    boundToDoodadFixY = XmlParsingHelper.ParseStringToFloat(xtile.Attribute("boundToDoodadFixY"));
                }

                // The corner list is filled in one of three ways, depending on how many descendant
                // elements the tile has: six, four, or some other number.
                List<Vector3> points = new List<Vector3>(4);
                // Descendants counts nested elements at every depth. With six of them, numbered
                // d0..d5 in document order, the corners come from d0, d1, d2 and d4, and d3 and d5
                // are skipped.
                if (xtile.Descendants().Count() == 6)
                {
                    int counter = 0;
                    foreach (XElement xDescTile in xtile.Descendants())
                    {
                        if (counter < 3 || counter == 4)
                        {
                            float xDataPos = XmlParsingHelper.ParseStringToFloat(xDescTile.Attribute("x"));
                            float yDataPos = XmlParsingHelper.ParseStringToFloat(xDescTile.Attribute("y"));
                            float zDataPos = XmlParsingHelper.ParseStringToFloat(xDescTile.Attribute("z"));
                            points.Add(new Vector3(xDataPos, yDataPos, zDataPos));
                        }
                        counter++;
                    }

                }
                else
                {
                    // With exactly four descendants, each one gives a corner in document order.
                    if (xtile.Descendants().Count() == 4)
                    {
                        foreach (XElement xDescTile in xtile.Descendants())
                        {
                            float x_ = XmlParsingHelper.ParseStringToFloat(xDescTile.Attribute("x"));
                            float y_ = XmlParsingHelper.ParseStringToFloat(xDescTile.Attribute("y"));
                            float z_ = XmlParsingHelper.ParseStringToFloat(xDescTile.Attribute("z"));
                            points.Add(new Vector3(x_, y_, z_));
                        }
                    }
                    else
                    {
                        // With any other count, the corners are built from the grid cell itself.
                        // Heights come from y0..y3 (0 when absent), and grid z maps to negative
                        // world Z. For x=5, z=2 the corners are (5,y0,-2), (5,y1,-3), (6,y2,-2)
                        // and (6,y3,-3).
                        float y0 = 0;
                        float y1 = 0;
                        float y2 = 0;
                        float y3 = 0;

                        if (xtile.Attribute("y0") != null)
                        {
                            y0 = XmlParsingHelper.ParseStringToFloat(xtile.Attribute("y0"));
                        }
                        if (xtile.Attribute("y1") != null)
                        {
                            y1 = XmlParsingHelper.ParseStringToFloat(xtile.Attribute("y1"));
                        }

                        if (xtile.Attribute("y2") != null)
                        {
                            y2 = XmlParsingHelper.ParseStringToFloat(xtile.Attribute("y2"));
                        }
                        if (xtile.Attribute("y3") != null)
                        {
                            y3 = XmlParsingHelper.ParseStringToFloat(xtile.Attribute("y3"));
                        }

                        points.Add(new Vector3(x, y0, -z));
                        points.Add(new Vector3(x, y1, -z - 1));
                        points.Add(new Vector3(x + 1, y2, -z));
                        points.Add(new Vector3(x + 1, y3, -z - 1));
                    }
                }

                // An empty result means the tile is valid. A non-empty result does not stop
                // construction below; it only keeps the tile out of the returned list.
                string hasErrors = CheckFloorParams(x, z, texture);

                LevelTile floor = new LevelTile(x, z, effect, device, texture);
                floor.PlayerCanStand = canStand == 1;
                floor.IsJumpingPlace = canJump == 1;
                floor.IsFloatingGround = isFloating;
                floor.SetCrateBlocked(crateBlocked);
                floor.IsDeathPlace = deathPlace;
                if (floor.IsFloatingGround==true)
                {
                    floor.FloatingGroundY = floatingY0;
                    floor.OrgPositionY = floatingY0;
                    
                    // Elevator distance and speed are copied only when both are non-zero, so a
                    // floating tile with only one of them stays still at FloatingGroundY.
                    if (elevatorDistance!=0 && elevatorSpeed!=0)
                    {
                         floor.FloatingGroundElevatorDistance = elevatorDistance;
                         floor.FloatingGroundElevatorSpeed = elevatorSpeed;
                    }
                }

                // BoundToDoodad is compared with null later, so leaving it unset for unbound tiles
                // is what marks them as unbound.
                if (boundToDoodad!=-1)
                {
                    floor.BoundToDoodad = boundToDoodad;
                    floor.BoundToDoodadFixY = boundToDoodadFixY;
                }


                // Floating tiles and tiles bound to a doodad are always made standable, whatever
                // their canStand value.
                if (floor.PlayerCanStand==false)
                {
                    if (floor.IsFloatingGround==true || floor.BoundToDoodad != null)
                    {
                        floor.PlayerCanStand = true;
                    }
                }
                // The level takes the effect and device from inside the loop, so they are assigned
                // only when there is at least one tile element.
                level.Effect = effect;
                level.Device = device;

                // Tiles whose IsSampleTexture is true get no floor buffer, and the corner list
                // built above is not used for them.
                if (floor.IsSampleTexture == false)
                {
                    floor.SetFloorBuffer(points, device);
                }

                // Invalid tiles are dropped silently here; the text from CheckFloorParams is not
                // logged.
                if (hasErrors.Length == 0)
                {
                    floors.Add(floor);
                }
                points = null;

                tilesCount++;
                // A progress line is written every 5000 tiles, for example at 5000 and 10000.
                // Every tile element is counted, valid or not.
                if (tilesCount%5000==0)
                {
                    GameConsole.Instance.WriteLine("Level->" + tilesCount.ToString() + " tiles processed.");
                }

            }
            GameConsole.Instance.WriteLine("Level->All tiles (" + tilesCount.ToString() + ") processed.");
            return floors;
        }


        /// <summary>
        /// Load models
        /// </summary>
        /// <returns>Returns doodads as a list of Doodad</returns>
        internal static List<Doodad> ReadDoodadsData(XElement xDoc, Level level, ref Camera cam, GameServiceContainer services, GraphicsDevice device, Effect effect)
        {
            GameConsole.Instance.WriteLine("Level->Start reading models data.");
            List<Doodad> doodads = new List<Doodad>();
            XElement xDoodads = xDoc.Element("doodads");
            int doodadsCount = 0;
            if (xDoodads != null)
            {
                var xModels = xDoodads.Elements("doodad").ToList();
                foreach (XElement xModel in xModels)
                {                                                           
                    float posX = XmlParsingHelper.ParseStringToFloat(xModel.Attribute("x"));
                    float posY = XmlParsingHelper.ParseStringToFloat(xModel.Attribute("y"));
                    float posZ = XmlParsingHelper.ParseStringToFloat(xModel.Attribute("z"));                                   
                    float scale = XmlParsingHelper.ParseStringToFloat(xModel.Attribute("scale"));
                    float rotationX = XmlParsingHelper.ParseStringToFloat(xModel.Attribute("rotationX"));
                    float rotationY = XmlParsingHelper.ParseStringToFloat(xModel.Attribute("rotationY"));
                    float rotationZ = XmlParsingHelper.ParseStringToFloat(xModel.Attribute("rotationZ"));
                    string model = XmlParsingHelper.ParseString(xModel.Attribute("model"));
                    float rotXSpeed = XmlParsingHelper.ParseStringToFloat(xModel.Attribute("rotXSpeed"));
                    float rotYSpeed = XmlParsingHelper.ParseStringToFloat(xModel.Attribute("rotYSpeed"));
                    float rotZSpeed = XmlParsingHelper.ParseStringToFloat(xModel.Attribute("rotZSpeed"));
                    float rotXMax = XmlParsingHelper.ParseStringToFloat(xModel.Attribute("rotXMax"));
                    float rotYMax = XmlParsingHelper.ParseStringToFloat(xModel.Attribute("rotYMax"));
                    float rotZMax = XmlParsingHelper.ParseStringToFloat(xModel.Attribute("rotZMax"));
                    float moveXSpeed = XmlParsingHelper.ParseStringToFloat(xModel.Attribute("moveXSpeed"));
                    float moveYSpeed = XmlParsingHelper.ParseStringToFloat(xModel.Attribute("moveYSpeed"));
                    float moveZSpeed = XmlParsingHelper.ParseStringToFloat(xModel.Attribute("moveZSpeed"));
                    float moveXDist = XmlParsingHelper.ParseStringToFloat(xModel.Attribute("moveXDist"));
                    float moveYDist = XmlParsingHelper.ParseStringToFloat(xModel.Attribute("moveYDist"));
                    float moveZDist = XmlParsingHelper.ParseStringToFloat(xModel.Attribute("moveZDist"));
                    int id = XmlParsingHelper.ParseStringToInt(xModel.Attribute("id"));

                    // On phones, a model listed in ModelsWithLevelOfDetail is swapped for its
                    // "_LOD" variant, so "tree" becomes "tree_LOD". The camera-transparency entry
                    // of the original name is copied to the new name when the new name has none
                    // yet.
                    if (Settings.IsPhone)
                    {
                        var modelOrg = model;
                        if (PersistedBetweenLevels.Instance.ModelsWithLevelOfDetail.Contains(model))
                        {
                            model += "_LOD";
                            if (!PersistedBetweenLevels.Instance.ModelsCameraTransparentRepository.ContainsKey(model) 
                                && PersistedBetweenLevels.Instance.ModelsCameraTransparentRepository.ContainsKey(modelOrg))
                            {
                                PersistedBetweenLevels.Instance.ModelsCameraTransparentRepository.Add(model, 
                                    PersistedBetweenLevels.Instance.ModelsCameraTransparentRepository[modelOrg]);
                            }
                        }
                    }

                    // An empty string from CheckDoodadParams means valid. Invalid doodads are
                    // skipped without a log message. rotationZ and the motion attributes are not
                    // checked.
                    if (CheckDoodadParams(posX, posY, posZ,scale, rotationX, rotationY,model)==string.Empty)
                    {                       
                        Doodad doodad = new Doodad(new Vector3(posX, posY, posZ), scale, new Vector3(rotationX, rotationY, rotationZ), model);
                        doodad.MoveSpeed = new Vector3(moveXSpeed, moveYSpeed, moveZSpeed);
                        doodad.MoveDistance = new Vector3(moveXDist, moveYDist, moveZDist);
                        // OrgMoveDistance keeps the original move distance next to MoveDistance,
                        // which holds the same values at load time.
                        doodad.OrgMoveDistance = new Vector3(moveXDist, moveYDist, moveZDist);
                        // A doodad counts as movable only when at least one move speed is strictly
                        // positive. It then goes into both DoodadsMovable and the combined
                        // DoodadsRotableAndMovable list.
                        if (moveXSpeed > 0 || moveYSpeed > 0 || moveZSpeed > 0)
                        {
                            level.DoodadsMovable.Add(doodad);
                            level.DoodadsRotableAndMovable.Add(doodad);
                            doodad.IsMovable = true;
                        }
                        doodad.RotationSpeed = new Vector3(rotXSpeed, rotYSpeed, rotZSpeed);
                        doodad.RotationMax = new Vector3(rotXMax, rotYMax, rotZMax);
                        // The original position and rotation are recorded only after the
                        // constructor has set them, so they match the XML values.
                        doodad.OrgPosition = doodad.Position;
                        doodad.OrgRotation = doodad.Rotation;
                        if (rotXSpeed > 0 || rotYSpeed > 0 || rotZSpeed > 0)
                        {
                            level.DoodadsRotable.Add(doodad);
                            // The Contains check keeps a doodad that both moves and rotates from
                            // appearing twice in the combined list.
                            if (level.DoodadsRotableAndMovable.Contains(doodad) == false)
                            {
                                level.DoodadsRotableAndMovable.Add(doodad);
                            }
                            doodad.IsRotable = true;
                        }
                        // int.MaxValue means the id attribute is absent or unparsable. EditorId
                        // then keeps its default value, and the tile binding lookup below cannot
                        // match it.
                        if (id!=int.MaxValue)
                        {
                            doodad.EditorId = id;
                        }
                        // Any element named "enemy", in any letter case and at any depth below the
                        // doodad, turns it into an enemy. If there are several, the last one sets
                        // EnemyLogics.
                        foreach (var item in xModel.Descendants())
                        {
                            if (item.Name.LocalName.ToLower() == "enemy")
                            {
                                int health = XmlParsingHelper.ParseStringToInt(item.Attribute("health"));
                                if (item.Attribute("item") == null)
                                {
                                    doodad.EnemyLogics = new EnemyDoodad(doodad, health, null);
                                }
                                else
                                {
                                    doodad.EnemyLogics = new EnemyDoodad(doodad, health, (ItemKind)XmlParsingHelper.ParseStringToInt(item.Attribute("item")));
                                }
                                doodad.IsEnemy = true;
                            }
                        }
                        // The index is the doodad's position among all doodad elements, skipped
                        // ones included. For example, with three elements where the second is
                        // invalid, the indices are 0 and 2, and the final log reports 3.
                        doodad.Index = doodadsCount;
                        doodads.Add(doodad);
                        
                    }
                   
                    doodadsCount++;
                }
            }

            // level.Tiles is read here, so the tiles must be placed on the level before this
            // method is called.
            foreach (var tile in level.Tiles)
            {
                if (tile.BoundToDoodad != null)
                {
                    // If several doodads share an EditorId, the tile binds to the first of them in
                    // load order.
                    var doodad = doodads.FirstOrDefault(d => d.EditorId == tile.BoundToDoodad);
                    if (doodad == null)
                    {
                        // A binding that points at no loaded doodad is cleared, so the tile acts
                        // as unbound from here on. It keeps the PlayerCanStand value it was given
                        // during tile loading.
                        tile.BoundToDoodad = null;
                        tile.BoundToDoodadFixY = 0;
                    }
                    else
                    {
                        // BoundToTiles is created lazily, so doodads with no bound tiles keep it
                        // null.
                        if (doodad.BoundToTiles==null)
                        {
                            doodad.BoundToTiles = new List<LevelTile>();
                        }
                        doodad.BoundToTiles.Add(tile);
                    }
                }

            }
            
            GameConsole.Instance.WriteLine("Level->All models (" + doodadsCount.ToString() + ") loaded.");
            return doodads;
        }

        /// <summary>
        /// Collects one "Error when parsing ..." line per bad field, with the field text produced
        /// by XmlParsingHelper.Check over a lambda of that variable. An empty return means every
        /// checked field parsed and the model name is present.
        /// </summary>
        private static string CheckDoodadParams(float x, float y, float z, float scale, float rotX, float rotY, string model)
        {
            string res = string.Empty;
            string schema = "Error when parsing ";

            if (x == float.MaxValue)
            {
                res += schema + XmlParsingHelper.Check(() => x) + "\n";
            }
            if (y == float.MaxValue)
            {
                res += schema + XmlParsingHelper.Check(() => y) + "\n";
            }
            if (z == float.MaxValue)
            {
                res += schema + XmlParsingHelper.Check(() => z) + "\n";
            }
            if (scale == float.MaxValue)
            {
                res += schema + XmlParsingHelper.Check(() => scale) + "\n";
            }
            if (rotX == float.MaxValue)
            {
                res += schema + XmlParsingHelper.Check(() => rotX) + "\n";
            }
            if (rotY == float.MaxValue)
            {
                res += schema + XmlParsingHelper.Check(() => rotY) + "\n";
            }
            // A null or empty model name is rejected the same way as an unparsed number.
            if (model == null || model == "")
            {
                res += schema + XmlParsingHelper.Check(() => model) + "\n";
            }

            return res;
        }
        /// <summary>
        /// The tile equivalent of CheckDoodadParams: it checks x and z for int.MaxValue and rejects
        /// a null or empty texture. An empty return means the tile is valid.
        /// </summary>
        private static string CheckFloorParams(int x, int z, string texture)
        {
            string res = string.Empty;
            string schema = "Error when parsing ";

            if (x == int.MaxValue)
            {
                res += schema + XmlParsingHelper.Check(() => x) + "\n";
            }
            if (z == int.MaxValue)
            {
                res += schema + XmlParsingHelper.Check(() => z) + "\n";
            }
            if (texture == null || texture == string.Empty)
            {
                res += schema + XmlParsingHelper.Check(() => texture) + "\n";
            }
            return res;
        }




        /// <summary>
        /// Creates one FakeLightShaft per fakeLightShaft element from its position, rotation and
        /// scale, with no validation, so unparsed values are passed through unchanged.
        /// </summary>
        internal static IEnumerable<FakeLightShaft> ReadFakeLightShaftData(XElement xDoc, Level level)
        {
            List<FakeLightShaft> shafts = new List<FakeLightShaft>();
            GameConsole.Instance.WriteLine("Level->Start reading fake light shafts data.");
            XElement xDoodads = xDoc.Element("fakeLightShafts");
            if (xDoodads != null)
            {
                var xModels = xDoodads.Elements("fakeLightShaft");
                if (xModels!=null)
                {
                    foreach (XElement xShaft in xModels)
                    {
                        float posX = XmlParsingHelper.ParseStringToFloat(xShaft.Attribute("x"));
                        float posY = XmlParsingHelper.ParseStringToFloat(xShaft.Attribute("y"));
                        float posZ = XmlParsingHelper.ParseStringToFloat(xShaft.Attribute("z"));
                        float scale = XmlParsingHelper.ParseStringToFloat(xShaft.Attribute("scale"));
                        float rotationX = XmlParsingHelper.ParseStringToFloat(xShaft.Attribute("rotationX"));
                        float rotationY = XmlParsingHelper.ParseStringToFloat(xShaft.Attribute("rotationY"));
                        float rotationZ = XmlParsingHelper.ParseStringToFloat(xShaft.Attribute("rotationZ"));
                        FakeLightShaft shaft = new FakeLightShaft(new Vector3(posX, posY, posZ), new Vector3(rotationX, rotationY, rotationZ), scale);
                        shafts.Add(shaft);
                    }
                }
            }
            return shafts;
        }
        /// <summary>
        /// Creates an Item from each item element's position and integer kind, which is cast to
        /// ItemKind unchecked. Each item is flagged as placed in the level and keeps its editor id.
        /// </summary>
        internal static IEnumerable<ICrateItem> ReadItemsData(XElement xDoc, Level level, ref Camera cam, GameServiceContainer services, GraphicsDevice device, Effect effect)
        {
            List<ICrateItem> items = new List<ICrateItem>();
            GameConsole.Instance.WriteLine("Level->Start reading items data.");
            XElement xItems = xDoc.Element("items");
            if (xItems != null)
            {
                var xItemsList = xItems.Elements("item");
                if (xItemsList != null)
                {
                    foreach (XElement xItem in xItemsList)
                    {
                        float posX = XmlParsingHelper.ParseStringToFloat(xItem.Attribute("x"));
                        float posY = XmlParsingHelper.ParseStringToFloat(xItem.Attribute("y"));
                        float posZ = XmlParsingHelper.ParseStringToFloat(xItem.Attribute("z"));
                        int kind = XmlParsingHelper.ParseStringToInt(xItem.Attribute("kind"));
                        int id = XmlParsingHelper.ParseStringToInt(xItem.Attribute("id"));
                        Item item = new Item(new Vector3(posX, posY, posZ), (ItemKind)kind);
                        item.EditorIsInLevel = true;
                        item.EditorId = id;
                        items.Add(item);
                    }
                }
            }
            return items;
        }
        /// <summary>
        /// Creates a BonusCrate for each crate element. The result is typed as ICrateItem, so it
        /// can share a collection with the items from ReadItemsData.
        /// </summary>
        internal static IEnumerable<ICrateItem> ReadCratesData(XElement xDoc, Level level, ref Camera cam, GameServiceContainer services, GraphicsDevice device, Effect effect)
        {
            List<ICrateItem> items = new List<ICrateItem>();
            GameConsole.Instance.WriteLine("Level->Start reading crates data.");

            XElement xcrates = xDoc.Element("crates");
            if (xcrates!=null)
            {
                var xList = xcrates.Elements("crate");
                if (xList!=null)
                {
                    foreach (XElement xcrate in xList)
                    {
                        float posX = XmlParsingHelper.ParseStringToFloat(xcrate.Attribute("x"));
                        float posY = XmlParsingHelper.ParseStringToFloat(xcrate.Attribute("y"));
                        float posZ = XmlParsingHelper.ParseStringToFloat(xcrate.Attribute("z"));
                        // Crates fall under gravity unless a gravity attribute says otherwise.
                        bool isAffectedByGravity = true;
                        if (xcrate.Attribute("gravity")!=null)
                        {
                            isAffectedByGravity = XmlParsingHelper.ParseStringToBool(xcrate.Attribute("gravity"));
                        }
                        int kind = XmlParsingHelper.ParseStringToInt(xcrate.Attribute("kind"));
                        int id = XmlParsingHelper.ParseStringToInt(xcrate.Attribute("id"));
                        // -1 means the crate holds no item; that case passes null to the
                        // constructor below.
                        int item = -1;
                        if (xcrate.Attribute("item")!=null)
                        {
                            item = XmlParsingHelper.ParseStringToInt(xcrate.Attribute("item"));
                        }
                        // Kinds 1 and 2 are loaded as kind 0, so for example kind="2" produces a
                        // crate of CrateKind 0.
                        if (kind==1 || kind==2)
                        {
                            kind = 0;
                        }
                        ICrateItem crate = item!=-1?new BonusCrate(new Vector3(posX, posY, posZ), (CrateKind)kind,(ItemKind)item):new BonusCrate(new Vector3(posX, posY, posZ), (CrateKind)kind, null);
                        crate.EditorIsInLevel = true;
                        crate.EditorId = id;
                        (crate as BonusCrate).IsAffectedByGravity = isAffectedByGravity;
                        items.Add(crate);
                    }
                }
            }

            return items;
        }



        /// <summary>
        /// Builds point lights from light elements. Colour comes from three integer channels,
        /// converted with ToVector4 into 0..1 components, plus a float intensity.
        /// </summary>
        public static List<Light> ReadLightsData(XElement xDoc, Level level, ref Camera cam, GameServiceContainer services, GraphicsDevice device, Effect effect)
        {
            List<Light> lights = new List<Light>();
            GameConsole.Instance.WriteLine("Level->Start reading lights data.");
            XElement xlights = xDoc.Element("lights");
            if (xlights != null)
            {
                var xLightsList = xlights.Elements("light");
                if (xLightsList != null)
                {
                    foreach (XElement xlight in xLightsList)
                    {
                        float posX = XmlParsingHelper.ParseStringToFloat(xlight.Attribute("x"));
                        float posY = XmlParsingHelper.ParseStringToFloat(xlight.Attribute("y"));
                        float posZ = XmlParsingHelper.ParseStringToFloat(xlight.Attribute("z"));
                        int r = XmlParsingHelper.ParseStringToInt(xlight.Attribute("r"));
                        int g = XmlParsingHelper.ParseStringToInt(xlight.Attribute("g"));
                        int b = XmlParsingHelper.ParseStringToInt(xlight.Attribute("b"));
                        float intensity = XmlParsingHelper.ParseStringToFloat(xlight.Attribute("intensity"));
                        int id = XmlParsingHelper.ParseStringToInt(xlight.Attribute("id"));
                        Light light = new Light(new Vector3(posX, posY, posZ), new Color(r, g, b).ToVector4(), intensity);
                        light.EditorId = id;
                        lights.Add(light);
                    }
                }
            }

            return lights;
        }

        /// <summary>
        /// Reads the rectangles of reflection areas. Each area also receives the level, the
        /// graphics device and, optionally, the editor ids of the doodads it covers.
        /// </summary>
        public static IEnumerable<ReflectionsArea> ReadReflectionsAreas(XElement xDoc, Level level, ref Camera cam, GameServiceContainer services, GraphicsDevice device, Effect effect)
        {
            List<ReflectionsArea> reflectionAreas = new List<ReflectionsArea>();
            GameConsole.Instance.WriteLine("Level->Start reading reflection areas data.");
            XElement xReflections = xDoc.Element("reflections");
            if (xReflections != null)
            {
                var xAreasList = xReflections.Elements("area");
                if (xAreasList != null)
                {
                    foreach (XElement xArea in xAreasList)
                    {
                        int minX = XmlParsingHelper.ParseStringToInt(xArea.Attribute("minX"));
                        int maxX = XmlParsingHelper.ParseStringToInt(xArea.Attribute("maxX"));
                        int minZ = XmlParsingHelper.ParseStringToInt(xArea.Attribute("minZ"));
                        int maxZ = XmlParsingHelper.ParseStringToInt(xArea.Attribute("maxZ"));
                        float mix = XmlParsingHelper.ParseStringToFloat(xArea.Attribute("mix"));
                        int id = XmlParsingHelper.ParseStringToInt(xArea.Attribute("id"));
                        // The id list stays null when there is no doodadsEditorIds element and is
                        // an empty list when that element has no children. ReflectionsArea
                        // receives whichever of the two applies.
                        List<int> doodadsEditorIds =null;
                        var doodadsEditorIdsElements = xArea.Element("doodadsEditorIds");
                        if (doodadsEditorIdsElements!=null)
                        {
                            doodadsEditorIds = new List<int>();
                            foreach (XNode doodadEditor in doodadsEditorIdsElements.Nodes())
                            {
                                // Each child node is treated as an element whose text holds one
                                // integer. Text that is not an integer makes int.Parse throw
                                // FormatException.
                                int editorId = int.Parse(((XElement)doodadEditor).Value.ToString());
                                doodadsEditorIds.Add(editorId);
                            }
                        }
                        reflectionAreas.Add(new ReflectionsArea(minX, maxX, minZ, maxZ, mix, level, device, id, doodadsEditorIds));
                    }
                }
            }

            return reflectionAreas;
        }

        /// <summary>
        /// Each death place is an axis-aligned box given by min and max corners on all three axes,
        /// plus its editor id.
        /// </summary>
        public static IEnumerable<DeathPlace> ReadDeathPlacesData(XElement xDoc, Level level, ref Camera cam, GameServiceContainer services, GraphicsDevice device, Effect effect)
        {
            List<DeathPlace> deathPlaces = new List<DeathPlace>();
            GameConsole.Instance.WriteLine("Level->Start reading death places data.");
            XElement xDeathPlaces = xDoc.Element("deathPlaces");
            if (xDeathPlaces != null)
            {
                var xPlacesList = xDeathPlaces.Elements("place");
                if (xPlacesList != null)
                {
                    foreach (XElement xDeathPlace in xPlacesList)
                    {
                        float minX = XmlParsingHelper.ParseStringToFloat(xDeathPlace.Attribute("minX"));
                        float minY = XmlParsingHelper.ParseStringToFloat(xDeathPlace.Attribute("minY"));
                        float minZ = XmlParsingHelper.ParseStringToFloat(xDeathPlace.Attribute("minZ"));
                        float maxX = XmlParsingHelper.ParseStringToFloat(xDeathPlace.Attribute("maxX"));
                        float maxY = XmlParsingHelper.ParseStringToFloat(xDeathPlace.Attribute("maxY"));
                        float maxZ = XmlParsingHelper.ParseStringToFloat(xDeathPlace.Attribute("maxZ"));
                        int id = XmlParsingHelper.ParseStringToInt(xDeathPlace.Attribute("id"));
                        DeathPlace deathPlace = new DeathPlace(new Vector3(minX, minY, minZ), new Vector3(maxX, maxY, maxZ), id);
                        deathPlaces.Add(deathPlace);
                    }
                }
            }

            return deathPlaces;
        }

        /// <summary>
        /// Marks checkpoint tiles inside the passed array and also collects free checkpoint
        /// positions. The array returned is the same one passed in.
        /// </summary>
        public static LevelTile[] ReadCheckPointsData(XElement xDoc, LevelTile[] tiles, out List<LevelTile> tilesCheckPoins,out List<Vector3> checkPointPositions)
        {
            GameConsole.Instance.WriteLine("Level->Start reading checkpoints data.");
            tilesCheckPoins = new List<LevelTile>();
            // checkPointPositions stays null when the checkPointPositions element is absent, while
            // tilesCheckPoins is always a list, possibly empty.
            checkPointPositions = null;
            XElement xCheckpoints = xDoc.Element("checkPoints");
            if (xCheckpoints != null)
            {
                var xPlacesList = xCheckpoints.Elements("checkPoint");
                if (xPlacesList != null)
                {
                    foreach (XElement xCheckPoint in xPlacesList)
                    {
                        int x = XmlParsingHelper.ParseStringToInt(xCheckPoint.Attribute("x"));
                        int z = XmlParsingHelper.ParseStringToInt(xCheckPoint.Attribute("z"));
                        int xx = x, zz = z;
                        int identifier = XmlParsingHelper.ParseStringToInt(xCheckPoint.Attribute("identifier"));
                        // The tile is found by exact grid coordinates. Its CheckPoint is set to
                        // the identifier, and it is added to the output list once per checkpoint
                        // element, so repeated coordinates add it again.
                        LevelTile tile = Array.Find(tiles, t => t.X == xx && t.Z == zz);
                        tile.CheckPoint = identifier;
                        tilesCheckPoins.Add(tile);                        
                    }
                }
            }

            var xPositionsOnly = xDoc.Element("checkPointPositions");
            if (xPositionsOnly!=null)
            {
                var posElements =xPositionsOnly.Elements("position");
                if (posElements!=null)
                {
                    checkPointPositions = new List<Vector3>();
                    foreach (var posElement in posElements)
                    {
                        float x = XmlParsingHelper.ParseStringToFloat(posElement.Attribute("x"));
                        float y = XmlParsingHelper.ParseStringToFloat(posElement.Attribute("y"));
                        float z = XmlParsingHelper.ParseStringToFloat(posElement.Attribute("z"));
                        checkPointPositions.Add(new Vector3(x, y, z));
                    }
                }
            }

            // The array is returned unchanged in length and order; the only change is the
            // CheckPoint values set on its tiles.
            return tiles;
        }


        /// <summary>
        /// Builds Sectors, each from its visible and activation rectangles and its water, skybox,
        /// billboarding and crow-start settings. Sectors are numbered in document order.
        /// </summary>
        public static List<Sector> ReadSectorsData(XElement xDoc, Level level)
        {
            List<Sector> sectors = new List<Sector>();
            GameConsole.Instance.WriteLine("Level->Start reading sectors data.");
            XElement xSectors = xDoc.Element("sectors");
            if (xSectors != null)
            {
                var xSectorsList = xSectors.Elements("sector");
                if (xSectorsList != null)
                {
                    int counter = 0;
                    foreach (XElement xSector in xSectorsList)
                    {
                        bool hasWater = XmlParsingHelper.ParseStringToBool(xSector.Attribute("hasWater"));
                        // A sector has a skybox and no aggressive billboarding unless its
                        // attributes say otherwise. hasWater is always parsed, with no default of
                        // its own.
                        bool hasSkybox = true;
                        if (xSector.Attribute("hasSkybox")!=null)
                        {
                            hasSkybox = XmlParsingHelper.ParseStringToBool(xSector.Attribute("hasSkybox"));
                        }
                        // A crow start point exists only when there is a crowMovement element. Its
                        // coordinates are parsed as integers and then stored as floats in a
                        // Vector3.
                        Vector3? startCrow = null;
                        var xCrowMovement = xSector.Element("crowMovement");
                        if (xCrowMovement!=null)
                        {
                            int crowX = XmlParsingHelper.ParseStringToInt(xCrowMovement.Attribute("x"));
                            int crowY = XmlParsingHelper.ParseStringToInt(xCrowMovement.Attribute("y"));
                            int crowZ = XmlParsingHelper.ParseStringToInt(xCrowMovement.Attribute("z"));
                            startCrow = new Vector3(crowX, crowY, crowZ);
                        }
                        bool aggresiveBillboarding = false;
                        if (xSector.Attribute("aggresiveBillboarding") != null)
                        {
                            aggresiveBillboarding = XmlParsingHelper.ParseStringToBool(xSector.Attribute("aggresiveBillboarding"));
                        }
                        // Several visibleRectangles or activationRectangles containers are
                        // allowed: Elements("rect") gathers the rect children of all of them into
                        // one list per kind.
                        var visibles = xSector.Elements("visibleRectangles");
                        var actives = xSector.Elements("activationRectangles");
                        List<LogicalRectangle> visibleRectangles = new List<LogicalRectangle>();
                        List<LogicalRectangle> activationRectangles = new List<LogicalRectangle>();
                        foreach (var visibleRect in visibles.Elements("rect"))
                        {
                            int x1 = XmlParsingHelper.ParseStringToInt(visibleRect.Attribute("x1"));
                            int z1 = XmlParsingHelper.ParseStringToInt(visibleRect.Attribute("z1"));
                            int x2 = XmlParsingHelper.ParseStringToInt(visibleRect.Attribute("x2"));
                            int z2 = XmlParsingHelper.ParseStringToInt(visibleRect.Attribute("z2"));
                            LogicalRectangle rect = new LogicalRectangle(x1, z1, x2, z2);
                            visibleRectangles.Add(rect);
                        }
                        foreach (var activeRect in actives.Elements("rect"))
                        {
                            int x1 = XmlParsingHelper.ParseStringToInt(activeRect.Attribute("x1"));
                            int z1 = XmlParsingHelper.ParseStringToInt(activeRect.Attribute("z1"));
                            int x2 = XmlParsingHelper.ParseStringToInt(activeRect.Attribute("x2"));
                            int z2 = XmlParsingHelper.ParseStringToInt(activeRect.Attribute("z2"));
                            LogicalRectangle rect = new LogicalRectangle(x1, z1, x2, z2);
                            activationRectangles.Add(rect);
                        }
                        
                        

                        // The counter passed here is the sector's position among sector elements,
                        // starting at 0.
                        Sector sector = new Sector(level, visibleRectangles, activationRectangles, hasWater, hasSkybox, aggresiveBillboarding, startCrow, counter);
                        sectors.Add(sector);
                        counter++;
                    }
                }
            }

            return sectors;
        }

        /// <summary>
        /// Reads positioned dust groups, gives each one an Id in document order, starts all of them
        /// inactive, and returns them sorted by X position.
        /// </summary>
        public static List<DustPositionedAggregation> ReadDustPositionedData(XElement xDoc, Level level)
        {
            List<DustPositionedAggregation> dusts = new List<DustPositionedAggregation>();
            int counter = 0;
            GameConsole.Instance.WriteLine("Level->Start reading dust positioned data.");
            XElement xDust = xDoc.Element("dustPositioned");
            if (xDust != null)
            {
                var xDustAggr = xDust.Elements("dustAggregation");
                if (xDustAggr != null)
                {
                    foreach (XElement xAggr in xDustAggr)
                    {
                        float posX = XmlParsingHelper.ParseStringToFloat(xAggr.Attribute("x"));
                        float posY = XmlParsingHelper.ParseStringToFloat(xAggr.Attribute("y"));
                        float posZ = XmlParsingHelper.ParseStringToFloat(xAggr.Attribute("z"));
                        int kind  = XmlParsingHelper.ParseStringToInt(xAggr.Attribute("kind"));

                        dusts.Add(new DustPositionedAggregation()
                        {
                            Position = new Vector3(posX, posY, posZ),
                            Id = counter,
                            IsActive = false,
                            Kind = (DustPositionedKind)kind
                        });
                        counter++;
                    }
                }
            }
            // The list is sorted after Ids are assigned, so an Id is not a list index. For
            // example, X values 5 then 2 get Ids 0 and 1, and the sorted list is [Id 1, Id 0].
            // OrderBy is stable, so equal X values keep document order.
            dusts = dusts.OrderBy(p => p.Position.X).ToList();
            return dusts;
        }

        /// <summary>
        /// Creates FoliageElements from position elements, each with a sprite name and an editor
        /// identifier, flagged as placed in the level.
        /// </summary>
        public static List<FoliageElement> ReadFoliageData(XElement xDoc, Level level)
        {
            List<FoliageElement> foliage = new List<FoliageElement>();
            int counter = 0;
            GameConsole.Instance.WriteLine("Level->Start reading foliage data.");
            XElement xFoliage = xDoc.Element("foliage");
            if (xFoliage != null)
            {
                var xElements = xFoliage.Elements("position");
                if (xElements != null)
                {
                    foreach (XElement xPos in xElements)
                    {
                        float posX = XmlParsingHelper.ParseStringToFloat(xPos.Attribute("x"));
                        float posY = XmlParsingHelper.ParseStringToFloat(xPos.Attribute("y"));
                        float posZ = XmlParsingHelper.ParseStringToFloat(xPos.Attribute("z"));
                        int identifier = XmlParsingHelper.ParseStringToInt(xPos.Attribute("identifier"));

                        // The sprite attribute is required: if it is missing, reading Value throws
                        // NullReferenceException.
                        var element = new FoliageElement(new Vector3(posX, posY, posZ), xPos.Attribute("sprite").Value, counter);
                        element.EditorId = identifier;
                        element.EditorIsInLevel = true;
                        foliage.Add(element);
                    }
                }
            }
            return foliage;
        }
    }
}
