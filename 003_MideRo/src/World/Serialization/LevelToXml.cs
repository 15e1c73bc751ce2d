/*
 * Serializes a level into an indented UTF-8 XML file. LevelXml first replaces the level's item and
 * crate list with a corrected one. It then writes one root "level" element: header attributes, a
 * behaviors block, optional elements such as starting tile, water, clouds, finish tiles and fog,
 * the sunlight, and then a fixed series of container elements. Each container is filled by a
 * private helper that walks one collection of the level and writes only child elements. The
 * helpers share nothing but the open XmlWriter, and the fullCalculations flag reaches only the
 * tile helper.
 */
using MideRo.Graphics;
using MideRo.Graphics.Lights;
using MideRo.Graphics.Reflections;
using MideRo.Logics;
using MideRo.Others;
using Microsoft.Xna.Framework;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;

namespace MideRo.World.Serialization
{
    /// <summary>
    /// Every member is static and writes only through the XmlWriter it is given, so the class holds
    /// no state between saves and needs no instance.
    /// </summary>
    public class LevelToXml
    {

        /// <summary>
        /// Writes level to XML format.
        /// </summary>
        /// <param name="level">Level</param> to write.
        /// <param name="fileName">Where to write.</param>
        public static void LevelXml(Level level, string fileName, bool fullCalculations)
        {
            // The corrected list is assigned back to the level itself, so saving also changes the
            // in-memory level; FillItemsWriter and FillCratesWriter later read this replaced list.
            level.ItemsCrates = LibraryOthers.ProcessWrongItemsCrates(level.ItemsCrates, level);
            // Indent puts each element on its own indented line, and the UTF-8 encoding is the one
            // named in the XML declaration the writer emits.
            XmlWriterSettings xmlSetup = new XmlWriterSettings { Encoding = Encoding.UTF8, Indent = true };
            // XmlWriter.Create creates the file at fileName, overwriting any file already there.
            XmlWriter writer = XmlWriter.Create(fileName, xmlSetup);
            if (writer != null)
            {
                writer.WriteStartElement("level");
                writer.WriteAttributeString("name", level.Codename);
                writer.WriteAttributeString("sizeX", level.LevelSize.X.ToString());
                writer.WriteAttributeString("sizeY", level.LevelSize.Y.ToString());
                // The level kind is stored as its integer enum value, so renumbering that enum
                // changes what already saved files mean.
                writer.WriteAttributeString("kind", ((int)level.LevelKind).ToString());
                // Format "s" gives a sortable date and time with no time zone suffix; the value is
                // the moment of saving, taken in UTC.
                writer.WriteAttributeString("lastEditTimeUTC", DateTime.UtcNow.ToString("s"));
                // The main theme attribute is left out when there is no theme, its name is empty,
                // or its name is the literal "None"; the ambient music below follows the same
                // rule.
                if (level.MusicMainTheme != null && level.MusicMainTheme.Name.Length > 0 && level.MusicMainTheme.Name != "None")
                {
                    writer.WriteAttributeString("musicMainTheme", level.MusicMainTheme.Name);
                }
                if (level.MusicAmbient != null && level.MusicAmbient.Name.Length > 0 && level.MusicAmbient.Name != "None")
                {
                    writer.WriteAttributeString("musicAmbient", level.MusicAmbient.Name);
                }
                // Most flags in this block are written as "t"/"f", while dust is written as the
                // lower-cased ToString text of DustBehavior.
                writer.WriteStartElement("specificBehaviors");
                writer.WriteStartElement("behavior");
                writer.WriteAttributeString("smokeFire", level.SmokeFireBehavior ? "t" : "f");
                writer.WriteEndElement();
                writer.WriteStartElement("behavior");
                writer.WriteAttributeString("crystalParticles", level.CrystalParticlesBehavior ? "t" : "f");
                writer.WriteEndElement();
                writer.WriteStartElement("behavior");
                writer.WriteAttributeString("dust", level.DustBehavior.ToString().ToLowerInvariant());
                writer.WriteEndElement();
                // From here the element name is spelled "behevior"; that spelling is part of the
                // written format, so changing it must be matched wherever these files are read.
                writer.WriteStartElement("behevior");
                writer.WriteAttributeString("disabledDefaultFoliage", level.DefaultGrassDisabled ? "t" : "f");
                writer.WriteEndElement();
                writer.WriteStartElement("behevior");
                writer.WriteAttributeString("allowBacktracking", level.AllowBacktracking ? "t" : "f");
                writer.WriteEndElement();
                writer.WriteStartElement("behevior");
                writer.WriteAttributeString("initFatherDwarf", level.InitFatherDwarf ? "t" : "f");
                writer.WriteEndElement();
                writer.WriteEndElement();
                // The starting tile is stored by its X and Z only; its Y is not written.
                if (level.StartingTile != null)
                {
                    writer.WriteStartElement("startingTile");
                    writer.WriteAttributeString("x", level.StartingTile.X.ToString());
                    writer.WriteAttributeString("z", level.StartingTile.Z.ToString());
                    writer.WriteEndElement();
                }
                if (level.Skybox != null)
                {
                    writer.WriteStartElement("skybox");
                    writer.WriteAttributeString("name", level.Skybox.Name);
                    writer.WriteEndElement();
                }
                // Both the flag and the object must be set, so water data on a level whose
                // IsWaterDefined is false is not saved.
                if (level.IsWaterDefined && level.Water != null)
                {
                    writer.WriteStartElement("water");
                    writer.WriteAttributeString("x1", level.Water.WaterPointX1.ToString());
                    writer.WriteAttributeString("z1", level.Water.WaterPointZ1.ToString());
                    writer.WriteAttributeString("x2", level.Water.WaterPointX2.ToString());
                    writer.WriteAttributeString("z2", level.Water.WaterPointZ2.ToString());
                    writer.WriteAttributeString("y", level.Water.WaterHeightY.ToString());
                    // Color channels are written as bytes from 0 to 255, while the wind and wave
                    // values are floats.
                    writer.WriteAttributeString("r", level.Water.WaterColor.R.ToString());
                    writer.WriteAttributeString("g", level.Water.WaterColor.G.ToString());
                    writer.WriteAttributeString("b", level.Water.WaterColor.B.ToString());
                    writer.WriteAttributeString("windDirX", level.Water.WindDirection.X.ToString());
                    writer.WriteAttributeString("windDirY", level.Water.WindDirection.Y.ToString());
                    writer.WriteAttributeString("windDirZ", level.Water.WindDirection.Z.ToString());
                    writer.WriteAttributeString("waveLength", level.Water.WaveLength.ToString());
                    writer.WriteAttributeString("waveHeight", level.Water.WaveHeight.ToString());
                    writer.WriteAttributeString("windForce", level.Water.WindForce.ToString());
                    writer.WriteEndElement();
                }
                // Clouds are saved only while enabled, so disabling them drops their settings from
                // the file.
                if (level.CloudManager != null && level.CloudManager.AreCloudsEnabled)
                {
                    FillCloudsWriter(writer, level.CloudManager);
                }
                // A null or empty finish list writes no "finishTiles" element at all, unlike the
                // containers further down, which are written even when they have no children.
                if (level.FinishTiles != null && level.FinishTiles.Count > 0)
                {
                    writer.WriteStartElement("finishTiles");
                    foreach (LevelTile tile in level.FinishTiles)
                    {
                        writer.WriteStartElement("finishTile");
                        writer.WriteAttributeString("x", tile.X.ToString());
                        writer.WriteAttributeString("z", tile.Z.ToString());
                        writer.WriteEndElement();
                    }
                    writer.WriteEndElement();
                }
                // Sunlight is always written and is read without a null check, so level.SunLight
                // must be set.
                writer.WriteStartElement("sunlight");
                writer.WriteAttributeString("posX", level.SunLight.Position.X.ToString());
                writer.WriteAttributeString("posY", level.SunLight.Position.Y.ToString());
                writer.WriteAttributeString("posZ", level.SunLight.Position.Z.ToString());
                writer.WriteAttributeString("dirX", level.SunLight.Direction.X.ToString());
                writer.WriteAttributeString("dirY", level.SunLight.Direction.Y.ToString());
                writer.WriteAttributeString("dirZ", level.SunLight.Direction.Z.ToString());
                writer.WriteAttributeString("power", level.SunLight.LightPower.ToString());
                writer.WriteAttributeString("bloomPreset", level.SunLight.BloomPresetId.ToString());
                // The branches exclude each other: a cycling sun stores its start and day length,
                // a fixed sun stores only its color, so saving in one mode drops the other mode's
                // values.
                if (level.SunLight.IsDayNightCycleActive)
                {
                    writer.WriteAttributeString("isCycleActive", "t");
                    writer.WriteAttributeString("cycleStart", level.SunLight.StartDayTime.ToString());
                    writer.WriteAttributeString("dayTime", level.SunLight.DayNight24HInGameSeconds.ToString());
                }
                else
                {
                    writer.WriteAttributeString("isCycleActive", "f");
                    // The float diffuse color is turned into an XNA Color to get byte channels;
                    // for example a channel of 1.0 becomes 255 and 0.0 becomes 0.
                    writer.WriteAttributeString("colR", new Color(level.SunLight.DiffuseColor).R.ToString());
                    writer.WriteAttributeString("colG", new Color(level.SunLight.DiffuseColor).G.ToString());
                    writer.WriteAttributeString("colB", new Color(level.SunLight.DiffuseColor).B.ToString());
                }
                writer.WriteEndElement();
                // Fog is written only when a color is set, and near and far go with it, so a level
                // without a fog color saves no fog distances either.
                if (level.FogColor.HasValue)
                {
                    writer.WriteStartElement("fog");
                    writer.WriteAttributeString("w", level.FogColor.Value.W.ToString());
                    writer.WriteAttributeString("x", level.FogColor.Value.X.ToString());
                    writer.WriteAttributeString("y", level.FogColor.Value.Y.ToString());
                    writer.WriteAttributeString("z", level.FogColor.Value.Z.ToString());
                    writer.WriteAttributeString("near", level.FogNear.ToString());
                    writer.WriteAttributeString("far", level.FogFar.ToString());
                    writer.WriteEndElement();
                }
                // Each container below is opened and closed here while its helper writes only the
                // children, so every start and end call must stay paired and in this order.
                writer.WriteStartElement("tiles");
                // fullCalculations is passed on only here; no other part of the output depends on
                // it.
                FillTilesWriter(level, writer, fullCalculations);
                writer.WriteEndElement();
                writer.WriteStartElement("doodads");
                FillDoodadsWriter(level, writer);
                writer.WriteEndElement();
                writer.WriteStartElement("items");
                FillItemsWriter(level, writer);
                writer.WriteEndElement();
                writer.WriteStartElement("crates");
                FillCratesWriter(level, writer);
                writer.WriteEndElement();
                writer.WriteStartElement("lights");
                FillLightsWriter(level, writer);
                writer.WriteEndElement();
                writer.WriteStartElement("deathPlaces");
                FillDeathPlacesWriter(level, writer);
                writer.WriteEndElement();
                writer.WriteStartElement("checkPoints");
                FillCheckPointsWriter(level, writer);
                writer.WriteEndElement();
                writer.WriteStartElement("checkPointPositions");
                FillCheckPointPositionsWriter(level, writer);
                writer.WriteEndElement();
                writer.WriteStartElement("sectors");
                FillSectorsWriter(level, writer);
                writer.WriteEndElement();
                writer.WriteStartElement("dustPositioned");
                FillDustPositionedWriter(level, writer);
                writer.WriteEndElement();
                writer.WriteStartElement("foliage");
                FillFoliageWriter(level, writer);
                writer.WriteEndElement();
                writer.WriteStartElement("reflections");
                FillReflectionsWriter(level, writer);
                writer.WriteEndElement();
                writer.WriteStartElement("fakeLightShafts");
                FillFakeLightShaftsWriter(level, writer);
                writer.WriteEndElement();
                // This closes the root element; WriteEndDocument then closes anything still open
                // and ends the document.
                writer.WriteEndElement(); //level
                writer.WriteEndDocument(); //document

                // Flush writes out the buffered text and Close releases the file, both before the
                // starting tile check below.
                writer.Flush();
                writer.Close();

                // The check runs after the file is complete, so a starting tile where the player
                // cannot stand is still saved and only reported.
                if (level.StartingTile != null && !level.StartingTile.PlayerCanStand)
                {
                    LibraryErrorMessages.PrintError(LibraryErrorMessages.ErrorMessages.WrongStartingTile);
                }
            }
        }

