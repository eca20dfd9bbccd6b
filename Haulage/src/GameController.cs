/*
 * Runs a three-dimensional ball-and-paddle game on a timer, with boxes from StopeCache acting as
 * obstacles. StartGame builds a fresh GameState and starts a timer of about 60 ticks per second.
 * Each tick moves the ball by its velocity, resolves walls, paddles and obstacles, checks scoring,
 * steers the computer paddle and raises GameStateChanged. One lock guards all access to the state:
 * the timer thread, StartGame, StopGame, MovePlayerPaddle and GetSnapshot all take it. Vector3,
 * Ball, Paddle and GameState are mutable classes, which is why subscribers only ever receive the
 * deep copies made by GetSnapshot.
 */
using App.Resources;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Timers;

namespace Haulage
{
    /// <summary>
    /// A mutable reference type. The operators return new instances, but assigning to X, Y or Z
    /// changes the vector for every holder of that instance; the collision code relies on this to
    /// edit ball.Position in place.
    /// </summary>
    public class Vector3
    {
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }

        public Vector3() { }

        public Vector3(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        // Vector operations
        public static Vector3 operator +(Vector3 a, Vector3 b) =>
            new Vector3(a.X + b.X, a.Y + b.Y, a.Z + b.Z);

        public static Vector3 operator -(Vector3 a, Vector3 b) =>
            new Vector3(a.X - b.X, a.Y - b.Y, a.Z - b.Z);

        /// <summary>
        /// Scales each component. Only the vector-times-scalar order is defined, so scalar * vector
        /// does not compile.
        /// </summary>
        public static Vector3 operator *(Vector3 a, double scalar) =>
            new Vector3(a.X * scalar, a.Y * scalar, a.Z * scalar);

        public double Magnitude => Math.Sqrt(X * X + Y * Y + Z * Z);

        /// <summary>
        /// Returns a new unit vector, or the zero vector when the magnitude is 0, so it never
        /// divides by zero. For example, (3, 4, 0) gives (0.6, 0.8, 0).
        /// </summary>
        public Vector3 Normalized()
        {
            var magnitude = Magnitude;
            if (magnitude > 0)
            {
                return new Vector3(X / magnitude, Y / magnitude, Z / magnitude);
            }
            return new Vector3(0, 0, 0);
        }

        public double Dot(Vector3 other) =>
            X * other.X + Y * other.Y + Z * other.Z;

        /// <summary>
        /// Computes v − 2(v·n)n, which mirrors v across the plane with normal n; n must be unit
        /// length for the result to keep v's length. With v = (3, 1, 2) and n = (−1, 0, 0): v·n =
        /// −3, so the result is v − (6, 0, 0) = (−3, 1, 2).
        /// </summary>
        public Vector3 Reflect(Vector3 normal)
        {
            return this - normal * (2 * Dot(normal));
        }
    }

    /// <summary>
    /// StartGame also sets Radius to 1, and the walls, paddles and obstacles all widen their bounds
    /// by it.
    /// </summary>
    public class Ball
    {
        public Vector3 Position { get; set; } = new Vector3();
        public Vector3 Velocity { get; set; } = new Vector3();
        public double Radius { get; set; } = 1.0;
    }

    /// <summary>
    /// Width spans X, Height spans Y and Depth spans Z, as used by CheckPaddleCollision's box test.
    /// </summary>
    public class Paddle
    {
        public Vector3 Position { get; set; } = new Vector3();
        public double Width { get; set; } = 20.0;
        public double Height { get; set; } = 10.0;
        public double Depth { get; set; } = 2.0;
    }

    /// <summary>
    /// GameController owns the live instance and touches it only under its lock. Callers and
    /// subscribers receive copies of this type.
    /// </summary>
    public class GameState
    {
        public bool IsRunning { get; set; }
        public Ball Ball { get; set; } = new Ball();
        public Paddle PlayerPaddle { get; set; } = new Paddle();
        public Paddle ComputerPaddle { get; set; } = new Paddle();
        public int PlayerScore { get; set; }
        public int ComputerScore { get; set; }
        /// <summary>
        /// X and Y run from −CourtSize/2 to CourtSize/2. Along Z, the computer side is at low Z and
        /// the player side at high Z.
        /// </summary>
        public double CourtSize { get; set; } = 100.0;
        /// <summary>
        /// This is the distance the ball moves per tick, not per second. Paddle hits rescale the
        /// velocity to exactly this length.
        /// </summary>
        public double BallSpeed { get; set; } = 5.0;
        public List<BoundingBox> StopeObstacles { get; set; } = new List<BoundingBox>();
        /// <summary>
        /// Holds text for the most recent event. Later steps in the same tick overwrite earlier
        /// ones.
        /// </summary>
        public string LastEvent { get; set; }
    }

