/*
 * Wraps a placed level doodad as an enemy with health points, an optional item to spawn, and two
 * world-space axis-aligned boxes: a full bounding box and a smaller collision box sharing its
 * center. SetInitialBoundingBox measures the model once and stores the starting boxes. After that,
 * UpdateBoundingBox leaves static enemies alone, shifts the starting boxes by how far a
 * non-rotating doodad has moved, or remeasures a rotating one from vertex data cached on first
 * use. The box is measured from vertex buffers on desktop and WindowsPhone_Pc, and from a stored
 * per-model box on Android. The editor methods pack health and item into a float array and back,
 * and DrawBoundingBox renders the collision box as red triangles.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MideRo.Graphics;
using MideRo.Others;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using PlatformerServices.Domain;

namespace MideRo.Logics.Enemies
{
    public class EnemyDoodad : IDisposable, IEditorGrid
    {
        /// <summary>
        /// Box measured by SetInitialBoundingBox; MoveBoundingBox builds every later BoundingBox of
        /// a non-rotating enemy by translating this one.
        /// </summary>
        private BoundingBox? _initialBoundingBox;
        /// <summary>
        /// Collision counterpart of _initialBoundingBox, translated the same way by
        /// MoveBoundingBox.
        /// </summary>
        private BoundingBox? _initialBoundingBoxCollision;
        /// <summary>
        /// Captured from OrgPosition in the constructor, not from the current Position; movement
        /// offsets are measured against it.
        /// </summary>
        private readonly Vector3 _initialPosition;
        private readonly Doodad _doodad;
        /// <summary>
        /// Per-model multiplier for the collision box half-extents; when it stays null,
        /// UpdateBoundingBox uses 0.9.
        /// </summary>
        private float? _scaleModifierBboxCollision;
        
        public EnemyDistanceHelper EnemyDistanceHelper { get; private set; }
        public int CurrentHealthPoints { get; set; }
        public int MaxHealthPoints { get; set; }
        public ItemKind? ItemToSpawn { get; set; }
        /// <summary>
        /// Set to true only by the health-taking constructor when it receives 0; the editor setter
        /// does not change it.
        /// </summary>
        public bool IsImmortal { get; private set; }
        public BoundingBox? BoundingBox { get; set; }
        public BoundingBox? BoundingBoxCollision { get; set; }
        public DateTime AttackedTime { get; set; }
        public bool BlinkAttacked { get; set; }
        /// <summary>
        /// One tenth of the doodad scale, for example a scale of 2.0 gives 0.2.
        /// </summary>
        public float SmallScale { get; private set; }
        public float Scale { get; private set; }
        public bool IsLifeBarSpawned { get; set; }

        /// <summary>
        /// One float array per mesh part, in the same mesh-then-part order that UpdateBoundingBox
        /// walks, so its running part counter indexes straight into this list. It is filled lazily,
        /// on the first non-initial pass.
        /// </summary>
        private List<float[]> _vertexDataMeshParts;

        /// <summary>
        /// Leaves both health values at 0 and ItemToSpawn null, and unlike the other constructor
        /// does not mark the enemy immortal.
        /// </summary>
        public EnemyDoodad(Doodad doodad)
        {
            this.EnemyDistanceHelper = new EnemyDistanceHelper();

            // With no repository, the default helper created above is kept. With a repository that
            // lacks this model name, a helper with all three moving components at zero is used.
            // This lookup uses the full model name, while the scale-modifier lookup below strips
            // "_LOD" on Android.
            if (PersistedBetweenLevels.Instance.EnemyDistanceHelpersRepository != null)
            {
                if (!PersistedBetweenLevels.Instance.EnemyDistanceHelpersRepository.ContainsKey(doodad.ModelName))
                {
                    var temporaryData = new EnemyDistanceHelper()
                    {
                        MovingX = 0f,
                        MovingY = 0f,
                        MovingZ = 0f
                    };

                    this.EnemyDistanceHelper = temporaryData;
                }
                else
                {
                    this.EnemyDistanceHelper = PersistedBetweenLevels.Instance.EnemyDistanceHelpersRepository[doodad.ModelName];
                }
            }

            this.SmallScale = doodad.Scale * 0.1f;
            this.Scale = doodad.Scale;
            this.BlinkAttacked = false;
            _doodad = doodad;

            var modelName = doodad.ModelName;
            // On Android the "_LOD" suffix is removed, so LOD models share the scale modifier of
            // their base model.
            if (Settings.PhoneType == FennoLia.Phone.PhoneType.Android)
            {
                modelName = modelName.Replace("_LOD", string.Empty);
            }

            // When no modifier is found for the name, _scaleModifierBboxCollision stays null.
            var bboxSizeHelper = LibraryOthers.GetEnemyScaleModifier(modelName, PersistedBetweenLevels.Instance.EnemyBboxSizeHelpersRepository);
            if (bboxSizeHelper != null)
            {
                _scaleModifierBboxCollision = bboxSizeHelper.ScaleModifier;
            }

            _initialPosition = new Vector3(doodad.OrgPosition.X, doodad.OrgPosition.Y, doodad.OrgPosition.Z);
        }

        /// <summary>
        /// Same setup as the first constructor, followed by health and the item to spawn.
        /// </summary>
        public EnemyDoodad(Doodad doodad, int health, ItemKind? item)
        {
            this.EnemyDistanceHelper = new EnemyDistanceHelper();

            if (PersistedBetweenLevels.Instance.EnemyDistanceHelpersRepository != null)
            {
                if (!PersistedBetweenLevels.Instance.EnemyDistanceHelpersRepository.ContainsKey(doodad.ModelName))
                {
                    var temporaryData = new EnemyDistanceHelper()
                    {
                        MovingX = 0f,
                        MovingY = 0f,
                        MovingZ = 0f
                    };

                    this.EnemyDistanceHelper = temporaryData;
                }
                else
                {
                    this.EnemyDistanceHelper = PersistedBetweenLevels.Instance.EnemyDistanceHelpersRepository[doodad.ModelName];
                }
            }

            this.SmallScale = doodad.Scale * 0.1f;
            this.Scale = doodad.Scale;
            this.BlinkAttacked = false;
            _doodad = doodad;

            var modelName = doodad.ModelName;
            if (Settings.PhoneType == FennoLia.Phone.PhoneType.Android)
            {
                modelName = modelName.Replace("_LOD", string.Empty);
            }
            var bboxSizeHelper = LibraryOthers.GetEnemyScaleModifier(modelName, PersistedBetweenLevels.Instance.EnemyBboxSizeHelpersRepository);

            if (bboxSizeHelper != null)
            {
                _scaleModifierBboxCollision = bboxSizeHelper.ScaleModifier;
            }

            _initialPosition = new Vector3(doodad.OrgPosition.X, doodad.OrgPosition.Y, doodad.OrgPosition.Z);
            // Current and maximum health both start at the given value, so a fresh enemy is at
            // full health.
            this.MaxHealthPoints = this.CurrentHealthPoints = health;
            if (health == 0) { this.IsImmortal = true; }
            this.ItemToSpawn = item;
        }

        /// <summary>
        /// Must run before UpdateBoundingBox can translate boxes, because it alone fills the
        /// _initial fields. On desktop it reads the vertex buffers directly without filling the
        /// cache.
        /// </summary>
        public void SetInitialBoundingBox()
        {
            this.UpdateBoundingBox(true);
        }

        /// <summary>
        /// Does nothing when the doodad has no model. With isInitial true, the results are also
        /// stored as the starting boxes; with false, only the current boxes are replaced.
        /// </summary>
        private void UpdateBoundingBox(bool isInitial)
        {
            var model = this._doodad.Model;

            var worldMatrix = this._doodad.WorldMatrix;
            if (model != null)
            {
                // On a later pass the vertex data is read back once and cached, so a rotating
                // enemy does not pull the GPU buffer every frame. On Android the cache is never
                // filled, because that platform takes its bounds from stored boxes.
                if (!isInitial)
                {
                    if (this._vertexDataMeshParts == null)
                    {
                        if (Settings.PhoneType != FennoLia.Phone.PhoneType.Android)
                        {
                            this.ComputeVertexDataMeshParts();
                        }
                    }
                }

                // Seeded with the extreme float values so the first transformed vertex replaces
                // both corners.
                Vector3 min = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
                Vector3 max = new Vector3(float.MinValue, float.MinValue, float.MinValue);

                // Desktop and WindowsPhone_Pc read real vertices. Android uses the stored box for
                // the model. On any other phone type, min and max keep their float.MaxValue and
                // float.MinValue starting values, so the box built below is inverted.
                if (Settings.IsPhone == false || (Settings.IsPhone == true && Settings.PhoneType == FennoLia.Phone.PhoneType.WindowsPhone_Pc))
                {

                    float[] vertexData;
                    int meshPartNumber = 0;

                    foreach (var mesh in model.Meshes)
                    {
                        foreach (var part in (mesh as ModelMesh).MeshParts)
                        {


                            var vertexDecl = part.VertexBuffer.VertexDeclaration;
                            var stride = vertexDecl.VertexStride;
                            // Counts floats, not vertices: the stride is in bytes and each float
                            // takes 4. For example, 100 vertices with a 32-byte stride give 800
                            // floats.
                            var vertexDataSize = part.NumVertices * stride / 4;

                            // The initial pass reads a fresh array per part and drops it after
                            // use. A later pass takes the array cached at the same part index.
                            if (isInitial)
                            {
                                vertexData = new float[vertexDataSize];
                                part.VertexBuffer.GetData<float>(vertexData);
                            }
                            else
                            {
                                vertexData = this._vertexDataMeshParts[meshPartNumber];
                            }



                            // With a 32-byte stride the step is 8 floats, so floats 0-2, then 8-10
                            // and so on are read. This takes the first three floats of each vertex
                            // as its position.
                            var floatOffset = stride / 4;
                            for (int vert = 0; vert < vertexDataSize; vert += floatOffset)
                            {
                                // Each vertex is transformed by the current world matrix, so the
                                // box stays axis-aligned in world space after scaling and
                                // rotation.
                                var transPos = Vector3.Transform(new Vector3(vertexData[vert], vertexData[vert + 1], vertexData[vert + 2]), worldMatrix);

                                min = Vector3.Min(min, transPos);
                                max = Vector3.Max(max, transPos);
                            }

                            vertexData = null;
                            meshPartNumber++;
                        }
                    }
                }
                else if (Settings.PhoneType == FennoLia.Phone.PhoneType.Android)
                {
                    // This lookup uses the full model name, without the "_LOD" stripping done in
                    // the constructor.
                    var storedBox = PersistedBetweenLevels.Instance.ModelsBoundingBoxesEnemyRepository[this._doodad.ModelName];

                    // Only the two stored corners are transformed, then ordered on each axis so
                    // that min never ends up greater than max.
                    var transformedMin = Vector3.Transform(storedBox.Min, worldMatrix);
                    var transformedMax = Vector3.Transform(storedBox.Max, worldMatrix);
                    min = Vector3.Min(transformedMin, transformedMax);
                    max = Vector3.Max(transformedMin, transformedMax);
                }

                // Both are built from the same min and max, so right after the initial pass the
                // current box equals the stored starting box.
                if (isInitial)
                {
                    this._initialBoundingBox = new BoundingBox(min, max);
                    this.BoundingBox = new BoundingBox(min, max);
                }
                else
                {
                    this.BoundingBox = new BoundingBox(min, max);
                }

                // Half-extents of the box. For example, min (0,0,0) and max (2,4,6) give (1,2,3).
                var target = (max - min) / 2f;
                var scaleModifier = 0.9f;

                if (_scaleModifierBboxCollision.HasValue)
                {
                    scaleModifier = _scaleModifierBboxCollision.Value;
                }

                // Continuing the example with the default 0.9, the half-extents become
                // (0.9,1.8,2.7) around center (1,2,3). That gives a collision box from
                // (0.1,0.2,0.3) to (1.9,3.8,5.7).
                var target2 = scaleModifier * target;
                var center2 = (min + max) / 2.0f;
                if (isInitial)
                {
                    this._initialBoundingBoxCollision = new BoundingBox(center2 - target2, center2 + target2);
                    this.BoundingBoxCollision = new BoundingBox(center2 - target2, center2 + target2);
                }
                else
                {
                    this.BoundingBoxCollision = new BoundingBox(center2 - target2, center2 + target2);
                }



            }
        }

        /// <summary>
        /// Reads each part's vertex buffer once into its own array. It walks meshes and parts in
        /// the same order as UpdateBoundingBox, which keeps the part indices aligned.
        /// </summary>
        private void ComputeVertexDataMeshParts()
        {
            this._vertexDataMeshParts = new List<float[]>();

            foreach (var mesh in this._doodad.Model.Meshes)
            {
                foreach (var part in (mesh as ModelMesh).MeshParts)
                {
                    var vertexDecl = part.VertexBuffer.VertexDeclaration;
                    var stride = vertexDecl.VertexStride;

                    var vertexDataTemporary = new float[part.NumVertices * stride / 4];
                    part.VertexBuffer.GetData<float>(vertexDataTemporary);
                    _vertexDataMeshParts.Add(vertexDataTemporary);
                }
            }
        }

        /// <summary>
        /// Relies on both starting boxes set by SetInitialBoundingBox. If BoundingBox has a value
        /// but a starting box does not, reading .Value throws InvalidOperationException.
        /// </summary>
        private void MoveBoundingBox()
        {
            if (this.BoundingBox.HasValue)
            {
                // Offset from the constructor position. For example, OrgPosition (5,0,0) and
                // Position (7,1,0) shift both boxes by (2,1,0).
                var distVector = this._doodad.Position - this._initialPosition;

                this.BoundingBox = new BoundingBox(this._initialBoundingBox.Value.Min + distVector, this._initialBoundingBox.Value.Max + distVector);
                this.BoundingBoxCollision = ValidateBoundingBox(this._initialBoundingBoxCollision.Value.Min + distVector, this._initialBoundingBoxCollision.Value.Max + distVector);
            }
        }

        /// <summary>
        /// Orders each axis so min never exceeds max. For example, candidates (3,1,5) and (2,4,6)
        /// give min (2,1,5) and max (3,4,6).
        /// </summary>
        private BoundingBox? ValidateBoundingBox(Vector3 minCandidate, Vector3 maxCandidate)
        {
            var minX = minCandidate.X < maxCandidate.X ? minCandidate.X : maxCandidate.X;
            var minY = minCandidate.Y < maxCandidate.Y ? minCandidate.Y : maxCandidate.Y;
            var minZ = minCandidate.Z < maxCandidate.Z ? minCandidate.Z : maxCandidate.Z;

            var maxX = maxCandidate.X > minCandidate.X ? maxCandidate.X : minCandidate.X;
            var maxY = maxCandidate.Y > minCandidate.Y ? maxCandidate.Y : minCandidate.Y;
            var maxZ = maxCandidate.Z > minCandidate.Z ? maxCandidate.Z : minCandidate.Z;

            return new BoundingBox(new Vector3(minX, minY, minZ), new Vector3(maxX, maxY, maxZ));
        }

        
        /// <summary>
        /// A static enemy keeps its box, a movable non-rotating one has its starting boxes
        /// translated, and a rotating one is fully remeasured.
        /// </summary>
        public void UpdateBoundingBox()
        {
            // A static enemy without a box falls through to MoveBoundingBox, which does nothing
            // while BoundingBox is empty.
            if (!this._doodad.IsMovable && !this._doodad.IsRotable)
            {
                if(this.BoundingBox.HasValue)
                    return;
            }

            if (!this._doodad.IsRotable)
            {
                this.MoveBoundingBox();
            }
            else
            {
                this.UpdateBoundingBox(false);
            }

        }

        
        #region Grid Editor Methods

        private Vector3 centralPoint;
        private Vector3 distanceScaleMultiplied;

        /// <summary>
        /// Layout is [max health, item]: the item is stored as its enum value cast to float, or -1
        /// when there is none.
        /// </summary>
        public float[] EditorReturnAsArray()
        {
            var editorData = new List<float>();

            editorData.Add(Convert.ToSingle(this.MaxHealthPoints));

            if (!this.ItemToSpawn.HasValue)
            {
                editorData.Add(-1);
            }
            else
            {
                editorData.Add((float)(int)this.ItemToSpawn.Value);
            }

            return editorData.ToArray();
        }
        /// <summary>
        /// Reads the layout written by EditorReturnAsArray and needs at least two elements. Float
        /// values are truncated to int, and current health is reset to the new maximum.
        /// </summary>
        public void EditorSetValuesFromArray(float[] arr)
        {
            var editorData = arr.ToList();

            this.MaxHealthPoints = (int)editorData[0];
            this.CurrentHealthPoints = this.MaxHealthPoints;

            int itemSpawnCandidate = (int)editorData[1];
            // The highest defined ItemKind value. Any candidate from 0 up to it is cast, and
            // anything outside that range clears the item.
            var maxItem = Convert.ToInt32(Enum.GetValues(typeof(ItemKind)).Cast<ItemKind>().Max());
            if (itemSpawnCandidate <= -1 || itemSpawnCandidate > maxItem)
            {
                this.ItemToSpawn = null;
            }
            else
            {
                this.ItemToSpawn = (ItemKind)itemSpawnCandidate;
            }
        }
        /// <summary>
        /// Draws the collision box, not the full box, and returns early when there is none.
        /// </summary>
        public void DrawBoundingBox(GraphicsDevice device, Camera cam)
        {
            #region Static Mess

            //basic effect

            if (this.BoundingBoxCollision.HasValue == false) { return; }

            // Both locals start null, so the block below runs on every call and builds a new
            // effect and vertex buffer each time.
            BasicEffect basicEffect = null;
            VertexBuffer vertexBuffer = null;

            if (basicEffect == null)
            {
                basicEffect = new BasicEffect(device);
                basicEffect.VertexColorEnabled = true;
                basicEffect.LightingEnabled = false;

                var verteces = new VertexPositionColor[36];

                var bbox = BoundingBoxCollision.Value;

                var bboxMin = bbox.Min;
                var bboxMax = bbox.Max;

                // Corner names use l/r for min/max X, t/b for max/min Y, and a trailing f/b for
                // min/max Z.
                var ltb = new Vector3(bboxMin.X, bboxMax.Y, bboxMax.Z);
                var rtb = new Vector3(bboxMax.X, bboxMax.Y, bboxMax.Z);

                var lbb = new Vector3(bboxMin.X, bboxMin.Y, bboxMax.Z);
                var rbb = new Vector3(bboxMax.X, bboxMin.Y, bboxMax.Z);

                var ltf = new Vector3(bboxMin.X, bboxMax.Y, bboxMin.Z);
                var rtf = new Vector3(bboxMax.X, bboxMax.Y, bboxMin.Z);

                var lbf = new Vector3(bboxMin.X, bboxMin.Y, bboxMin.Z);
                var rbf = new Vector3(bboxMax.X, bboxMin.Y, bboxMin.Z);

                var clr = Color.Red;

                // The 36 vertices make 12 triangles, two for each of the six faces.
                verteces[0] = new VertexPositionColor(ltf, clr);
                verteces[1] = new VertexPositionColor(lbf, clr);
                verteces[2] = new VertexPositionColor(rtf, clr);
                verteces[3] = new VertexPositionColor(lbf, clr);
                verteces[4] = new VertexPositionColor(rbf, clr);
                verteces[5] = new VertexPositionColor(rtf, clr);
                verteces[6] = new VertexPositionColor(ltb, clr);
                verteces[7] = new VertexPositionColor(rtb, clr);
                verteces[8] = new VertexPositionColor(lbb, clr);
                verteces[9] = new VertexPositionColor(lbb, clr);
                verteces[10] = new VertexPositionColor(rtb, clr);
                verteces[11] = new VertexPositionColor(rbb, clr);
                verteces[12] = new VertexPositionColor(ltf, clr);
                verteces[13] = new VertexPositionColor(rtb, clr);
                verteces[14] = new VertexPositionColor(ltb, clr);
                verteces[15] = new VertexPositionColor(ltf, clr);
                verteces[16] = new VertexPositionColor(rtf, clr);
                verteces[17] = new VertexPositionColor(rtb, clr);
                verteces[18] = new VertexPositionColor(lbf, clr);
                verteces[19] = new VertexPositionColor(lbb, clr);
                verteces[20] = new VertexPositionColor(rbb, clr);
                verteces[21] = new VertexPositionColor(lbf, clr);
                verteces[22] = new VertexPositionColor(rbb, clr);
                verteces[23] = new VertexPositionColor(rbf, clr);
                verteces[24] = new VertexPositionColor(ltf, clr);
                verteces[25] = new VertexPositionColor(lbb, clr);
                verteces[26] = new VertexPositionColor(lbf, clr);
                verteces[27] = new VertexPositionColor(ltb, clr);
                verteces[28] = new VertexPositionColor(lbb, clr);
                verteces[29] = new VertexPositionColor(ltf, clr);
                verteces[30] = new VertexPositionColor(rtf, clr);
                verteces[31] = new VertexPositionColor(rbf, clr);
                verteces[32] = new VertexPositionColor(rbb, clr);
                verteces[33] = new VertexPositionColor(rtb, clr);
                verteces[34] = new VertexPositionColor(rtf, clr);
                verteces[35] = new VertexPositionColor(rbb, clr);

                vertexBuffer = new VertexBuffer(device, VertexPositionColor.VertexDeclaration, verteces.Length, BufferUsage.WriteOnly);
                vertexBuffer.SetData(verteces);
            }

            device.SetVertexBuffer(vertexBuffer);
            // Identity world matrix, because the corners are already in world space.
            basicEffect.World = Matrix.Identity;
            basicEffect.View = cam.ViewMatrix;
            basicEffect.Projection = cam.ProjectionMatrix;

            foreach (var pass in basicEffect.CurrentTechnique.Passes)
            {
                pass.Apply();
                // 36 vertices divided by 3 gives 12 triangles per pass.
                device.DrawPrimitives(PrimitiveType.TriangleList, 0, vertexBuffer.VertexCount / 3);
            }

            #endregion

        }
        #endregion

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Clears the nullable boxes and the vertex cache. Afterwards BoundingBoxCollision has no
        /// value, so DrawBoundingBox returns early.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                this.BoundingBox = null;
                this.BoundingBoxCollision = null;
                this._initialBoundingBox = null;
                this._vertexDataMeshParts = null;
            }
        }


    }
}