        /// <summary>
        /// Writes each shaft's original position, scale and original rotation; a null list writes
        /// no children, so the "fakeLightShafts" container stays empty.
        /// </summary>
        private static void FillFakeLightShaftsWriter(Level level, XmlWriter writer)
        {
            if (level.FakeLightShafts != null)
            {
                foreach (var shaft in level.FakeLightShafts)
                {
                    writer.WriteStartElement("fakeLightShaft");
                    writer.WriteAttributeString("x", shaft.OrgPosition.X.ToString());
                    writer.WriteAttributeString("y", shaft.OrgPosition.Y.ToString());
                    writer.WriteAttributeString("z", shaft.OrgPosition.Z.ToString());
                    writer.WriteAttributeString("scale", shaft.Scale.ToString());
                    writer.WriteAttributeString("rotationX", shaft.OrgRotation.X.ToString());
                    writer.WriteAttributeString("rotationY", shaft.OrgRotation.Y.ToString());
                    writer.WriteAttributeString("rotationZ", shaft.OrgRotation.Z.ToString());
                    writer.WriteEndElement(); //fakeLightShaft
                }
            }
        }

        /// <summary>
        /// Each area is an X/Z rectangle, with ReflectionAmount written as "mix" alongside its id;
        /// a null area list leaves the container empty.
        /// </summary>
        private static void FillReflectionsWriter(Level level, XmlWriter writer)
        {
            if (level.ReflectionsAreas != null)
            {
                foreach (ReflectionsArea area in level.ReflectionsAreas)
                {
                    writer.WriteStartElement("area");
                    writer.WriteAttributeString("minX", area.MinX.ToString());
                    writer.WriteAttributeString("maxX", area.MaxX.ToString());
                    writer.WriteAttributeString("minZ", area.MinZ.ToString());
                    writer.WriteAttributeString("maxZ", area.MaxZ.ToString());
                    writer.WriteAttributeString("mix", area.ReflectionAmount.ToString());
                    writer.WriteAttributeString("id", area.Id.ToString());
                    // A null id list writes no "doodadsEditorIds" element while an empty list
                    // writes an empty one, so the two cases stay distinct in the file.
                    if (area.DoodEditorIdsToDisplay != null)
                    {
                        writer.WriteStartElement("doodadsEditorIds");
                        foreach (int id in area.DoodEditorIdsToDisplay)
                        {
                            // Each id is written as its own "id" child element, so the reader can
                            // tell them apart again.
                            writer.WriteElementString("id", id.ToString()); //id
                        }
                        writer.WriteEndElement(); //doodadsEditorIds
                    }
                    writer.WriteEndElement(); //area
                }
            }
        }

