/*
 * Editor record for a positioned dust spot. It round-trips through a flat float array of five
 * values: position X, Y, Z, then kind, then id.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using MideRo.Logics;

namespace MideRo.Graphics.DustPositioned
{
	public class DustPositionedAggregation : IEditorGrid
	{ 
		public Vector3 Position { get; set; }
		public bool IsActive { get; set; }
		public DustPositionedKind Kind { get; set; }
		public int Id { get; set; }

		public float[] EditorReturnAsArray()
		{
			List<float> returnArray = new List<float>();
			returnArray.Add(Position.X);
			returnArray.Add(Position.Y);
			returnArray.Add(Position.Z);
			returnArray.Add((int)Kind);
			returnArray.Add(Id);
			return returnArray.ToArray();
		}

		/// <summary>
		/// Expects at least five values, in the same order EditorReturnAsArray writes them; kind
		/// and id are truncated from float to int.
		/// </summary>
		public void EditorSetValuesFromArray(float[] arr)
		{
			var untouchedArr = arr.ToList();
			Position = new Vector3(untouchedArr[0], untouchedArr[1], untouchedArr[2]);
			Kind = (DustPositionedKind)(int)untouchedArr[3];
			Id = (int)untouchedArr[4];
		}
	}
}
