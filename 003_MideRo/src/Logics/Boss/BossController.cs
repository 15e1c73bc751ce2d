/*
 * Runs two boss fights as per-frame state machines chosen by level id, with the current step kept
 * in _level.Boss.CurrentState. On level 10 the boss descends, a fist orbits the arena while four
 * floor tiles flame, and then a fire floor sweeps across the arena; the level ends when the
 * first-stage timer runs out. On level 11 the cycle runs falling fists, three orbiting fireballs
 * thrown at the player, three expanding laser rings, a giant stone circling the arena and then
 * summoners healing the boss; the level ends when health drops below zero. Player hits are
 * registered by ProcessPlayerAttack and applied 500 ms later inside Update. Init must run before
 * Update because it stores the level and audio manager, and Player must be assigned from outside;
 * most steps use nullable DateTime deadlines that are set on a state's first frame and cleared by
 * RestartProcess or Cleanup.
 */
using MideRo.Audio.AudioLevel;
using MideRo.Audio;
using MideRo.Graphics;
using MideRo.Graphics._2d.BossTeleport;
using MideRo.Phone;
using MideRo.World;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;
using System;
using System.Collections.Generic;
using System.Linq;

namespace MideRo.Logics.Boss
{
    /// <summary>
    /// Single shared instance that holds every piece of boss-fight state for both boss levels; the
    /// level and audio manager come from Init, and the player reference is assigned through the
    /// public Player field.
    /// </summary>
    internal class BossController
    {
        /// <summary>
        /// Angle in radians added to FistMovementAround per unit of the frame delta in ProcessFist;
        /// with a delta of 1 the fist turns 0.47 rad, so a full circle takes about 2π/0.47 ≈ 13.4
        /// units.
        /// </summary>
        private const float _fistSpeed = 0.47f;
        //czas przez ktory kula krazy wokol areny (zapis w milisekundach)
        private const Int32 _fistTime = 30000;
        //czas w milisekundach przez ktory plomienie utrzymuja sie na podlodze
        private const Int32 _flamingFloorTime = 25000;
        //czas trwania pierwszej tury bossa
        private const Int32 _firstStageTime = 117000;

        /// <summary>
        /// Level-10 arena centre; the boss flies to (X, 2.7, Z) above it, the fist orbits it at
        /// _radius 7, and flaming tile positions are computed around it.
        /// </summary>
        private Vector3 _center = new Vector3(20, 0, -15);
        /// <summary>
        /// Init puts the level-10 boss here, 2 units below the floor, and state 0 then raises it to
        /// Y 2.7 above _center.
        /// </summary>
        private Vector3 _bossStartingPosition = new Vector3(20, -2, -15);
        // koniec czasu trwania pierwszej tury
        private DateTime _firstStageEndTime = default(DateTime);
        // czas po jakim zniknie kula
        private Nullable<DateTime> _fistTimeEnd = default(Nullable<DateTime>);
        // czas po jakim kula jest gotowa
        private Nullable<DateTime> _readyFistTime = default(Nullable<DateTime>);
        // poczatkowa pozycja kuli
        private Vector3 _fistSpawnPosition = default(Vector3);
        // docelowa skala kuli
        private float _fistNormalScale = default(float);
        // pozycje kulek ogniem 
        private List<Vector3> _fireModelsPositions = default(List<Vector3>);
        // czas po ktorym skonczy sie tura plonacej podlogi
        private Nullable<DateTime> _endFlamingFloor = default(Nullable<DateTime>);

        /// <summary>
        /// Distance along X that each fire-floor model moves per unit of the frame delta in
        /// ProcessFireFloorUpwards and ProcessFireFloorDownwards.
        /// </summary>
        private const float FlamingFloorSpeed = 3f;

        /// <summary>
        /// One entry per moving doodad, holding its EditorId and its start position minus its
        /// target, recorded on the first MoveDoodadToPosition call and removed on arrival; each
        /// step is scaled from this stored offset.
        /// </summary>
        private List<Tuple<Int32, Vector3>> _doodadsPositionDifference = null;
        /// <summary>
        /// Created for level 10 in Init and cleared in Cleanup.
        /// </summary>
        private List<Tuple<Int32, Vector3>> _doodadsRotationDifference = null;

        /// <summary>
        /// Set to true by MoveDoodadToPosition and SpawnFist whenever they move a doodad; nothing
        /// in this class sets it back to false.
        /// </summary>
        public bool ForceUpdateTilesDoodads;

        /// <summary>
        /// Copy of Update's frame delta, so MoveDoodadToPosition can scale its step without taking
        /// the delta as a parameter.
        /// </summary>
        private float _timeDifference;

        /// <summary>
        /// Once true, level-10 state 0 skips the descent and goes straight to spawning a fist; only
        /// Cleanup clears it, so after RestartProcess the boss does not descend again.
        /// </summary>
        private bool _bossArrivedAtPlace = false;

        /// <summary>
        /// Kill volume of the fire-floor sweep, tested in ProcessFireFloorPlayerDeath;
        /// UpdateFlamingFloorBbox rebuilds it every sweep frame from the leading model's X,
        /// replacing the box set in Init.
        /// </summary>
        private BoundingBox _flamingFloorBbox = default(BoundingBox);
        // wysokosc tury ogniem
        private const float FlamingFloorHeight = 0.2f;
        // dluzosc tury ogniem
        private const float FlamingFloorWidth = 0.15f;
        // minimalna wspolrzedna Z plonacej podlogi
        private const float FlamingFloorMinZ = -22f;
        // maksymalna wspolrzedna Z plonacej podlogi
        private const float FlamingFloorMaxZ = -6f;
        // czas, do ktorego kula ognia podaza za graczem
        private DateTime _flameFollowPlayerForTime;
        // wspolrzedne do ktorych beda dazyc plomienie wokol bosa
        private Vector3 _flameFollowPlayerTargetPosition;

        /// <summary>
        /// Set by Init to (20, 0, 15) on level 10 and to (90, 0, 16) otherwise, and only exposed
        /// through BossLevelCenter.
        /// </summary>
        private Vector3 _bossLevelCenter = Vector3.Zero;

        public Vector3 BossLevelCenter
        {
            get
            {
                return _bossLevelCenter;
            }
        }

        public const float SecondBossBattleMaxRadius = 7.15f;

        public const float SecondBossBattleMinRadius = 2.32f;

        /// <summary>
        /// Each direct boss hit removes 1 and each summoner kill round removes 0.5; the level-11
        /// end check needs health strictly below 0, so six direct hits leave exactly 0 and do not
        /// end the fight yet.
        /// </summary>
        public const float BossMaxHealth = 6f;

        /// <summary>
        /// Reset to the maximum only by Init on levels other than 10; summoner healing in state 21
        /// raises it again.
        /// </summary>
        public float BossCurrentHealth = BossMaxHealth;

        /// <summary>
        /// Optional; every call in this class checks it for null and passes Respawn the position
        /// the boss is leaving or arriving at.
        /// </summary>
        public BossTeleportSystem BossTeleportSystem { get; internal set; }

        /// <summary>
        /// During level-11 states 8 to 10 it holds a new one-element list with the current
        /// attacking fireball's position, rebuilt every frame; it is null once state 11 starts and
        /// after RestartProcess.
        /// </summary>
        private List<Vector3> _fireBallsToLight = null;

        public List<Vector3> FireBallsToLight
        {
            get
            {
                return _fireBallsToLight;
            }
        }

        /// <summary>
        /// Holds the active laser ring's position during states 11 to 16; state 17, RestartProcess
        /// and Cleanup set it to null.
        /// </summary>
        private List<Vector3> _lasersToLight = null;

        public List<Vector3> LasersToLight
        {
            get
            {
                return _lasersToLight;
            }
        }

        /// <summary>
        /// Rebuilt at the start of every level-11 Update around the stone model: half-width 3/12.5
        /// = 0.24 on X, half-depth 3/18.75 = 0.16 on Z, height 3/2 = 1.5 from the stone's Y; state
        /// 18 kills the player on contact, and DrawBossBoundingBox draws it.
        /// </summary>
        private BoundingBox _bossBbox;

        /// <summary>
        /// Refilled with 36 vertices on every DrawBossBoundingBox call.
        /// </summary>
        private VertexPositionColor[] _bboxNonIndexedCube;

        /// <summary>
        /// Created lazily on the first draw and then reused.
        /// </summary>
        private BasicEffect _bboxEffect;

        /// <summary>
        /// A new vertex buffer is created on every draw; Cleanup drops the reference.
        /// </summary>
        private VertexBuffer _bboxBuffer;

        /// <summary>
        /// Stala prędkość poruszania się głowic.
        /// </summary>
        private const float FistDropSpeed = 1f;

        /// <summary>
        /// Dla jakiej wysokości Y głowica spada.
        /// </summary>
        private const float FistDropTreshold = 0f;

        /// <summary>
        /// Miliskeundy czekania przed uderzenie głowicą.
        /// </summary>
        private const Int32 FistSpawnWaitMiliseconds = 3000;

        /// <summary>
        /// Czas spawnu głowicy.
        /// </summary>
        private Nullable<DateTime> _spawnFistsTime = null;

        /// <summary>
        /// Pozycje spawnu głowic.
        /// </summary>
        private IEnumerable<Vector3> _fistPositions = new List<Vector3>()
        {
            new Vector3(94, 3, -12),
            new Vector3(87, 4, -12),
            new Vector3(87, 5, -20),
            new Vector3(94, 6, -20)
        };

        /// <summary>
        /// Candidate boss positions for the fist-drop state; MoveBossToFurthestPosition picks the
        /// one farthest from the player. They are not keys of _bossPositionRotationMapping, so they
        /// must not be used with rotation mapping.
        /// </summary>
        private IEnumerable<Vector3> _bossFistDropPositions = new List<Vector3>()
        {
            new Vector3(87.5f, 0, -15.6f),
            new Vector3(93.1f, 0, -16.5f),
            new Vector3(90.8f, 0, -19.6f),
            new Vector3(90.5f, 0, -12.6f)
        };

        /// <summary>
        /// Centre of both the orbiting fireballs (radius FlameRotationRadius 1) and the circling
        /// stone (radius _giantBossRadius 6); the boss is placed here in states 3 and 19.
        /// </summary>
        private Vector3 _bossFlamesCastingPosition = new Vector3(90.8f, 2.2f, -15.9f);

        /// <summary>
        /// Czas oczekiwania przed uderzeniem ognistą kulą.
        /// </summary>
        private const Int32 FlameCastWait = 1000;

        /// <summary>
        /// Obrót pierwszej kuli ognia.
        /// </summary>
        private float _firstFlameRotation = default(float);

        /// <summary>
        /// Obrót drugiej kuli ognia.
        /// </summary>
        private float _secondFlameRotation = default(float);

        /// <summary>
        /// Obrót trzeciej kuli ognia.
        /// </summary>
        private float _thirdFlameRotation = default(float);

        /// <summary>
        /// Szybkość obrotu ognistych kul.
        /// </summary>
        private const float FlameRotationSpeed = 100f;

        /// <summary>
        /// Promień koła, na którym kule narewszacie się znajdą.
        /// </summary>
        private const float FlameRotationRadius = 1f;