        private static void FillFoliageWriter(Level level, XmlWriter writer)
        {
            if (level.FoliageSystemReference != null)
            {
                // The identifier is the element's position in FoliageElements counting from 0, not
                // a stored id: the third element is written as "2", and removing an earlier
                // element renumbers every later one.
                int currFoliageIndex = 0;
                // FoliageElements is enumerated without a null check, so it must be set whenever
                // the foliage system is.
                foreach (Graphics.FoliagePositioned.FoliageElement element in level.FoliageSystemReference.FoliageElements)
                {
                    writer.WriteStartElement("position");
                    writer.WriteAttributeString("x", element.Position.X.ToString());
                    writer.WriteAttributeString("y", element.Position.Y.ToString());
                    writer.WriteAttributeString("z", element.Position.Z.ToString());
                    writer.WriteAttributeString("sprite", element.FoliageName);
                    writer.WriteAttributeString("identifier", currFoliageIndex.ToString());
                    writer.WriteEndElement(); //position
                    currFoliageIndex++;
                }
            }
        }

        private static void FillCheckPointPositionsWriter(Level level, XmlWriter writer)
        {
            if (level.CheckPointPositions != null)
            {
                // As with foliage, the identifier is the running index, so the order of
                // CheckPointPositions defines the ids; the first position gets "0".
                int index = 0;
                foreach (Vector3 pos in level.CheckPointPositions)
                {
                    Vector3 position = pos;
                    writer.WriteStartElement("position");
                    writer.WriteAttributeString("x", position.X.ToString());
                    writer.WriteAttributeString("y", position.Y.ToString());
                    writer.WriteAttributeString("z", position.Z.ToString());
                    writer.WriteAttributeString("identifier", index.ToString());
                    writer.WriteEndElement();
                    index++;
                }
            }
        }

