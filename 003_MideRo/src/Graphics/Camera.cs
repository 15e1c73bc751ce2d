/*
 * Runs a camera set by a position plus two angles, yaw in LeftrightRot and pitch in UpdownRot, and
 * turns them into the view, reflection-view and projection matrices and a culling frustum. During
 * play, UpdateCameraPosition places the camera behind and above the player and lifts it over
 * nearby terrain. When asked, it also pulls the camera toward the player until it sits above a
 * tile, then updates the audio listener and either applies the position or passes it to
 * CameraPositionDesired for smoothing. ViewMatrix, ReflectionViewMatrix, LookAtVector and the
 * frustum change only in UpdateCamera, so it must run after any change of position or angle. Tile
 * Z maps to negated world Z.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using MideRo.Logics.Boss;
using MideRo.Logics;
using MideRo.Others;
using MideRo.Player;
using MideRo.World;
namespace MideRo.Graphics
{
    public class Camera
    {
        #region FIELDS
        /// <summary>
        /// Unrotated forward direction; the camera rotation turns it into the current look
        /// direction.
        /// </summary>
        private readonly Vector3 cameraOriginalTarget = new Vector3(0, 0, -1);
        private readonly Vector3 cameraOriginalUpVector = new Vector3(0, 1, 0);
        /// <summary>
        /// Index of the tile the player stood on at the last update; -1 means none yet, so the
        /// first update with a tile always looks up the next tile.
        /// </summary>
        private int _lastTileStandingOnIndex = -1;
        public float LeftrightRot = MathHelper.PiOver2;
        public float RotationSpeed = 0.3f;
        public float UpdownRot = -MathHelper.Pi / 10.0f;
        public float FarPlane = 100f;
        private readonly GraphicsDevice _device;
        private BoundingFrustum _boundingFrustum;

        /// <summary>
        /// Target position used when smooth camera is on; setting it also records which axes must
        /// grow to reach it.
        /// </summary>
        private Vector3 _cameraPositionDesired;
        private Vector3 _cameraPosition;
        public MouseState OriginalMouseState;
        public Matrix ViewMatrix;
        public Matrix ProjectionMatrix;
        private LevelTile _lastNext;
        #endregion
        #region PROPERTIES
        public bool AccelerometerUpdate { get; set; }

        public Vector3 CameraPosition
        {
            get { return _cameraPosition; }
            set
            {
                _cameraPosition = value;
                // W is 0, so shaders receive the eye position as a direction-like vector; this
                // keeps the Vector4 in step with every position change.
                CameraPositionVector4 = new Vector4(_cameraPosition.X, _cameraPosition.Y, _cameraPosition.Z, 0);
            }
        }

        public Vector4 CameraPositionVector4 { get; set; }

        public Vector3 CameraPositionDesired
        {
            get { return _cameraPositionDesired; }
            set
            {
                // Flags are recomputed only on a real change, so setting the same target again
                // keeps the existing flags.
                if (_cameraPositionDesired != value)
                {
                    _cameraPositionDesired = value;
                    HasToIncrementX = _cameraPositionDesired.X > CameraPosition.X;
                    HasToIncrementY = _cameraPositionDesired.Y > CameraPosition.Y;
                    HasToIncrementZ = _cameraPositionDesired.Z > CameraPosition.Z;
                }
            }
        }
        public Matrix ReflectionViewMatrix { get; private set; }
        public float WaterHeight { get; set; }
        public FastBoundingFrustum FastBoundingFrustum { get; private set; }

        public bool HasToIncrementX { get; private set; }
        public bool HasToIncrementY { get; private set; }
        public bool HasToIncrementZ { get; private set; }

        public Vector3 LookAtVector { get; private set; }

        public Level Level { get; set; }

        private const float MoveSpeed = 10;

        #endregion
        #region CONSTRUCTOR
        public Camera(GraphicsDevice device)
        {
            _device = device;
            CameraPosition = new Vector3(12, 4, -4.5f);
            SetUpCamera();
            Mouse.SetPosition(_device.Viewport.Width / 2, _device.Viewport.Height / 2);
            OriginalMouseState = Mouse.GetState();
            // These angles replace the field initializers, so a new camera starts at yaw -1.6 and
            // pitch -0.25 radians.
            LeftrightRot = -1.6f;
            UpdownRot = -0.25f;
        }
        #endregion
        #region METHODS
        private void SetUpCamera()
        {
            ViewMatrix = Matrix.CreateLookAt(new Vector3(0, 4f, 0), new Vector3(0, 0, 0), new Vector3(0, 1, 0));
            ProjectionMatrix = Matrix.CreatePerspectiveFieldOfView(MathHelper.PiOver4,
                Settings.xRenderRes / (float)Settings.yRenderRes, 0.1f, 500);
        }

        /// <summary>
        /// Moves in camera space: the offset is pitched, then yawed, then scaled by MoveSpeed. With
        /// both angles 0, (0,0,-1) moves the camera 10 units along -Z.
        /// </summary>
        public void AddToCameraPosition(Vector3 vectorToAdd)
        {
            // A zero offset skips the matrix rebuild and the console log.
            if (vectorToAdd != Vector3.Zero)
            {
                var cameraRotation = Matrix.CreateRotationX(UpdownRot) *
                                     Matrix.CreateRotationY(LeftrightRot);
                var rotatedVector = Vector3.Transform(vectorToAdd, cameraRotation);
                CameraPosition += MoveSpeed * rotatedVector;

                UpdateCamera();
                GameConsole.Instance.WriteLine("x=" + CameraPosition.X + " y=" + CameraPosition.Y + " z=" +
                                               CameraPosition.Z +
                                               " updown=" + UpdownRot + " leftright=" + LeftrightRot);
            }
        }

        /// <summary>
        /// Mirrors the camera across the horizontal plane y = reflHeight by mapping each y to
        /// 2*reflHeight - y. Example: camera y 4 and reflHeight 1 give a mirrored camera at y -2.
        /// </summary>
        public Matrix GetReflectionViewMatrix(float reflHeight)
        {
            var cameraRotation = Matrix.CreateRotationX(UpdownRot) *
                                 Matrix.CreateRotationY(LeftrightRot);
            var rotatedVector = Vector3.Transform(cameraOriginalTarget, cameraRotation);
            var target = CameraPosition + rotatedVector;

            var reflCamPosition = CameraPosition;
            reflCamPosition.Y = -CameraPosition.Y + reflHeight * 2;

            var reflTargetPos = target;
            reflTargetPos.Y = -target.Y + reflHeight * 2;

            // The up vector is the camera's rotated right axis crossed with the mirrored look
            // direction, so it stays perpendicular to the mirrored view.
            var tempVec = Vector3.Transform(new Vector3(1, 0, 0), cameraRotation);
            var reflUpVec = Vector3.Cross(tempVec, reflTargetPos - reflCamPosition);
            return Matrix.CreateLookAt(reflCamPosition, reflTargetPos, reflUpVec);
        }

        /// <summary>
        /// An optional first argument replaces CameraPosition as the eye for the main view only;
        /// further arguments are ignored.
        /// </summary>
        public void UpdateCamera(params Vector3[] tmpCameraPosition)
        {
            var position = CameraPosition;
            if (tmpCameraPosition.Length > 0)
                position = tmpCameraPosition[0];
            var cameraRotation = Matrix.CreateRotationX(UpdownRot) *
                                 Matrix.CreateRotationY(LeftrightRot);
            var rotatedVector = Vector3.Transform(cameraOriginalTarget, cameraRotation);
            var target = position + rotatedVector;
            var rotatedUpVector = Vector3.Transform(cameraOriginalUpVector, cameraRotation);
            LookAtVector = target;
            // On boss levels the view ignores the angles and always faces the boss level center on
            // the ground plane, with Z negated.
            if (Level == null || Level.LevelKind != LevelKind.Boss)
                ViewMatrix = Matrix.CreateLookAt(position, target, rotatedUpVector);
            else
                ViewMatrix = Matrix.CreateLookAt(position,
                    new Vector3(BossController.Instance.BossLevelCenter.X, 0,
                        -BossController.Instance.BossLevelCenter.Z), cameraOriginalUpVector);
            // Below these quality settings ReflectionViewMatrix is not rebuilt and keeps its last
            // value.
            if (Settings.WaterQuality >= 3 || Settings.ReflectionsQuality > 0)
            {
                var reflCamPosition = CameraPosition;
                reflCamPosition.Y = -CameraPosition.Y + WaterHeight * 2;

                var reflTargetPos = target;
                reflTargetPos.Y = -target.Y + WaterHeight * 2;

                var tempVec = Vector3.Transform(new Vector3(1, 0, 0), cameraRotation);
                var reflUpVec = Vector3.Cross(tempVec, reflTargetPos - reflCamPosition);
                ReflectionViewMatrix = Matrix.CreateLookAt(reflCamPosition, reflTargetPos, reflUpVec);
            }
            // The frustum is rebuilt on every call from the new view and the fixed projection.
            _boundingFrustum = new BoundingFrustum(ViewMatrix * ProjectionMatrix);
            FastBoundingFrustum = new FastBoundingFrustum(_boundingFrustum);
        }

        public void UpdateStartingPosition(Level level, Player.Player player)
        {
            if (level.StartingTile != null)
            {
                // Starts 2 units behind the starting tile on X and 2 above the player, with tile Z
                // negated into world Z.
                CameraPosition = new Vector3(level.StartingTile.X - 2, player.Position.Y + 2f,
                    -level.StartingTile.Z - 0.2f);
                LeftrightRot = -1.574f;
                UpdownRot = -0.134f;
            }
            UpdateCamera();
        }

        public void UpdateCameraPosition(Player.Player player, Level level)
        {
            // Height is 2 above the player minus the jump offset. With Y 1, JumpPosition 0.5 gives
            // 2.5. JumpPosition 2.5 gives 0.5, which is below Y, so it resets to 3.
            var playerZPos = player.Position.Y + 2f - player.JumpPosition;
            if (playerZPos < player.Position.Y || !player.IsJumping)
                playerZPos = player.Position.Y + 2f;
            if (player.TileStandingOn != null)
            {
                // On the same tile as before, the camera stays at least 1 above the average height
                // of the cached tile at X+1. On entering a new tile, that tile is only looked up
                // and cached, with no clamp on that frame.
                if (_lastTileStandingOnIndex == player.TileStandingOn.Index)
                {
                    var next = _lastNext;
                    if (next != null && playerZPos < next.AverageY + 1)
                        playerZPos = next.AverageY + 1;
                }
                else
                {
                    _lastNext = level.FindTile(player.TileStandingOn.X + 1, player.TileStandingOn.Z, player);
                    _lastTileStandingOnIndex = player.TileStandingOn.Index;
                }
            }
            var cameraPosition = new Vector3(player.Position.X - 3, playerZPos,
                player.Position.Z - 0.2f);
            // Jumping on an elevator tile drops the jump offset and uses the plain 2-unit height.
            if (player.IsJumping && player.TileStandingOn != null && player.TileStandingOn.IsElevator)
            {
                GameConsole.Instance.WriteLine("Camera position fixup jumping on elevator p.jumpPos=" +
                                               player.JumpPosition + " IsJumping=" + player.IsJumping);
                cameraPosition = new Vector3(cameraPosition.X, player.Position.Y + 2f, cameraPosition.Z);
            }
            if (player.TileStandingOn != null)
                cameraPosition = FixCameraUnderground(cameraPosition, level, player);
            // Pitch is forced on every update, so manual pitch changes do not last during play.
            UpdownRot = -0.25f;

            // The search toward the player runs once per request, because the flag is cleared
            // right after.
            if (PersistedBetweenLevels.IsFixupCameraActive)
            {
                var stopWatch = new Stopwatch();
                stopWatch.Start();
                int bestPosition;
                var fixupedPosition = FixCameraPosition(cameraPosition, player, level, out bestPosition);
                stopWatch.Stop();
                if (!PersistedBetweenLevels.LastTimeCameraRight)
                    GameConsole.Instance.WriteLine("Camera position fixup took " + stopWatch.ElapsedMilliseconds + "ms, " +
                                               stopWatch.ElapsedTicks + "ticks, bestPosition= #" + bestPosition);
                if (fixupedPosition != cameraPosition)
                    cameraPosition = fixupedPosition;
                PersistedBetweenLevels.IsFixupCameraActive = false;
            }
            if (Settings.IsSoundEnabled)
            {
                player.AudioManager.Listener.Position = cameraPosition;
                player.AudioManager.Listener.Up = Vector3.Up;
                // Velocity is the step from the current applied position to the new one, so it is
                // zero when the camera does not move.
                player.AudioManager.Listener.Velocity = cameraPosition - CameraPosition;
                if (player.AudioManager.Listener.Velocity == Vector3.Zero)
                    player.AudioManager.Listener.Forward = Vector3.Forward;
            }
            if (Settings.UseSmoothCamera)
                CameraPositionDesired = cameraPosition;
            else
            {
                CameraPosition = cameraPosition;
                UpdateCamera();
            }
        }

        /// <summary>
        /// Collects the tiles in the player's Z row with X in (tile.X-3, tile.X] and finds their
        /// highest vertex. Raises the camera to 1 above it, capped at the player's Y+2.5, and never
        /// lowers it.
        /// </summary>
        private Vector3 FixCameraUnderground(Vector3 cameraPosition, Level level, Player.Player player)
        {
            var tile = player.TileStandingOn;
            var tilesToCheck = new List<LevelTile>();

            // Near the level start the scan begins at the first tile and stops at the first tile
            // past tile.X, which relies on Tiles being ordered by X.
            if (tile.X <= 5)
            {
                foreach (var levelTile in level.Tiles)
                {
                    if (levelTile.X > tile.X)
                        break;
                    if (levelTile.Z != tile.Z) continue;
                    if (levelTile.X > tile.X || levelTile.X <= tile.X - 3) continue;
                    tilesToCheck.Add(levelTile);
                }
            }
            else
            {
                // Skips straight to column tile.X-4, taking LevelSize.Y tiles per X column.
                // Example: tile.X 10 and LevelSize.Y 8 start at index 48.
                for (var j = level.LevelSize.Y * (tile.X - 4); j < level.TilesCount; j++)
                {
                    var levelTile = level.Tiles[j];
                    if (levelTile.Z == tile.Z)
                    {
                        if (levelTile.X <= tile.X && levelTile.X > tile.X - 3)
                            tilesToCheck.Add(levelTile);
                    }
                    else if (levelTile.X > tile.X)
                        break;
                }
            }

            // With no usable tiles this stays at MinValue, so the test below fails and the
            // position is unchanged.
            var maxYPosition = Single.MinValue;
            foreach (var prevTile2 in tilesToCheck)
            {
                if (prevTile2.IsSampleTexture)
                    continue;
                foreach (var vertice in prevTile2.VerticesArray)
                {
                    var pos = vertice;
                    if (pos.Position.Y > maxYPosition)
                        maxYPosition = pos.Position.Y;
                }
            }
            if (maxYPosition + 1f > cameraPosition.Y)
            {
                var topCamPosition = maxYPosition + 1f;

                // Example: highest vertex 3, player Y 1 and camera Y 3 give 4, capped to 3.5,
                // which is above 3, so 3.5 is returned.
                if (topCamPosition > player.Position.Y + 2.5f)
                    topCamPosition = player.Position.Y + 2.5f;

                if (topCamPosition < cameraPosition.Y)
                    topCamPosition = cameraPosition.Y;

                return new Vector3(cameraPosition.X, topCamPosition, cameraPosition.Z);
            }
            return cameraPosition;
        }

        /// <summary>
        /// Tests 11 points from the start toward the player in steps of 1/11 of the horizontal
        /// distance. Returns the start of the last unbroken run of valid points that reaches the
        /// final point. Returns the start point when all points are valid, none are, or the final
        /// point is invalid.
        /// </summary>
        private Vector3 FixCameraPosition(Vector3 cameraPosition, Player.Player player, Level level, out int bestPoint)
        {
            bestPoint = 0;
            var startingCameraPosition = cameraPosition;
            int lastRight = -1;
            int lastWrong = -1;
            int rightStart = -1;
            if (IsCameraPositionValid(cameraPosition, level, player))
                lastRight = 0;
            else
                lastWrong = 0;
            var direction = player.Position - cameraPosition;
            direction.Y = 0;
            // Step 10 is 10/11 of the distance, so the search never reaches the player's own X and
            // Z.
            var frag = direction / 11;
            for (int i = 0; i < 10; i++)
            {
                cameraPosition = cameraPosition + frag;
                if (IsCameraPositionValid(cameraPosition, level, player))
                {
                    lastRight = i + 1;
                    if (rightStart == -1)
                        rightStart = i + 1;
                }
                else
                {
                    lastWrong = i + 1;
                    // Always true here, so any invalid point discards the run found so far;
                    // rightStart ends as the first index of the trailing valid run.
                    if (lastWrong > rightStart)
                        rightStart = -1;
                }
            }
            // Example: if points 0 to 3 fail and 4 to 10 pass, rightStart is 4 and the camera
            // moves 4/11 of the way toward the player.
            if (lastWrong == -1)
            {
                // When this is true, the caller skips the timing log.
                PersistedBetweenLevels.LastTimeCameraRight = true;
                return startingCameraPosition;
            }
            PersistedBetweenLevels.LastTimeCameraRight = false;

            if (lastWrong > -1 && lastRight == -1)
            {
                LibraryErrorMessages.PrintError(LibraryErrorMessages.ErrorMessages.WrongCameraPosition);
                return startingCameraPosition;
            }
            if (lastWrong > -1 && rightStart > -1)
            {
                bestPoint = rightStart;
                return startingCameraPosition + rightStart * frag;
            }
            return startingCameraPosition;
        }

        /// <summary>
        /// A position is valid when a downward ray from it hits one of the two triangles of the
        /// tile beneath it, that is, when the camera is above the tile's surface. A missing tile
        /// counts as invalid, and a sample-texture tile always counts as valid.
        /// </summary>
        private bool IsCameraPositionValid(Vector3 cameraPosition, Level level, Player.Player player)
        {
            var tempFloorXCamera = (float)Math.Floor((double)cameraPosition.X);
            // World Z maps to tile Z by negation: camera Z -4.5 rounds up to -4 and gives tile Z
            // 4.
            var tempFloorZCamera = -(float)Math.Ceiling((double)cameraPosition.Z);
            var cameraTile = level.FindTile((int)tempFloorXCamera, (int)tempFloorZCamera, player);
            var rayOrigin = new Vector3(cameraPosition.X, cameraPosition.Y, cameraPosition.Z);
            Vector3 rayDirection = Vector3.Down;
            var intersected = false;
            if (cameraTile != null)
            {
                if (cameraTile.IsSampleTexture)
                    return true;
                // The tile quad is split into triangles (0,1,2) and (1,3,2); a hit on either one
                // is enough.
                var intersectionPoint = LibraryOthers.GetRayTriangleIntersectionPoint(rayOrigin, rayDirection, cameraTile.VerticesArray[0].Position, cameraTile.VerticesArray[1].Position, cameraTile.VerticesArray[2].Position);
                if (intersectionPoint != null)
                    intersected = true;
                intersectionPoint = LibraryOthers.GetRayTriangleIntersectionPoint(rayOrigin, rayDirection, cameraTile.VerticesArray[1].Position, cameraTile.VerticesArray[3].Position, cameraTile.VerticesArray[2].Position);
                if (intersectionPoint != null)
                    intersected = true;
            }
            return intersected;
        }
        #endregion
    }
}