        /// <summary>
        /// Delay in states 4 and 5 before the next fireball joins the orbit.
        /// </summary>
        private const Int32 FlamePreparingWaitMiliseconds = 1200;

        /// <summary>
        /// Like the other _waitFor fields, this is set on the first frame of its state (state 3
        /// here) and only compared on later frames, so every wait lasts at least one extra frame;
        /// RestartProcess and Cleanup null it so the next cycle waits again.
        /// </summary>
        private Nullable<DateTime> _waitForFirstFlame = null;

        /// <summary>
        /// Deadline for state 4, after which the second fireball starts orbiting.
        /// </summary>
        private Nullable<DateTime> _waitForSecondFlame = null;

        /// <summary>
        /// Deadline for state 5, after which the third fireball starts orbiting.
        /// </summary>
        private Nullable<DateTime> _waitForThirdFlame = null;

        /// <summary>
        /// Deadline for state 6, the 2000 ms spent with all three fireballs orbiting.
        /// </summary>
        private Nullable<DateTime> _waitForThreeFlamesAttack = null;

        /// <summary>
        /// Deadline for the 500 ms windup in state 7 before the first fireball is thrown.
        /// </summary>
        private Nullable<DateTime> _waitForFirstFlameAttack = null;

        /// <summary>
        /// Czas oczekiwania przed rozpoczęciem ataku z ognistą kulą.
        /// </summary>
        private const Int32 FlameRotatingAttackWait = 2000;

        /// <summary>
        /// Pozycje, na których może pojawić się boss.
        /// </summary>
        private IEnumerable<Vector3> _bossLaserAttackPositions = new List<Vector3>()
        {
            new Vector3(85.7f, 0, -15.8f),
            new Vector3(95.6f, 0, -15.8f),
            new Vector3(90.6f, 0, -10.8f),
            new Vector3(90.6f, 0, -21.6f)
        };

        /// <summary>
        /// Rotacja bossa, zależna od pozycji.
        /// </summary>
        private Dictionary<Vector3, float> _bossPositionRotationMapping = new Dictionary<Vector3, float>()
        {
            { new Vector3(95.6f, 0, -15.8f), 0},
            { new Vector3(90.6f, 0, -10.8f), 90},
            { new Vector3(85.7f, 0, -15.8f), 180},
            { new Vector3(90.6f, 0, -21.6f), 270}
        };

        /// <summary>
        /// Szybkość przyciągania ognistych kul.
        /// </summary>
        private const float AttackSpeedFire = 0.92f;

        /// <summary>
        /// Szybkosć zmiejszania skali ognistej kuli.
        /// </summary>
        private const float AttackScaleFireSpeed = 0.1f;

        /// <summary>
        /// Skala, przy której kula ognia zanika.
        /// </summary>
        private const float AttackFireScaleBoundary = 0.4f;

        /// <summary>
        /// Szybkość lasera.
        /// </summary>
        private const float LaserExpandingSpeed = 4;

        /// <summary>
        /// Przezroczystość, którą imituje laser.
        /// </summary>
        private const float LaserModelTransparency = 0.4f;

        /// <summary>
        /// Szybkość, z którą laser zbliżą się na pozycję bossa.
        /// </summary>
        private const float LaserModelPreparationSpeed = 0.7f;

        /// <summary>
        /// Maksymalna skala lasera.
        /// </summary>
        private const float LaserExpandingMaxScale = 6f;

        /// <summary>
        /// Angle in degrees of the stone around _bossFlamesCastingPosition. State 16 sets it from
        /// _bossPositionRotationMapping, so the stone starts on the boss's side: 0 gives X 90.8+6 =
        /// 96.8 next to the boss at 95.6. State 18 then advances it, and RestartProcess does not
        /// reset it.
        /// </summary>
        private float _giantBossRotation = 0f;

        /// <summary>
        /// Set once when the stone reaches full scale in state 17; state 18 ends
        /// GiantBossTimeMiliseconds (12 s) later.
        /// </summary>
        private Nullable<DateTime> _giantBossDisapperanceTime = null;

        /// <summary>
        /// Szybkość, z którą będzie kręcił się kamień po mapie.
        /// </summary>
        private const float _giantBossSpeed = 50;

        /// <summary>
        /// Skala, o jaką zostanie powiększony kamień.
        /// </summary>
        private const float _giantBossScale = 3;

        /// <summary>
        /// Promień, o jaki oddzielony jest kamień od bossa.
        /// </summary>
        private const float _giantBossRadius = 6f;

        /// <summary>
        /// Czas, na jaki kamień się pojawi.
        /// </summary>
        private const Int32 GiantBossTimeMiliseconds = 12000;

        /// <summary>
        /// Pending-hit deadline, 500 ms after the first registered hit; while it has a value,
        /// further hits only set more flags and do not push the deadline back.
        /// </summary>
        private Nullable<DateTime> _playerAttackDelay = null;

        /// <summary>
        /// Heal cap for state 21: health + 1, capped at BossMaxHealth; for example 3.5 gives 4.5
        /// and 5.5 gives 6.5, clamped to 6.
        /// </summary>
        private Nullable<float> _maxBossHealing = default(Nullable<float>);

        /// <summary>
        /// Set by ProcessPlayerAttack when the player is within 2.5 units of the boss, and cleared
        /// by ProcessPlayerDelayedAttack whether or not the hit counted.
        /// </summary>
        private bool _attackOnBoss = false;

        /// <summary>
        /// Hit flags for each summoner, set only while that summoner is alive and within 2.5 units,
        /// and cleared when the delayed hit kills it or by RestartProcess.
        /// </summary>
        private bool _attackOnFirstSummoner = false;

        private bool _attackOnSecondSummoner = false;

        private bool _attackOnThirdSummoner = false;

        /// <summary>
        /// Alive flags for the three summoners; they gate hit detection, heal speed and ray sounds,
        /// and RestartProcess sets them back to true every level-11 cycle.
        /// </summary>
        private bool _isFirstSummonerAlive = true;

        private bool _isSecondSummonerAlive = true;

        private bool _isThirdSummonerAlive = true;

        /// <summary>
        /// Boss position after the fist-drop teleport; the zero default marks the first cycle, when
        /// no teleport effect is respawned, and state 3 plays the effect back at this spot.
        /// </summary>
        private Vector3 _previousBossPosition = default(Vector3);

        /// <summary>
        /// Stored by Init and used for every 3D sound the fight plays.
        /// </summary>
        private AudioManager _audioManager;

        /// <summary>
        /// Created at the boss's position the first time state 11 runs and never replaced, so later
        /// laser cycles play the ring sound at that first position.
        /// </summary>
        private FakeAudioEmitter _bossCircleLaserEmitterPosition;

        /// <summary>
        /// The three summoner emitters are recreated at each summoner's position when state 20
        /// finishes, and state 21 loops the ray sound on them.
        /// </summary>
        private FakeAudioEmitter _firstSummonerEmitterPosition;

        private FakeAudioEmitter _secondSummonerEmitterPosition;

        private FakeAudioEmitter _thirdSummonerEmitterPosition;

        /// <summary>
        /// Eager singleton created with the type; Init reconfigures it for each boss level instead
        /// of creating a new one.
        /// </summary>
        private static readonly BossController _instance = new BossController();

        public static BossController Instance
        {
            get
            {
                return _instance;
            }
        }

        /// <summary>
        /// Current fist angle in radians; X uses its sine and Z its cosine around _center.
        /// </summary>
        private double _fistMovementAround = 0;

        public double FistMovementAround
        {
            get
            {
                return this._fistMovementAround;
            }
            // The remainder keeps the sign of its operand, so the negative angles Atan2 can return
            // in SpawnFist stay negative; stored values lie in (-2π, 2π).
            private set
            {
                this._fistMovementAround = value % (2 * Math.PI);
            }
        }

        private Level _level = null;

        /// <summary>
        /// Assigned from outside; Update, the attack methods and most state helpers dereference it
        /// without a null check.
        /// </summary>
        public Player.Player Player = null;

        // promien okregu, po ktorym krazy kula
        private const float _radius = 7;

        /// <summary>
        /// Built once in level-10 state 1 while null; RestartProcess keeps it, so later cycles
        /// reuse the same four tiles, and only Cleanup clears it.
        /// </summary>
        private List<BossFlamingTile> _flamingTiles = null;

        /// <summary>
        /// Created in Init for level 10 only and handed to every flaming tile.
        /// </summary>
        private Random _random = null;

        /// <summary>
        /// Cleanup runs first, so deadlines, light lists and cached models from an earlier fight
        /// never leak into this level; the remaining setup depends on the level id.
        /// </summary>
        public void Init(Level level, AudioManager audioManager)
        {
            this.Cleanup();

            _level = level;
            _audioManager = audioManager;

            // Level 10 hides both fire-floor groups, puts the boss at its starting position and
            // starts the 117 s stage timer; any other level gets its centre and full health.
            if (level.Metadata.LevelId == 10)
            {
                _bossLevelCenter = new Vector3(20, 0, 15f);

                _doodadsPositionDifference = new List<Tuple<Int32, Vector3>>();
                _doodadsRotationDifference = new List<Tuple<Int32, Vector3>>();

                _level.Boss.SetInactiveFireFloorModels(BossFirstLevelStates.FireFloorDownwards);
                _level.Boss.SetInactiveFireFloorModels(BossFirstLevelStates.FireFloorUpwards);
                _level.Doodads[_level.Boss.BossModelStandardId].Position = _bossStartingPosition;

                _random = new Random();
                // Placeholder box only; UpdateFlamingFloorBbox overwrites it on every fire-floor
                // frame.
                _flamingFloorBbox = new BoundingBox(new Vector3(0, 0, -6), new Vector3(FlamingFloorWidth, FlamingFloorHeight, FlamingFloorMinZ));

                // Once this moment passes, Update requests the level end on every frame.
                _firstStageEndTime = DateTime.Now.AddMilliseconds(_firstStageTime);
            }
            else
            {
                _bossLevelCenter = new Vector3(90, 0, 16f);
                BossCurrentHealth = BossMaxHealth;
            }
        }

        /// <summary>
        /// Resets deadlines, light lists and cached objects. Health, summoner flags, rotation
        /// angles and FistMovementAround are left alone; Init restores health for levels other than
        /// 10, and RestartProcess restores the summoner flags.
        /// </summary>
        private void Cleanup()
        {
            _lasersToLight = null;
            _fireBallsToLight = null;
            _doodadsPositionDifference = null;
            _doodadsRotationDifference = null;
            _level = null;
            _bboxBuffer = null;
            _fistTimeEnd = default(Nullable<DateTime>);
            _readyFistTime = default(Nullable<DateTime>);
            _endFlamingFloor = default(Nullable<DateTime>);
            _bossArrivedAtPlace = false;
            _flamingTiles = null;
            _spawnFistsTime = null;
            _giantBossDisapperanceTime = null;
            _playerAttackDelay = null;
            _waitForFirstFlame = null;
            _waitForSecondFlame = null;
            _waitForThirdFlame = null;
            _waitForFirstFlameAttack = null;
            _waitForThreeFlamesAttack = null;
        }