        private static void FillDustPositionedWriter(Level level, XmlWriter writer)
        {
            if (level.DustPositionedAggregations != null)
            {
                // The kind is the aggregation's integer enum value, and the id comes from the
                // aggregation itself, unlike the index-based identifiers of foliage and checkpoint
                // positions.
                foreach (Graphics.DustPositioned.DustPositionedAggregation aggr in level.DustPositionedAggregations)
                {
                    writer.WriteStartElement("dustAggregation");
                    writer.WriteAttributeString("x", aggr.Position.X.ToString());
                    writer.WriteAttributeString("y", aggr.Position.Y.ToString());
                    writer.WriteAttributeString("z", aggr.Position.Z.ToString());
                    writer.WriteAttributeString("kind", ((int)aggr.Kind).ToString());
                    writer.WriteAttributeString("id", aggr.Id.ToString());
                    writer.WriteEndElement(); //dustAggregation
                }
            }
        }

        private static void FillSectorsWriter(Level level, XmlWriter writer)
        {
            if (level.SectorList != null)
            {
                foreach (Sector sector in level.SectorList)
                {
                    writer.WriteStartElement("sector");
                    // Sector flags use "t"/"f" like the level behaviors, one attribute per flag.
                    string hasWater = "f";
                    if (sector.HasWater)
                    {
                        hasWater = "t";
                    }
                    writer.WriteAttributeString("hasWater", hasWater);
                    string hasSkybox = "f";
                    if (sector.HasSkybox)
                    {
                        hasSkybox = "t";
                    }
                    writer.WriteAttributeString("hasSkybox", hasSkybox);
                    string aggresiveBillboarding = "f";
                    if (sector.HasAggresiveBillBoardingEnabled)
                    {
                        aggresiveBillboarding = "t";
                    }
                    writer.WriteAttributeString("aggresiveBillboarding", aggresiveBillboarding);
                    // The "crowMovement" child is written only when a center position is set.
                    if (sector.CrowCenterMovementPosition != null)
                    {
                        writer.WriteStartElement("crowMovement");
                        writer.WriteAttributeString("x", sector.CrowCenterMovementPosition.Value.X.ToString());
                        writer.WriteAttributeString("y", sector.CrowCenterMovementPosition.Value.Y.ToString());
                        writer.WriteAttributeString("z", sector.CrowCenterMovementPosition.Value.Z.ToString());
                        writer.WriteEndElement();
                    }
                    // Both rectangle lists are always written, empty or not, with the same "rect"
                    // layout of two corners (x1,z1) and (x2,z2); only the parent element name
                    // tells them apart.
                    writer.WriteStartElement("visibleRectangles");
                    // VisibleRectangles and SectorActivationRectangles are enumerated without null
                    // checks, so both must be set on every sector.
                    foreach (LogicalRectangle rectangle in sector.VisibleRectangles)
                    {
                        writer.WriteStartElement("rect");
                        writer.WriteAttributeString("x1", rectangle.X1.ToString());
                        writer.WriteAttributeString("z1", rectangle.Z1.ToString());
                        writer.WriteAttributeString("x2", rectangle.X2.ToString());
                        writer.WriteAttributeString("z2", rectangle.Z2.ToString());
                        writer.WriteEndElement();
                    }
                    writer.WriteEndElement(); //visibleRectangles
                    writer.WriteStartElement("activationRectangles");
                    foreach (LogicalRectangle rectangle in sector.SectorActivationRectangles)
                    {
                        writer.WriteStartElement("rect");
                        writer.WriteAttributeString("x1", rectangle.X1.ToString());
                        writer.WriteAttributeString("z1", rectangle.Z1.ToString());
                        writer.WriteAttributeString("x2", rectangle.X2.ToString());
                        writer.WriteAttributeString("z2", rectangle.Z2.ToString());
                        writer.WriteEndElement();
                    }
                    writer.WriteEndElement(); //activationRectangles
                    writer.WriteEndElement(); //sector
                }
            }
        }

