/*
 * Builds and keeps the vertex buffer for one enemy's life bar quad. The quad sits above the enemy
 * at a height looked up per model and is sized from the enemy's bounding sphere. SetActive rebinds
 * a pooled bar to another enemy and recomputes size and height, but the vertices change only
 * later. UpdatePosition rewrites and uploads them in one call, while UpdateVertices followed by
 * UpdateBuffer splits the same work into two steps.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using MideRo.Graphics.Abstract;
using MideRo.Logics;

namespace MideRo.Graphics.EnemyLifeBar
{
    public class EnemyLifeBarElement
    {
        #region Properties

        public Vector3 Position { get; set; }

        public VertexBuffer VertexBuffer { get; set; }

        public bool IsActive { get; set; }

        public EnemyLifeBarKind LifeBarKind { get; set; }

        public int BoundTileIndex { get; private set; }

        public int DoodadIndexReference { get; private set; }

        #endregion

        #region Fields

        private readonly VertexDeclaration _vertexDeclaration = VertexPositionTexture.VertexDeclaration;
        private float _currentEnemySizeModifier;
        private const float LifeBarSizeModifier = 0.33f;
        private readonly VertexPositionTexture[] _billboardVertices;
        public const int BillboardVerticesCount = 4;
        private float _basePositionY;

        #endregion

        #region Constructors

        public EnemyLifeBarElement(Vector3 position, GraphicsDevice device, EnemyLifeBarKind kind, Doodad doodad)
        {
            Position = new Vector3(position.X, position.Y, position.Z);
            IsActive = true;
            
            // The quad's width along Z is a third of the enemy's bounding radius: radius 3 gives
            // 0.99, so the corners sit at Z and Z + 0.99.
            _currentEnemySizeModifier = doodad.BoundingSphereRadiusReal * LifeBarSizeModifier;
            _basePositionY = AssignPosition(doodad.ModelName, doodad.Scale);
            _billboardVertices = new VertexPositionTexture[BillboardVerticesCount];
            // Two corners lie at Z + width and two at Z, all at the same height. Texture
            // coordinates (0,0) and (1,0) go on the far edge, (1,1) and (0,1) on the near one.
            _billboardVertices[0] = new VertexPositionTexture(new Vector3(Position.X, Position.Y+_basePositionY, Position.Z + _currentEnemySizeModifier), Vector2.Zero);
            _billboardVertices[1] = new VertexPositionTexture(new Vector3(Position.X, Position.Y+_basePositionY, Position.Z), Vector2.One);
            _billboardVertices[2] = new VertexPositionTexture(new Vector3(Position.X, Position.Y+_basePositionY, Position.Z + _currentEnemySizeModifier), Vector2.UnitX);
            _billboardVertices[3] = new VertexPositionTexture(new Vector3(Position.X, Position.Y+_basePositionY, Position.Z), Vector2.UnitY);
            // The buffer holds exactly these four vertices and is refilled with SetData from the
            // array field on every upload.
            VertexBuffer = new VertexBuffer(device, _vertexDeclaration, BillboardVerticesCount, BufferUsage.WriteOnly);
            VertexBuffer.SetData(_billboardVertices);
            LifeBarKind = kind;
        }

        #endregion

        #region Public

        /// <summary>
        /// DoodadIndexReference stays 0 from construction until this call sets it. The system's
        /// update loops use it to find the bar's enemy in the level.
        /// </summary>
        public void SetActive(EnemyLifeBarKind kind, int doodIndex, Doodad doodad)
        {
            LifeBarKind = kind;
            IsActive = true;
            DoodadIndexReference = doodIndex;
            _currentEnemySizeModifier = doodad.BoundingSphereRadiusReal * LifeBarSizeModifier;
            _basePositionY = AssignPosition(doodad.ModelName, doodad.Scale);
        }

        /// <summary>
        /// The height above the enemy origin is the stored per-model value times the doodad's
        /// scale, e.g. 2 × 0.5 = 1. Models missing from the repository get 1 regardless of scale.
        /// </summary>
        private float AssignPosition(string modelName, float scale)
        {
            if (PersistedBetweenLevels.Instance.EnemyLifebarHelpersRepository.ContainsKey(modelName))
            {
                return PersistedBetweenLevels.Instance.EnemyLifebarHelpersRepository[modelName]* scale;
            }
            return 1f;
        }

        public void UpdatePosition(Vector3 proposedPosition, Doodad doodad)
        {
            Position = proposedPosition;
            _billboardVertices[0] = new VertexPositionTexture(new Vector3(Position.X, Position.Y + _basePositionY, Position.Z + _currentEnemySizeModifier), Vector2.Zero);
            _billboardVertices[1] = new VertexPositionTexture(new Vector3(Position.X, Position.Y + _basePositionY, Position.Z), Vector2.One);
            _billboardVertices[2] = new VertexPositionTexture(new Vector3(Position.X, Position.Y + _basePositionY, Position.Z + _currentEnemySizeModifier), Vector2.UnitX);
            _billboardVertices[3] = new VertexPositionTexture(new Vector3(Position.X, Position.Y + _basePositionY, Position.Z), Vector2.UnitY);
            VertexBuffer.SetData(_billboardVertices);
        }

        /// <summary>
        /// Changes only the CPU-side array; the GPU buffer keeps the old quad until UpdateBuffer
        /// runs.
        /// </summary>
        public void UpdateVertices(Vector3 proposedPosition)
        {
            Position = proposedPosition;
            _billboardVertices[0] = new VertexPositionTexture(new Vector3(Position.X, Position.Y+_basePositionY, Position.Z + _currentEnemySizeModifier), Vector2.Zero);
            _billboardVertices[1] = new VertexPositionTexture(new Vector3(Position.X, Position.Y+_basePositionY, Position.Z), Vector2.One);
            _billboardVertices[2] = new VertexPositionTexture(new Vector3(Position.X, Position.Y+_basePositionY, Position.Z + _currentEnemySizeModifier), Vector2.UnitX);
            _billboardVertices[3] = new VertexPositionTexture(new Vector3(Position.X, Position.Y+_basePositionY, Position.Z), Vector2.UnitY);
        }
        public void UpdateBuffer()
        {
            if (_billboardVertices != null)
            {
                VertexBuffer.SetData(_billboardVertices);
            }
        }

        #endregion Public;
    }
}
