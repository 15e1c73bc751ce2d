/*
 * Pairs a doodad name with a float scale threshold; the constructor sets both, and both stay
 * writable afterwards.
 */
namespace MideRo.Others
{
    public class DoodadSizeHelper
    {
        public string DoodadName { get; set; }
        public float ScaleSmallerOrLargerThan { get; set; }

        public DoodadSizeHelper(string doodadName, float scaleSmallerOrLargerThan)
        {
            this.DoodadName = doodadName;
            this.ScaleSmallerOrLargerThan = scaleSmallerOrLargerThan;
        }
    }
}