        /// <summary>
        /// The two colors are written through their own ToString, so their text is whatever that
        /// type produces rather than separate channels.
        /// </summary>
        private static void FillCloudsWriter(XmlWriter writer, Graphics.VolumetricClouds.CloudManager cloudManager)
        {
            writer.WriteStartElement("clouds");
            writer.WriteAttributeString("amount", cloudManager.CloudsAmountModifier.ToString());
            writer.WriteAttributeString("minColor", cloudManager.MinCloudColor.ToString());
            writer.WriteAttributeString("maxColor", cloudManager.MaxCloudColor.ToString());
            writer.WriteEndElement();
        }

        /// <summary>
        /// Checkpoints are found by scanning every tile in level.Tiles order; a tile is written
        /// only when its CheckPoint has a value, which becomes the identifier, so tiles sharing a
        /// value give equal identifiers.
        /// </summary>
        private static void FillCheckPointsWriter(Level level, XmlWriter writer)
        {
            foreach (LevelTile tile in level.Tiles)
            {
                if (tile.CheckPoint != null)
                {
                    writer.WriteStartElement("checkPoint");
                    writer.WriteAttributeString("x", tile.X.ToString());
                    writer.WriteAttributeString("z", tile.Z.ToString());
                    writer.WriteAttributeString("identifier", tile.CheckPoint.Value.ToString());
                    writer.WriteEndElement();
                }
            }
        }

