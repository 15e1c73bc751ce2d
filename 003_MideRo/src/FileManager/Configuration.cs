/*
 * User settings, compared by value across five of their fields.
 */
namespace MideRo.FileManager;

public class Configuration
{
    public int QualityLevel { get; set; }
    public int SoundLevel { get; set; }
    public int MusicLevel { get; set; }
    public int Language { get; set; }
    public bool ConserveBattery { get; set; }
    public int Launched { get; set; }

    public override bool Equals(object obj)
    {
        var toCompare = obj as Configuration;
        if (toCompare == null)
        {
            return false;
        }

        // Launched is not compared, so two configurations that differ only in Launched count as
        // equal.
        if (QualityLevel != toCompare.QualityLevel ||
        SoundLevel != toCompare.SoundLevel ||
        MusicLevel != toCompare.MusicLevel ||
        Language != toCompare.Language ||
        ConserveBattery != toCompare.ConserveBattery)
        {
            return false;

        }

        return true;
    }
}
