/*
 * Describes one music entry and loads it according to its kind. Level music loads as a Song from
 * Audio/Music, and ambient sound loads as a SoundEffect from Audio/Music/Ambient. Only the
 * property matching the kind gets set, and any other kind loads nothing.
 */
namespace MideRo.Audio;

using System.IO;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Media;

public class MusicElement
{
    public string Name { get; set; }

    public MusicKind MusicKind { get; set; }
    public Song Music { get; set; }
    public SoundEffect Sound { get; set; }
    public void Load(ContentManager content)
    {
        if (MusicKind == MusicKind.LevelMusic)
        {
            Music = content.Load<Song>("Audio" + Path.DirectorySeparatorChar + "Music" + Path.DirectorySeparatorChar + Name);
        }
        else if (MusicKind == MusicKind.AmbientSound)
        {
            Sound = content.Load<SoundEffect>("Audio" + Path.DirectorySeparatorChar + "Music" + Path.DirectorySeparatorChar + "Ambient" + Path.DirectorySeparatorChar + Name);
        }
    }
}