        private static void FillDeathPlacesWriter(Level level, XmlWriter writer)
        {
            // DeathPlaces is read without a null check here and in HasDeathPlace, so it must be
            // set. Each place is a box from Minimum to Maximum on all three axes.
            foreach (DeathPlace place in level.DeathPlaces)
            {
                writer.WriteStartElement("place");
                writer.WriteAttributeString("minX", place.Minimum.X.ToString());
                writer.WriteAttributeString("minY", place.Minimum.Y.ToString());
                writer.WriteAttributeString("minZ", place.Minimum.Z.ToString());
                writer.WriteAttributeString("maxX", place.Maximum.X.ToString());
                writer.WriteAttributeString("maxY", place.Maximum.Y.ToString());
                writer.WriteAttributeString("maxZ", place.Maximum.Z.ToString());
                writer.WriteAttributeString("id", place.EditorId.ToString());
                writer.WriteEndElement();
            }
        }

        private static void FillLightsWriter(Level level, XmlWriter writer)
        {
            // LevelDefinedLights must be set; each light's color is turned into byte channels as
            // the sun's is, while intensity stays a float.
            foreach (Light light in level.LevelDefinedLights)
            {
                writer.WriteStartElement("light");
                var color = new Color(light.Color);
                writer.WriteAttributeString("x", light.Position.X.ToString());
                writer.WriteAttributeString("y", light.Position.Y.ToString());
                writer.WriteAttributeString("z", light.Position.Z.ToString());
                writer.WriteAttributeString("r", color.R.ToString());
                writer.WriteAttributeString("g", color.G.ToString());
                writer.WriteAttributeString("b", color.B.ToString());
                writer.WriteAttributeString("intensity", light.Intensity.ToString());
                writer.WriteAttributeString("id", light.EditorId.ToString());
                writer.WriteEndElement();
            }
        }

        private static void FillCratesWriter(Level level, XmlWriter writer)
        {
            // Items and crates share the ItemsCrates list: this pass keeps only BonusCrate entries
            // and FillItemsWriter keeps only Item entries, and both skip any entry whose
            // EditorIsInLevel is false.
            foreach (ICrateItem crate in level.ItemsCrates)
            {
                if (crate is BonusCrate && crate.EditorIsInLevel)
                {
                    BonusCrate realCrate = crate as BonusCrate;
                    writer.WriteStartElement("crate");
                    writer.WriteAttributeString("x", crate.OrgPosition.X.ToString());
                    writer.WriteAttributeString("y", crate.OrgPosition.Y.ToString());
                    writer.WriteAttributeString("z", crate.OrgPosition.Z.ToString());
                    writer.WriteAttributeString("gravity", realCrate.IsAffectedByGravity ? "t" : "f");
                    writer.WriteAttributeString("kind", ((int)realCrate.CrateKind).ToString());
                    writer.WriteAttributeString("id", crate.EditorId.ToString());
                    // The contained item is optional and is written as its integer kind.
                    if (realCrate.ItemKindContained != null)
                    {
                        writer.WriteAttributeString("item", ((int)realCrate.ItemKindContained.Value).ToString());
                    }
                    writer.WriteEndElement();
                }
            }
        }

        private static void FillItemsWriter(Level level, XmlWriter writer)
        {
            foreach (ICrateItem item in level.ItemsCrates)
            {
                // An entry that is neither an Item nor a BonusCrate is written by neither pass.
                if (item is Item && item.EditorIsInLevel)
                {
                    Item realItem = item as Item;
                    writer.WriteStartElement("item");
                    writer.WriteAttributeString("x", item.OrgPosition.X.ToString());
                    writer.WriteAttributeString("y", item.OrgPosition.Y.ToString());
                    writer.WriteAttributeString("z", item.OrgPosition.Z.ToString());
                    writer.WriteAttributeString("kind", ((int)realItem.ItemKind).ToString());
                    writer.WriteAttributeString("id", item.EditorId.ToString());
                    writer.WriteEndElement();
                }
            }
        }