    public class GameController
    {
        /// <summary>
        /// Null when no game is running. Only StartGame creates it and only StopGame clears it.
        /// </summary>
        private System.Timers.Timer _gameTimer;
        private readonly StopeCache _stopeCache;
        private readonly CadService _cadService;
        /// <summary>
        /// Guards _gameState and _gameTimer. Monitor locks are re-entrant, so StartGame can call
        /// StopGame, and BroadcastGameState can call GetSnapshot, while already holding it.
        /// </summary>
        private readonly object _lock = new object();
        /// <summary>
        /// StartGame replaces this object wholesale, and each tick then mutates it in place. It is
        /// never handed out directly.
        /// </summary>
        private GameState _gameState = new GameState();

        /// <summary>
        /// Handlers run synchronously while _lock is held, either on the caller's thread or on the
        /// timer's thread-pool thread.
        /// </summary>
        public event EventHandler<GameState>? GameStateChanged;

        public GameController(StopeCache stopeCache, CadService cadService)
        {
            _stopeCache = stopeCache;
            _cadService = cadService;
        }

        /// <summary>
        /// With the defaults, the ball starts at (0, 0, 50) moving (3.5, 1.5, −5) toward the
        /// computer paddle at Z = 10, and the player paddle sits at Z = 90. That velocity has
        /// length √39.5 ≈ 6.28, above BallSpeed, until the first paddle hit rescales it.
        /// </summary>
        public GameState StartGame(double courtSize = 100.0, double ballSpeed = 5.0, double paddleSize = 20.0)
        {
            lock (_lock)
            {
                // This also broadcasts a stop event for the old state, so subscribers see a stop
                // and then a start.
                StopGame(); // Stop any existing game

                _gameState = new GameState
                {
                    IsRunning = true,
                    CourtSize = courtSize,
                    BallSpeed = ballSpeed,
                    PlayerScore = 0,
                    ComputerScore = 0,
                    Ball = new Ball
                    {
                        Position = new Vector3(0, 0, courtSize / 2),
                        Velocity = new Vector3(ballSpeed * 0.7, ballSpeed * 0.3, -ballSpeed),
                        Radius = 1.0
                    },
                    PlayerPaddle = new Paddle
                    {
                        Position = new Vector3(0, 0, courtSize - 10),
                        Width = paddleSize,
                        Height = paddleSize / 2,
                        Depth = 2.0
                    },
                    ComputerPaddle = new Paddle
                    {
                        Position = new Vector3(0, 0, 10),
                        Width = paddleSize,
                        Height = paddleSize / 2,
                        Depth = 2.0
                    }
                };

                // Load stope obstacles
                _gameState.StopeObstacles = _stopeCache.GetStopeBounds().ToList();

                // Start game loop (60 FPS)
                _gameTimer = new System.Timers.Timer(16.67);
                // Elapsed fires on a thread-pool thread. GameLoop takes _lock before touching
                // state.
                _gameTimer.Elapsed += GameLoop;
                _gameTimer.AutoReset = true;
                _gameTimer.Start();

                // Runs after the timer starts, but the first tick cannot get past GameLoop's lock
                // until this method releases _lock.
                _gameState.LastEvent = EncodedStringTable.GetCachedString50();
                BroadcastGameState();

                // Returns a copy, so the caller cannot change the live state through it.
                return GetSnapshot();
            }
        }

        /// <summary>
        /// Works with no game running: the timer block is skipped, but the state is still marked
        /// stopped and a stop event is broadcast.
        /// </summary>
        public GameState StopGame()
        {
            lock (_lock)
            {
                if (_gameTimer != null)
                {
                    _gameTimer.Stop();
                    // Detaching before Dispose stops this timer from scheduling GameLoop again. A
                    // tick already waiting on _lock will then find IsRunning false and return.
                    _gameTimer.Elapsed -= GameLoop;
                    _gameTimer.Dispose();
                    _gameTimer = null;
                }

                _gameState.IsRunning = false;
                _gameState.LastEvent = EncodedStringTable.GetCachedString51();
                BroadcastGameState();

                return GetSnapshot();
            }
        }

