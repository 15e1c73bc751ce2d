/*
 * Simulates one falling leaf billboard. Each leaf starts at a fixed spawn point, sinks while
 * drifting toward a random target near the level floor, cycles texture frames at 15 per second,
 * and rewrites its four-vertex buffer on each active update. LeafSystem creates the element, calls
 * Update and UpdateIsVisible while it is active, and calls ProcessInactivity or MakeActive to
 * restart it. A leaf that sinks below the terrain tile under it stops and passes its position,
 * kind and Guid to the LeavesOnGroundSystem; one that falls past the floor simply stops.
 */
using System;
using MideRo.Graphics.LeavesOnGround;
using MideRo.World;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using FennoLia.Others;
using Math = System.Math;

namespace MideRo.Graphics.Leaf
{
    public class LeafElement
    {
        /// <summary>
        /// Receives the leaf's landing data once UpdateIsVisible finds it below the terrain.
        /// </summary>
        private readonly LeavesOnGroundSystem _leavesOnGroundSystem;
        /// <summary>
        /// Spawn point that MakeActive restores on every restart.
        /// </summary>
        private readonly Vector3 _basePosition;
        /// <summary>
        /// Frame count for this leaf's kind; CurrentFrame stays in 0 to _maxFrames - 1.
        /// </summary>
        private readonly int _maxFrames;
        /// <summary>
        /// Time gathered toward the next frame change; the leftover is carried over, not dropped.
        /// </summary>
        private float _totalElapsed;
        private readonly float _timePerFrame;
        /// <summary>
        /// Already lowered by one unit in the constructor; a leaf whose Y drops below it is
        /// deactivated.
        /// </summary>
        private readonly float _minimalLevelY;
        /// <summary>
        /// Stamped on every active Update; ProcessInactivity measures its restart window from here.
        /// </summary>
        private DateTime _lastActiveTime;
        /// <summary>
        /// The Random is shared with the caller (LeafSystem passes its own), so draws made here
        /// advance the caller's sequence too.
        /// </summary>
        private Random _random;
        private readonly VertexPositionTexture[] _billboardVertices;
        private const int BillboardVerticesCount = 4;
        /// <summary>
        /// Drift target: Y is the floor, and X and Z are at most 3 units from where the leaf was
        /// when the target was picked.
        /// </summary>
        private Vector3 _destination;

        public Vector3 Position { get; set; }
        public VertexBuffer VertexBuffer { get; set; }
        public LeafKinds Kind { get; set; }
        public int CurrentFrame { get; set; }
        public int DoodadIndex { get; private set; }
        public bool IsActive { get; set; }
        public bool IsVisible { get; set; }
        private readonly VertexDeclaration _vertexDeclaration = VertexPositionTexture.VertexDeclaration;
        /// <summary>
        /// Identity reported to the ground system; MakeActive replaces it, so each fall reports a
        /// new one.
        /// </summary>
        public Guid Guid = Guid.NewGuid();

        public LeafElement(Vector3 position, GraphicsDevice device, LeafKinds kind, int frames, int index, Random random, float minimalLevelY, LeavesOnGroundSystem leavesOnGroundSystem)
        {
            _timePerFrame = 1/15f;
            _random = random;
            Position = position;
            _basePosition = position;
            Kind = kind;
            _maxFrames = frames;
            // Random start frame, so leaves created together don't show the same frame.
            CurrentFrame = _random.Next(0, _maxFrames);
            DoodadIndex = index;
            IsActive = true;
            // Example: a level minimum of 0 gives a floor of -1.
            _minimalLevelY = minimalLevelY - 1;
            _leavesOnGroundSystem = leavesOnGroundSystem;

            // Must come after Position and _minimalLevelY are set, because the destination is
            // built from both.
            SetLeafDestination();

            // All four vertices sit at the leaf position and differ only in texture coordinate:
            // (0,0), (1,1), (1,0) and (0,1).
            _billboardVertices = new VertexPositionTexture[BillboardVerticesCount];
            _billboardVertices[0] = new VertexPositionTexture(Position, Vector2.Zero);
            _billboardVertices[1] = new VertexPositionTexture(Position, Vector2.One);
            _billboardVertices[2] = new VertexPositionTexture(Position, Vector2.UnitX);
            _billboardVertices[3] = new VertexPositionTexture(Position, Vector2.UnitY);

            VertexBuffer = new VertexBuffer(device, _vertexDeclaration, BillboardVerticesCount, BufferUsage.WriteOnly);
            VertexBuffer.SetData(_billboardVertices);
        }

        private void SetLeafDestination()
        {
            // Both offsets are drawn with arguments 0 and 2 and redrawn until their magnitude is
            // at most 3, so the target's X and Z lie within ±3 units.
            var vM = RandomExtensions.NextGaussianFloat(_random, 0, 2);
            var hM = RandomExtensions.NextGaussianFloat(_random, 0, 2);

            while (Math.Abs(vM) > 3)
            {
                vM = RandomExtensions.NextGaussianFloat(_random, 0, 2);
            }

            while (Math.Abs(hM) > 3)
            {
                hM = RandomExtensions.NextGaussianFloat(_random, 0, 2);
            }

            // vM shifts X and hM shifts Z; Y is the floor, not the current height.
            _destination = new Vector3(Position.X + vM, _minimalLevelY, Position.Z + hM);
        }

