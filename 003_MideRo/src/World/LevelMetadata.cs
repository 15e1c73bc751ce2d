/*
 * Settable record for one level: display name, id, play-order number, kind, screen texture and
 * active flag.
 */
using Microsoft.Xna.Framework.Graphics;

namespace MideRo.World
{
    public class LevelMetadata
    {
        public string LevelNameFull { get; set; }
        public int LevelId { get; set; }
        public int LevelSequenceNumber { get; set; }

        public LevelKind LevelKind { get; set; }

        public Texture2D ScreenTexture { get; set; }

        public bool IsActive { get; set; }
    }
}
