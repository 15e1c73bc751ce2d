/*
 * Draws a model at a stored position with a uniform scale, either with its effects' current
 * settings or lit and tinted with a given color. SetPosition places the box on a level tile. Both
 * draw methods combine each mesh's absolute bone transform with a scale-then-translate world
 * matrix and take view and projection from the camera.
 */
using MideRo.World;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System.Linq;

namespace MideRo.Graphics
{
	public class Box
	{
		public float PositionX { get; set; }
		public float PositionY { get; set; }
		public float PositionZ { get; set; }
		public float Scale { get; set; }
		public Model Model { get; set; }
		public Box(Model model, float posX, float posY, float posZ)
		{
			this.Model = model;
			this.PositionX = posX;
			this.PositionY = posY;
			this.PositionZ = posZ;
			this.Scale = 1.0f;
		}
		public Box(Model model)
		{
			this.Model = model;
			this.Scale = 1.0f;
		}
		public void SetPosition(LevelTile tile)
		{
			this.PositionX = tile.X;
			// The tile's Z is negated, so tile rows map onto the negative Z axis of the scene.
			this.PositionZ = -tile.Z;
			// Height is the mean of the tile's vertex heights: corners at 0, 0, 1 and 1 give 0.5.
			// An empty vertex array gives 0 divided by 0, which is NaN for a float.
			this.PositionY = tile.VerticesArray.Sum(vertex => vertex.Position.Y) / tile.VerticesArray.Length;
		}
		public void DrawModel(Camera cam, GraphicsDevice device)
		{
			Matrix[] transforms = new Matrix[Model.Bones.Count];
			// Absolute transforms place each mesh relative to the model root, not to its parent
			// bone.
			Model.CopyAbsoluteBoneTransformsTo(transforms);
			// Scale comes before translation, so scaling never moves the box away from its
			// position; the rotation is identity.
			var world = Matrix.CreateScale(Scale, Scale, Scale) *
				 Matrix.CreateFromQuaternion(Quaternion.Identity) *
						 Matrix.CreateTranslation(new Vector3(PositionX, PositionY, PositionZ));
			foreach (ModelMesh mesh in Model.Meshes)
			{
				// Each effect is cast to BasicEffect, so a mesh with any other effect type throws
				// here.
				foreach (BasicEffect effect in mesh.Effects)
				{
					effect.View = cam.ViewMatrix;
					effect.Projection = cam.ProjectionMatrix;
					effect.World = transforms[mesh.ParentBone.Index] * world;
				}

				mesh.Draw();
			}
		}
		/// <summary>
		/// Lighting and diffuse color are written into the model's own effects and stay there, so a
		/// later DrawModel on the same Model still draws lit and tinted.
		/// </summary>
		public void DrawModelColored(Camera cam, GraphicsDevice device, Color color)
		{
			Matrix[] transforms = new Matrix[Model.Bones.Count];
			Model.CopyAbsoluteBoneTransformsTo(transforms);
			var world = Matrix.CreateScale(Scale, Scale, Scale) *
				 Matrix.CreateFromQuaternion(Quaternion.Identity) *
						 Matrix.CreateTranslation(new Vector3(PositionX, PositionY, PositionZ));
			foreach (ModelMesh mesh in Model.Meshes)
			{
				foreach (BasicEffect effect in mesh.Effects)
				{
					effect.EnableDefaultLighting();
					effect.DiffuseColor = color.ToVector3();
					effect.View = cam.ViewMatrix;
					effect.Projection = cam.ProjectionMatrix;
					effect.World = transforms[mesh.ParentBone.Index] * world;
				}

				mesh.Draw();
			}
		}
	}
}