        /// <summary>
        /// Ignored when no game is running. With CourtSize 100 and paddle width 20, X and Y are
        /// both clamped to [−40, 40]; both axes use half the width, not the height.
        /// </summary>
        public void MovePlayerPaddle(double x, double y)
        {
            lock (_lock)
            {
                if (!_gameState.IsRunning)
                {
                    return;
                }

                var courtHalf = _gameState.CourtSize / 2;
                var paddleHalf = _gameState.PlayerPaddle.Width / 2;

                // Clamp paddle position within court bounds
                _gameState.PlayerPaddle.Position.X = Math.Clamp(x, -courtHalf + paddleHalf, courtHalf - paddleHalf);
                _gameState.PlayerPaddle.Position.Y = Math.Clamp(y, -courtHalf + paddleHalf, courtHalf - paddleHalf);

                BroadcastGameState();
            }
        }

        /// <summary>
        /// Copies every vector and obstacle box into new objects. Later ticks edit positions in
        /// place, and the copies keep them from changing a snapshot already handed out. Holding
        /// _lock makes the copy reflect a single point between ticks.
        /// </summary>
        public GameState GetSnapshot()
        {
            lock (_lock)
            {
                return new GameState
                {
                    IsRunning = _gameState.IsRunning,
                    Ball = new Ball
                    {
                        Position = new Vector3
                        {
                            X = _gameState.Ball.Position.X,
                            Y = _gameState.Ball.Position.Y,
                            Z = _gameState.Ball.Position.Z
                        },
                        Velocity = new Vector3
                        {
                            X = _gameState.Ball.Velocity.X,
                            Y = _gameState.Ball.Velocity.Y,
                            Z = _gameState.Ball.Velocity.Z
                        },
                        Radius = _gameState.Ball.Radius
                    },
                    PlayerPaddle = new Paddle
                    {
                        Position = new Vector3
                        {
                            X = _gameState.PlayerPaddle.Position.X,
                            Y = _gameState.PlayerPaddle.Position.Y,
                            Z = _gameState.PlayerPaddle.Position.Z
                        },
                        Width = _gameState.PlayerPaddle.Width,
                        Height = _gameState.PlayerPaddle.Height,
                        Depth = _gameState.PlayerPaddle.Depth
                    },
                    ComputerPaddle = new Paddle
                    {
                        Position = new Vector3
                        {
                            X = _gameState.ComputerPaddle.Position.X,
                            Y = _gameState.ComputerPaddle.Position.Y,
                            Z = _gameState.ComputerPaddle.Position.Z
                        },
                        Width = _gameState.ComputerPaddle.Width,
                        Height = _gameState.ComputerPaddle.Height,
                        Depth = _gameState.ComputerPaddle.Depth
                    },
                    PlayerScore = _gameState.PlayerScore,
                    ComputerScore = _gameState.ComputerScore,
                    CourtSize = _gameState.CourtSize,
                    BallSpeed = _gameState.BallSpeed,
                    StopeObstacles = _gameState.StopeObstacles.Select(s =>
                        new BoundingBox(
                            new Vector3(s.Min.X, s.Min.Y, s.Min.Z),
                            new Vector3(s.Max.X, s.Max.Y, s.Max.Z))).ToList(),
                    LastEvent = _gameState.LastEvent
                };
            }
        }

