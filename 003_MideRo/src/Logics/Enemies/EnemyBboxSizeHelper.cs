/*
 * Pairs a doodad name with a scale modifier, both set once through the constructor.
 */
namespace MideRo.Logics.Enemies
{
	public class EnemyBboxSizeHelper
	{
		public string DoodadName { get; private set; }
		public float ScaleModifier { get; private set; }

		public EnemyBboxSizeHelper(string dood, float scaleModifier)
		{
			DoodadName = dood;
			ScaleModifier = scaleModifier;
		}
	}
}
