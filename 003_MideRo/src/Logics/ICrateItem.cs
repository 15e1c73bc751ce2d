/*
 * A crate as both the level editor and the game use it. It carries editor flags and an id, an
 * original and a current position, an active flag, and two ways to assign a model. It draws
 * normally or coloured for the editor, and can be restored from a simplified checkpoint copy.
 * Through IEditorGrid it also converts to and from a float array.
 */
using MideRo.Graphics;
using MideRo.Graphics.ModelBase;
using MideRo.Logics.Simplified;
using MideRo.World;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System.Collections.Generic;

namespace MideRo.Logics
{
    public interface ICrateItem : IEditorGrid
    {
        bool EditorIsInLevel { get; set; }

        Vector3 OrgPosition { get; set; }

        int EditorId { get; set; }
        Vector3 Position { get; set; }

        bool IsActive { get; set; }
        /// <summary>
        /// The methods give a second way to reach the position alongside the Position property.
        /// </summary>
        Vector3 GetPosition();
        void SetPosition(Vector3 pos);
        void SetModelAndTextures(Model model, List<TextureSet> textures);
        void SetModelAndTextures(ModelNamed modelNamed);
        void DrawModel(Camera cam, Level lev, float ambientPower, Technique technique, Plane? plane);
        void DrawModelColoredEditor(Camera cam, Level lev, float ambientPower, string technique, int dataGridViewEditorIdSelectedItemCrate);
        void SetFromCheckPoint(CrateItemSimplified itemsCrateSimplified);
    }
}
