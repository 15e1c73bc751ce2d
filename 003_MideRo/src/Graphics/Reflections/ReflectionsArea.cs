/*
 * Builds one reflective surface from the level tiles inside a rectangle. The matched tiles'
 * vertices are copied, lifted slightly and uploaded to a vertex buffer, and each tile that
 * contributes is tagged with the area's id. The area also holds the height, mix amount and
 * reflection view that Reflections uses for clipping and drawing, and it exposes its bounds to the
 * editor as a flat array.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MideRo.Logics;
using MideRo.World;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace MideRo.Graphics.Reflections
{
    public class ReflectionsArea : IEditorGrid, IDisposable
    {
        public int MinX;
        public int MaxX;
        public int MinZ;
        public int MaxZ;
        public float Height;
        public float ReflectionAmount;
        public VertexBuffer VertexBuffer;
        public int PolyCount;
        public int Id;
        public Matrix ReflectionViewMatrix;
        public List<int> DoodEditorIdsToDisplay;

        public ReflectionsArea(int minX, int maxX, int minZ, int maxZ, float mix, Level level, GraphicsDevice device, int id, List<int> doodEditorIdsToDisplay)
        {
            MinX = minX;
            MaxX = maxX;
            MinZ = minZ;
            MaxZ = maxZ;
            ReflectionAmount = mix;
            Id = id;
            DoodEditorIdsToDisplay = doodEditorIdsToDisplay;
            int count = 0;
            List<VertexPositionNormalTexture> content = new List<VertexPositionNormalTexture>();
            // Z is matched against absolute values with the bounds swapped: MinZ -20 and MaxZ -10
            // select tiles with Z from 10 to 20.
            var tilesInRange = level.Tiles.Where(t => t.X >= MinX && t.X <= MaxX
                    && t.Z >= Math.Abs(MaxZ) && t.Z <= Math.Abs(MinZ));
            foreach (var tile in tilesInRange)
            {
                if (tile.VerticesArray != null)
                {
                    content.AddRange(tile.VerticesArray);
                    tile.ReflectiveArea = Id;
                    count++;
                }
            }
            
            // Each copied vertex is raised by 0.01 so the surface lies just above the tile it
            // covers.
            for (var i = 0; i < content.Count; i++)
            {
                content[i] = new VertexPositionNormalTexture(
                    new Vector3(content[i].Position.X,
                        content[i].Position.Y + 0.01f, content[i].Position.Z), 
                    content[i].Normal, content[i].TextureCoordinate);
            }

            // An area with no tiles in range gets a height of zero.
            // It averages every matched tile, including those without vertices.
            Height = tilesInRange.Any() ? tilesInRange.Average(t => t.AverageY) : 0f;
            // Counts two triangles for each tile that supplied vertices, which takes each
            // VerticesArray to hold six vertices; three tiles give 6 triangles and an 18-vertex
            // buffer.
            PolyCount = count * 2;
            var reflectionVertices = content.ToArray();

            // With no vertices, VertexBuffer stays null.
            if (PolyCount > 0)
            {
                VertexBuffer = new VertexBuffer(device, 
                    VertexPositionNormalTexture.VertexDeclaration,
                    PolyCount * 3, BufferUsage.WriteOnly);
                VertexBuffer.SetData(reflectionVertices);
            }
            
        }
        public void Dispose()
        {
            if (VertexBuffer is {IsDisposed: false})
            {
                VertexBuffer.Dispose();
            }
        }

        public float[] EditorReturnAsArray()
        {
            List<float> values = new List<float>();
            values.Add(MinX);
            values.Add(MaxX);
            values.Add(MinZ);
            values.Add(MaxZ);
            values.Add(ReflectionAmount);
            values.Add(Id);
            return values.ToArray();
        }

        /// <summary>
        /// Reads only the first five values, so Id is kept. The vertex buffer, Height and tile tags
        /// built in the constructor are not rebuilt.
        /// </summary>
        public void EditorSetValuesFromArray(float[] arr)
        {
            MinX = (int)arr[0];
            MaxX = (int)arr[1];
            MinZ = (int)arr[2];
            MaxZ = (int)arr[3];
            ReflectionAmount = arr[4];
        }
    }
}