        /// <summary>
        /// Metoda rysująca bounding box bossa.
        /// </summary>
        /// <param name="device">Urządzenie, za pomocą którego rysowany jest bounding box.</param>
        /// <param name="cam">Kamera, z której widoku rysowany jest bounding box.</param>
        public void DrawBossBoundingBox(GraphicsDevice device, Camera cam)
        {
            // The effect is created once and reused; only vertex colours are used, with lighting
            // off.
            if (_bboxEffect == null)
            {
                _bboxEffect = new BasicEffect(device);
                _bboxEffect.VertexColorEnabled = true;
                _bboxEffect.LightingEnabled = false;
            }
            // 36 vertices are 6 faces × 2 triangles × 3 vertices, drawn without an index buffer;
            // v0 to v3 lie on the max.Z face and v4 to v7 on the min.Z face.
            _bboxNonIndexedCube = new VertexPositionColor[36];
            Vector3 min = _bossBbox.Min;
            Vector3 max = _bossBbox.Max;
            Vector3 v0 = new Vector3(min.X, max.Y, max.Z);
            Vector3 v1 = new Vector3(max.X, max.Y, max.Z);
            Vector3 v2 = new Vector3(min.X, min.Y, max.Z);
            Vector3 v3 = new Vector3(max.X, min.Y, max.Z);

            Vector3 v4 = new Vector3(min.X, max.Y, min.Z);
            Vector3 v5 = new Vector3(max.X, max.Y, min.Z);
            Vector3 v6 = new Vector3(min.X, min.Y, min.Z);
            Vector3 v7 = new Vector3(max.X, min.Y, min.Z);
            Color color = Color.Red;

            // Each block of six vertices is one face as two triangles: min.Z, max.Z, top, bottom,
            // min.X and max.X in turn.
            _bboxNonIndexedCube[0] = new VertexPositionColor(v4, color);
            _bboxNonIndexedCube[1] = new VertexPositionColor(v6, color);
            _bboxNonIndexedCube[2] = new VertexPositionColor(v5, color);
            _bboxNonIndexedCube[3] = new VertexPositionColor(v6, color);
            _bboxNonIndexedCube[4] = new VertexPositionColor(v7, color);
            _bboxNonIndexedCube[5] = new VertexPositionColor(v5, color);

            _bboxNonIndexedCube[6] = new VertexPositionColor(v0, color);
            _bboxNonIndexedCube[7] = new VertexPositionColor(v1, color);
            _bboxNonIndexedCube[8] = new VertexPositionColor(v2, color);
            _bboxNonIndexedCube[9] = new VertexPositionColor(v2, color);
            _bboxNonIndexedCube[10] = new VertexPositionColor(v1, color);
            _bboxNonIndexedCube[11] = new VertexPositionColor(v3, color);

            _bboxNonIndexedCube[12] = new VertexPositionColor(v4, color);
            _bboxNonIndexedCube[13] = new VertexPositionColor(v1, color);
            _bboxNonIndexedCube[14] = new VertexPositionColor(v0, color);
            _bboxNonIndexedCube[15] = new VertexPositionColor(v4, color);
            _bboxNonIndexedCube[16] = new VertexPositionColor(v5, color);
            _bboxNonIndexedCube[17] = new VertexPositionColor(v1, color);

            _bboxNonIndexedCube[18] = new VertexPositionColor(v6, color);
            _bboxNonIndexedCube[19] = new VertexPositionColor(v2, color);
            _bboxNonIndexedCube[20] = new VertexPositionColor(v3, color);
            _bboxNonIndexedCube[21] = new VertexPositionColor(v6, color);
            _bboxNonIndexedCube[22] = new VertexPositionColor(v3, color);
            _bboxNonIndexedCube[23] = new VertexPositionColor(v7, color);

            _bboxNonIndexedCube[24] = new VertexPositionColor(v4, color);
            _bboxNonIndexedCube[25] = new VertexPositionColor(v2, color);
            _bboxNonIndexedCube[26] = new VertexPositionColor(v6, color);
            _bboxNonIndexedCube[27] = new VertexPositionColor(v0, color);
            _bboxNonIndexedCube[28] = new VertexPositionColor(v2, color);
            _bboxNonIndexedCube[29] = new VertexPositionColor(v4, color);

            _bboxNonIndexedCube[30] = new VertexPositionColor(v5, color);
            _bboxNonIndexedCube[31] = new VertexPositionColor(v7, color);
            _bboxNonIndexedCube[32] = new VertexPositionColor(v3, color);
            _bboxNonIndexedCube[33] = new VertexPositionColor(v1, color);
            _bboxNonIndexedCube[34] = new VertexPositionColor(v5, color);
            _bboxNonIndexedCube[35] = new VertexPositionColor(v3, color);

            // The box moves every frame, so the buffer is rebuilt from the fresh vertices on every
            // call.
            _bboxBuffer = new VertexBuffer(device, VertexPositionColor.VertexDeclaration, _bboxNonIndexedCube.Length, BufferUsage.WriteOnly);
            _bboxBuffer.SetData(_bboxNonIndexedCube);
            device.SetVertexBuffer(_bboxBuffer);
            _bboxEffect.World = Matrix.Identity;
            _bboxEffect.View = cam.ViewMatrix;
            _bboxEffect.Projection = cam.ProjectionMatrix;
            foreach (var pass in _bboxEffect.CurrentTechnique.Passes)
            {
                pass.Apply();

                // 36 / 3 = 12 triangles per pass.
                device.DrawPrimitives(PrimitiveType.TriangleList, 0,
                    _bboxBuffer.VertexCount / 3);
            }
        }

        /// <summary>
        /// Sprawdza, czy bossowi mozna zadac ataki, a jezeli tak, to ustawia ten atak.
        /// </summary>
        internal void ProcessPlayerAttack()
        {
            // Hits are proximity-based: anything within 2.5 units of the player is flagged, so one
            // attack can flag the boss and several summoners at once.
            if (Vector3.Distance(Player.Position, _level.Boss.GetBossPosition()) < 2.5f)
            {
                _attackOnBoss = true;
            }

            // Dead summoners are skipped, so their models cannot be hit again after ResetModel
            // moves them back.
            if (_isFirstSummonerAlive)
            {
                Int32 summonerModelId = _level.Boss.GetSummonerModelIndex(1);

                if (Vector3.Distance(Player.Position, _level.Doodads[summonerModelId].Position) < 2.5f)
                {
                    _attackOnFirstSummoner = true;
                }
            }

            if (_isSecondSummonerAlive)
            {
                Int32 summonerModelId = _level.Boss.GetSummonerModelIndex(2);

                if (Vector3.Distance(Player.Position, _level.Doodads[summonerModelId].Position) < 2.5f)
                {
                    _attackOnSecondSummoner = true;
                }
            }

            if (_isThirdSummonerAlive)
            {
                Int32 summonerModelId = _level.Boss.GetSummonerModelIndex(3);

                if (Vector3.Distance(Player.Position, _level.Doodads[summonerModelId].Position) < 2.5f)
                {
                    _attackOnThirdSummoner = true;
                }
            }

            if (_attackOnBoss || _attackOnFirstSummoner || _attackOnSecondSummoner || _attackOnThirdSummoner)
            {
                //opoznienie zadania obrazen po ataku gracza
                if (!_playerAttackDelay.HasValue)
                {
                    _playerAttackDelay = DateTime.Now.AddMilliseconds(500);
                }
            }
        }

        /// <summary>
        /// Called only from the level-11 branch of Update, before the state machine, so a hit can
        /// switch the state on the same frame.
        /// </summary>
        private void ProcessPlayerDelayedAttack()
        {
            //zadanie obrazen po uplywie opoznienia
            if (_playerAttackDelay.HasValue && DateTime.Compare(_playerAttackDelay.Value, DateTime.Now) < 0)
            {
                if (_attackOnBoss)
                {
                    // A boss hit only counts during the fist drop (state 2) or the laser rings
                    // (states 11 to 16); in any other state the flag is simply cleared.
                    if (_level.Boss.CurrentState == 2)
                    {
                        // Sending every fist back to its original position lets
                        // ProcessSpawnedFists count zero falling fists, and the state moves on to
                        // state 3.
                        foreach (var index in _level.Boss.FistModels)
                        {
                            _level.Doodads[index].Position = _level.Doodads[index].OrgPosition;
                            _level.Doodads[index].UpdateWorldMatrix();
                        }

                        _level.Boss.CurrentState += 1;
                        BossCurrentHealth -= 1;
                        _audioManager.Play3DSound(SoundActionItem.MBossPain, new FakeAudioEmitter(Player.Position));
                    }
                    else if (_level.Boss.CurrentState >= 11 && _level.Boss.CurrentState <= 16)
                    {
                        // A hit during the rings puts them back and jumps to state 17, the stone
                        // phase. This skips the state-16 step that moves the boss onto the stone's
                        // orbit, so the stone starts from the boss's current position.
                        foreach (Int32 index in _level.Boss.LaserCircleModels)
                        {
                            _level.Doodads[index].Position = _level.Doodads[index].OrgPosition;
                            _level.Doodads[index].UpdateWorldMatrix();
                        }

                        _level.Boss.CurrentState = 17;
                        BossCurrentHealth -= 1;
                        _audioManager.Play3DSound(SoundActionItem.MBossPain, new FakeAudioEmitter(Player.Position));
                    }

                    _attackOnBoss = false;
                }

                // Only 0.5 is taken per delayed window however many summoners were hit; for
                // example two summoners hit together cost 0.5 in total, yet both die.
                if (_attackOnFirstSummoner || _attackOnSecondSummoner || _attackOnThirdSummoner)
                {
                    BossCurrentHealth -= 0.5f;
                    GameConsole.Instance.WriteLine("Boss hp=" + BossCurrentHealth);
                }

                if (_attackOnFirstSummoner)
                {
                    _isFirstSummonerAlive = false;
                    _audioManager.Play3DSound(SoundActionItem.MHealerDeath, new FakeAudioEmitter(Player.Position));

                    int index = _level.Boss.GetSummonerModelIndex(1);
                    // The dead summoner's model returns to its original position and rotation.
                    ResetModel(index);
                    _attackOnFirstSummoner = false;
                }

                if (_attackOnSecondSummoner)
                {
                    _isSecondSummonerAlive = false;
                    _audioManager.Play3DSound(SoundActionItem.MHealerDeath, new FakeAudioEmitter(Player.Position));

                    int index = _level.Boss.GetSummonerModelIndex(2);
                    ResetModel(index);
                    _attackOnSecondSummoner = false;
                }

                if (_attackOnThirdSummoner)
                {
                    _isThirdSummonerAlive = false;
                    _audioManager.Play3DSound(SoundActionItem.MHealerDeath, new FakeAudioEmitter(Player.Position));

                    int index = _level.Boss.GetSummonerModelIndex(3);
                    ResetModel(index);
                    _attackOnThirdSummoner = false;
                }

                // Clearing the deadline lets the next hit start a new 500 ms window.
                _playerAttackDelay = null;
            }
        }