        /// <summary>
        /// Runs one tick. The AI step comes after all the bounces, so it reads the velocity the
        /// ball leaves this tick with.
        /// </summary>
        private void GameLoop(object sender, ElapsedEventArgs e)
        {
            lock (_lock)
            {
                // Returns early for a tick that was already queued when StopGame ran.
                if (!_gameState.IsRunning)
                {
                    return;
                }

                try
                {
                    // Update ball position based on velocity
                    _gameState.Ball.Position = _gameState.Ball.Position + _gameState.Ball.Velocity;

                    // Boundary collisions
                    HandleBoundaryCollisions();

                    // Paddle collisions (Bounce back in 3D)
                    HandlePaddleCollisions();

                    // Stope collisions
                    HandleStopeCollisions();

                    // Scoring (Ball moving toward players' walls)
                    CheckScore();

                    // Simple AI for computer paddle
                    UpdateComputerPaddle();

                    BroadcastGameState();
                }
                catch (Exception ex)
                {
                    // The error is recorded in LastEvent but not broadcast, and the timer keeps
                    // running, so the next tick continues from whatever state the failed step
                    // left.
                    _gameState.LastEvent = EncodedStringTable.GetCachedString52() + ex.Message;
                }
            }
        }

        /// <summary>
        /// The X/Y walls sit at ±CourtSize/2 and the Z wall at CourtSize, behind the player's
        /// paddle; there is no wall at low Z.
        /// </summary>
        private void HandleBoundaryCollisions()
        {
            var ball = _gameState.Ball;
            var halfSize = _gameState.CourtSize / 2;
            var r = ball.Radius;

            // X-axis walls (Left/Right)
            if (ball.Position.X <= -halfSize + r)
            {
                // Clamping puts the ball exactly one radius inside the wall, for example X = −49
                // for CourtSize 100 and radius 1.
                ball.Position.X = -halfSize + r;
                // Setting the sign with Math.Abs rather than negating means a second hit while the
                // ball is still at the wall cannot turn it back outward.
                ball.Velocity.X = Math.Abs(ball.Velocity.X);  // Bounce back
                _gameState.LastEvent = EncodedStringTable.GetCachedString53();
            }
            else if (ball.Position.X >= halfSize - r)
            {
                ball.Position.X = halfSize - r;
                ball.Velocity.X = -Math.Abs(ball.Velocity.X);
                _gameState.LastEvent = EncodedStringTable.GetCachedString53();
            }

            // Y-axis walls (Down/Up)
            if (ball.Position.Y <= -halfSize + r)
            {
                // The Y walls bounce like the X walls but leave LastEvent unchanged.
                ball.Position.Y = -halfSize + r;
                ball.Velocity.Y = Math.Abs(ball.Velocity.Y);
            }
            else if (ball.Position.Y >= halfSize - r)
            {
                ball.Position.Y = halfSize - r;
                ball.Velocity.Y = -Math.Abs(ball.Velocity.Y);
            }

            // Back wall
            if (ball.Position.Z >= _gameState.CourtSize - r)
            {
                // With radius 1 and the player paddle at CourtSize − 10, this bounce never
                // survives the tick. Z is clamped to CourtSize − 1, which is beyond the paddle's Z
                // + 5, so CheckScore gives the computer a point and resets the ball in the same
                // tick.
                ball.Position.Z = _gameState.CourtSize - r;
                ball.Velocity.Z = -Math.Abs(ball.Velocity.Z);
                _gameState.LastEvent = EncodedStringTable.GetCachedString54();
            }
        }

        /// <summary>
        /// Both paddles are tested on every tick. With the default court their hit zones (Z 8 to 12
        /// and 88 to 92) cannot overlap.
        /// </summary>
        private void HandlePaddleCollisions()
        {
            var ball = _gameState.Ball;
            var player = _gameState.PlayerPaddle;
            var computer = _gameState.ComputerPaddle;
            var speed = _gameState.BallSpeed;

            // Player paddle collision (near/back wall at high Z)
            if (CheckPaddleCollision(ball, player))
            {
                // Calculate rebound angle based on impact offset
                var dx = (ball.Position.X - player.Position.X) / player.Width;
                var dy = (ball.Position.Y - player.Position.Y) / player.Height;

                // Reverse Z velocity and add some X/Y variation
                ball.Velocity.Z = -Math.Abs(ball.Velocity.Z);
                ball.Velocity.X += dx * speed * 0.5;
                ball.Velocity.Y += dy * speed * 0.3;

                // Maintain constant speed
                var magnitude = ball.Velocity.Magnitude;
                if (magnitude > 0)
                {
                    // Rescaling to exactly BallSpeed stops the offset nudges from speeding the
                    // ball up. The guard avoids dividing by zero.
                    ball.Velocity = ball.Velocity * (speed / magnitude);
                }

                _gameState.LastEvent = EncodedStringTable.GetCachedString55();
            }

            // Computer paddle collision (far wall at low Z)
            if (CheckPaddleCollision(ball, computer))
            {
                // The computer hit adds only X variation, with the smaller factor 0.3, and leaves
                // Y velocity as it was before rescaling.
                var dx = (ball.Position.X - computer.Position.X) / computer.Width;

                ball.Velocity.Z = Math.Abs(ball.Velocity.Z);
                ball.Velocity.X += dx * speed * 0.3;

                var magnitude = ball.Velocity.Magnitude;
                if (magnitude > 0)
                {
                    ball.Velocity = ball.Velocity * (speed / magnitude);
                }

                _gameState.LastEvent = EncodedStringTable.GetCachedString56();
            }
        }

