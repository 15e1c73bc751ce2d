/*
 * Selects, once per frame, which level objects to draw, then draws them. The Prepare methods check
 * each tile, doodad, item crate, water tile and dust aggregation against X-distance windows around
 * the player and against the camera frustum. They store the chosen indices in static lists, and
 * the Draw methods later walk those lists and call each object's own DrawModel or
 * DrawFloorElement. Load must run before PrepareDoodadsToDrawGeneral, which clears and appends
 * lists that Load creates, and each Prepare call should come before the Draw call that reads its
 * list. Floor instancing groups the visible tiles by texture name and switches per-texture
 * instanced batches on or off; on WindowsPhone_Pc this work runs on background tasks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using MideRo.Others;
using MideRo.Logics;
using System.Threading.Tasks;
using MideRo.Graphics.Particles;
using System.Collections.Concurrent;
using MideRo.Screens;
using FennoLia.Phone;
namespace MideRo.Graphics
{
    public class Drawings : IDisposable
    {
        /// <summary>
        /// No face culling, so skybox faces are drawn whichever way they wind. DrawSkybox swaps
        /// this state in only for the skybox draw and then restores the previous one.
        /// </summary>
        static readonly RasterizerState RasterizerStateSkybox = new RasterizerState()
        {
            CullMode = CullMode.None,
        };

        /// <summary>
        /// Holds tile ReflectiveArea values without duplicates, filled by
        /// PrepareTilesToDrawGeneral. That method clears this list instead of replacing it, so the
        /// instance returned by ReflectiveAreasToDrawList stays the same after Load.
        /// </summary>
        static List<int> _reflectiveAreasToDrawList;
        /// <summary>
        /// When true, the shadow pass in DrawDoodads draws the static shadow casters.
        /// PrepareDoodadsToDrawGeneral sets it false when the new static set adds no index to the
        /// stored one, and true when it does.
        /// </summary>
        public static bool UpdateStaticShadows = true;
        /// <summary>
        /// Visible tile indices from PrepareTilesToDrawGeneral. Load does not create this set, so
        /// it stays null until the first Prepare call, and DrawFloor takes its fallback branch
        /// while it is null.
        /// </summary>
        static HashSet<int> _tilesToDrawList;
        /// <summary>
        /// Water tile indices chosen by PrepareTilesToDrawForWaterReflection. DrawFloorWater uses
        /// them only when the level has no instanced reflection batches.
        /// </summary>
        static List<int> _waterTilesToDrawInReflectionList;
        /// <summary>
        /// Water tile indices chosen by PrepareTilesToDrawForWaterRefraction. DrawFloorWater uses
        /// them only when the level has no instanced refraction batches.
        /// </summary>
        static List<int> _waterTilesToDrawInRefractionList;
        /// <summary>
        /// Doodad indices for the main pass. On the game screen it holds only opaque doodads, and
        /// on boss levels it has already passed the tavernWall distance filter.
        /// </summary>
        static List<int> _doodadsToDrawList;
        /// <summary>
        /// Doodad indices whose Transparency is below 1 on the game screen. The list is cleared and
        /// refilled in place on each game-screen call.
        /// </summary>
        static List<int> _doodadsTransparentToDrawList;
        /// <summary>
        /// Separate copy of the transparent list, taken as a new list on each game-screen call.
        /// DrawDoodadsTransparent reads this copy.
        /// </summary>
        static List<int> _doodadsTransparentToDrawPrevList;
        /// <summary>
        /// Static shadow casters, those neither movable nor rotatable. The list is replaced only
        /// when the new candidate set contains an index it lacks.
        /// </summary>
        static List<int> _doodadsToDrawShadowsList;
        /// <summary>
        /// Movable or rotatable shadow casters. It is rebuilt on every call to
        /// PrepareDoodadsToDrawGeneral while shadows are enabled.
        /// </summary>
        static List<int> _doodadsToDrawDynamicShadowsList;
        /// <summary>
        /// Opaque plus transparent indices from the last PrepareDoodadsToDrawGeneral call. The next
        /// call reads it as the previous frame's set to spot doodads that just appeared or
        /// disappeared.
        /// </summary>
        static List<int> _doodadsToDrawAllList;
        /// <summary>
        /// Item crate indices, meaning positions in lev.ItemsCrates, chosen by
        /// PrepareItemsCratesToDrawGeneral.
        /// </summary>
        static List<int> _itemsCratesToDrawList;
        /// <summary>
        /// Holds the Id values of dust aggregations, not their positions in the level collection.
        /// The list is rebuilt on each PrepareDustPositionedToDraw call and is null before the
        /// first one.
        /// </summary>
        static List<int> _dustPositionedToDrawList;
        /// <summary>
        /// Doodad indices chosen for billboard drawing in place of the full model, published at the
        /// end of PrepareDoodadsToDrawGeneral.
        /// </summary>
        static List<int> _doodBills;
        static object _locker = new object();
        /// <summary>
        /// When true, the Draw methods ignore the prepared lists and scan the level's full
        /// collections by X range. Doodads also get their editor normal maps filled before drawing.
        /// </summary>
        public static bool HackIsInEditor = false;

        /// <summary>
        /// At most one floor-instancing task runs at a time. A new task starts only when this one
        /// is null or completed; a request that arrives while it runs is dropped, not queued.
        /// </summary>
        public static Task FloorInstancingTask;
        /// <summary>
        /// Same start rule as FloorInstancingTask, applied to the water reflection instancing work.
        /// </summary>
        public static Task FloorInstancingWaterReflectionTask;
        /// <summary>
        /// Same start rule as FloorInstancingTask, applied to the water refraction instancing work.
        /// </summary>
        public static Task FloorInstancingWaterRefractionTask;

        public static List<int> DoodadsToDrawAll
        {
            get { return _doodadsToDrawAllList; }
        }

        public static List<int> ItemsCratesToDraw
        {
            get { return _itemsCratesToDrawList; }
        }

        public static HashSet<int> TilesToDraw
        {
            get { return _tilesToDrawList; }
        }


        public static List<int> DustPositionedAggregationToDraw
        {
            get { return _dustPositionedToDrawList; }
        }

        public static List<int> DoodadsBillBoardsToDraw
        {
            get { return _doodBills; }
        }

        public static List<int> ReflectiveAreasToDrawList
        {
            get { return _reflectiveAreasToDrawList; }
        }

        /// <summary>
        /// Union drops duplicates and allocates a new list on every read. The all list already
        /// contains the transparent indices, so the result matches it with any repeats removed.
        /// </summary>
        public static List<int> DoodadsToDrawAllWithTransparent
        {
            get
            {
                return _doodadsToDrawAllList.Union(_doodadsTransparentToDrawList).ToList();
            }
        }

        /// <summary>
        /// Shared shader effect. DrawFloor sets its isFloorSamplerRequired parameter on Android, so
        /// it must be assigned before the floor is drawn there.
        /// </summary>
        public static Effect Effect
        {
            get;
            set;
        }

        /// <summary>
        /// Creates every list except the tile set and the dust list, and re-enables static shadow
        /// drawing so the first shadow pass draws static casters.
        /// </summary>
        public static void Load()
        {

            _waterTilesToDrawInReflectionList = new List<int>();
            _waterTilesToDrawInRefractionList = new List<int>();
            _doodadsToDrawList = new List<int>();
            _doodadsTransparentToDrawList = new List<int>();
            _doodadsTransparentToDrawPrevList = new List<int>();
            _doodadsToDrawShadowsList = new List<int>();
            _doodadsToDrawDynamicShadowsList = new List<int>();
            _itemsCratesToDrawList = new List<int>();
            _doodBills = new List<int>();
            _reflectiveAreasToDrawList = new List<int>();
            _doodadsToDrawAllList = new List<int>();
            UpdateStaticShadows = true;
        }
        /// <summary>
        /// Nulls the shared lists, so Load must run again before the next
        /// PrepareDoodadsToDrawGeneral call. The instance IDisposable.Dispose forwards here, so
        /// disposing any instance clears the state for all callers.
        /// </summary>
        public static void Dispose()
        {
            _tilesToDrawList = null;
            _waterTilesToDrawInReflectionList = null;
            _waterTilesToDrawInRefractionList = null;
            _doodadsToDrawList = null;
            _doodadsTransparentToDrawList = null;
            _doodadsTransparentToDrawPrevList = null;
            _doodadsToDrawShadowsList = null;
            _doodadsToDrawDynamicShadowsList = null;
            _itemsCratesToDrawList = null;
            _doodBills = null;
            _reflectiveAreasToDrawList = null;
            _doodadsToDrawAllList = null;
        }

        /// <summary>
        /// Draws tiles where both the X gap and the Z gap to the camera lie strictly between 0 and
        /// tileBound. The camera Z is taken as an absolute value. A tile exactly level with the
        /// camera on either axis fails both clauses and is skipped. Example with cameraX 10 and
        /// tileBound 30: tile X 10 is skipped, 39.9 is drawn and 40 is skipped.
        /// </summary>
        public static void DrawFloorEditor(GameTime gameTime, World.Level lev, Camera cam, float ambientPower, Technique technique, int tileBound)
        {
            var cameraX = cam.CameraPosition.X;
            var cameraZ = Math.Abs(cam.CameraPosition.Z);
            foreach (var tile in lev.Tiles)
            {
                var tileZ = tile.Z;
                if (tile.X - cameraX < tileBound && tile.X - cameraX > 0 ||
                    cameraX - tile.X < tileBound && cameraX - tile.X > 0
                    )
                {
                    if (tileZ - cameraZ < tileBound && tileZ - cameraZ > 0 ||
                            cameraZ - tileZ < tileBound && cameraZ - tileZ > 0
                            )
                    {
                        tile.DrawFloorElement(cam, lev, ambientPower, technique, null);
                    }
                }
            }
        }

        /// <summary>
        /// isReflectionPlane must hold a value, because reading .Value on a null Nullable throws.
        /// Each branch passes false as the last argument for the first element it draws and true
        /// for every later element in the same call.
        /// </summary>
        public static void DrawFloorWater(GameTime gameTime, World.Level lev, Camera cam, float ambientPower, Technique technique, Player.Player player, Plane plane, bool? isReflectionPlane)
        {
            if (isReflectionPlane.Value == true)
            {
                // Instanced batches take priority. Only batches marked active by the reflection
                // instancing step are drawn, and the per-tile list is used only when the level has
                // no batches.
                if (lev.FloorInstancedWaterReflection != null)
                {
                    bool isSampleRequired = false;
                    foreach (var tile in lev.FloorInstancedWaterReflection)
                    {
                        if (tile.Value.IsActive)
                        {
                            tile.Value.DrawFloorElement(cam, lev, ambientPower, technique, plane, isSampleRequired);
                            isSampleRequired = true;
                        }
                    }
                }
                else
                {
                    bool isSampleRequested = false;

                    foreach (var tileInd in _waterTilesToDrawInReflectionList)
                    {
                        var tile = lev.Tiles[tileInd];
                        tile.DrawFloorElement(cam, lev, ambientPower, technique, plane, isSampleRequested);
                        isSampleRequested = true;
                    }
                }
            }
            else
            {
                // The refraction side mirrors the reflection side: active instanced batches first,
                // otherwise the tiles from PrepareTilesToDrawForWaterRefraction.
                if (lev.FloorInstancedWaterRefraction != null)
                {
                    bool isSampleRequested = false;
                    foreach (var instanced in lev.FloorInstancedWaterRefraction)
                    {
                        if (instanced.Value.IsActive)
                        {

                            instanced.Value.DrawFloorElement(cam, lev, ambientPower, technique, plane, isSampleRequested);
                            isSampleRequested = true;
                        }
                    }
                }
                else
                {
                    bool isSampleRequested = false;
                    foreach (var tileInd in _waterTilesToDrawInRefractionList)
                    {
                        var tile = lev.Tiles[tileInd];
                        tile.DrawFloorElement(cam, lev, ambientPower, technique, plane, isSampleRequested);
                        isSampleRequested = true;
                    }
                }
            }
        }

        /// <summary>
        /// When the visible-tile list is null, nothing is drawn for levels from the game; other
        /// levels fall back to tiles within 30 units, loading normal maps on demand.
        /// Android switches the floor sampler flag on around the pass.
        /// </summary>
        public static void DrawFloor(GameTime gameTime, World.Level lev, Camera cam, float ambientPower, Technique technique, Player.Player player)
        {
            // The sampler flag is switched on before any floor element is drawn and switched off
            // again at the end of the method.
            if ((int)Settings.PhoneType == (int)PhoneType.Android)
            {
                Effect.Parameters["isFloorSamplerRequired"].SetValue(true);//mono
            }

            // Once the level has instanced floor batches, the visible-tile set is not read here.
            // The batches were already switched on or off by CalculateFloorInstancing.
            if (lev.FloorInstanced != null)
            {
                bool isSampleRequired = false;
                foreach (var tile in lev.FloorInstanced)
                {
                    if (tile.Value.IsActive)
                    {
                        tile.Value.DrawFloorElement(cam, lev, ambientPower, technique, null, isSampleRequired);
                        isSampleRequired = true;
                    }
                }
            }
            else
            {
                if (_tilesToDrawList != null)
                {
                    // The last-argument flag is false only for the first tile drawn in this call
                    // and true afterwards.
                    bool isSampleRequested = false;

                    foreach (var tileInd in _tilesToDrawList)
                    {
                        var tile = lev.Tiles[tileInd];
                        tile.DrawFloorElement(cam, lev, ambientPower, technique, null, isSampleRequested);
                        isSampleRequested = true;
                    }
                }
                else
                {
                    bool isSampleRequested = false;
                    if (!lev.IsFromGame)
                    {
                        foreach (var tile in lev.Tiles)
                        {
                            if ((tile.X - cam.CameraPosition.X < 30 && tile.X - cam.CameraPosition.X > 0 ||
                            cam.CameraPosition.X - tile.X < 30 && cam.CameraPosition.X - tile.X > 0
                            )
                            )
                            {
                                if (
                                 (tile.Z - Math.Abs(cam.CameraPosition.Z) < 30 && tile.Z - Math.Abs(cam.CameraPosition.Z) > 0 ||
                                 Math.Abs(cam.CameraPosition.Z) - tile.Z < 30 && Math.Abs(cam.CameraPosition.Z) - tile.Z > 0
                                 )
                                 )
                                {
                                    // Normal maps are filled lazily, just before a tile's first
                                    // draw in this fallback path.
                                    if (!tile.TextureSet.IsNormalMapLoaded)
                                    {
                                        tile.TextureSet.FillNormalMapForFloor();
                                    }
                                    tile.DrawFloorElement(cam, lev, ambientPower, technique, null, isSampleRequested);
                                    isSampleRequested = true;
                                }
                            }
                        }
                    }
                }
            }

            if ((int)Settings.PhoneType == (int)PhoneType.Android)
            {
                Effect.Parameters["isFloorSamplerRequired"].SetValue(false);//mono
            }
        }



        /// <summary>
        /// Draws every index the reflections object lists, with no range or frustum check here. The
        /// caller's list alone decides what appears.
        /// </summary>
        public static void DrawDoodadsReflections(World.Level lev, Camera cam, float ambientPower, Technique technique, Plane plane, MideRo.Graphics.Reflections.Reflections reflections)
        {
            foreach (int doodadInd in reflections.LevelDoodadsIndexesToDraw)
            {
                lev.Doodads[doodadInd].DrawModel(cam, lev, ambientPower, technique, plane);
            }
        }

        /// <summary>
        /// Reads the copy taken at the last game-screen PrepareDoodadsToDrawGeneral call, not the
        /// live transparent list.
        /// </summary>
        public static void DrawDoodadsTransparent(GameTime gameTime, World.Level lev, Camera cam, float ambientPower, Technique technique, Player.Player player, Plane? plane, bool isDrawingShadows)
        {
            foreach (int doodadInd in _doodadsTransparentToDrawPrevList)
            {
                lev.Doodads[doodadInd].DrawModel(cam, lev, ambientPower, technique, plane);
            }
        }

        /// <summary>
        /// Has three modes: a water pass when a clip plane is given and the water doodad list
        /// exists, an editor scan, and the normal path over the prepared lists, split into shadow
        /// and colour passes.
        /// </summary>
        public static void DrawDoodads(GameTime gameTIme, World.Level lev, Camera cam, float ambientPower, Technique technique, Player.Player player, Plane? plane, bool isDrawingShadows)
        {
            if (plane != null && lev.Water.LevelDoodadsIndexesWaterToDraw != null)
            {
                foreach (int doodadInd in lev.Water.LevelDoodadsIndexesWaterToDraw)
                {
                    if (lev.Doodads[doodadInd].IsLargeModel)
                    {
                        // Large models use the full front distance and others use half of it.
                        // Example with player X 100 and ViewUpwardsFrustumModels 40: large doodads
                        // are drawn up to X 140, others up to X 120. Both use the back edge player
                        // X minus PlayerPositionFrustumDoodads.
                        if (lev.Doodads[doodadInd].Position.X > player.Position.X - Settings.PlayerPositionFrustumDoodads && lev.Doodads[doodadInd].Position.X < player.Position.X + Settings.ViewUpwardsFrustumModels)
                        {
                            lev.Doodads[doodadInd].DrawModel(cam, lev, ambientPower, technique, plane);
                        }
                    }
                    else
                    {
                        if (lev.Doodads[doodadInd].Position.X > player.Position.X - Settings.PlayerPositionFrustumDoodads && lev.Doodads[doodadInd].Position.X < player.Position.X + Settings.ViewUpwardsFrustumModels / 2f)
                        {
                            lev.Doodads[doodadInd].DrawModel(cam, lev, ambientPower, technique, plane);
                        }
                    }
                }
            }
            else if (Drawings.HackIsInEditor == true)
            {
                // A non-null plane with no water doodad list falls through to this editor branch
                // or to the normal path below.
                float edgeBack = player.Position.X - Settings.PlayerPositionFrustumDoodads;
                float edgeFront = player.Position.X + Settings.ViewUpwardsFrustumModels;
                foreach (var doodad in lev.Doodads)
                {
                    if (doodad.Position.X > edgeBack && doodad.Position.X < edgeFront)
                    {
                        doodad.FillNormalMapsEditor();
                        doodad.DrawModel(cam, lev, ambientPower, technique, plane);
                    }
                }
            }
            else
            {
                if (isDrawingShadows)
                {
                    // Static casters are drawn only when PrepareDoodadsToDrawGeneral found new
                    // ones. Movable and rotatable casters are drawn every pass unless only static
                    // shadows are configured.
                    if (UpdateStaticShadows)
                    {
                        foreach (int doodadInd in _doodadsToDrawShadowsList)
                        {
                            lev.Doodads[doodadInd].DrawModel(cam, lev, ambientPower, technique, plane);
                        }
                    }

                    if (Settings.DrawOnlyStaticShadows == false)
                    {
                        foreach (int doodadInd in _doodadsToDrawDynamicShadowsList)
                        {
                            lev.Doodads[doodadInd].DrawModel(cam, lev, ambientPower, technique, plane);
                        }
                    }
                }
                else
                {
                    if (Settings.ArePhoneLightsEnabled == true)
                    {
                        foreach (int doodadInd in _doodadsToDrawList)
                        {
                            // With phone lights on, models named in AndroidWrongLightingModels are
                            // forced to Technique.Textured whatever technique was requested.
                            if (Logics.PersistedBetweenLevels.Instance.AndroidWrongLightingModels.Contains(lev.Doodads[doodadInd].ModelName))
                            {
                                lev.Doodads[doodadInd].DrawModel(cam, lev, ambientPower, Technique.Textured, plane);
                            }
                            else
                            {
                                lev.Doodads[doodadInd].DrawModel(cam, lev, ambientPower, technique, plane);
                            }
                        }
                    }
                    else
                    {
                        foreach (int doodadInd in _doodadsToDrawList)
                        {
                            lev.Doodads[doodadInd].DrawModel(cam, lev, ambientPower, technique, plane);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds the doodad lists for the frame and returns the combined opaque-plus-transparent
        /// list. As side effects it resets particle flags, starts fade-ins, splits out transparent
        /// doodads, filters boss walls, sorts shadow casters and publishes billboard indices. It
        /// needs Load first, because it clears and appends the transparent list unconditionally.
        /// </summary>
        public static List<int> PrepareDoodadsToDrawGeneral(Player.Player player, World.Level lev, Camera cam, Screens.Screens currentScreen)
        {
            var doodadsList = new List<int>();

            // X windows per size class. Regular doodads reach back PlayerPositionFrustumDoodads,
            // small ones 3 and large ones 30, each with its own configured front distance.
            float doodadsEdgeBack = player.Position.X - Settings.PlayerPositionFrustumDoodads;
            float smallEdgeBack = player.Position.X - 3f;
            float largeEdgeBack = player.Position.X - 30;
            float doodadsEdgeFront = player.Position.X + Settings.ViewUpwardsFrustumModels;
            float smallEdgeFront = player.Position.X + Settings.ViewUpwardsFrustumForSmallModels;
            // On a phone in a menu screen, the regular and small front edges are widened. The
            // large front is computed afterwards and is unaffected.
            if (Settings.IsPhone && IsInMenu(currentScreen))
            {
                smallEdgeFront = player.Position.X + Settings.ViewUpwardsFrustum - 5;
                doodadsEdgeFront = player.Position.X + Settings.ViewUpwardsFrustum;
            }
            float largeEdgeFront = player.Position.X + Settings.ViewUpwardsFrustumForLargeModels;

            // Thresholds handed to IsBillboardable, set to -1 while billboarding is off. Mode 2 or
            // aggressive billboarding uses half the front distance and mode 1 uses three quarters.
            // Example with player X 100 and ViewUpwardsFrustumModels 40: mode 2 gives 120 and mode
            // 1 gives 130.
            float doodadEdgeStartBillboard = -1;
            float smallEdgeStartBillboard = -1;
            float largeEdgeStartBillboard = -1;

            if (Settings.IsBillBoardingEnabled > 0)
            {
                if (Settings.IsBillBoardingEnabled == 2 || player.IsAggresiveBillboardingEnabled)
                {
                    doodadEdgeStartBillboard = player.Position.X + Settings.ViewUpwardsFrustumModels / 2f;
                    smallEdgeStartBillboard = player.Position.X + Settings.ViewUpwardsFrustumForSmallModels / 2f;
                    largeEdgeStartBillboard = player.Position.X + Settings.ViewUpwardsFrustumModels / 2f;
                }
                else
                    if (Settings.IsBillBoardingEnabled == 1)
                    {
                        doodadEdgeStartBillboard = player.Position.X + Settings.ViewUpwardsFrustumModels * 0.75f;
                        smallEdgeStartBillboard = player.Position.X + Settings.ViewUpwardsFrustumForSmallModels * 0.75f;
                        largeEdgeStartBillboard = player.Position.X + Settings.ViewUpwardsFrustumModels * 0.75f;
                    }
            }

            // Far limit for billboarding regular-size doodads: 30 units by default, 45 at High
            // quality and 40 at Low or Medium. Example at High with player X 100: billboards stop
            // at X 145.
            float weirdDistance = 30;
            if (Settings.PhoneQualityLevel == Others.PhoneQualityLevels.High)
            {
                weirdDistance = 45;
            }
            else if (Settings.PhoneQualityLevel == Others.PhoneQualityLevels.Low || Settings.PhoneQualityLevel == Others.PhoneQualityLevels.Medium)
            {
                weirdDistance = 40;
            }
            float bilboardWeirdDistance = player.Position.X + weirdDistance;

            List<int> doodadsToBillboard = new List<int>();


            // doodInd tracks the position in lev.Doodads, so it must advance for every doodad,
            // inactive ones included. Branches that use continue skip the increment at the bottom
            // and must advance it themselves.
            int doodInd = 0;
            // Boss levels ignore the X windows and keep any active doodad that intersects the
            // frustum or is movable. ForceShowingCriticalModelsForBossLevel then adds the forced
            // models.
            if (lev.Metadata.LevelKind == World.LevelKind.Boss)
            {
                foreach (var o in lev.Doodads)
                {
                    if (o.IsActive)
                    {
                        if (cam.FastBoundingFrustum.Intersects(o.BoundingSphere) || o.IsMovable)
                        {
                            doodadsList.Add(doodInd);
                        }
                    }
                    doodInd++;
                }
                doodadsList = ForceShowingCriticalModelsForBossLevel(doodadsList, lev);
            }
            else if (lev.Metadata.LevelId == 9)
            {
                // This level keeps every active doodad with no distance or frustum test.
                foreach (var o in lev.Doodads)
                {
                    if (o.IsActive)
                    {
                        doodadsList.Add(doodInd);
                    }
                    doodInd++;
                }
            }
            else
            {
                foreach (var o in lev.Doodads)
                {
                    if (o.IsActive)
                    {
                        if (Settings.IsBillBoardingEnabled > 0 && o.BillBoard != null)
                        {
                            if (o.IsLargeModel)
                            {
                                // Large models are accepted on their X range alone, without a
                                // frustum test, both here and in the non-billboard branch below.
                                if (o.Position.X > largeEdgeBack)
                                {
                                    // BillBoarding check
                                    if (o.Position.X < largeEdgeFront && o.Position.X >= largeEdgeFront &&
                                        IsBillboardable(o, doodadEdgeStartBillboard))
                                    {
                                        doodadsToBillboard.Add(doodInd);
                                        doodInd++;
                                        continue;
                                    }

                                    //BillBoarding is off
                                    if (o.Position.X < largeEdgeFront)
                                    {
                                        doodadsList.Add(doodInd);
                                    }
                                }
                            }
                            else
                                if (o.IsSmallModel)
                                {
                                    if (o.Position.X > smallEdgeBack)
                                    {
                                        // BillBoarding check

                                        if (o.Position.X < (player.Position.X + Settings.ViewUpwardsFrustum + smallEdgeFront) / 2f && o.Position.X >= smallEdgeFront && IsBillboardable(o, smallEdgeStartBillboard))
                                        {
                                            if (cam.FastBoundingFrustum.Intersects(o.BoundingSphere) || o.IsMovable)
                                            {
                                                doodadsToBillboard.Add(doodInd);
                                            }
                                            doodInd++;
                                            continue;
                                        }

                                        //BillBoarding is off
                                        if (o.Position.X < smallEdgeFront && (cam.FastBoundingFrustum.Intersects(o.BoundingSphere) || o.IsMovable))
                                        {
                                            doodadsList.Add(doodInd);
                                        }
                                    }
                                }
                                else
                                {
                                    if (o.Position.X > doodadsEdgeBack)
                                    {
                                        // BillBoarding check
                                        if (o.Position.X < bilboardWeirdDistance && o.Position.X >= doodadsEdgeFront && IsBillboardable(o, largeEdgeStartBillboard))
                                        {
                                            if (cam.FastBoundingFrustum.Intersects(o.BoundingSphere) || o.IsMovable)
                                            {
                                                doodadsToBillboard.Add(doodInd);
                                            }
                                            doodInd++;
                                            continue;
                                        }

                                        //BillBoarding is off
                                        if (o.Position.X < doodadsEdgeFront &&
                                            (cam.FastBoundingFrustum.Intersects(o.BoundingSphere) || o.IsMovable))
                                        {
                                            doodadsList.Add(doodInd);
                                        }
                                    }
                                }
                        }
                        else
                        {
                            // Without a billboard, or with billboarding off, only the X windows
                            // apply. Small and regular doodads also need a frustum hit unless they
                            // are movable.
                            if (o.IsLargeModel)
                            {
                                if (o.Position.X > largeEdgeBack &&
                                    o.Position.X < largeEdgeFront)
                                    doodadsList.Add(doodInd);
                            }
                            else
                                if (o.IsSmallModel)
                                {
                                    if (o.Position.X > smallEdgeBack &&
                                        o.Position.X < smallEdgeFront)
                                    {
                                        if (cam.FastBoundingFrustum.Intersects(o.BoundingSphere) || o.IsMovable)
                                        {
                                            doodadsList.Add(doodInd);
                                        }
                                    }
                                }
                                else if (o.Position.X > doodadsEdgeBack && o.Position.X < doodadsEdgeFront && (cam.FastBoundingFrustum.Intersects(o.BoundingSphere) || o.IsMovable))
                                {
                                    doodadsList.Add(doodInd);
                                }
                        }
                    }
                    doodInd++;
                }
            }

            // Inside a sector, small-radius doodads that are not moved in a cutscene are dropped
            // unless the sector lists their Index. Except compares values, so this relies on Index
            // matching the doodad's position in lev.Doodads.
            if (player.CurrentSectorId != null)
            {
                var doodadsToRemove = new List<int>();
                foreach (var doodInd2 in doodadsList)
                {
                    var doodad = lev.Doodads[doodInd2];
                    if (doodad.IsSmallRadiusModel && doodad.IsMovedInCutScene == false)
                    {
                        if (player.CurrentSector.DoodadsContained.Contains(doodad.Index) == false)
                        {
                            doodadsToRemove.Add(doodad.Index);
                        }
                    }
                }
                doodadsList = doodadsList.Except(doodadsToRemove).ToList();
            }


            if (DoodadsToDrawAll != null)
            {
                // Doodads that were visible last call but not now get AreParticlesSpawned reset,
                // so their particles can spawn again when they return.
                foreach (var item in DoodadsToDrawAll.Except(doodadsList))
                {
                    if (lev.Doodads[item].AreParticlesSpawned)
                    {
                        lev.Doodads[item].AreParticlesSpawned = false;
                    }
                }
            }

            // Only on the game screen outside cutscenes, newly visible doodads farther than 0.75
            // times ViewUpwardsFrustumModels from the player, as measured by
            // LibraryOthers.MaxDistance, start at half transparency with an end time two seconds
            // ahead. With ViewUpwardsFrustumModels 40 the threshold is 30.
            if (currentScreen == Screens.Screens.Game && lev.LevelKind != World.LevelKind.CutScene)
            {
                foreach (int doodInd2 in doodadsList)
                {
                    if (DoodadsToDrawAll.Contains(doodInd2) == false
                        && LibraryOthers.MaxDistance(player.Position, lev.Doodads[doodInd2].Position) > 0.75f * Settings.ViewUpwardsFrustumModels
                        )
                    {
                        // A doodad is skipped only when it is both an enemy and movable.
                        // Billboard-capable doodads are also skipped while billboarding is on.
                        if (lev.Doodads[doodInd2].IsEnemy == false || lev.Doodads[doodInd2].IsMovable == false)
                        {
                            if (Settings.IsBillBoardingEnabled > 0 == false || lev.Doodads[doodInd2].BillBoard == null)
                            {
                                lev.Doodads[doodInd2].Transparency = 0.5f;
                                lev.Doodads[doodInd2].TransparencyEndTime = DateTime.Now + TimeSpan.FromSeconds(2);
                            }
                        }
                    }
                }

                // Doodads with Transparency below 1 move from the opaque list to the transparent
                // list. The Count check skips indices past the end of lev.Doodads.
                _doodadsTransparentToDrawList.Clear();
                foreach (var doodInd2 in doodadsList)
                {
                    if (lev.Doodads.Count > doodInd2 && lev.Doodads[doodInd2].Transparency < 1)
                    {
                        _doodadsTransparentToDrawList.Add(doodInd2);
                    }
                }

                // A fresh copy, so later changes to the transparent list do not change what
                // DrawDoodadsTransparent iterates.
                _doodadsTransparentToDrawPrevList = new List<int>(_doodadsTransparentToDrawList);

                foreach (var doodInd2 in _doodadsTransparentToDrawList)
                {
                    doodadsList.Remove(doodInd2);
                }
            }

            // The returned "all" list is the opaque list with the transparent ones appended. It
            // shares its instance with doodadsList, so the transparent indices are appended to
            // doodadsList too, before the list is published.
            doodadsList.AddRange(_doodadsTransparentToDrawList);

            // Published before the boss wall filter, so the combined list still holds walls that
            // the main-pass list may drop below.
            _doodadsToDrawAllList = doodadsList;


            // On boss levels, tavernWall models stay only when their bounding-sphere centre is at
            // least 3 farther from the camera than the player is. Example with the player 10 from
            // the camera: a wall at 12 is dropped and one at 13 is kept. The distance is written
            // to the console on each call.
            if (lev.LevelKind == World.LevelKind.Boss)
            {
                var doodadsToKeep = new List<int>();
                var distToCam = Vector3.Distance(player.Position, cam.CameraPosition);
                GameConsole.Instance.WriteLine("" + distToCam);
                foreach (var doodInd2 in doodadsList)
                {
                    if (lev.Doodads.Count > doodInd2)
                    {
                        var dood = lev.Doodads[doodInd2];
                        if (dood.ModelName.Contains("tavernWall") == false)
                        {
                            doodadsToKeep.Add(doodInd2);
                        }
                        else
                        {
                            var doodDist = Vector3.Distance(dood.BoundingSphere.Center, cam.CameraPosition);
                            if (doodDist >= distToCam + 3)
                            {
                                doodadsToKeep.Add(doodInd2);
                            }
                        }
                    }
                }

                doodadsList = doodadsToKeep;
            }

            _doodadsToDrawList = doodadsList;

            // Shadows come only from doodads in the main-pass list and not listed in
            // ModelsDisabledShadowsRepository. Quality 5 or more keeps all of them. At 4 and 3,
            // small models are cut at 0.75 and 0.5 of the small-model front distance, and below 3
            // small models cast none. Example with player 100 and small frustum 20: the cut is 115
            // at quality 4 and 110 at quality 3.
            if ((int)Settings.ShadowsQuality > 0)
            {
                var doodadsToDrawShadowsInList = new List<int>();
                _doodadsToDrawDynamicShadowsList = new List<int>();
                foreach (var doodInd2 in doodadsList)
                {
                    if (PersistedBetweenLevels.Instance.ModelsDisabledShadowsRepository.Contains(lev.Doodads[doodInd2].ModelName) == false)
                    {
                        if (Settings.ShadowsQuality < 5)
                        {
                            bool flag = false;
                            var doodad = lev.Doodads[doodInd2];
                            if (Settings.ShadowsQuality == 4)
                            {
                                if (doodad.IsSmallModel && doodad.Position.X < player.Position.X + Settings.ViewUpwardsFrustumForSmallModels * 0.75)
                                {
                                    flag = true;
                                }
                                if (doodad.IsSmallModel == false)
                                {
                                    flag = true;
                                }
                            }
                            else if (Settings.ShadowsQuality == 3)
                            {
                                if (doodad.IsSmallModel && doodad.Position.X < player.Position.X + Settings.ViewUpwardsFrustumForSmallModels * 0.5)
                                {
                                    flag = true;
                                }
                                if (doodad.IsSmallModel == false)
                                {
                                    flag = true;
                                }
                            }
                            else if (Settings.ShadowsQuality < 3)
                            {
                                if (doodad.IsSmallModel == false)
                                {
                                    flag = true;
                                }
                            }

                            if (flag)
                            {
                                // Movable or rotatable casters go to the dynamic list, drawn every
                                // shadow pass. The rest go to the static candidate list.
                                if (doodad.IsMovable || doodad.IsRotable)
                                {
                                    _doodadsToDrawDynamicShadowsList.Add(doodInd2);
                                }
                                else
                                {
                                    doodadsToDrawShadowsInList.Add(doodInd2);
                                }
                            }
                        }
                        else if (lev.Doodads[doodInd2].IsMovable || lev.Doodads[doodInd2].IsRotable)
                        {
                            _doodadsToDrawDynamicShadowsList.Add(doodInd2);
                        }
                        else
                        {
                            doodadsToDrawShadowsInList.Add(doodInd2);
                        }
                    }
                }

                // The static list is replaced only when the new set adds an index. Example: with
                // old {1,2,3}, a new {1,2} keeps the old list and sets the flag false, while
                // {1,2,4} replaces it and sets the flag true. With shadow quality 0 none of this
                // runs and the flag keeps its value.
                if (_doodadsToDrawShadowsList == null)
                {
                    _doodadsToDrawShadowsList = doodadsToDrawShadowsInList;
                    UpdateStaticShadows = true;
                }
                else
                {
                    var videJudas = doodadsToDrawShadowsInList.Except(_doodadsToDrawShadowsList).ToList();
                    if (videJudas.Count != 0)
                    {
                        UpdateStaticShadows = true;
                        _doodadsToDrawShadowsList = doodadsToDrawShadowsInList;
                    }
                    else
                    {
                        UpdateStaticShadows = false;
                    }
                }
            }


            _doodBills = doodadsToBillboard;

            // Returns the combined list published earlier, which on boss levels still contains
            // filtered walls.
            return DoodadsToDrawAll;
        }

        /// <summary>
        /// Runs only for level id 11. It adds the positions of doodads matching the listed editor
        /// ids or the named wall model, skips any already present, and returns the same list
        /// instance it was given.
        /// </summary>
        static List<int> ForceShowingCriticalModelsForBossLevel(List<int> toReturn, World.Level lev)
        {
            if (lev.Metadata.LevelId == 11)
            {
                //elevator cube + goal cube need to be force displayed
                int count = 0;
                foreach (var doodad in lev.Doodads)
                {
                    if (doodad.EditorId == 344
                        || doodad.EditorId == 345
                        || doodad.EditorId == 368
                        || doodad.ModelName == "tavernWall4"
                        )
                    {
                        if (toReturn.Contains(count) == false)
                        {
                            toReturn.Add(count);
                        }
                    }
                    count++;
                }
            }

            return toReturn;

        }

        /// <summary>
        /// Draws light shafts in the regular doodad X window with full ambient power, the
        /// FakeLightShaft technique and no clip plane.
        /// </summary>
        internal static void DrawFakeLightShafts(GameTime gameTime, World.Level lev, Camera cam, Player.Player player)
        {
            float doodadsEdgeBack = player.Position.X - Settings.PlayerPositionFrustumDoodads;
            float doodadsEdgeFront = player.Position.X + Settings.ViewUpwardsFrustumModels;
            foreach (var lightShaft in lev.FakeLightShafts)
            {
                if (lightShaft.Position.X > doodadsEdgeBack && lightShaft.Position.X < doodadsEdgeFront)
                {
                    lightShaft.DrawModel(cam, lev, 1f, Technique.FakeLightShaft, null);
                }
            }
        }


        /// <summary>
        /// Needs a billboard. A rotatable doodad qualifies only if its RotationMax X and Z are both
        /// zero. A fixed doodad qualifies when BillBoardIgnoreRotation is set, or otherwise when
        /// its OrgRotation X and Z are both zero.
        /// </summary>
        static bool IsBillboardable(Doodad obj, float dist)
        {
            if (obj.BillBoard != null)
            {
                //way of controlling uninteded billboarding on doodad that should remain 3d rotable
                if (obj.IsRotable)
                {
                    if (obj.RotationMax.X != 0)
                    {
                        return false;
                    }
                    else if (obj.RotationMax.Z != 0)
                    {
                        return false;
                    }
                    return true;
                }
                else
                {
                    if (obj.BillBoardIgnoreRotation)
                    {
                        return true;
                    }
                    if (obj.OrgRotation.X != 0 || obj.OrgRotation.Z != 0)
                    {
                        return false;
                    }
                    return true;
                }


            }
            return false;
        }

        /// <summary>
        /// True only for the listed menu, level-choice, credits, warning, promotional and None
        /// screens. Game and any unlisted screen return false.
        /// </summary>
        static bool IsInMenu(Screens.Screens currentScreen)
        {
            if (currentScreen == MideRo.Screens.Screens.Game)
            {
                return false;
            }

            if (currentScreen == MideRo.Screens.Screens.ChooseLevelBoth ||
                    currentScreen == MideRo.Screens.Screens.ChooseLevelLeft ||
                        currentScreen == MideRo.Screens.Screens.ChooseLevelRight ||
                            currentScreen == MideRo.Screens.Screens.ChooseLevelSingle ||
                                    currentScreen == MideRo.Screens.Screens.Credits ||
                                        currentScreen == MideRo.Screens.Screens.None ||
                                            currentScreen == MideRo.Screens.Screens.MainMenu ||
                                                currentScreen == MideRo.Screens.Screens.WarningProfileExists ||
                                                    currentScreen == MideRo.Screens.Screens.WarningExit ||
                                                        currentScreen == MideRo.Screens.Screens.Promotional
                                                        )

            {
                return true;
            }

            return false;

        }

        /// <summary>
        /// Doodads with EditorId -1 get one more than the current maximum. The maximum is
        /// recomputed for each one, so successive unassigned doodads get consecutive ids. Example:
        /// with a maximum of 10, two unassigned doodads become 11 and 12; if every id is -1, the
        /// first becomes 0.
        /// </summary>
        public static void DrawDoodadsEditor(GameTime gameTIme, World.Level lev, Camera cam, float ambientPower, string technique, int dataGridViewEditorIdSelectedModel)
        {
            foreach (var doodad in lev.Doodads)
            {
                if (doodad.EditorId == -1)
                {
                    var editorIdMax = lev.Doodads.Max(d => d.EditorId);
                    editorIdMax++;
                    doodad.EditorId = editorIdMax;
                }

                doodad.DrawModelColoredEditor(cam, lev, ambientPower, technique, dataGridViewEditorIdSelectedModel);
            }
        }


        /// <summary>
        /// Draws the animated player model first, then the shield when it exists and is visible,
        /// using the same technique and clip plane.
        /// </summary>
        public static void DrawPlayer(GameTime gameTime, Camera cam, float ambientLightPower, Player.Player player, World.Level level, Technique technique, Plane? plane, Effect effect)
        {
            player.DrawModelAnimated(cam, ambientLightPower, level, technique, effect, plane);
            if (player.Shield != null)
            {
                if (player.Shield.IsVisible)
                {
                    player.Shield.DrawModel(cam, level, ambientLightPower, technique, plane);
                }
            }
        }

        public static void DrawSkybox(Camera cam, World.Level level, GraphicsDevice graphicsDevice
            )
        {
            if (level.Skybox != null)
            {
                // Saves the device's rasterizer state and restores it after the skybox draw, so
                // later draws keep their own culling.
                var prevRasterState = graphicsDevice.RasterizerState;
                graphicsDevice.RasterizerState = RasterizerStateSkybox;
                level.Skybox.Draw(cam.ViewMatrix, cam.ProjectionMatrix, cam.CameraPosition);
                graphicsDevice.RasterizerState = prevRasterState;
            }
        }

        /// <summary>
        /// Reuses one box, moving it to each floating, jumping or doodad-bound tile and drawing it
        /// in yellow one unit below FloatingGroundY. Every such tile must have FloatingGroundY set,
        /// because .Value throws on null.
        /// </summary>
        public static void DrawJumpFloatingBoxes(GraphicsDevice GraphicsDevice, Camera cam, World.Level level, Box box)
        {
            foreach (var tile in level.Tiles)
            {
                if (tile.IsFloatingGround
                    || tile.IsJumpingPlace
                    || tile.BoundToDoodad != null
                    )
                {
                    box.SetPosition(tile);
                    box.PositionY = tile.FloatingGroundY.Value - 1;
                    box.DrawModelColored(cam, GraphicsDevice, Color.Yellow);
                }
            }
        }

        /// <summary>
        /// Works in two stages. First it builds a candidate set, taken from the standing tile's
        /// cached indices inside a sector or from an X-window scan outside one. Then it filters the
        /// candidates by frustum and facing. Along the way it updates the player's current sector
        /// and rebuilds the reflective-area list.
        /// </summary>
        public static HashSet<int> PrepareTilesToDrawGeneral(Player.Player player, World.Level level, Camera cam)
        {
            var listToDraw = new HashSet<int>();
            // The back edge is normally 3 behind the player. Cutscene and boss levels reach back a
            // full ViewUpwardsFrustum.
            float fromX = player.Position.X - 3;
            if (level.LevelKind == World.LevelKind.CutScene || level.LevelKind == World.LevelKind.Boss)
            {
                fromX = player.Position.X - Settings.ViewUpwardsFrustum;
            }
            float fromToX = player.Position.X + Settings.ViewUpwardsFrustum;


            if (player.TileStandingOn != null)
            {
                if (player.TileStandingOn.SectorId != null)
                {
                    World.Sector currentSector = null;
                    if (level.LevelKind != World.LevelKind.CutScene)
                    {
                        // The sector id on the standing tile must exist in SectorList; a failed
                        // Find returns null and reading Id then throws. Cutscene levels keep the
                        // player's existing sector instead.
                        currentSector = level.SectorList.Find(s => s.Id == player.TileStandingOn.SectorId.Value);
                        if (player.CurrentSectorId != currentSector.Id)
                        {
                            player.CurrentSectorId = currentSector.Id;
                            player.CurrentSector = currentSector;

                            GameConsole.Instance.WriteLine("CHANGED SECTOR TO " + currentSector.Id);
                        }
                    }
                    else
                    {
                        currentSector = player.CurrentSector;
                    }
                    if (player.TileStandingOn.CachedTileIndexes != null)
                    {
                        // Uses the cached set itself, not a copy. If the sector tile has no cached
                        // set, the candidate set stays empty and no scan runs, so no tiles are
                        // chosen on the non-phone path.
                        listToDraw = player.TileStandingOn.CachedTileIndexes;
                    }
                }
            }

            if (player.TileStandingOn == null || player.TileStandingOn.SectorId == null)
            {
                if (player.CurrentSectorId != null)
                {
                    player.CurrentSectorId = null;
                    player.CurrentSector = null;
                }

                if (Settings.IsPhone)
                {
                    foreach (var tileInd in level.TilesIndexesPhone)
                    {
                        var tile = level.Tiles[tileInd];
                        // The break at the first tile at or beyond fromToX assumes the tile order
                        // is ascending in X. Example with player X 100 and ViewUpwardsFrustum 60:
                        // tiles with X above 97 are taken until the first one at 160 or more.
                        if (tile.X > fromX)
                        {
                            if (tile.X < fromToX == false)
                            {
                                break;
                            }
                            listToDraw.Add(tile.Index);
                        }
                    }
                }
                else
                {
                    for (int levTileInd = 0; levTileInd < level.TilesCount; levTileInd++)
                    {
                        var tile = level.Tiles[levTileInd];
                        if (tile.X > fromX)
                        {
                            if (tile.X < fromToX == false)
                            {
                                break;
                            }
                            listToDraw.Add(tile.Index);
                        }
                    }
                }
            }

            if (_reflectiveAreasToDrawList != null)
            {
                _reflectiveAreasToDrawList.Clear();
            }

            var listOfTilesToDraw = new HashSet<int>();

            // On phones with consecutive runs cached, the candidate set is ignored. For each run
            // it finds the first and last tiles with a bounding box that hit the frustum, then
            // tests every level tile index between them for facing only. Example: if a run's first
            // and last visible tiles are 42 and 47, tiles 42 to 47 are checked even if 44 missed
            // the frustum.
            if (Settings.IsPhone && player.TileStandingOn != null && player.TileStandingOn.CachedConsecutiveTileIndexes != null && player.TileStandingOn.CachedConsecutiveTileIndexes.Any())
            {

                foreach (var item in player.TileStandingOn.CachedConsecutiveTileIndexes)
                {
                    int count = item.Count;
                    int firstId = -1;
                    int lastId = -1;

                    for (int x = 0; x < count; x++)
                    {
                        var levelTileInd = item[x];
                        var tile = level.Tiles[levelTileInd];
                        if (tile.IsBboxDefined)
                        {
                            // While the reflective-area list is null, no end of a run is ever
                            // found, so this path selects nothing.
                            if (cam.FastBoundingFrustum.Intersects(tile.BoundingBox) && _reflectiveAreasToDrawList != null)
                            {
                                firstId = levelTileInd;
                                break;
                            }
                        }
                    }
                    for (int x = count - 1; x >= 0; x--)
                    {
                        var levelTileInd = item[x];
                        var tile = level.Tiles[levelTileInd];
                        if (tile.IsBboxDefined)
                        {
                            if (cam.FastBoundingFrustum.Intersects(tile.BoundingBox)
                                   && _reflectiveAreasToDrawList != null
                                )
                            {
                                lastId = levelTileInd;
                                break;
                            }
                        }
                    }

                    if (firstId != -1 && lastId != -1)
                    {
                        for (int x = firstId; x <= lastId; x++)
                        {
                            var tile = level.Tiles[x];
                            if (tile.IsFacingCamera(cam))
                            {
                                listOfTilesToDraw.Add(x);

                                if (tile.ReflectiveArea != null)
                                {
                                    if (_reflectiveAreasToDrawList.Contains(tile.ReflectiveArea.Value) == false)
                                    {
                                        _reflectiveAreasToDrawList.Add(tile.ReflectiveArea.Value);
                                    }
                                }
                            }
                        }
                    }
                }


            }
            else
            {

                foreach (var levTileInd in listToDraw)
                {
                    var tile = level.Tiles[levTileInd];

                    // On Android with water enabled, underwater tiles are drawn as well.
                    // Everywhere else, underwater tiles are skipped while the camera sits more
                    // than 0.5 above the water height.
                    if ((int)Settings.PhoneType == (int)PhoneType.Android && Settings.WaterQuality > 0 || CheckIfTileIsUnderWater(tile, level, cam, player) == false)
                    {

                        // Tiles without a bounding box skip the frustum and facing tests and are
                        // always kept.
                        if (tile.IsBboxDefined)
                        {
                            if (cam.FastBoundingFrustum.Intersects(tile.BoundingBox) && tile.IsFacingCamera(cam) && _reflectiveAreasToDrawList != null)
                            {
                                listOfTilesToDraw.Add(levTileInd);
                                if (tile.ReflectiveArea != null)
                                {
                                    if (_reflectiveAreasToDrawList.Contains(tile.ReflectiveArea.Value) == false)
                                    {
                                        _reflectiveAreasToDrawList.Add(tile.ReflectiveArea.Value);
                                    }
                                }
                            }
                        }
                        else
                        {
                            listOfTilesToDraw.Add(levTileInd);
                        }
                    }
                }

            }


            _tilesToDrawList = listOfTilesToDraw;




            return _tilesToDrawList;
        }

        /// <summary>
        /// On WindowsPhone_Pc the grouping runs on a task that reads tilesToDrawList and level
        /// while it runs, and a request made while it runs is dropped. Other platforms run it
        /// synchronously before returning.
        /// </summary>
        public static void CalculateFloorInstancingInvoke(HashSet<int> tilesToDrawList, World.Level level)
        {
            if (Settings.PhoneType == PhoneType.WindowsPhone_Pc)
            {
                if (FloorInstancingTask == null || FloorInstancingTask.IsCompleted)
                {
                    FloorInstancingTask = new Task(() =>
                   {
                       CalculateFloorInstancing(tilesToDrawList, level);
                   });
                    FloorInstancingTask.Start();
                }
            }
            else
            {
                CalculateFloorInstancing(tilesToDrawList, level);
            }
        }

        /// <summary>
        /// Groups the visible tiles by texture name, marks each instanced batch active only if its
        /// texture is present, and refreshes the present batches from their tiles. Every visible
        /// tile's texture must have a batch, or the dictionary indexer throws. With no batches, the
        /// grouping has no effect.
        /// </summary>
        static void CalculateFloorInstancing(HashSet<int> tilesToDrawList, World.Level level)
        {
            var floorGroupedByTexture = new Dictionary<string, List<int>>();
            foreach (var tileInd in tilesToDrawList)
            {
                var textureName = level.TileTextureDictionary[tileInd];
                if (floorGroupedByTexture.ContainsKey(textureName) == false)
                {
                    floorGroupedByTexture.Add(textureName, new List<int>());
                }
                floorGroupedByTexture[textureName].Add(tileInd);
            }

            if (level.FloorInstanced != null)
            {
                foreach (var value in level.FloorInstanced)
                {
                    value.Value.IsActive = floorGroupedByTexture.ContainsKey(value.Key);
                }
                foreach (var value in floorGroupedByTexture)
                {
                    level.FloorInstanced[value.Key].UpdateFromTiles(value.Value.Select(t => level.Tiles[t]));
                }
            }
        }


        /// <summary>
        /// True only for underwater tiles while the camera is more than 0.5 above the water height.
        /// Example with water at 2: a camera at Y 2.4 gives false and one at 2.6 gives true.
        /// </summary>
        static bool CheckIfTileIsUnderWater(World.LevelTile tile, World.Level level, Camera cam, Player.Player player)
        {
            if (tile.IsUnderWaterTile)
            {
                if (cam.CameraPosition.Y > level.Water.WaterHeightY + 0.5f)
                {
                    return true;
                }
                return false;
            }

            return false;
        }

        /// <summary>
        /// Checks only water areas whose box meets the frustum. Sample-texture, transparent-texture
        /// and too-far-back tiles are skipped without stopping the scan. The first remaining tile
        /// at or beyond half the view distance ends that area's scan, which assumes each area's
        /// list is sorted by X. Contains keeps tiles shared by several areas from repeating.
        /// </summary>
        public static List<int> PrepareTilesToDrawForWaterReflection(Player.Player player, World.Level level, Camera cam)
        {
            float fromX = player.Position.X - 3;

            List<int> waterTilesToDrawInReflectionList = new List<int>();
            foreach (var waterArea in level.Water.WaterAreas)
            {
                if (cam.FastBoundingFrustum.Intersects(waterArea.BBox))
                {
                    foreach (var waterTileInd in waterArea.LevelTilesIndexesWaterReflection)
                    {
                        if (
                            level.Tiles[waterTileInd].IsSampleTexture == false &&
                            level.Tiles[waterTileInd].IsTransparentTexture == false &&
                            level.Tiles[waterTileInd].X > fromX)
                        {
                            if (level.Tiles[waterTileInd].X < player.Position.X + (Settings.ViewUpwardsFrustum / 2) == false)
                            {
                                break;
                            }

                            if (cam.FastBoundingFrustum.Intersects(level.Tiles[waterTileInd].BoundingBox)
                                && level.Tiles[waterTileInd].IsFacingCamera(cam)
                                && waterTilesToDrawInReflectionList.Contains(waterTileInd) == false)
                            {
                                waterTilesToDrawInReflectionList.Add(waterTileInd);
                            }
                        }
                    }
                }
            }

            _waterTilesToDrawInReflectionList = waterTilesToDrawInReflectionList;

            return _waterTilesToDrawInReflectionList;
        }

        /// <summary>
        /// Groups the reflection tiles by texture on the calling thread. Only the batch switching
        /// runs on the task. foliageSystem is copied to a local because C# lambdas cannot capture
        /// ref parameters.
        /// </summary>
        public static void PostPrepareTilesToDrawForWaterReflection(List<int> waterTilesToDrawInReflectionList, Player.Player player, World.Level level, Camera cam, ref Graphics.FoliagePositioned.FoliageSystem foliageSystem)
        {
            var floorGroupedByTexture = new Dictionary<string, List<int>>();
            foreach (var tileInd in waterTilesToDrawInReflectionList)
            {
                var textureName = level.TileTextureDictionary[tileInd];
                if (floorGroupedByTexture.ContainsKey(textureName) == false)
                {
                    floorGroupedByTexture.Add(textureName, new List<int>());
                }
                floorGroupedByTexture[textureName].Add(tileInd);
            }

            if (Settings.PhoneType == PhoneType.WindowsPhone_Pc)
            {
                if (FloorInstancingWaterReflectionTask == null || FloorInstancingWaterReflectionTask.IsCompleted)
                {
                    var foliageSystemTemp = foliageSystem;
                    FloorInstancingWaterReflectionTask = new Task(() =>
                        {
                            CalculateFloorWaterReflectionInstancing(floorGroupedByTexture, level, foliageSystemTemp);
                        });
                    FloorInstancingWaterReflectionTask.Start();
                }
            }
            else
            {
                CalculateFloorWaterReflectionInstancing(floorGroupedByTexture, level, foliageSystem);
            }
        }

        /// <summary>
        /// Marks each refraction batch active only if its texture is present and refreshes the
        /// present batches from their tiles. A present texture without a batch makes the indexer
        /// throw.
        /// </summary>
        static void CalculateFloorWaterRefractionInstancing(Dictionary<string, List<int>> grouped, World.Level level)
        {
            foreach (var value in level.FloorInstancedWaterRefraction)
            {
                value.Value.IsActive = grouped.ContainsKey(value.Key);
            }
            foreach (var value in grouped)
            {
                level.FloorInstancedWaterRefraction[value.Key].UpdateFromTiles(value.Value.Select(t => level.Tiles[t]));
            }
        }

        /// <summary>
        /// Marks each reflection batch active only if its texture is present. At WaterQuality 4 or
        /// higher the grouped indices also go to the foliage system's reflection update.
        /// </summary>
        static void CalculateFloorWaterReflectionInstancing(Dictionary<string, List<int>> grouped, World.Level level, FoliagePositioned.FoliageSystem foliageSystem)
        {
            foreach (var value in level.FloorInstancedWaterReflection)
            {
                value.Value.IsActive = grouped.ContainsKey(value.Key);
            }

            if (Settings.WaterQuality >= 4)
            {
                foliageSystem.UpdateFoliageReflection(grouped);
            }
        }

        /// <summary>
        /// Same selection rules as the reflection list, applied to each area's refraction indices,
        /// with the result stored for DrawFloorWater's per-tile fallback.
        /// </summary>
        public static List<int> PrepareTilesToDrawForWaterRefraction(Player.Player player, World.Level level, Camera cam)
        {
            float fromX = player.Position.X - 3;

            var waterTilesToDrawInReflectionList = new List<int>();

            foreach (var waterArea in level.Water.WaterAreas)
            {
                if (cam.FastBoundingFrustum.Intersects(waterArea.BBox))
                {
                    foreach (var waterTileInd in waterArea.LevelTilesIndexesWaterRefraction)
                    {
                        if (
                            level.Tiles[waterTileInd].IsSampleTexture == false &&
                            level.Tiles[waterTileInd].IsTransparentTexture == false &&
                            level.Tiles[waterTileInd].X > fromX)
                        {
                            if (level.Tiles[waterTileInd].X < player.Position.X + (Settings.ViewUpwardsFrustum / 2) == false)
                            {
                                break;
                            }

                            if (cam.FastBoundingFrustum.Intersects(level.Tiles[waterTileInd].BoundingBox) && level.Tiles[waterTileInd].IsFacingCamera(cam)
                                && waterTilesToDrawInReflectionList.Contains(waterTileInd) == false)
                            {
                                waterTilesToDrawInReflectionList.Add(waterTileInd);
                            }
                        }
                    }
                }
            }

            _waterTilesToDrawInRefractionList = waterTilesToDrawInReflectionList;

            return _waterTilesToDrawInRefractionList;
        }

        /// <summary>
        /// Grouping runs on the calling thread. On WindowsPhone_Pc the batch switching runs on a
        /// task, and a request is dropped while the previous task is still running.
        /// </summary>
        public static void PostPrepareTilesToDrawForWaterRefraction(List<int> waterTilesToDrawInRefractionList, Player.Player player, World.Level level, Camera cam)
        {
            var grouped = new Dictionary<string, List<int>>();
            foreach (var tileInd in waterTilesToDrawInRefractionList)
            {
                var textureName = level.TileTextureDictionary[tileInd];
                if (grouped.ContainsKey(textureName) == false)
                {
                    grouped.Add(textureName, new List<int>());
                }
                grouped[textureName].Add(tileInd);
            }

            if (Settings.PhoneType == PhoneType.WindowsPhone_Pc)
            {
                if (FloorInstancingWaterRefractionTask == null || FloorInstancingWaterRefractionTask.IsCompleted)
                {
                    FloorInstancingWaterRefractionTask = new Task(() =>
                        {
                            CalculateFloorWaterRefractionInstancing(grouped, level);
                        });
                    FloorInstancingWaterRefractionTask.Start();
                }
            }
            else
            {
                CalculateFloorWaterRefractionInstancing(grouped, level);
            }
        }


        /// <summary>
        /// Gives unassigned crates (EditorId -1) one more than the current maximum, recomputed for
        /// each crate, so they get consecutive ids.
        /// </summary>
        public static void DrawItemsCratesEditor(GameTime gameTime, World.Level lev, Camera cam, float ambientLightPower, string technique, int dataGridViewSelectedModel)
        {
            foreach (var item in lev.ItemsCrates)
            {
                if (item.EditorId == -1)
                {
                    var editorIdMax = lev.ItemsCrates.Max(d => d.EditorId);
                    editorIdMax++;
                    item.EditorId = editorIdMax;
                }
                item.DrawModelColoredEditor(cam, lev, ambientLightPower, technique, dataGridViewSelectedModel);
            }
        }

        /// <summary>
        /// The water pass uses the back edge 3 behind the player and half the view distance ahead.
        /// The editor scans all crates out to the full distance. Otherwise the prepared list is
        /// used, with the index re-checked against Count and IsActive re-checked because crates can
        /// change after preparation.
        /// </summary>
        public static void DrawItemsCrates(GameTime gameTIme, World.Level lev, Camera cam, float ambientPower, Technique technique, Player.Player player, Plane? plane)
        {
            float doodadsEdgeBack = player.Position.X - 3;
            float doodadsEdgeFront = player.Position.X + Settings.ViewUpwardsFrustum;
            float doodadsEdgeFrontHalf = player.Position.X + Settings.ViewUpwardsFrustum / 2;

            if (plane != null)
            {
                foreach (var itemInd in lev.Water.LevelItemsCratesIndexesWater)
                {
                    if (lev.ItemsCrates[itemInd].Position.X > doodadsEdgeBack && lev.ItemsCrates[itemInd].Position.X < doodadsEdgeFrontHalf)
                    {
                        lev.ItemsCrates[itemInd].DrawModel(cam, lev, ambientPower, technique, plane);
                    }
                }
            }
            else if (Drawings.HackIsInEditor == true)
            {
                foreach (var itemCrate in lev.ItemsCrates)
                {
                    if (itemCrate.Position.X > doodadsEdgeBack && itemCrate.Position.X < doodadsEdgeFront)
                    {
                        itemCrate.DrawModel(cam, lev, ambientPower, technique, plane);
                    }
                }
            }
            else
            {
                foreach (var itemCrateInd in _itemsCratesToDrawList)
                {
                    if (lev.ItemsCrates.Count > itemCrateInd)
                    {
                        if ((lev.ItemsCrates[itemCrateInd].IsActive))
                        {
                            lev.ItemsCrates[itemCrateInd].DrawModel(cam, lev, ambientPower, technique, plane);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Draws every scrap in the given list with no culling and no clip plane.
        /// </summary>
        public static void DrawScraps(GameTime gameTime, List<Scrap> scraps, Camera cam, float ambientLightPower, Technique technique, World.Level level)
        {
            foreach (var scrap in scraps)
            {
                scrap.DrawModel(cam, level, ambientLightPower, technique, null);
            }
        }

        /// <summary>
        /// Both modes use the X window from 3 behind the player to ViewUpwardsFrustum ahead.
        /// Outside the editor, an item must also have its bounding sphere intersect the frustum.
        /// </summary>
        public static void DrawItemsToRemove(GameTime gameTIme, World.Level lev, Camera cam, float ambientPower, Technique technique, Player.Player player, Plane? plane)
        {
            float doodadsEdgeBack = player.Position.X - 3;
            if (Drawings.HackIsInEditor == true)
            {
                foreach (var itemCrate in lev.ItemsToDisappear)
                {
                    if (itemCrate.Position.X > doodadsEdgeBack && itemCrate.Position.X < player.Position.X + Settings.ViewUpwardsFrustum)
                    {
                        itemCrate.DrawModel(cam, lev, ambientPower, technique, plane);
                    }
                }
            }
            else
            {
                foreach (var itemToDisappear in lev.ItemsToDisappear)
                {
                    if (itemToDisappear.Position.X > doodadsEdgeBack && itemToDisappear.Position.X < player.Position.X + Settings.ViewUpwardsFrustum)
                    {
                        if (cam.FastBoundingFrustum.Intersects(itemToDisappear.BoundingSphere))
                        {
                            itemToDisappear.DrawModel(cam, lev, ambientPower, technique, plane);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Draws the bounding box of every death place with no culling.
        /// </summary>
        public static void DrawDeathPlaces(GraphicsDevice graphicsDevice, Camera cam, World.Level level)
        {
            foreach (var deathPlace in level.DeathPlaces)
            {
                deathPlace.DrawBoundingBox(graphicsDevice, cam);
            }
        }

        /// <summary>
        /// Editor and game use the same X window, 3 behind the player to ViewUpwardsFrustum ahead,
        /// with no frustum test.
        /// </summary>
        public static void DrawCheckPoints(GameTime gameTIme, World.Level lev, Camera cam, float ambientPower, Technique technique, Player.Player player, Plane? plane)
        {
            float doodadsEdgeBack = player.Position.X - 3;

            if (Drawings.HackIsInEditor == true)
            {
                foreach (var checkPoint in lev.CheckPointVisualizations)
                {
                    if (checkPoint.Position.X > doodadsEdgeBack && checkPoint.Position.X < player.Position.X + Settings.ViewUpwardsFrustum)
                    {
                        checkPoint.DrawModel(cam, lev, ambientPower, technique, plane);
                    }
                }
            }
            else
            {
                foreach (var checkPoint in lev.CheckPointVisualizations)
                {
                    if (checkPoint.Position.X > doodadsEdgeBack && checkPoint.Position.X < player.Position.X + Settings.ViewUpwardsFrustum)
                    {
                        checkPoint.DrawModel(cam, lev, ambientPower, technique, plane);
                    }
                }
            }
        }

        /// <summary>
        /// Draws every phone explosion model, only while the game logic has the fake explosion
        /// enabled.
        /// </summary>
        internal static void DrawFakeExplosion(GameTime gameTime, World.Level level, Camera cam, float ambientLightPower, Technique technique, GameLogic gameLogic)
        {
            if (gameLogic.IsFakeExplosionEnabled)
            {
                foreach (var item in level.FireExplosionPhone)
                {
                    item.DrawModel(cam, level, ambientLightPower, technique, null);
                }
            }
        }

        /// <summary>
        /// Unlike DrawCheckPoints, the back edge here is PlayerPositionFrustumDoodads behind the
        /// player.
        /// </summary>
        public static void DrawCheckPointsToRemove(GameTime gameTime, World.Level lev, Camera cam, float ambientPower, Technique technique, Player.Player player, Plane? plane)
        {
            float doodadsEdgeBack = player.Position.X - Settings.PlayerPositionFrustumDoodads;

            if (Drawings.HackIsInEditor == true)
            {
                foreach (var item in lev.CheckPointVisualizationsToDisappear)
                {
                    if (item.Position.X > doodadsEdgeBack && item.Position.X < player.Position.X + Settings.ViewUpwardsFrustum)
                    {
                        item.DrawModel(cam, lev, ambientPower, technique, plane);
                    }
                }
            }
            else
            {
                foreach (var item in lev.CheckPointVisualizationsToDisappear)
                {
                    if (item.Position.X > doodadsEdgeBack && item.Position.X < player.Position.X + Settings.ViewUpwardsFrustum)
                    {
                        item.DrawModel(cam, lev, ambientPower, technique, plane);
                    }
                }
            }
        }

        /// <summary>
        /// Boss levels keep every active crate. Elsewhere a crate must lie between 3 behind the
        /// player and half the view distance ahead and pass the frustum test on its visibility
        /// sphere. Inside a sector it must also be a spawned Item or have its EditorId listed by
        /// the sector. Anything that is not an Item is cast to BonusCrate, which throws for any
        /// other type.
        /// </summary>
        public static List<int> PrepareItemsCratesToDrawGeneral(Player.Player player, World.Level lev, Camera cam)
        {
            var itemCratesList = new List<int>();

            float doodadsEdgeBack = player.Position.X - 3;
            float doodadsEdgeFront = player.Position.X + Settings.ViewUpwardsFrustum / 2;

            int count = 0;
            foreach (var o in lev.ItemsCrates)
            {
                if (o.IsActive)
                {

                    if (lev.LevelKind == World.LevelKind.Boss)
                    {
                        itemCratesList.Add(count);
                    }
                    else
                    {

                        if (o.Position.X > doodadsEdgeBack)
                        {
                            bool draw = false;
                            if (player.CurrentSectorId != null)
                            {
                                if (o is Item && ((Item)o).IsSpawned)
                                {
                                    draw = true;
                                }
                                else if (player.CurrentSector.ItemCratesContained.Contains(o.EditorId))
                                {
                                    draw = true;
                                }
                            }
                            if (draw || player.CurrentSectorId == null)
                            {
                                if (o.Position.X < doodadsEdgeFront)
                                {
                                    if (o is Item)
                                    {
                                        if (cam.FastBoundingFrustum.Intersects(((Item)o).BoundingSphereVisibility))
                                        {
                                            itemCratesList.Add(count);
                                        }
                                    }
                                    else if (cam.FastBoundingFrustum.Intersects(((BonusCrate)o).BoundingSphereVisibility))
                                    {
                                        itemCratesList.Add(count);
                                    }
                                }
                            }
                        }
                    }
                }

                // count advances for every crate, inactive ones included, so stored values stay
                // positions in lev.ItemsCrates.
                count++;
            }

            _itemsCratesToDrawList = itemCratesList;


            return _itemsCratesToDrawList;
        }

        /// <summary>
        /// Forwards to the static Dispose, so disposing any instance clears the shared state.
        /// </summary>
        void IDisposable.Dispose()
        {
            Dispose();
        }


        /// <summary>
        /// Rebuilds the dust list on each call with the Ids of aggregations lying between 3 behind
        /// the player and DistanceParticles ahead.
        /// </summary>
        public static void PrepareDustPositionedToDraw(Player.Player player, World.Level level)
        {
            _dustPositionedToDrawList = new List<int>();
            float doodadsEdgeBack = player.Position.X - 3;
            float doodadsEdgeFront = player.Position.X + Settings.DistanceParticles;

            foreach (var item in level.DustPositionedAggregations)
            {
                if (item.Position.X > doodadsEdgeBack && item.Position.X < doodadsEdgeFront)
                {
                    _dustPositionedToDrawList.Add(item.Id);
                }
            }
        }
    }
}
