/*
 * Mapping entry for one sound: asset name, id, category, associated model names and flags.
 * LoadSound fills SoundEffect from Audio/Sounds/Name, and AudioManager reads the flags when
 * loading and playing.
 */
namespace MideRo.Audio;

using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;

public class SoundElement
{
    private string _modelName;

    public SoundEffect SoundEffect { get; set; }
    public string Name { get; set; }
    public SoundActionItem SoundActionItem { get; set; }
    public GeneralSoundCategory GeneralSoundCategory { get; set; }
    public List<string> ModelNames { get; set; }
    public bool IsBasic { get; set; }
    public bool IsLooped { get; set; }
    public bool PlayCrushSound { get; set; }

    public void LoadSound(ContentManager content)
    {
        SoundEffect = content.Load<SoundEffect>("Audio" + Path.DirectorySeparatorChar + "Sounds" + Path.DirectorySeparatorChar + Name);
    }

    /// <summary>
    /// Commas split the name into separate entries without trimming, so "a, b" yields "a" and " b".
    /// A name without a comma gives a one-item list.
    /// </summary>
    public void SetModelName(string modelName)
    {
        ModelNames = new List<string>();
        _modelName = modelName;
        if (modelName.Contains(","))
        {
            ModelNames = modelName.Split(',').ToList();
        }
        else
        {
            ModelNames.Add(modelName);
        }
    }
}
