/*
 * Holds three settable movement components, one per axis, with no logic.
 */
namespace MideRo.Logics.Enemies
{
	public class EnemyDistanceHelper
    {
        public float MovingX { get; set; }
        public float MovingY { get; set; }
        public float MovingZ { get; set; }
    }
}