        /// <summary>
        /// Convenience overload that splits the target vector into components.
        /// </summary>
        private Boolean MoveDoodadToPosition(Int32 id, Vector3 pos, float speed)
        {
            return MoveDoodadToPosition(id, pos.X, pos.Y, pos.Z, speed);
        }

        /// <summary>
        /// Moves the doodad one step toward the target and returns true once it is within 0.01. The
        /// doodad is found by EditorId, not by list index, and LINQ First throws if no doodad has
        /// that id.
        /// </summary>
        private Boolean MoveDoodadToPosition(Int32 id, float x, float y, float z, float speed)
        {
            Boolean returnStatement = false;
            ForceUpdateTilesDoodads = true;

            Vector3 newPos = new Vector3(x, y, z);

            Doodad doodad = _level.Doodads.First(d => d.EditorId == id);

            doodad.IsMovable = true;

            if (_doodadsPositionDifference == null)
            {
                _doodadsPositionDifference = new List<Tuple<Int32, Vector3>>();
            }

            // The offset is recorded only on the first call per id, so the step size stays tied to
            // the first target even if the caller later changes the target, as the fireballs do
            // while following the player.
            if (_doodadsPositionDifference.All(d => d.Item1 != id))
            {
                _doodadsPositionDifference.Add(new Tuple<Int32, Vector3>(id, doodad.Position - newPos));
            }

            // Step per axis = speed × delta × that axis's original offset. Every axis therefore
            // needs about the same number of frames, and an axis whose recorded offset was zero
            // gets no step at all. Example: an offset of (10, 0, -4) with speed 0.7 and delta 0.02
            // gives steps of (0.14, 0, 0.056).
            Vector3 amount = speed * _timeDifference * _doodadsPositionDifference.Find(d => d.Item1 == id).Item2;

            if (doodad.Position.X != x)
            {
                // Within two steps of the target the axis snaps to it, and the following
                // comparisons then see equality and add nothing, which prevents overshooting back
                // and forth.
                if (Math.Abs(doodad.Position.X - x) < 2 * Math.Abs(amount.X))
                {
                    doodad.Position.X = x;
                }

                if (doodad.Position.X < x)
                {
                    doodad.Position.X += Math.Abs(amount.X);
                }
                else if (doodad.Position.X > x)
                {
                    doodad.Position.X -= Math.Abs(amount.X);
                }
            }

            if (doodad.Position.Y != y)
            {
                if (Math.Abs(doodad.Position.Y - y) < 2 * Math.Abs(amount.Y))
                {
                    doodad.Position.Y = y;
                }

                if (doodad.Position.Y < y)
                {
                    doodad.Position.Y += Math.Abs(amount.Y);
                }
                else if (doodad.Position.Y > y)
                {
                    doodad.Position.Y -= Math.Abs(amount.Y);
                }
            }

            if (doodad.Position.Z != z)
            {
                if (Math.Abs(doodad.Position.Z - z) < 2 * Math.Abs(amount.Z))
                {
                    doodad.Position.Z = z;
                }

                if (doodad.Position.Z < z)
                {
                    doodad.Position.Z += Math.Abs(amount.Z);
                }
                else if (doodad.Position.Z > z)
                {
                    doodad.Position.Z -= Math.Abs(amount.Z);
                }
            }

            doodad.UpdateScaleWorldMatrix();

            // On arrival the stored offset is removed, so the next move of the same doodad records
            // a fresh offset from its new start.
            if (Vector3.Distance(doodad.Position, newPos) <= 0.01f)
            {
                returnStatement = true;
                _doodadsPositionDifference.RemoveAll(d => d.Item1 == id);
            }

            return returnStatement;
        }