        /// <summary>
        /// Treats the ball as a cube with half-side Radius and tests overlap with the paddle box on
        /// each axis, inclusive at the edges. For example, a width-20 paddle at X = 0 catches ball
        /// X from −11 to 11 with radius 1.
        /// </summary>
        private bool CheckPaddleCollision(Ball ball, Paddle paddle)
        {
            // AABB collision detection
            var halfWidth = paddle.Width / 2;
            var halfHeight = paddle.Height / 2;
            var halfDepth = paddle.Depth / 2;

            return ball.Position.X >= paddle.Position.X - halfWidth - ball.Radius &&
                   ball.Position.X <= paddle.Position.X + halfWidth + ball.Radius &&
                   ball.Position.Y >= paddle.Position.Y - halfHeight - ball.Radius &&
                   ball.Position.Y <= paddle.Position.Y + halfHeight + ball.Radius &&
                   ball.Position.Z >= paddle.Position.Z - halfDepth - ball.Radius &&
                   ball.Position.Z <= paddle.Position.Z + halfDepth + ball.Radius;
        }

        /// <summary>
        /// Tests the ball's centre against each obstacle box grown by the radius. Because of the
        /// break, only the first overlapping box is handled per tick.
        /// </summary>
        private void HandleStopeCollisions()
        {
            var ball = _gameState.Ball;
            foreach (var stope in _gameState.StopeObstacles)
            {
                // Check if ball is inside stope bounds
                var minBounds = new Vector3
                {
                    X = stope.Min.X - ball.Radius,
                    Y = stope.Min.Y - ball.Radius,
                    Z = stope.Min.Z - ball.Radius
                };
                var maxBounds = new Vector3
                {
                    X = stope.Max.X + ball.Radius,
                    Y = stope.Max.Y + ball.Radius,
                    Z = stope.Max.Z + ball.Radius
                };

                if (ball.Position.X >= minBounds.X && ball.Position.X <= maxBounds.X &&
                    ball.Position.Y >= minBounds.Y && ball.Position.Y <= maxBounds.Y &&
                    ball.Position.Z >= minBounds.Z && ball.Position.Z <= maxBounds.Z)
                {
                    // Simple reflection off stope surface
                    var distances = new[]
                    {
                        Math.Abs(ball.Position.X - minBounds.X), Math.Abs(ball.Position.X - maxBounds.X),
                        Math.Abs(ball.Position.Y - minBounds.Y), Math.Abs(ball.Position.Y - maxBounds.Y),
                        Math.Abs(ball.Position.Z - minBounds.Z), Math.Abs(ball.Position.Z - maxBounds.Z)
                    };
                    // Array.IndexOf returns the first match, so ties go to X faces before Y, then
                    // Z. For example, box Min (0, 0, 0) and Max (10, 10, 10) with radius 1 grows
                    // to [−1, 11]. A ball at (0, 5, 5) has distances 1, 11, 6, 6, 6, 6, so side 0
                    // is chosen with normal (−1, 0, 0).
                    var closestSide = Array.IndexOf(distances, distances.Min());

                    Vector3 normal;
                    switch (closestSide)
                    {
                        // The normals point out of the box; Reflect only uses the axis, so the
                        // sign matters only for the 0.5 nudge below.
                        case 0: normal = new Vector3(-1, 0, 0); break;
                        case 1: normal = new Vector3(1, 0, 0); break;
                        case 2: normal = new Vector3(0, -1, 0); break;
                        case 3: normal = new Vector3(0, 1, 0); break;
                        case 4: normal = new Vector3(0, 0, -1); break;
                        case 5: normal = new Vector3(0, 0, 1); break;
                        default: normal = new Vector3(0, 0, -1); break;
                    }

                    // Reflect flips the velocity component on the chosen axis whatever its current
                    // sign.
                    ball.Velocity = ball.Velocity.Reflect(normal);
                    ball.Position = ball.Position + normal * 0.5; // Move outside stope
                    _gameState.LastEvent = EncodedStringTable.GetCachedString57();
                    break;
                }
            }
        }