        public void Update(float amount, GraphicsDevice device)
        {
            if (IsActive)
            {
                // Movement comes first. A leaf that passes the floor returns before any frame
                // change or buffer write, so its buffer keeps the previous position.
                Position = UpdatePosition(amount);
                if (Position.Y < _minimalLevelY)
                {
                    IsActive = false;
                    // Cleared so a restarted leaf starts a fresh frame interval.
                    _totalElapsed = 0f;
                    return;
                }

                _totalElapsed += amount;

                // At most one frame step per call. Example: with amount 0.05, two calls give 0.1 >
                // 0.0667, so the frame advances and 0.0333 carries over.
                if (_totalElapsed > _timePerFrame)
                {
                    CurrentFrame++;
                    CurrentFrame %= _maxFrames;
                    _totalElapsed -= _timePerFrame;
                }

                _billboardVertices[0] = new VertexPositionTexture(Position, Vector2.Zero);
                _billboardVertices[1] = new VertexPositionTexture(Position, Vector2.One);
                _billboardVertices[2] = new VertexPositionTexture(Position, Vector2.UnitX);
                _billboardVertices[3] = new VertexPositionTexture(Position, Vector2.UnitY);

                // LeafSystem disposes these buffers in Dispose and RemoveOldLeavesBuffers;
                // rebuilding one here lets a leaf that is restarted later still upload its
                // vertices.
                if (VertexBuffer.IsDisposed)
                {
                    VertexBuffer = new VertexBuffer(device, _vertexDeclaration, BillboardVerticesCount, BufferUsage.WriteOnly);
                }

                VertexBuffer.SetData(_billboardVertices);
                _lastActiveTime = DateTime.Now;
            }
        }

        /// <summary>
        /// Moves X and Z each by amount toward the destination, snapping onto it within 0.01, and
        /// lowers Y by amount. Example: amount 0.016 at X 5 with target X 7 gives 5.016, and Y
        /// drops 0.016, so the fall is one unit per second of game time. It also writes Position
        /// itself.
        /// </summary>
        private Vector3 UpdatePosition(float amount)
        {
            var destPos = Position;

            if (MathHelper.Distance(_destination.X, Position.X) > 0.01f)
            {
                destPos.X = _destination.X > Position.X ? (Position.X + amount) : Position.X - amount;
            }
            else
            {
                destPos.X = _destination.X;
            }

            destPos.Y = destPos.Y - amount;

            if (MathHelper.Distance(_destination.Z, Position.Z) > 0.01f)
            {
                destPos.Z = _destination.Z > Position.Z ? (Position.Z + amount) : Position.Z - amount;
            }
            else
            {
                destPos.Z = _destination.Z;
            }

            Position = destPos;
            return Position;
        }

        public void ProcessInactivity(Random random)
        {
            // Next(3, 7) yields 3 to 6. The restart happens only while now is still earlier than
            // the last active time plus that many seconds. Otherwise the leaf stays inactive and
            // gets a new draw on the next call.
            var seconds = random.Next(3, 7);
            if (DateTime.Now < _lastActiveTime.AddSeconds(seconds))
            {
                MakeActive(random);
            }
        }

        /// <summary>
        /// Resets the spawn position, frame, destination and Guid. The frame comes from the shared
        /// _random field.
        /// </summary>
        public void MakeActive(Random random)
        {
            Position = _basePosition;
            CurrentFrame = _random.Next(0, _maxFrames);
            SetLeafDestination();
            IsActive = true;
            Guid = Guid.NewGuid();
        }

        internal void UpdateIsVisible(Camera cam, Level level)
        {
            // A leaf stays visible only when its X lies 0 to 20 units ahead of the camera's X;
            // both bounds are inclusive.
            IsVisible = true;
            //cant draw basing on near/far values since the earth surface is curved
            //simple trick with saving camera position works
            if (Position.X < cam.CameraPosition.X)
            {
                IsVisible = false;
            }

            if (IsVisible && Position.X - cam.CameraPosition.X > 20)
            {
                IsVisible = false;
            }

            //check if is below the surface
            if (IsVisible)
            {
                // The tile lookup uses X and the negated Z, both truncated to int; if no tile is
                // found, the leaf keeps its visibility.
                var tile = level.FindTile((int) Position.X, (int) -Position.Z, null, true);

                // A leaf under the tile's average height is hidden, stopped and copied to the
                // ground system at that height with its current Guid.
                if (tile != null && Position.Y < tile.AverageY)
                {
                    IsVisible = false;
                    IsActive = false;
                    _leavesOnGroundSystem.AddLeafIfPossible(Position, tile.AverageY, Kind, Guid);
                }
            }
        }
    }
}