        /// <summary>
        /// The frame delta is stored first because MoveDoodadToPosition, which several states call,
        /// reads it from the field.
        /// </summary>
        internal void Update(GameTime gameTime, float timeDifference)
        {
            _timeDifference = timeDifference;
            if (_level.Metadata.LevelId == 10)
            {
                // DateTime.Compare ≤ 0 means the 117 s stage time has passed; the request repeats
                // on every frame after that.
                if (DateTime.Compare(_firstStageEndTime, DateTime.Now) <= 0)
                {
                    Player.PostponedEndLevel = true;
                }
                // ProcessFist changes the fist's position without rebuilding its matrix, so the
                // fist's world matrix is refreshed here at the start of every level-10 frame.
                Int32 bossId = _level.Boss.FistModelId;
                _level.Doodads[bossId].UpdateWorldMatrix();

                //faza wejscia bossa na position
                if (_level.Boss.CurrentState == 0)
                {
                    // The EditorId is passed because MoveDoodadToPosition looks doodads up by
                    // EditorId rather than by list index.
                    Int32 bossModelId = _level.Doodads[_level.Boss.BossModelStandardId].EditorId;

                    // The short-circuit skips the movement once the boss has arrived; the descent
                    // runs at speed 0.13 toward (_center.X, 2.7, _center.Z).
                    if (_bossArrivedAtPlace || MoveDoodadToPosition(bossModelId, _center.X, 2.7f, _center.Z, 0.13f))
                    {
                        _bossArrivedAtPlace = true;
                        _level.Boss.CurrentState = 1;
                        // The 3 s ready deadline and the fist spawn start together; the spawn
                        // position is read after SpawnFist has mirrored the player's position.
                        _readyFistTime = DateTime.Now.AddSeconds(3);
                        SpawnFist();
                        _fistSpawnPosition = _level.Doodads[_level.Boss.FistModelId].Position;
                    }
                }
                //czekanie trzy sekundy przed powaznymi rzeczmi
                else if (_level.Boss.CurrentState == 1)
                {
                    Doodad doodad = _level.Doodads[_level.Boss.FistModelId];
                    // The fist grows from 0.1 by 0.75 per unit of delta back to its recorded
                    // scale; for a scale of 1 this takes (1 − 0.1)/0.75 = 1.2 units, so state 2
                    // can start before the 3 s deadline.
                    if (doodad.Scale < _fistNormalScale)
                    {
                        doodad.Scale += timeDifference * 0.75f;
                    }
                    else
                    {
                        doodad.Scale = _fistNormalScale;
                        _level.Boss.CurrentState = 2;
                    }

                    doodad.UpdateScaleWorldMatrix();

                    //przygotuj plonace kafelki
                    if (_flamingTiles == null)
                    {
                        List<Int32> flamingTilesIndexes = FindFlamingTiles();
                        PrepareFlamingTiles(flamingTilesIndexes);
                    }

                    if (_readyFistTime.HasValue && DateTime.Compare(_readyFistTime.Value, DateTime.Now) < 0)
                    {
                        _level.Boss.CurrentState = 2;
                    }
                }
                //krazenie kuli i plonace kafelki
                else if (_level.Boss.CurrentState == 2)
                {
                    ProcessFist(timeDifference);
                    ProcessFlamingTiles(timeDifference);

                    // The boss goes back to its standard pose once no tile is in the FlameCasting
                    // stage.
                    if (!_flamingTiles.Any(f => f.Stage == BossFlamingTileStage.FlameCasting))
                    {
                        _level.Boss.SetBossModelState(BossModelStates.Standard);
                    }
                }
                //wybor wariantu z ktorej strony tur beda pojawiac sie
                else if (_level.Boss.CurrentState == 3)
                {
                    // Averaging each group's model indices picks a middle model of that group; for
                    // indices 40, 41 and 42 it gives 41. The group whose middle model is farther
                    // from the player is then activated.
                    Int32 index_up = (Int32)_level.Boss.FirefloorUpwardModels.Average();
                    Int32 index_down = (Int32)_level.Boss.FirefloorDownwardModels.Average();

                    float distance_up = Vector3.Distance(_level.Doodads[index_up].Position, Player.Position);
                    float distance_down = Vector3.Distance(_level.Doodads[index_down].Position, Player.Position);
                    // The sweep lasts _flamingFloorTime (25 s), and states 4 and 5 end when it
                    // expires.
                    _endFlamingFloor = DateTime.Now.AddMilliseconds(_flamingFloorTime);

                    if (distance_up > distance_down)
                    {
                        _level.Boss.CurrentState = (Int32)BossFirstLevelStates.FireFloorUpwards;
                        _level.Boss.SetActiveFireFloorModels((BossFirstLevelStates)_level.Boss.CurrentState);
                    }
                    else
                    {
                        _level.Boss.CurrentState = (Int32)BossFirstLevelStates.FireFloorDownwards;
                        _level.Boss.SetActiveFireFloorModels((BossFirstLevelStates)_level.Boss.CurrentState);
                    }

                    // Fireballs used by the flaming tiles go back to their original positions
                    // before the sweep.
                    foreach (Int32 index in _level.Boss.FireballModels)
                    {
                        _level.Doodads[index].Position = _level.Doodads[index].OrgPosition;
                        _level.Doodads[index].UpdateScaleWorldMatrix();
                    }
                }
                //idzacy w gore tur
                else if (_level.Boss.CurrentState == 4)
                {
                    // The sweep moves and refreshes the kill box before the death check, so the
                    // check uses this frame's position.
                    ProcessFireFloorUpwards(timeDifference);
                    ProcessFireFloorPlayerDeath();

                    // _endFlamingFloor is always set in state 3 before state 4 or 5 is reached.
                    if (DateTime.Compare(_endFlamingFloor.Value, DateTime.Now) < 0)
                    {
                        RestartProcess();
                    }
                }
                //idzacy w dol tur
                else if (_level.Boss.CurrentState == 5)
                {
                    ProcessFireFloorDownwards(timeDifference);
                    ProcessFireFloorPlayerDeath();

                    if (DateTime.Compare(_endFlamingFloor.Value, DateTime.Now) < 0)
                    {
                        RestartProcess();
                    }
                }
            }
            else if (_level.Metadata.LevelId == 11)
            {
                // Health must be strictly below 0; ending within 130 s of the level timer also
                // unlocks an achievement.
                if (BossCurrentHealth < 0)
                {
                    if (_level.Timer.Elapsed.TotalSeconds < 130)
                    {
                        PhoneAchievements.Instance.UnlockAchievement("YOUR_ACHIEVEMENT_ID");
                    }

                    Player.PostponedEndLevel = true;
                }

                // The stone's hit box is refreshed every frame even when the stone is not in play.
                Vector3 bossStonePosition = _level.Doodads[_level.Boss.BossModelStoneId].Position;
                _bossBbox.Min = new Vector3(bossStonePosition.X - _giantBossScale / 12.5f, bossStonePosition.Y, bossStonePosition.Z - _giantBossScale / 18.75f);
                _bossBbox.Max = new Vector3(bossStonePosition.X + _giantBossScale / 12.5f, bossStonePosition.Y + _giantBossScale / 2f, bossStonePosition.Z + _giantBossScale / 18.75f);

                ProcessPlayerDelayedAttack();
                if (_level.Boss.CurrentState == 0)
                {
                    // The 3 s wait before the fists appear starts on the first state-0 frame;
                    // WaitForSpawningFists clears it when it moves on to state 1.
                    if (!_spawnFistsTime.HasValue)
                    {
                        _spawnFistsTime = DateTime.Now.AddMilliseconds(FistSpawnWaitMiliseconds);
                    }

                    WaitForSpawningFists();
                }
                else if (_level.Boss.CurrentState == 1)
                {
                    // State 1 runs for one frame: it places the fists, switches to the casting
                    // pose, teleports the boss to the drop position farthest from the player and,
                    // except on the first cycle, respawns the teleport effect there.
                    SpawnFists();
                    _level.Boss.SetBossModelState(BossModelStates.Casting);
                    MoveBossToFurthestPosition(_bossFistDropPositions);
                    if (_previousBossPosition != new Vector3() && BossTeleportSystem != null)
                    {
                        BossTeleportSystem.Respawn(_level.Boss.GetBossPosition());
                    }
                    _previousBossPosition = _level.Boss.GetBossPosition();
                    _level.Boss.CurrentState++;
                }
                else if (_level.Boss.CurrentState == 2)
                {
                    // The boss spins while the fists fall; a boss hit here resets the fists
                    // through ProcessPlayerDelayedAttack.
                    _level.Boss.RotateBossContinously(timeDifference);
                    ProcessSpawnedFists(timeDifference);
                }
                else if (_level.Boss.CurrentState == 3)
                {
                    // The boss stands at the flame-casting centre for FlameCastWait (1 s), then
                    // the teleport effect plays back at the fist-drop position it left.
                    _level.Boss.SetBossPosition(_bossFlamesCastingPosition);
                    _level.Boss.SetBossModelState(BossModelStates.Standard);
                    if (!_waitForFirstFlame.HasValue)
                    {
                        _waitForFirstFlame = DateTime.Now.AddMilliseconds(FlameCastWait);
                    }
                    else if (DateTime.Compare(DateTime.Now, _waitForFirstFlame.Value) > 0)
                    {
                        if (BossTeleportSystem != null)
                        {
                            BossTeleportSystem.Respawn(_previousBossPosition);
                        }
                        _level.Boss.CurrentState = 4;
                    }
                }
                else if (_level.Boss.CurrentState == 4)
                {
                    // States 4, 5 and 6 add the first, second and third orbiting fireball in turn;
                    // ProcessFlamesAroundBoss reads the state to decide how many to move.
                    ProcessFlamesAroundBoss(timeDifference);
                    if (!_waitForSecondFlame.HasValue)
                    {
                        _waitForSecondFlame = DateTime.Now.AddMilliseconds(FlamePreparingWaitMiliseconds);
                    }
                    else if (DateTime.Compare(DateTime.Now, _waitForSecondFlame.Value) > 0)
                    {
                        _level.Boss.CurrentState = 5;
                    }
                }
                else if (_level.Boss.CurrentState == 5)
                {
                    ProcessFlamesAroundBoss(timeDifference);
                    if (!_waitForThirdFlame.HasValue)
                    {
                        _waitForThirdFlame = DateTime.Now.AddMilliseconds(FlamePreparingWaitMiliseconds);
                    }
                    else if (DateTime.Compare(DateTime.Now, _waitForThirdFlame.Value) > 0)
                    {
                        _level.Boss.CurrentState = 6;
                    }
                }
                else if (_level.Boss.CurrentState == 6)
                {
                    ProcessFlamesAroundBoss(timeDifference);
                    if (!_waitForThreeFlamesAttack.HasValue)
                    {
                        _waitForThreeFlamesAttack = DateTime.Now.AddMilliseconds(FlameRotatingAttackWait);
                    }
                    else if (DateTime.Compare(DateTime.Now, _waitForThreeFlamesAttack.Value) > 0)
                    {
                        _level.Boss.CurrentState = 7;
                    }
                }
                else if (_level.Boss.CurrentState == 7)
                {
                    // A 500 ms casting windup before the first throw.
                    _level.Boss.SetBossModelState(BossModelStates.Casting);
                    if (!_waitForFirstFlameAttack.HasValue)
                    {
                        _waitForFirstFlameAttack = DateTime.Now.AddMilliseconds(500);
                    }
                    else if (DateTime.Compare(DateTime.Now, _waitForFirstFlameAttack.Value) > 0)
                    {
                        _level.Boss.CurrentState = 8;
                        // The thrown fireball tracks the player's live position for 1 s, then
                        // keeps flying to the last position captured.
                        _flameFollowPlayerForTime = DateTime.Now.AddSeconds(1);
                    }
                }
                else if (_level.Boss.CurrentState == 8)
                {
                    // Each thrown fireball shrinks by 0.1 per unit of delta; from scale 1 it takes
                    // (1 − 0.4)/0.1 = 6 units to pass the 0.4 limit and hand over to the next
                    // fireball.
                    Int32 modelId = _level.Boss.FireballModels[0];
                    Doodad fireBall = _level.Doodads[modelId];
                    fireBall.Scale -= timeDifference * AttackScaleFireSpeed;
                    fireBall.UpdateScaleWorldMatrix();

                    if (_flameFollowPlayerForTime > DateTime.Now)
                    {
                        _flameFollowPlayerTargetPosition = Player.Position;
                    }

                    MoveDoodadToPosition(fireBall.EditorId, _flameFollowPlayerTargetPosition, AttackSpeedFire);

                    // Touching the fireball kills the player and sends the ball back to its
                    // original spot, while the shrink and the state continue.
                    if (IsPlayerNearFlame(fireBall.EditorId, Player.Position))
                    {
                        ResetModel(modelId);
                        Player.PlayerDie(null);
                    }

                    // The faded fireball is deactivated, and the next one gets its own fresh 1 s
                    // of tracking.
                    if (fireBall.Scale < AttackFireScaleBoundary)
                    {
                        fireBall.IsActive = false;
                        _level.Boss.CurrentState = 9;
                        _flameFollowPlayerForTime = DateTime.Now.AddSeconds(1);
                    }

                    _fireBallsToLight = new List<Vector3>() { fireBall.Position };
                }
                else if (_level.Boss.CurrentState == 9)
                {
                    Int32 modelId = _level.Boss.FireballModels[1];
                    Doodad fireBall = _level.Doodads[modelId];
                    fireBall.Scale -= timeDifference * AttackScaleFireSpeed;
                    fireBall.UpdateScaleWorldMatrix();

                    if (_flameFollowPlayerForTime > DateTime.Now)
                    {
                        _flameFollowPlayerTargetPosition = Player.Position;
                    }

                    MoveDoodadToPosition(fireBall.EditorId, _flameFollowPlayerTargetPosition, AttackSpeedFire);

                    if (IsPlayerNearFlame(fireBall.EditorId, Player.Position))
                    {
                        ResetModel(modelId);
                        Player.PlayerDie(null);
                    }

                    if (fireBall.Scale < AttackFireScaleBoundary)
                    {
                        fireBall.IsActive = false;
                        _level.Boss.CurrentState = 10;
                        _flameFollowPlayerForTime = DateTime.Now.AddSeconds(1);
                    }

                    _fireBallsToLight = new List<Vector3>() { fireBall.Position };
                }
                else if (_level.Boss.CurrentState == 10)
                {
                    // The third fireball works like the first two; when it fades the laser phase
                    // is set up.
                    Int32 modelId = _level.Boss.FireballModels[2];
                    Doodad fireBall = _level.Doodads[modelId];
                    fireBall.Scale -= timeDifference * AttackScaleFireSpeed;
                    fireBall.UpdateScaleWorldMatrix();

                    if (_flameFollowPlayerForTime > DateTime.Now)
                    {
                        _flameFollowPlayerTargetPosition = Player.Position;
                    }

                    MoveDoodadToPosition(fireBall.EditorId, _flameFollowPlayerTargetPosition, AttackSpeedFire);

                    if (IsPlayerNearFlame(fireBall.EditorId, Player.Position))
                    {
                        ResetModel(modelId);
                        Player.PlayerDie(null);
                    }

                    if (fireBall.Scale < AttackFireScaleBoundary)
                    {
                        fireBall.IsActive = false;

                        // The teleport effect plays at the old position before the boss moves to
                        // the laser position farthest from the player.
                        if (BossTeleportSystem != null)
                        {
                            BossTeleportSystem.Respawn(_level.Boss.GetBossPosition());
                        }
                        MoveBossToFurthestPosition(_bossLaserAttackPositions);
                        _level.Boss.SetBossModelState(BossModelStates.Standard);

                        // All rings start at the boss's X and Z but at Y 2 and semi-transparent,
                        // so each one visibly descends onto the boss in its preparation state.
                        for (int i = 0; i < _level.Boss.LaserCircleModels.Count; i++)
                        {
                            Doodad laserCircle = _level.Doodads[_level.Boss.LaserCircleModels[i]];
                            laserCircle.Position = _level.Boss.GetBossPosition();
                            laserCircle.Position.Y = 2;
                            laserCircle.IsPermanentlyTransparent = true;
                            laserCircle.Transparency = LaserModelTransparency;
                        }

                        _level.Boss.CurrentState = 11;
                    }

					_fireBallsToLight = new List<Vector3>() { fireBall.Position };
				}
				else if (_level.Boss.CurrentState == 11)
                {
                    // The fireball light list is dropped as soon as the laser phase begins.
                    if (_fireBallsToLight != null)
                    {
                        _fireBallsToLight = null;
                    }

                    if (_bossCircleLaserEmitterPosition == null)
                    {
                        _bossCircleLaserEmitterPosition = new FakeAudioEmitter(_level.Boss.GetBossPosition());
                    }

                    // The ring sound is restarted whenever it has stopped, here and in states 12
                    // to 16, so it loops for the whole laser phase.
                    if (!_audioManager.IsPlayed(SoundActionItem.MSpellCircle, _bossCircleLaserEmitterPosition))
                    {
                        _audioManager.Play3DSound(SoundActionItem.MSpellCircle, _bossCircleLaserEmitterPosition);
                    }
                    
                    Doodad laserCircle = _level.Doodads[_level.Boss.LaserCircleModels[0]];
                    // Ring 0 descends from Y 2 to the boss at speed 0.7, and its expansion starts
                    // on the frame it arrives.
                    Boolean result = MoveDoodadToPosition(laserCircle.EditorId, _level.Boss.GetBossPosition(), LaserModelPreparationSpeed);
                    laserCircle.UpdateWorldMatrix();

                    if (result)
                    {
                        _level.Boss.CurrentState = 12;
                    }

                    _lasersToLight = new List<Vector3>() { laserCircle.Position };
                }
                else if (_level.Boss.CurrentState == 12)
                {
                    if (!_audioManager.IsPlayed(SoundActionItem.MSpellCircle, _bossCircleLaserEmitterPosition))
                    {
                        _audioManager.Play3DSound(SoundActionItem.MSpellCircle, _bossCircleLaserEmitterPosition);
                    }

                    Doodad laserCircle = _level.Doodads[_level.Boss.LaserCircleModels[0]];
                    // The ring grows by 4 per unit of delta; from scale 1 it passes 6 after 1.25
                    // units, killing the player in its edge band along the way.
                    laserCircle.Scale += timeDifference * LaserExpandingSpeed;
                    laserCircle.UpdateScaleWorldMatrix();

                    ProcessLaserAttack(laserCircle);

                    if (laserCircle.Scale > LaserExpandingMaxScale)
                    {
                        _level.Boss.CurrentState = 13;
                    }

                    _lasersToLight = new List<Vector3>() { laserCircle.Position };
                }
                else if (_level.Boss.CurrentState == 13)
                {
                    if (!_audioManager.IsPlayed(SoundActionItem.MSpellCircle, _bossCircleLaserEmitterPosition))
                    {
                        _audioManager.Play3DSound(SoundActionItem.MSpellCircle, _bossCircleLaserEmitterPosition);
                    }

                    // The finished ring goes back to its original position before the next ring
                    // descends.
                    Doodad prevLaserCircle = _level.Doodads[_level.Boss.LaserCircleModels[0]];
                    prevLaserCircle.Position = prevLaserCircle.OrgPosition;
                    prevLaserCircle.UpdateWorldMatrix();

                    Doodad laserCircle = _level.Doodads[_level.Boss.LaserCircleModels[1]];
                    Boolean result = MoveDoodadToPosition(laserCircle.EditorId, _level.Boss.GetBossPosition(), LaserModelPreparationSpeed);
                    laserCircle.UpdateWorldMatrix();

                    if (result)
                    {
                        _level.Boss.CurrentState = 14;
                    }

                    _lasersToLight = new List<Vector3>() { laserCircle.Position };
                }
                else if (_level.Boss.CurrentState == 14)
                {
                    if (!_audioManager.IsPlayed(SoundActionItem.MSpellCircle, _bossCircleLaserEmitterPosition))
                    {
                        _audioManager.Play3DSound(SoundActionItem.MSpellCircle, _bossCircleLaserEmitterPosition);
                    }

                    // Ring 1 expands exactly as ring 0 did in state 12.
                    Doodad laserCircle = _level.Doodads[_level.Boss.LaserCircleModels[1]];
                    laserCircle.Scale += timeDifference * LaserExpandingSpeed;
                    laserCircle.UpdateScaleWorldMatrix();

                    ProcessLaserAttack(laserCircle);

                    if (laserCircle.Scale > LaserExpandingMaxScale)
                    {
                        _level.Boss.CurrentState = 15;
                    }

                    _lasersToLight = new List<Vector3>() { laserCircle.Position };
                }
                else if (_level.Boss.CurrentState == 15)
                {
                    if (!_audioManager.IsPlayed(SoundActionItem.MSpellCircle, _bossCircleLaserEmitterPosition))
                    {
                        _audioManager.Play3DSound(SoundActionItem.MSpellCircle, _bossCircleLaserEmitterPosition);
                    }

                    // Ring 1 is put away and ring 2 starts its descent.
                    Doodad prevLaserCircle = _level.Doodads[_level.Boss.LaserCircleModels[1]];
                    prevLaserCircle.Position = prevLaserCircle.OrgPosition;
                    prevLaserCircle.UpdateWorldMatrix();

                    Doodad laserCircle = _level.Doodads[_level.Boss.LaserCircleModels[2]];
                    Boolean result = MoveDoodadToPosition(laserCircle.EditorId, _level.Boss.GetBossPosition(), LaserModelPreparationSpeed);
                    laserCircle.UpdateWorldMatrix();

                    if (result)
                    {
                        _level.Boss.CurrentState = 16;
                    }

                    _lasersToLight = new List<Vector3>() { laserCircle.Position };
                }
                else if (_level.Boss.CurrentState == 16)
                {
                    if (!_audioManager.IsPlayed(SoundActionItem.MSpellCircle, _bossCircleLaserEmitterPosition))
                    {
                        _audioManager.Play3DSound(SoundActionItem.MSpellCircle, _bossCircleLaserEmitterPosition);
                    }

                    // The last ring expands like the previous two and ends the laser phase once it
                    // reaches the maximum scale.
                    Doodad laserCircle = _level.Doodads[_level.Boss.LaserCircleModels[2]];
                    laserCircle.Scale += timeDifference * LaserExpandingSpeed;
                    laserCircle.UpdateScaleWorldMatrix();

                    ProcessLaserAttack(laserCircle);

                    if (laserCircle.Scale >= LaserExpandingMaxScale)
                    {
                        laserCircle.Position = laserCircle.OrgPosition;
                        laserCircle.UpdateWorldMatrix();

                        _level.Boss.SetBossModelState(BossModelStates.Standard);

                        if (BossTeleportSystem != null)
                        {
                            BossTeleportSystem.Respawn(_level.Boss.GetBossPosition());
                        }
                        // The rotation mapping sets _giantBossRotation to match the chosen laser
                        // position, so the boss model lands on the stone's orbit next to that
                        // spot; for the 180° position X = 90.8 − 6 = 84.8 and Z = −15.9.
                        MoveBossToFurthestPosition(_bossLaserAttackPositions, true);

                        Int32 bossId = _level.Boss.GetBossModelIndex();
                        _level.Doodads[bossId].Position.X = (float)(_bossFlamesCastingPosition.X + _giantBossRadius * Math.Cos(_giantBossRotation * Math.PI / 180));
                        _level.Doodads[bossId].Position.Z = (float)(_bossFlamesCastingPosition.Z + _giantBossRadius * Math.Sin(_giantBossRotation * Math.PI / 180));
                        _level.Doodads[bossId].UpdateWorldMatrix();

                        _level.Boss.CurrentState = 17;
                    }

                    _lasersToLight = new List<Vector3>() { laserCircle.Position };
                }
                else if (_level.Boss.CurrentState == 17)
                {
                    // The stone takes over the boss model's position while the boss model returns
                    // to its original position, and the stone grows by 1 per unit of delta up to
                    // 3.
                    _lasersToLight = null;

                    Int32 bossId = _level.Boss.GetBossModelIndex();
                    Int32 stoneId = _level.Boss.BossModelStoneId;

                    _level.Doodads[stoneId].Position = _level.Doodads[bossId].Position;
                    _level.Doodads[bossId].Position = _level.Doodads[bossId].OrgPosition;

                    _level.Doodads[stoneId].Scale += timeDifference;
                    _level.Doodads[stoneId].UpdateScaleWorldMatrix();

                    _level.Doodads[bossId].UpdateWorldMatrix();

                    // The scale is clamped to 3 and the 12 s lifetime starts only once; the next
                    // frame begins the orbit.
                    if (_level.Doodads[stoneId].Scale > _giantBossScale)
                    {
                        _level.Doodads[stoneId].Scale = _giantBossScale;

                        if (!_giantBossDisapperanceTime.HasValue)
                        {
                            _giantBossDisapperanceTime = DateTime.Now.AddMilliseconds(GiantBossTimeMiliseconds);
                        }

                        _level.Boss.CurrentState = 18;
                    }
                }
                else if (_level.Boss.CurrentState == 18)
                {
                    // Touching the stone's box kills the player; the stone orbits at 50 degrees
                    // per unit of delta, so one lap takes 360/50 = 7.2 units.
                    if (Player.BoundingBox.Intersects(_bossBbox))
                    {
                        Player.PlayerDie(null);
                    }

                    Int32 stoneId = _level.Boss.BossModelStoneId;

                    _giantBossRotation += timeDifference * _giantBossSpeed;

                    _level.Doodads[stoneId].Position.X = (float)(_bossFlamesCastingPosition.X + _giantBossRadius * Math.Cos(_giantBossRotation * Math.PI / 180));
                    _level.Doodads[stoneId].Position.Z = (float)(_bossFlamesCastingPosition.Z + _giantBossRadius * Math.Sin(_giantBossRotation * Math.PI / 180));

                    _level.Doodads[stoneId].UpdateWorldMatrix();

                    if (_giantBossDisapperanceTime.HasValue && DateTime.Compare(DateTime.Now, _giantBossDisapperanceTime.Value) > 0)
                    {
                        _level.Boss.CurrentState = 19;
                    }
                }
                else if (_level.Boss.CurrentState == 19)
                {
                    // If the boss is at full health there is nothing to heal, so the cycle
                    // restarts without the summoner phase.
                    if (BossCurrentHealth == BossMaxHealth)
                    {
                        RestartProcess();
                        return;
                    }

                    Int32 stoneId = _level.Boss.BossModelStoneId;
                    Int32 bossId = _level.Boss.GetBossModelIndex();

                    // The stone shrinks by 1 per unit of delta down to 1.3; the boss model then
                    // takes the stone's position and the stone is parked at the origin.
                    _level.Doodads[stoneId].Scale -= timeDifference;
                    _level.Doodads[stoneId].UpdateScaleWorldMatrix();

                    if (_level.Doodads[stoneId].Scale < 1.3)
                    {
                        _level.Doodads[stoneId].Scale = 1.3f;
                        _level.Doodads[bossId].Position = _level.Doodads[stoneId].Position;
                        _level.Doodads[stoneId].Position = Vector3.Zero;

                        _level.Doodads[bossId].UpdateScaleWorldMatrix();
                        _level.Doodads[stoneId].UpdateScaleWorldMatrix();

                        if (BossTeleportSystem != null)
                        {
                            BossTeleportSystem.Respawn(_level.Boss.GetBossPosition());
                        }
                        _level.Boss.SetBossPosition(_bossFlamesCastingPosition);

                        // Each healing round can restore at most one point, never above the
                        // maximum.
                        _maxBossHealing = BossCurrentHealth + 1;

                        if (_maxBossHealing > BossMaxHealth)
                        {
                            _maxBossHealing = BossMaxHealth;
                        }

                        _level.Boss.CurrentState = 20;
                    }
                }
                else if (_level.Boss.CurrentState == 20)
                {
                    Int32 summonerIndex1 = _level.Boss.GetSummonerModelIndex(1);
                    Int32 summonerIndex2 = _level.Boss.GetSummonerModelIndex(2);
                    Int32 summonerIndex3 = _level.Boss.GetSummonerModelIndex(3);
                    Int32 bossId = _level.Boss.GetBossModelIndex();

                    // Summoners rise by 1 per unit of delta until all three reach Y 0, then snap
                    // to their original positions with Y forced to 0, and their ray emitters are
                    // created there.
                    if (_level.Doodads[summonerIndex1].Position.Y <= 0)
                    {
                        _level.Doodads[summonerIndex1].Position.Y += timeDifference;
                        _level.Doodads[summonerIndex1].UpdateWorldMatrix();
                    }
                    if (_level.Doodads[summonerIndex2].Position.Y < 0)
                    {
                        _level.Doodads[summonerIndex2].Position.Y += timeDifference;
                        _level.Doodads[summonerIndex2].UpdateWorldMatrix();
                    }
                    if (_level.Doodads[summonerIndex3].Position.Y < 0)
                    {
                        _level.Doodads[summonerIndex3].Position.Y += timeDifference;
                        _level.Doodads[summonerIndex3].UpdateWorldMatrix();
                    }
                    if (_level.Doodads[summonerIndex1].Position.Y >= 0 && _level.Doodads[summonerIndex2].Position.Y >= 0 && _level.Doodads[summonerIndex3].Position.Y >= 0)
                    {
                        _level.Doodads[summonerIndex1].Position = _level.Doodads[summonerIndex1].OrgPosition;
                        _level.Doodads[summonerIndex1].UpdateWorldMatrix();
                        _level.Doodads[summonerIndex2].Position = _level.Doodads[summonerIndex2].OrgPosition;
                        _level.Doodads[summonerIndex2].UpdateWorldMatrix();
                        _level.Doodads[summonerIndex3].Position = _level.Doodads[summonerIndex3].OrgPosition;
                        _level.Doodads[summonerIndex3].UpdateWorldMatrix();

                        _level.Boss.CurrentState = 21;

                        _level.Doodads[_level.Boss.GetSummonerModelIndex(1)].Position.Y = 0;
                        _level.Doodads[_level.Boss.GetSummonerModelIndex(1)].UpdateWorldMatrix();
                        _firstSummonerEmitterPosition = new FakeAudioEmitter(_level.Doodads[_level.Boss.GetSummonerModelIndex(1)].Position);

                        _level.Doodads[_level.Boss.GetSummonerModelIndex(2)].Position.Y = 0;
                        _level.Doodads[_level.Boss.GetSummonerModelIndex(2)].UpdateWorldMatrix();
                        _secondSummonerEmitterPosition = new FakeAudioEmitter(_level.Doodads[_level.Boss.GetSummonerModelIndex(2)].Position);

                        _level.Doodads[_level.Boss.GetSummonerModelIndex(3)].Position.Y = 0;
                        _level.Doodads[_level.Boss.GetSummonerModelIndex(3)].UpdateWorldMatrix();
                        _thirdSummonerEmitterPosition = new FakeAudioEmitter(_level.Doodads[_level.Boss.GetSummonerModelIndex(3)].Position);
                    }
                }
                else if (_level.Boss.CurrentState == 21)
                {
                    // Heal rate = 0.33 × 0.05 per live summoner, about 0.0165 per unit of delta
                    // each; with all three alive, healing one point takes about 1/0.0495 ≈ 20
                    // units.
                    if (BossCurrentHealth < _maxBossHealing)
                    {
                        float healSpeed = 0;

                        if (IsHealerActive(1))
                        {
                            healSpeed += 0.33f;
                        }
                        if(IsHealerActive(2))
                        {
                            healSpeed += 0.33f;
                        }
                        if(IsHealerActive(3))
                        {
                            healSpeed += 0.33f;
                        }

                        healSpeed *= 0.05f;

                        BossCurrentHealth += timeDifference * healSpeed;
                    }
                    else
                    {
                        RestartProcess();
                    }

                    // Each living summoner's ray sound is restarted whenever it has stopped.
                    if (_isFirstSummonerAlive)
                    {
                        if (!_audioManager.IsPlayed(SoundActionItem.MRay, _firstSummonerEmitterPosition))
                        {
                            _audioManager.Play3DSound(SoundActionItem.MRay, _firstSummonerEmitterPosition);
                        }
                    }

                    if (_isSecondSummonerAlive)
                    {
                        if (!_audioManager.IsPlayed(SoundActionItem.MRay, _secondSummonerEmitterPosition))
                        {
                            _audioManager.Play3DSound(SoundActionItem.MRay, _secondSummonerEmitterPosition);
                        }
                    }

                    if (_isThirdSummonerAlive)
                    {
                        if (!_audioManager.IsPlayed(SoundActionItem.MRay, _thirdSummonerEmitterPosition))
                        {
                            _audioManager.Play3DSound(SoundActionItem.MRay, _thirdSummonerEmitterPosition);
                        }
                    }

                    // Killing all three summoners ends healing early; the cycle then restarts from
                    // the fist drop.
                    if (!_isFirstSummonerAlive && !_isSecondSummonerAlive && !_isThirdSummonerAlive)
                    {
                        RestartProcess();
                    }
                }
            }
        }

