/*
 * Numbers sixteen levels from 1 to 16, so the default value 0 matches no member.
 */
namespace MideRo.World
{
    public enum LevelEnum
    {
        ThePursuit = 1,
        town2 = 2,
        MagesDimension = 3,
        MesosoicPark = 4,
        RockyPassage = 5,
        oldForest = 6,
        desert = 7,
        SpaceChase = 8,
        warpRoom = 9,
        boss1 = 10,
        boss2 = 11,
        intro = 12,
        cut1 = 13,
        cut2 = 14,
        cut3 = 15,
        outro = 16
    }
}