        /// <summary>
        /// Scores only once the ball is more than 5 units past a paddle's Z: above 95 for the
        /// player paddle at 90, or below 5 for the computer paddle at 10, with the default court.
        /// Each message puts the scoring side's total first.
        /// </summary>
        private void CheckScore()
        {
            var ball = _gameState.Ball;

            // Score if ball goes behind paddle
            if (ball.Position.Z > _gameState.PlayerPaddle.Position.Z + 5)
            {
                _gameState.ComputerScore++;
                _gameState.LastEvent = $"{EncodedStringTable.GetCachedString58()}{_gameState.ComputerScore}{EncodedStringTable.GetCachedString59()}{_gameState.PlayerScore}{EncodedStringTable.GetCachedString60()}";
                ResetBall();
            }
            else if (ball.Position.Z < _gameState.ComputerPaddle.Position.Z - 5)
            {
                _gameState.PlayerScore++;
                _gameState.LastEvent = $"{EncodedStringTable.GetCachedString61()}{_gameState.PlayerScore}{EncodedStringTable.GetCachedString59()}{_gameState.ComputerScore}{EncodedStringTable.GetCachedString60()}";
                ResetBall();
            }
        }

        /// <summary>
        /// Serves toward the computer after either side scores. Z velocity is always −0.8 ×
        /// BallSpeed, X falls in [−0.5, 0.5) × BallSpeed and Y in [−0.25, 0.25) × BallSpeed. The
        /// result is not rescaled, so with BallSpeed 5 its length is from 4 to about 4.9 until a
        /// paddle hit.
        /// </summary>
        private void ResetBall()
        {
            _gameState.Ball.Position = new Vector3(0, 0, _gameState.CourtSize / 2);
            var speed = _gameState.BallSpeed;
            var rand = new Random();
            _gameState.Ball.Velocity = new Vector3(
                (rand.NextDouble() - 0.5) * speed,
                (rand.NextDouble() - 0.5) * speed * 0.5,
                -speed * 0.8
            );
        }

        /// <summary>
        /// Moves only while the ball's Z velocity is negative, that is, heading toward the
        /// computer; otherwise the paddle holds still. Each tick it closes 10% of the gap, capped
        /// at 0.4 × BallSpeed. With BallSpeed 5, a 30-unit gap moves 2 (not 3) and a 10-unit gap
        /// moves 1.
        /// </summary>
        private void UpdateComputerPaddle()
        {
            var ball = _gameState.Ball;
            var computer = _gameState.ComputerPaddle;
            var maxStep = _gameState.BallSpeed * 0.4; // Computer AI speed

            // Track the ball while it moves toward the computer
            if (ball.Velocity.Z < 0)
            {
                // Smooth movement toward target
                var dx = ball.Position.X - computer.Position.X;
                var dy = ball.Position.Y - computer.Position.Y;

                computer.Position.X += Math.Clamp(dx * 0.1, -maxStep, maxStep);
                computer.Position.Y += Math.Clamp(dy * 0.1, -maxStep, maxStep);

                // Clamp to court bounds
                var courtHalf = _gameState.CourtSize / 2;
                var paddleHalf = computer.Width / 2;
                computer.Position.X = Math.Clamp(computer.Position.X, -courtHalf + paddleHalf, courtHalf - paddleHalf);
                computer.Position.Y = Math.Clamp(computer.Position.Y, -courtHalf + paddleHalf, courtHalf - paddleHalf);
            }
        }

        /// <summary>
        /// The ?. skips building the snapshot when nobody is subscribed. Otherwise every handler
        /// gets the same copy.
        /// </summary>
        private void BroadcastGameState()
        {
            GameStateChanged?.Invoke(this, GetSnapshot());
        }
    }
}