        /// <summary>
        /// Uses the largest per-axis distance, so the hit region is a cube of half-size 0.5 around
        /// the ball: offsets (0.3, 0.4, 0.1) give 0.4 and kill, while (0.6, 0, 0) does not.
        /// </summary>
        private Boolean IsPlayerNearFlame(Int32 editorId, Vector3 position)
        {
            Vector3 fireBallPosition = _level.Doodads.First(d => d.EditorId == editorId).Position;

            float fireBallPositionY = Math.Abs(fireBallPosition.Y - position.Y);
            float fireBallPositionX = Math.Abs(fireBallPosition.X - position.X);
            float fireBallPositionZ = Math.Abs(fireBallPosition.Z - position.Z);
            float maxCoordinateValue = Math.Max(fireBallPositionX, Math.Max(fireBallPositionY, fireBallPositionZ));

            return maxCoordinateValue < 0.5f;
        }

        /// <summary>
        /// The ring kills only in a band 0.2 wide at its edge, measured as full 3D distance from
        /// the ring centre, and only while the player's Y is below 0.2; with scale 3, distances
        /// from 2.8 to 3 are lethal.
        /// </summary>
        private void ProcessLaserAttack(Doodad dood)
        {
            float outerRadius = dood.Scale;
            float innerRadius = dood.Scale - 0.2f;
            float distance = Vector3.Distance(Player.Position, dood.Position);

            if (distance >= innerRadius && distance <= outerRadius && Player.Position.Y < 0.2f)
            {
                GameConsole.Instance.WriteLine("Player die laser");
                Player.PlayerDie(null);
            }
        }