        private static void FillDoodadsWriter(Level level, XmlWriter writer)
        {
            // Position, rotation and move distance come from the Org values, while speeds and
            // rotation limits are written as they are; each axis gets a speed/distance pair and a
            // speed/max pair.
            foreach (Doodad doodad in level.Doodads)
            {
                writer.WriteStartElement("doodad");
                writer.WriteAttributeString("x", doodad.OrgPosition.X.ToString());
                writer.WriteAttributeString("y", doodad.OrgPosition.Y.ToString());
                writer.WriteAttributeString("z", doodad.OrgPosition.Z.ToString());
                writer.WriteAttributeString("scale", doodad.Scale.ToString());
                writer.WriteAttributeString("rotationX", doodad.OrgRotation.X.ToString());
                writer.WriteAttributeString("rotationY", doodad.OrgRotation.Y.ToString());
                writer.WriteAttributeString("rotationZ", doodad.OrgRotation.Z.ToString());
                writer.WriteAttributeString("model", doodad.ModelName);
                writer.WriteAttributeString("moveXSpeed", doodad.MoveSpeed.X.ToString());
                writer.WriteAttributeString("moveXDist", doodad.OrgMoveDistance.X.ToString());
                writer.WriteAttributeString("moveYSpeed", doodad.MoveSpeed.Y.ToString());
                writer.WriteAttributeString("moveYDist", doodad.OrgMoveDistance.Y.ToString());
                writer.WriteAttributeString("moveZSpeed", doodad.MoveSpeed.Z.ToString());
                writer.WriteAttributeString("moveZDist", doodad.OrgMoveDistance.Z.ToString());
                writer.WriteAttributeString("rotXSpeed", doodad.RotationSpeed.X.ToString());
                writer.WriteAttributeString("rotXMax", doodad.RotationMax.X.ToString());
                writer.WriteAttributeString("rotYSpeed", doodad.RotationSpeed.Y.ToString());
                writer.WriteAttributeString("rotYMax", doodad.RotationMax.Y.ToString());
                writer.WriteAttributeString("rotZSpeed", doodad.RotationSpeed.Z.ToString());
                writer.WriteAttributeString("rotZMax", doodad.RotationMax.Z.ToString());
                writer.WriteAttributeString("id", doodad.EditorId.ToString());
                // The enemy child needs both IsEnemy and logic data; its item attribute appears
                // only when ItemToSpawn has a value.
                if (doodad.EnemyLogics != null && doodad.IsEnemy)
                {
                    writer.WriteStartElement("enemy");
                    writer.WriteAttributeString("health", doodad.EnemyLogics.MaxHealthPoints.ToString());
                    if (doodad.EnemyLogics.ItemToSpawn != null)
                    {
                        writer.WriteAttributeString("item", ((int)doodad.EnemyLogics.ItemToSpawn.Value).ToString());
                    }
                    writer.WriteEndElement();
                }
                writer.WriteEndElement();
            }
        }

