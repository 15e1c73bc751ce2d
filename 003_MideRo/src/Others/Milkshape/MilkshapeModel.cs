using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using MideRo.Graphics;
using MideRo.Phone;
using MideRo.Player;
using MideRo.World;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace MideRo.Others.Milkshape
{
    /// <summary>
    /// A skinned model read from a MilkShape 3D (.ms3d, version 4) file. Times are in frames:
    /// AdvanceAnimation moves currentTime between animBoundMin and animBoundMax, poses the joints
    /// from their key frames and skins the vertices on the CPU; UpdateVerticesPhone copies them to
    /// the GPU and Render draws them.
    /// </summary>
    public class MilkshapeModel
    {
        /// <summary>
        /// A joint of the skeleton: its bind pose, its key frames and its current pose.
        /// </summary>
        private class Joint
        {
            public int ParentIndex;
            public Matrix BindLocal;
            public Matrix InverseBindAbsolute;
            public Matrix Absolute;
            public MilkshapeRotationKey[] RotationKeys;
            public MilkshapePositionKey[] PositionKeys;
        }

        /// <summary>
        /// The triangles of one group, drawn with the texture of the group's material.
        /// </summary>
        private class Group
        {
            public int FirstVertex;
            public int TriangleCount;
            public Texture2D Texture;
        }

        #region Fields
        public float animBoundMin;
        public float animBoundMax;
        public float currentTime;

        private readonly GraphicsDevice _device;
        private readonly MilkshapeTriangle[] _triangles;
        private readonly List<int> _drawOrder = new List<int>();
        private readonly List<Group> _groups = new List<Group>();
        private readonly Joint[] _joints;
        private readonly Matrix[] _vertexMatrices;
        private DynamicVertexBuffer _vertexBuffer;
        private bool _areSkinnedVerticesNew;
        #endregion

        #region Constructor
        /// <summary>
        /// Reads the file through PhoneFileSystemHelper; material textures are read from the
        /// model's folder. The game always passes false for useShaderBatches: the vertices are
        /// skinned on the CPU.
        /// </summary>
        public MilkshapeModel(string path, GraphicsDevice device, bool useShaderBatches)
        {
            _device = device;
            using (var reader = new BinaryReader(new MemoryStream(PhoneFileSystemHelper.Instance.GetFileBytes(path))))
            {
                var header = new MilkshapeHeader { id = reader.ReadChars(10), version = reader.ReadInt32() };
                if (new string(header.id) != "MS3D000000" || header.version != 4)
                {
                    throw new InvalidDataException(path + " is not a MilkShape 3D version 4 file.");
                }

                Vertices = new MilkshapeVertex[reader.ReadUInt16()];
                for (int i = 0; i < Vertices.Length; i++)
                {
                    Vertices[i] = new MilkshapeVertex { flags = reader.ReadByte(), vertex = ReadFloats(reader, 3), boneId = (char)reader.ReadByte(), referenceCount = reader.ReadByte() };
                    Vertices[i].boneIDs = new int[] { (sbyte)Vertices[i].boneId, -1, -1, -1 };
                    Vertices[i].boneWeights = new int[] { 100, 0, 0, 0 };
                }

                _triangles = new MilkshapeTriangle[reader.ReadUInt16()];
                for (int i = 0; i < _triangles.Length; i++)
                {
                    _triangles[i] = new MilkshapeTriangle
                    {
                        flags = reader.ReadInt16(),
                        vertexIndices = new short[] { reader.ReadInt16(), reader.ReadInt16(), reader.ReadInt16() },
                        vertexNormals = new float[][] { ReadFloats(reader, 3), ReadFloats(reader, 3), ReadFloats(reader, 3) },
                        s = ReadFloats(reader, 3),
                        t = ReadFloats(reader, 3),
                        smoothingGroup = reader.ReadByte(),
                        groupIndex = reader.ReadByte()
                    };
                }

                // Groups are drawn one after the other, so their triangles are laid out in group order.
                var groupMaterials = new int[reader.ReadUInt16()];
                for (int g = 0; g < groupMaterials.Length; g++)
                {
                    reader.ReadBytes(1 + 32);
                    int triangleCount = reader.ReadUInt16();
                    _groups.Add(new Group { FirstVertex = _drawOrder.Count * 3, TriangleCount = triangleCount });
                    for (int i = 0; i < triangleCount; i++)
                    {
                        _drawOrder.Add(reader.ReadUInt16());
                    }
                    groupMaterials[g] = reader.ReadSByte();
                }

                var textures = new Texture2D[reader.ReadUInt16()];
                for (int m = 0; m < textures.Length; m++)
                {
                    // name, ambient, diffuse, specular, emissive, shininess, transparency, mode
                    reader.ReadBytes(32 + 4 * 16 + 4 + 4 + 1);
                    string texture = ReadString(reader, 128);
                    reader.ReadBytes(128);
                    if (texture.Length > 0)
                    {
                        string texturePath = Path.Combine(Path.GetDirectoryName(path), Path.GetFileName(texture.Replace('\\', '/')));
                        textures[m] = Texture2D.FromStream(device, new MemoryStream(PhoneFileSystemHelper.Instance.GetFileBytes(texturePath)));
                    }
                }
                for (int g = 0; g < _groups.Count; g++)
                {
                    _groups[g].Texture = groupMaterials[g] >= 0 ? textures[groupMaterials[g]] : null;
                }

                // Key times are in seconds; the frames per second make them frames.
                float framesPerSecond = Math.Max(1f, reader.ReadSingle());
                reader.ReadBytes(4 + 4);

                _joints = new Joint[reader.ReadUInt16()];
                var names = new string[_joints.Length];
                for (int j = 0; j < _joints.Length; j++)
                {
                    reader.ReadByte();
                    names[j] = ReadString(reader, 32);
                    string parentName = ReadString(reader, 32);
                    var rotation = ReadFloats(reader, 3);
                    var position = ReadFloats(reader, 3);
                    var joint = new Joint
                    {
                        // A parent comes before its children in the file.
                        ParentIndex = Array.IndexOf(names, parentName, 0, j),
                        BindLocal = RotationMatrix(rotation) * Matrix.CreateTranslation(position[0], position[1], position[2]),
                        RotationKeys = new MilkshapeRotationKey[reader.ReadUInt16()],
                        PositionKeys = new MilkshapePositionKey[reader.ReadUInt16()]
                    };
                    for (int k = 0; k < joint.RotationKeys.Length; k++)
                    {
                        joint.RotationKeys[k] = new MilkshapeRotationKey { time = reader.ReadSingle() * framesPerSecond, rotation = ReadFloats(reader, 3) };
                    }
                    for (int k = 0; k < joint.PositionKeys.Length; k++)
                    {
                        joint.PositionKeys[k] = new MilkshapePositionKey { time = reader.ReadSingle() * framesPerSecond, position = ReadFloats(reader, 3) };
                    }
                    joint.Absolute = joint.ParentIndex < 0 ? joint.BindLocal : joint.BindLocal * _joints[joint.ParentIndex].Absolute;
                    joint.InverseBindAbsolute = Matrix.Invert(joint.Absolute);
                    _joints[j] = joint;
                }

                ReadVertexWeights(reader);
            }

            _vertexMatrices = new Matrix[Vertices.Length];
            SkinnedVertices = new VertexPositionNormalTexture[_drawOrder.Count * 3];
            SkinVertices();
        }
        #endregion

        #region Properties
        /// <summary>
        /// The vertices as read, in the bind pose.
        /// </summary>
        public MilkshapeVertex[] Vertices { get; private set; }

        /// <summary>
        /// True once UpdateVerticesPhone has put skinned vertices on the GPU.
        /// </summary>
        public bool AreVerticesReady { get; private set; }

        /// <summary>
        /// Three vertices per triangle, in group order, skinned to currentTime.
        /// </summary>
        internal VertexPositionNormalTexture[] SkinnedVertices { get; private set; }
        #endregion

        #region Animation
        /// <summary>
        /// Moves currentTime on by timeStep frames and skins the vertices to it. Past
        /// animBoundMax, or before animBoundMin, it starts again at animBoundMin. On an autorun
        /// level the run plays as fast as the hero runs there.
        /// </summary>
        public void AdvanceAnimation(float timeStep, Vector3 position, AnimationKinds animation, LevelKind levelKind, bool isRunningBoostActive)
        {
            if (levelKind == LevelKind.Autorun && animation == AnimationKinds.Run)
            {
                timeStep *= isRunningBoostActive ? Settings.AutorunSettings.AutorunSpeedBoostModifier : Settings.AutorunSettings.AutorunSpeedNormalModifier;
            }

            currentTime += timeStep;
            if (currentTime > animBoundMax || currentTime < animBoundMin)
            {
                currentTime = animBoundMin;
            }

            foreach (var joint in _joints)
            {
                var rotation = Quaternion.Identity;
                if (joint.RotationKeys.Length > 0)
                {
                    int k = FindKey(joint.RotationKeys.Length, i => joint.RotationKeys[i].time, out float amount);
                    rotation = Quaternion.Slerp(
                        Quaternion.CreateFromRotationMatrix(RotationMatrix(joint.RotationKeys[k].rotation)),
                        Quaternion.CreateFromRotationMatrix(RotationMatrix(joint.RotationKeys[Math.Min(k + 1, joint.RotationKeys.Length - 1)].rotation)),
                        amount);
                }
                var translation = Vector3.Zero;
                if (joint.PositionKeys.Length > 0)
                {
                    int k = FindKey(joint.PositionKeys.Length, i => joint.PositionKeys[i].time, out float amount);
                    translation = Vector3.Lerp(ToVector3(joint.PositionKeys[k].position), ToVector3(joint.PositionKeys[Math.Min(k + 1, joint.PositionKeys.Length - 1)].position), amount);
                }

                // The key frames move the joint within its bind pose, relative to its parent.
                var local = Matrix.CreateFromQuaternion(rotation) * Matrix.CreateTranslation(translation) * joint.BindLocal;
                joint.Absolute = joint.ParentIndex < 0 ? local : local * _joints[joint.ParentIndex].Absolute;
            }

            SkinVertices();
        }

        /// <summary>
        /// The key at or before currentTime and how far currentTime is towards the next one; before
        /// the first key or after the last one, that key is held.
        /// </summary>
        private int FindKey(int count, Func<int, float> timeOf, out float amount)
        {
            int k = 0;
            while (k < count - 2 && currentTime >= timeOf(k + 1))
            {
                k++;
            }
            amount = count < 2 ? 0f : MathHelper.Clamp((currentTime - timeOf(k)) / (timeOf(k + 1) - timeOf(k)), 0f, 1f);
            return k;
        }

        /// <summary>
        /// Each vertex follows its joints by their weights (percent); a vertex without a joint
        /// stays put.
        /// </summary>
        private void SkinVertices()
        {
            for (int i = 0; i < Vertices.Length; i++)
            {
                var matrix = new Matrix();
                float weights = 0;
                for (int b = 0; b < 4; b++)
                {
                    int joint = Vertices[i].boneIDs[b];
                    if (joint >= 0 && joint < _joints.Length && Vertices[i].boneWeights[b] > 0)
                    {
                        matrix += _joints[joint].InverseBindAbsolute * _joints[joint].Absolute * Vertices[i].boneWeights[b];
                        weights += Vertices[i].boneWeights[b];
                    }
                }
                _vertexMatrices[i] = weights > 0 ? matrix * (1f / weights) : Matrix.Identity;
            }

            int n = 0;
            foreach (int triangleIndex in _drawOrder)
            {
                var triangle = _triangles[triangleIndex];
                for (int c = 0; c < 3; c++)
                {
                    int v = (ushort)triangle.vertexIndices[c];
                    SkinnedVertices[n++] = new VertexPositionNormalTexture(
                        Vector3.Transform(ToVector3(Vertices[v].vertex), _vertexMatrices[v]),
                        Vector3.Normalize(Vector3.TransformNormal(ToVector3(triangle.vertexNormals[c]), _vertexMatrices[v])),
                        new Vector2(triangle.s[c], triangle.t[c]));
                }
            }
            _areSkinnedVerticesNew = true;
        }
        #endregion

        #region Drawing
        /// <summary>
        /// Copies the vertices skinned since the last call to the GPU.
        /// </summary>
        public void UpdateVerticesPhone()
        {
            if (!_areSkinnedVerticesNew)
            {
                return;
            }
            if (_vertexBuffer == null)
            {
                _vertexBuffer = new DynamicVertexBuffer(_device, VertexPositionNormalTexture.VertexDeclaration, SkinnedVertices.Length, BufferUsage.WriteOnly);
            }
            _vertexBuffer.SetData(SkinnedVertices);
            _areSkinnedVerticesNew = false;
            AreVerticesReady = true;
        }

        /// <summary>
        /// Draws the model with the effect's technique and returns its world matrix: scaled, turned
        /// by customRotation (half a turn more while moving right around the boss) and by
        /// rotation, and placed at position moved by renderChange. Nothing is drawn before
        /// UpdateVerticesPhone first runs.
        /// </summary>
        public Matrix Render(Camera cam, PlayerFacing playerFacing, Vector3 position, float scale, Quaternion rotation, float customRotation,
            Vector3 renderChange, Level level, float ambientLightPower, Technique technique, Effect effect, Plane? plane = null, bool movingRightBoss = false)
        {
            var world = Matrix.CreateScale(scale) *
                Matrix.CreateRotationY(movingRightBoss ? customRotation + MathHelper.Pi : customRotation) *
                Matrix.CreateFromQuaternion(rotation.LengthSquared() > 0 ? Quaternion.Normalize(rotation) : Quaternion.Identity) *
                Matrix.CreateTranslation(position + renderChange);
            if (_vertexBuffer == null)
            {
                return world;
            }

            // With shadows on, the shadow map is drawn from the sun.
            bool fromSun = Settings.ShadowsQuality > 0 && !level.RenderShadowMap;
            effect.CurrentTechnique = effect.Techniques[technique.ToString()];
            effect.Parameters["xWorld"].SetValue(world);
            effect.Parameters["xView"].SetValue(fromSun ? level.SunLight.LightsView : cam.ViewMatrix);
            effect.Parameters["xProjection"].SetValue(fromSun ? level.SunLight.LightsProjection : cam.ProjectionMatrix);
            effect.Parameters["WorldViewProjection"].SetValue(world * cam.ViewMatrix * cam.ProjectionMatrix);
            effect.Parameters["vecEye"].SetValue(cam.CameraPositionVector4);
            effect.Parameters["xLightDirection"].SetValue(level.SunLight.Direction);
            effect.Parameters["xAmbient"].SetValue(ambientLightPower);
            effect.Parameters["Clipping"].SetValue(plane.HasValue);
            if (plane.HasValue)
            {
                effect.Parameters["ClipPlane0"].SetValue(new Vector4(plane.Value.Normal, plane.Value.D));
            }

            _device.SetVertexBuffer(_vertexBuffer);
            foreach (var group in _groups)
            {
                if (group.Texture != null)
                {
                    effect.Parameters["xTexture"].SetValue(group.Texture);
                }
                effect.CurrentTechnique.Passes[0].Apply();
                _device.DrawPrimitives(PrimitiveType.TriangleList, group.FirstVertex, group.TriangleCount);
            }
            return world;
        }
        #endregion

        #region Reading
        /// <summary>
        /// The optional sections after the joints: comments (skipped), then up to three more
        /// joints and weights per vertex. Weights are percent for the vertex's joint and the first
        /// two extra joints; the third gets the rest. All zero means the vertex's joint only.
        /// </summary>
        private void ReadVertexWeights(BinaryReader reader)
        {
            if (reader.BaseStream.Position < reader.BaseStream.Length && reader.ReadInt32() == 1)
            {
                // group, material and joint comments: index and text; then one model comment
                for (int section = 0; section < 3; section++)
                {
                    for (int c = reader.ReadInt32(); c > 0; c--)
                    {
                        reader.ReadInt32();
                        reader.ReadBytes(reader.ReadInt32());
                    }
                }
                if (reader.ReadInt32() == 1)
                {
                    reader.ReadBytes(reader.ReadInt32());
                }
            }

            if (reader.BaseStream.Position >= reader.BaseStream.Length)
            {
                return;
            }
            int subVersion = reader.ReadInt32();
            foreach (var vertex in Vertices)
            {
                var joints = new int[] { reader.ReadSByte(), reader.ReadSByte(), reader.ReadSByte() };
                var weights = reader.ReadBytes(3);
                reader.ReadBytes(subVersion >= 2 ? (subVersion - 1) * 4 : 0);
                if (weights[0] + weights[1] + weights[2] > 0)
                {
                    vertex.boneIDs = new int[] { vertex.boneIDs[0], joints[0], joints[1], joints[2] };
                    vertex.boneWeights = new int[] { weights[0], weights[1], weights[2], 100 - weights[0] - weights[1] - weights[2] };
                }
            }
        }

        private static float[] ReadFloats(BinaryReader reader, int count)
        {
            var values = new float[count];
            for (int i = 0; i < count; i++)
            {
                values[i] = reader.ReadSingle();
            }
            return values;
        }

        /// <summary>
        /// A fixed-size, zero-ended text field.
        /// </summary>
        private static string ReadString(BinaryReader reader, int size)
        {
            string text = Encoding.ASCII.GetString(reader.ReadBytes(size));
            int end = text.IndexOf('\0');
            return end < 0 ? text : text.Substring(0, end);
        }

        /// <summary>
        /// MilkShape's angles in radians, applied about X, then Y, then Z.
        /// </summary>
        private static Matrix RotationMatrix(float[] angles)
        {
            return Matrix.CreateRotationX(angles[0]) * Matrix.CreateRotationY(angles[1]) * Matrix.CreateRotationZ(angles[2]);
        }

        private static Vector3 ToVector3(float[] values)
        {
            return new Vector3(values[0], values[1], values[2]);
        }
        #endregion
    }
}