        /// <summary>
        /// Each fireball has its own angle, advanced by 100 degrees per unit of delta; because the
        /// second and third start in later states, they end up spread around the circle by the time
        /// the earlier ones spent orbiting alone.
        /// </summary>
        private void ProcessFlamesAroundBoss(float timeDifference)
        {
            Int32 fire1Id = _level.Boss.FireballModels[0];
            Int32 fire2Id = _level.Boss.FireballModels[1];
            Int32 fire3Id = _level.Boss.FireballModels[2];

            if (_level.Boss.CurrentState == 4 || _level.Boss.CurrentState == 5 || _level.Boss.CurrentState == 6)
            {
                _firstFlameRotation += timeDifference * FlameRotationSpeed;

                _level.Doodads[fire1Id].Position.X = (float)(_bossFlamesCastingPosition.X + FlameRotationRadius * Math.Cos(_firstFlameRotation * Math.PI / 180));
                _level.Doodads[fire1Id].Position.Z = (float)(_bossFlamesCastingPosition.Z + FlameRotationRadius * Math.Sin(_firstFlameRotation * Math.PI / 180));

                _level.Doodads[fire1Id].UpdateWorldMatrix();
            }

            if (_level.Boss.CurrentState == 5 || _level.Boss.CurrentState == 6)
            {
                _secondFlameRotation += timeDifference * FlameRotationSpeed;

                _level.Doodads[fire2Id].Position.X = (float)(_bossFlamesCastingPosition.X + FlameRotationRadius * Math.Cos(_secondFlameRotation * Math.PI / 180));
                _level.Doodads[fire2Id].Position.Z = (float)(_bossFlamesCastingPosition.Z + FlameRotationRadius * Math.Sin(_secondFlameRotation * Math.PI / 180));

                _level.Doodads[fire2Id].UpdateWorldMatrix();
            }

            if (_level.Boss.CurrentState == 6)
            {
                _thirdFlameRotation += timeDifference * FlameRotationSpeed;

                _level.Doodads[fire3Id].Position.X = (float)(_bossFlamesCastingPosition.X + FlameRotationRadius * Math.Cos(_thirdFlameRotation * Math.PI / 180));
                _level.Doodads[fire3Id].Position.Z = (float)(_bossFlamesCastingPosition.Z + FlameRotationRadius * Math.Sin(_thirdFlameRotation * Math.PI / 180));

                _level.Doodads[fire3Id].UpdateWorldMatrix();
            }
        }

        /// <summary>
        /// Picks the position farthest from the player; the strict comparison keeps the first
        /// position on ties.
        /// </summary>
        private void MoveBossToFurthestPosition(IEnumerable<Vector3> positions, Boolean useRotationMapping = false)
        {
            float max = Single.MinValue;
            Int32 maxIndex = 0;
            Int32 counter = 0;
            foreach (Vector3 pos in positions)
            {
                float distance = Vector3.Distance(pos, Player.Position);

                if (distance > max)
                {
                    max = distance;
                    maxIndex = counter;
                }

                counter++;
            }

            _level.Boss.TeleportBoss(positions.ElementAt(maxIndex));

            // The dictionary lookup needs an exact Vector3 key, so rotation mapping only works
            // with _bossLaserAttackPositions, whose four entries are all keys.
            if (useRotationMapping)
            {
                GameConsole.Instance.WriteLine("CORRECT SET UP");
                _giantBossRotation = _bossPositionRotationMapping[positions.ElementAt(maxIndex)];
            }
        }

        /// <summary>
        /// Moves on to state 1 once the deadline has passed and clears it, so the next cycle's
        /// state 0 sets a fresh 3 s wait.
        /// </summary>
        private void WaitForSpawningFists()
        {
            if (_spawnFistsTime.HasValue && DateTime.Compare(DateTime.Now, _spawnFistsTime.Value) > 0)
            {
                _level.Boss.CurrentState = 1;
                _spawnFistsTime = null;
            }
        }

        /// <summary>
        /// Any fist away from its original position is still falling; it drops by 1 per unit of
        /// delta and snaps home once below Y 0, so a fist spawned at Y 3 lands after 3 units. State
        /// 3 starts once no fist is away.
        /// </summary>
        private void ProcessSpawnedFists(float timeDifference)
        {
            Single amount = timeDifference * FistDropSpeed;
            Int32 fistCounter = 0;

            foreach (Int32 index in _level.Boss.FistModels)
            {
                if (_level.Doodads[index].Position != _level.Doodads[index].OrgPosition)
                {
                    _level.Doodads[index].Position.Y -= amount;

                    if (_level.Doodads[index].Position.Y < 0)
                    {
                        _level.Doodads[index].Position = _level.Doodads[index].OrgPosition;
                    }

                    _level.Doodads[index].UpdateWorldMatrix();
                    fistCounter++;
                }
            }

            if (fistCounter == 0)
            {
                _level.Boss.CurrentState = 3;
            }
        }

        /// <summary>
        /// The n-th fist goes to the n-th spawn position; with more than four fist models ElementAt
        /// would throw.
        /// </summary>
        private void SpawnFists()
        {
            Int32 counter = 0;

            foreach (Int32 index in _level.Boss.FistModels)
            {
                _level.Doodads[index].Position = _fistPositions.ElementAt(counter);
                _level.Doodads[index].UpdateWorldMatrix();
                counter++;
            }
        }

        /// <summary>
        /// Uses the slab rebuilt by UpdateFlamingFloorBbox on the same frame.
        /// </summary>
        private void ProcessFireFloorPlayerDeath()
        {
            if (_flamingFloorBbox.Intersects(Player.BoundingBox))
            {
                Player.PlayerDie(null);
            }
        }