        private static void FillTilesWriter(Level level, XmlWriter writer, bool fullCalculations)
        {
            foreach (LevelTile tile in level.Tiles)
            {
                // ComputeCrateBlocked runs before anything is read from the tile, so whatever it
                // updates is in place for the attributes written below, including crateBlocked.
                if (fullCalculations)
                {
                    tile.ComputeCrateBlocked(level);
                }
                var tileCanStand = tile.PlayerCanStand;
                var tileTexture = tile.TextureSet.Name;
                var tileX = tile.X;
                var tileY = tile.Y;
                var tileZ = tile.Z;

                writer.WriteStartElement("tile");
                writer.WriteAttributeString("x", tileX.ToString());
                writer.WriteAttributeString("z", tileZ.ToString());
                // A texture named "sample" is left out just like an empty name, so such tiles
                // carry no texture attribute.
                if (!string.IsNullOrEmpty(tileTexture) && tileTexture != "sample")
                {
                    writer.WriteAttributeString("texture", tileTexture);
                }
                // canStand is always written and uses "1"/"0", unlike the "t"/"f" flags elsewhere
                // in the file.
                if (tileCanStand)
                {
                    writer.WriteAttributeString("canStand", "1");
                }
                else
                {
                    writer.WriteAttributeString("canStand", "0");
                }
                // A jump caused only by a crate is not saved: IsJumpingPlace true with
                // IsJumpingPlaceDueToCrate also true writes nothing.
                if (tile.IsJumpingPlace && !tile.IsJumpingPlaceDueToCrate)
                {
                    writer.WriteAttributeString("jump", "1");
                }
                // Every tile is tested against every death place; see HasDeathPlace for the
                // full-containment rule.
                if (HasDeathPlace(level.DeathPlaces, tile))
                {
                    writer.WriteAttributeString("deathPlace", "1");
                }
                if (fullCalculations)
                {
                    // Only written with fullCalculations, and a null or empty result writes no
                    // attribute.
                    string blockingCrateInfo = tile.GetCrateBlocked();
                    if (!string.IsNullOrEmpty(blockingCrateInfo))
                    {
                        writer.WriteAttributeString("crateBlocked", blockingCrateInfo);
                    }
                }
                // The tile passes itself to IsValidFloatingGround; "floating" stores OrgPositionY,
                // the original height.
                if (tile.IsFloatingGround && tile.IsValidFloatingGround(tile))
                {
                    writer.WriteAttributeString("floating", tile.OrgPositionY.ToString());
                    // Elevator values need both distance and speed set and non-zero; for example
                    // distance 2 with speed 0 writes neither.
                    if (tile.FloatingGroundElevatorDistance != null && tile.FloatingGroundElevatorDistance != 0 && tile.FloatingGroundElevatorSpeed != null && tile.FloatingGroundElevatorSpeed != 0)
                    {
                        // Each value is then skipped on its own if it equals the float maximum, so
                        // a distance at that value paired with a valid speed writes only
                        // elevatorSpeed.
                        if (tile.FloatingGroundElevatorDistance != 3.402823E+38f && tile.FloatingGroundElevatorDistance != Single.MaxValue)
                        {
                            writer.WriteAttributeString("elevatorDistance", tile.FloatingGroundElevatorDistance.ToString());
                        }
                        if (tile.FloatingGroundElevatorSpeed != 3.402823E+38f && tile.FloatingGroundElevatorSpeed != Single.MaxValue)
                        {
                            writer.WriteAttributeString("elevatorSpeed", tile.FloatingGroundElevatorSpeed.ToString());
                        }
                    }
                }
                // The binding is kept only if a doodad with that editor id is still in
                // level.Doodads, so a binding to a removed doodad is dropped on save; Find walks
                // the whole doodad list for each bound tile.
                if (tile.BoundToDoodad != null && level.Doodads.Find(d => d.EditorId == tile.BoundToDoodad.Value) != null)
                {
                    writer.WriteAttributeString("boundToDoodadEditorId", tile.BoundToDoodad.Value.ToString());
                    writer.WriteAttributeString("boundToDoodadFixY", tile.BoundToDoodadFixY.ToString());
                }
                // Heights are written only when non-zero, so a tile flat at height 0 has no y
                // attributes; y3 is read from vertex index 4, so the saved heights come from
                // indexes 0, 1, 2 and 4.
                if (tile.VerticesArray[0].Position.Y != 0)
                {
                    writer.WriteAttributeString("y0", tile.VerticesArray[0].Position.Y.ToString());
                }
                if (tile.VerticesArray[1].Position.Y != 0)
                {
                    writer.WriteAttributeString("y1", tile.VerticesArray[1].Position.Y.ToString());
                }
                if (tile.VerticesArray[2].Position.Y != 0)
                {
                    writer.WriteAttributeString("y2", tile.VerticesArray[2].Position.Y.ToString());
                }
                if (tile.VerticesArray[4].Position.Y != 0)
                {
                    writer.WriteAttributeString("y3", tile.VerticesArray[4].Position.Y.ToString());
                }
                writer.WriteEndElement();
            }
        }

        private static bool HasDeathPlace(List<DeathPlace> deathPlaces, LevelTile tile)
        {
            // Returns true as soon as one place's box wholly contains the tile's box; a box only
            // overlapping the tile gives Intersects and does not count, and an empty list returns
            // false.
            foreach (DeathPlace deathPlace in deathPlaces)
            {
                if (deathPlace.BoundingBox.Contains(tile.BoundingBox) == ContainmentType.Contains)
                {
                    return true;
                }
            }
            return false;
        }

    }
}
