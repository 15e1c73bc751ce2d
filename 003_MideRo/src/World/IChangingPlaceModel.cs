/*
 * Contract for a model exposing settable original position, rotation and move distance vectors.
 */
using Microsoft.Xna.Framework;

namespace MideRo.World
{
    public interface IChangingPlaceModel
    {
        Vector3 OrgMoveDistance { get; set; }
        Vector3 OrgPosition { get; set; }
        Vector3 OrgRotation { get; set; }     
    }
}