        /// <summary>
        /// Both light lists are cleared first so no stale lights remain when the state returns to
        /// 0.
        /// </summary>
        private void RestartProcess()
        {
            _lasersToLight = null;
            _fireBallsToLight = null;

            if (_level.Metadata.LevelId == 10)
            {
                // Only the fire-floor group that was active is reset and hidden; the state value
                // itself doubles as the BossFirstLevelStates value.
                if (_level.Boss.CurrentState == 5)
                {
                    foreach (Int32 item in _level.Boss.FirefloorDownwardModels)
                    {
                        ResetModel(item);
                    }
                    _level.Boss.SetInactiveFireFloorModels((BossFirstLevelStates)_level.Boss.CurrentState);
                }

                if (_level.Boss.CurrentState == 4)
                {
                    foreach (Int32 item in _level.Boss.FirefloorUpwardModels)
                    {
                        ResetModel(item);
                    }
                    _level.Boss.SetInactiveFireFloorModels((BossFirstLevelStates)_level.Boss.CurrentState);
                }

                // Because _bossArrivedAtPlace stays true, state 0 moves straight to spawning a new
                // fist on the next frame.
                _readyFistTime = default(Nullable<DateTime>);
                _fistTimeEnd = default(Nullable<DateTime>);
                _endFlamingFloor = default(Nullable<DateTime>);
                _level.Boss.SetBossModelState(BossModelStates.Standard);
                _level.Boss.CurrentState = 0;
            }
            else
            {
                if (BossTeleportSystem != null)
                {
                    BossTeleportSystem.Respawn(_level.Boss.GetBossPosition());
                }

                // Clearing every deadline makes each timed state wait again on the next cycle.
                _spawnFistsTime = null;
                _waitForFirstFlame = null;
                _waitForSecondFlame = null;
                _waitForThirdFlame = null;
                _waitForThreeFlamesAttack = null;
                _waitForFirstFlameAttack = null;

                _giantBossDisapperanceTime = null;

                _maxBossHealing = null;

                //Resetting model positions & scales
                for (Int32 i = 0; i < 3; i++)
                {
                    _level.Doodads[_level.Boss.FireballModels[i]].Scale = 1;
                    _level.Doodads[_level.Boss.FireballModels[i]].IsActive = true;
                    ResetModel(_level.Boss.FireballModels[i]);

                    _level.Doodads[_level.Boss.LaserCircleModels[i]].Scale = 1;
                    ResetModel(_level.Boss.LaserCircleModels[i]);
                }

                Int32 summonerModelIndex1 = _level.Boss.GetSummonerModelIndex(1);
                Int32 summonerModelIndex2 = _level.Boss.GetSummonerModelIndex(2);
                Int32 summonerModelIndex3 = _level.Boss.GetSummonerModelIndex(3);

                ResetModel(summonerModelIndex1);
                ResetModel(summonerModelIndex2);
                ResetModel(summonerModelIndex3);

                _attackOnFirstSummoner = false;
                _attackOnSecondSummoner = false;
                _attackOnThirdSummoner = false;

                // The summoners come back to life, so the next healing phase has all three again.
                _isFirstSummonerAlive = true;
                _isSecondSummonerAlive = true;
                _isThirdSummonerAlive = true;

                // The hand model scale goes back to 0.7 and the standard model scale to 1.3.
                _level.Doodads[_level.Boss.BossModelHandsId].Scale = LaserModelPreparationSpeed;
                _level.Doodads[_level.Boss.BossModelHandsId].UpdateScaleWorldMatrix();

                _level.Doodads[_level.Boss.BossModelStandardId].Scale = 1.3f;
                _level.Doodads[_level.Boss.BossModelStandardId].UpdateScaleWorldMatrix();

                ResetModel(_level.Boss.BossModelStoneId);

                _level.Boss.CurrentState = 0;
            }
        }

        /// <summary>
        /// Restores position and rotation only; callers that change a scale must reset it
        /// themselves.
        /// </summary>
        private void ResetModel(Int32 doodadId)
        {
            _level.Doodads[doodadId].Position = _level.Doodads[doodadId].OrgPosition;
            _level.Doodads[doodadId].Rotation = _level.Doodads[doodadId].OrgRotation;
            _level.Doodads[doodadId].UpdateScaleWorldMatrix();
        }

        /// <summary>
        /// Upward models move +X until X reaches 32 and then jump back to their original position,
        /// looping until the sweep deadline; the kill box follows the group's first model.
        /// </summary>
        private void ProcessFireFloorUpwards(float timeDifference)
        {
            Vector3 firstPos;

            foreach (Int32 index in _level.Boss.FirefloorUpwardModels)
            {
                Doodad m = _level.Doodads[index];

                if (m.Position.X < 32)
                {
                    m.Position.X += timeDifference * FlamingFloorSpeed;
                }
                else
                {
                    m.Position = m.OrgPosition;
                }
                m.UpdateWorldMatrix();
            }

            firstPos = _level.Doodads[_level.Boss.FirefloorUpwardModels.First()].Position;

            UpdateFlamingFloorBbox(firstPos.X);
        }

        /// <summary>
        /// Mirror of the upward sweep: models move −X until X drops to 7, then restart from their
        /// original position.
        /// </summary>
        private void ProcessFireFloorDownwards(float timeDifference)
        {
            Vector3 firstPos;

            foreach (Int32 index in _level.Boss.FirefloorDownwardModels)
            {
                Doodad m = _level.Doodads[index];

                if (m.Position.X > 7)
                {
                    m.Position.X -= timeDifference * FlamingFloorSpeed;
                }
                else
                {
                    m.Position = m.OrgPosition;
                }
                m.UpdateWorldMatrix();
            }

            firstPos = _level.Doodads[_level.Boss.FirefloorDownwardModels.First()].Position;

            UpdateFlamingFloorBbox(firstPos.X);
        }

        /// <summary>
        /// Builds a slab 0.15 wide on X and 0.2 tall spanning Z −22 to −6; for a value of 15 it
        /// runs from (15, 0, −22) to (15.15, 0.2, −6).
        /// </summary>
        private void UpdateFlamingFloorBbox(Single value)
        {
            _flamingFloorBbox.Min = new Vector3(value, 0, FlamingFloorMinZ);
            _flamingFloorBbox.Max = new Vector3(value + FlamingFloorWidth, FlamingFloorHeight, FlamingFloorMaxZ);
        }

        /// <summary>
        /// Tile i is paired with fireball model i and flame position i, so there must be at least
        /// as many fireball models as tiles (four); each tile also receives the boss's current
        /// position.
        /// </summary>
        private void PrepareFlamingTiles(List<Int32> flamingTilesIndexes)
        {
            if (_flamingTiles == null)
            {
                _flamingTiles = new List<BossFlamingTile>();
            }

            for (Int32 i = 0; i < flamingTilesIndexes.Count; i++)
            {
                _flamingTiles.Add(new BossFlamingTile());
                _flamingTiles[i].Init(flamingTilesIndexes[i], _random, _level, _level.Boss.FireballModels[i], _fireModelsPositions[i], _level.Doodads[_level.Boss.BossModelStandardId].Position);
            }
        }

        /// <summary>
        /// Every tile advances each frame, but it kills only while in the Flaming stage and only
        /// when the player's box touches its sphere.
        /// </summary>
        private void ProcessFlamingTiles(float timeDifference)
        {
            foreach (BossFlamingTile ftile in _flamingTiles)
            {
                ftile.Process(timeDifference);

                if (ftile.Stage == BossFlamingTileStage.Flaming)
                {
                    if (Player.BoundingBox.Intersects(ftile.BoundingSphere))
                    {
                        Player.PlayerDie(null);
                    }
                }
            }
        }

        /// <summary>
        /// Four points on the radius-7 circle at quarter-turn steps, starting a quarter turn past
        /// the fist's angle. For an angle of 0 the first is (27, 0, −15) and the second (20, 0,
        /// −22); the tile lookup uses truncated X and the absolute value of Z, because the arena
        /// lies at negative Z.
        /// </summary>
        private List<Int32> FindFlamingTiles()
        {
            List<Int32> indexes = new List<Int32>();
            // first point
            Double k = FistMovementAround;
            _fireModelsPositions = new List<Vector3>();

            for (Int32 i = 1; i < 5; i++)
            {
                Double t = k + (i * (Math.PI / 2));
                Vector3 pos = new Vector3(_center.X + _radius * (Single)Math.Sin(t), 0, _center.Z + _radius * (Single)Math.Cos(t));
                _fireModelsPositions.Add(pos);

                Int32 index = _level.FindTile((Int32)pos.X, (Int32)Math.Abs(pos.Z), null, false).Index;
                indexes.Add(index);
            }
            return indexes;
        }

        /// <summary>
        /// The argument is the frame delta. After the 30 s orbit the fist returns to its original
        /// position and the fire floor is chosen; until then the angle advances and the fist is
        /// placed on the radius-7 circle.
        /// </summary>
        private void ProcessFist(Single amount)
        {
            Doodad invModel = _level.Doodads[_level.Boss.FistModelId];

            if (_fistTimeEnd.HasValue)
            {
                if (DateTime.Compare(DateTime.Now, _fistTimeEnd.Value) > 0)
                {
                    _fistTimeEnd = default(Nullable<DateTime>);
                    invModel.Position = invModel.OrgPosition;
                    _level.Boss.CurrentState = 3;
                }
                else
                {
                    FistMovementAround += amount * _fistSpeed;
                    invModel.Position.X = _center.X + _radius * (Single)Math.Sin(FistMovementAround);
                    invModel.Position.Z = _center.Z + _radius * (Single)Math.Cos(FistMovementAround);
                }
            }
        }

        /// <summary>
        /// Places the fist at the player's position mirrored through _center at height 1, shrunk to
        /// 0.1. For example, a player at (25, y, −10) gives (15, 1, −20) and an angle of Atan2(−5,
        /// −5) = −3π/4. The first ProcessFist call then moves it onto the radius-7 circle.
        /// </summary>
        private void SpawnFist()
        {
            Doodad invModel = _level.Doodads[_level.Boss.FistModelId];
            // The current scale is saved before shrinking, so state 1 knows which size to grow
            // back to.
            _fistNormalScale = invModel.Scale;

            Vector3 center = _center;

            float xx = 0;
            if (Player.Position.X > center.X)
            {
                xx = center.X - (Player.Position.X - center.X);
            }
            else
            {
                xx = center.X + (center.X - Player.Position.X);
            }

            float zz = 0;
            if (Player.Position.Z > center.Z)
            {
                zz = center.Z - (Player.Position.Z - center.Z);
            }
            else
            {
                zz = center.Z + (center.Z - Player.Position.Z);
            }

            Vector3 player = new Vector3(xx, 1f, zz);

            invModel.Position = player;
            invModel.Scale = 0.1f;
            invModel.UpdateScaleWorldMatrix();

            invModel.IsMovable = true;
            ForceUpdateTilesDoodads = true;

            // Atan2 takes the X offset first and the Z offset second, matching ProcessFist, which
            // puts the sine on X and the cosine on Z.
            FistMovementAround = Math.Atan2(xx - center.X, zz - center.Z);

            _fistTimeEnd = DateTime.Now.AddMilliseconds(_fistTime);
        }

        /// <summary>
        /// Summoner ids run from 1 to 3; any other id counts as inactive.
        /// </summary>
        public Boolean IsHealerActive(int healerId)
        {
            if (healerId == 1)
            {
                return _isFirstSummonerAlive;
            }
            else if (healerId == 2)
            {
                return _isSecondSummonerAlive;
            }
            else if (healerId == 3)
            {
                return _isThirdSummonerAlive;
            }

            return false;
        }
    }
}
