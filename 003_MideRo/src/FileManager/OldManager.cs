/*
 * Reads and writes the player profile as XML in profile.dat, resolved against the working
 * directory. The file holds a profile element with time, currentLevelId and bonusEnabled
 * attributes, and a diamondsPerLevel child with one attribute per level name. LoadConfiguration
 * returns null, and SaveConfiguration only copies the language into Settings.
 */
namespace MideRo.FileManager;

using MideRo.Localization;
using MideRo.Logics;
using MideRo.Others;
using MideRo.World;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Linq;

internal class OldManager : IFileManager
{
    private const string FileName = "profile.dat";
    public Configuration LoadConfiguration()
    {
        return null;
    }

    public ProfileInformationLocal LoadLocalProfileInformation()
    {
        ProfileInformationLocal profileInformationLocal = null;
        try
        {
            // Any failure returns null instead of a partial profile, for example a missing file, a
            // bad bool or an unknown level name.
            XElement xelement = XElement.Load(FileName);
            if (xelement != null )
            {
                profileInformationLocal = new ProfileInformationLocal();
                profileInformationLocal.CurrentLevelId = XmlParsingHelper.ParseStringToInt(xelement.Attribute("currentLevelId"));

                // A missing bonusEnabled attribute leaves the property at the profile object's
                // default.
                if (xelement.Attribute("bonusEnabled") != null)
                {
                    profileInformationLocal.IsBonusLevelUnlocked = bool.Parse(xelement.Attribute("bonusEnabled").Value);
                }

                if (xelement.Element("diamondsPerLevel") != null)
                {
                    profileInformationLocal.DiamondsPerLevel = new Dictionary<LevelEnum, int>();
                    foreach (XAttribute condition in xelement.Element("diamondsPerLevel").Attributes())
                    {
                        // Attribute names must match LevelEnum member names exactly, since
                        // Enum.Parse is case-sensitive here. The save method writes them with
                        // Key.ToString().
                        LevelEnum levelEnum = (LevelEnum)Enum.Parse(typeof(LevelEnum), condition.Name.LocalName);
                        profileInformationLocal.DiamondsPerLevel.Add(levelEnum, int.Parse(condition.Value));
                    }
                }               
            }
        }
        catch (Exception)
        {
            return null;
        }
        
        return profileInformationLocal;
    }

    public void SaveConfiguration(Configuration conf)
    {
        Settings.Language = (LocalizationLanguages)conf.Language;
    }

    public void SaveLocalProfileInformation(ProfileInformationLocal info)
    {
        XmlWriterSettings settings = new XmlWriterSettings
        {
            Encoding = Encoding.UTF8,
            Indent = true
        };
        // Creating the writer with a file name replaces any existing profile.dat.
        XmlWriter xmlWriter = XmlWriter.Create(FileName, settings);
        if (xmlWriter != null)
        {
            xmlWriter.WriteStartElement("profile");
            // time is written here but not read back by LoadLocalProfileInformation.
            xmlWriter.WriteAttributeString("time", info.CreateTime.ToString());
            xmlWriter.WriteAttributeString("currentLevelId", info.CurrentLevelId.ToString());
            // bool.ToString writes "True" or "False", which bool.Parse accepts on load.
            xmlWriter.WriteAttributeString("bonusEnabled", info.IsBonusLevelUnlocked.ToString());

            // This element is written even when DiamondsPerLevel is null, so a later load produces
            // an empty dictionary rather than null.
            xmlWriter.WriteStartElement("diamondsPerLevel");
            if (info.DiamondsPerLevel != null)
            {
                foreach (KeyValuePair<LevelEnum, int> keyValuePair in info.DiamondsPerLevel)
                {
                    xmlWriter.WriteAttributeString(keyValuePair.Key.ToString(), keyValuePair.Value.ToString());
                }
            }
            xmlWriter.WriteEndElement();

            xmlWriter.WriteEndElement();
            xmlWriter.WriteEndDocument();
            xmlWriter.Flush();
            xmlWriter.Close();
        }
    }
}
