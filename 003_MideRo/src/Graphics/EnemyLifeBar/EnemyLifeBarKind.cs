/*
 * Names life bar levels in 20 percent steps, from 20 to 100.
 */
namespace MideRo.Graphics.EnemyLifeBar
{
    public enum EnemyLifeBarKind
    {
        Percentage20,
        Percentage40,
        Percentage60,
        Percentage80,
        Percentage100
    }
}
