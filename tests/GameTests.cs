/*
 * Drives real Game1 instances through scripted input and checks their private state. Each test's
 * steps method is an iterator: its code runs between frames, and each value it yields is how many
 * frames to wait before it resumes. Play queues a game onto the single background thread fed by
 * uiThread, adds a Script component that steps the iterator from Update, and blocks until Run
 * returns. Input reaches the screen through xdotool, aimed by the window's client bounds, and
 * assertion failures inside a script are caught in Update and rethrown on the test thread.
 */
using Microsoft.Xna.Framework;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace shootingGallery.Tests {
    /// <summary>
    /// Runs the real Game1 under Xvfb, as Program.Main does: xdotool sends the input, a component
    /// steps each test's script between frames, and the state is read from Game1's private fields.
    /// </summary>
    public class GameTests {
        // Frames to wait after an input: time for xdotool to send it and let go of it again.
        private const int HOLD = 30;
        /// <summary>
        /// Work queue for the single game thread started in the static constructor; Play adds one
        /// action per test, and they run one after another in the order added.
        /// </summary>
        private static readonly BlockingCollection<Action> uiThread = new BlockingCollection<Action>();
        // A disposed game crashes the next one, and so does one that the collector finalizes: keep them all.
        private static readonly List<Game1> games = new List<Game1>();

        static GameTests() {
            // MonoGame binds itself to the first thread that uses it, so every game runs on this one.
            new Thread(() => { foreach (var work in uiThread.GetConsumingEnumerable()) work(); }) { IsBackground = true }.Start();
        }

        private class Script : GameComponent {
            /// <summary>
            /// The test's iterator; each MoveNext runs the script up to its next yield, whose value
            /// is a frame count.
            /// </summary>
            private readonly IEnumerator<int> steps;
            /// <summary>
            /// frames counts Update calls from 1; wait is the frames left before the next step;
            /// exitAt is the frame at which to call Exit, with 0 meaning the script is still
            /// running, a value frames never reaches.
            /// </summary>
            private int frames, wait, exitAt;
            public bool Finished;
            public Exception Error;

            public Script(Game1 game, Func<Game1, IEnumerable<int>> script) : base(game) {
                steps = script(game).GetEnumerator();
            }

            public override void Update(GameTime gameTime) {
                if (++frames == exitAt)
                    Game.Exit();
                // Once exitAt is set nothing else runs. With wait at 30 this returns for 30
                // frames, and on the 31st the decrement leaves it at -1 and the next step runs.
                if (exitAt > 0 || wait-- > 0)
                    return;
                try {
                    // Bounds a script that never ends, turning it into an error rather than a hung
                    // test.
                    if (frames > 3000)
                        throw new TimeoutException("the script ran past its frame limit");
                    // SDL only takes the mouse and keys once the pointer has entered the window.
                    wait = frames == 1 ? Send("mousemove 0 0 sleep 0.1 " + Pointer((Game1)Game, new Vector2(400, 240)))
                        : steps.MoveNext() ? steps.Current : -1;
                    // A negative wait means the iterator is done: mark it finished and fall
                    // through to the same shutdown an error takes.
                    if (wait >= 0)
                        return;
                    Finished = true;
                } catch (Exception e) {
                    Error = e;
                }
                // MonoGame keeps the keys it saw held across games: let go of all before this one ends.
                Xdo("keyup Escape Return mouseup 1").WaitForExit();
                // Gives the game ten more frames after the keys are let go before Exit is called.
                exitAt = frames + 10;
            }
        }

        /// <summary>
        /// Runs a new game through the script; only a game that quits by itself may leave it unfinished.
        /// </summary>
        private static void Play(Func<Game1, IEnumerable<int>> script, bool quits = false) {
            // Carries the Script back from the game thread, or the exception if creating or
            // running the game threw.
            var ran = new TaskCompletionSource<Script>();
            uiThread.Add(() => {
                try {
                    var game = new Game1();
                    games.Add(game);
                    var steps = new Script(game, script);
                    game.Components.Add(steps);
                    // Run blocks the game thread until the game exits, either by the Script's Exit
                    // call or by the game quitting on its own.
                    game.Run();
                    ran.SetResult(steps);
                } catch (Exception e) {
                    ran.SetException(e);
                }
            });
            // The test thread waits here for the whole game.
            var done = ran.Task.GetAwaiter().GetResult();
            if (done.Error != null)
                ExceptionDispatchInfo.Throw(done.Error);
            // Finished means the Script ended the game; a game that quits by itself stops Run
            // before the iterator is done, leaving Finished false.
            Assert.Equal(!quits, done.Finished);
        }

        private static Process Xdo(string args) => Process.Start("xdotool", args);
        /// <summary>
        /// Returns HOLD so a step can yield it directly; the xdotool process is started but not
        /// awaited, so the input arrives during the frames waited.
        /// </summary>
        private static int Send(string args) { Xdo(args); return HOLD; }
        private static int Press(string key) => Send($"keydown {key} sleep 0.15 keyup {key}");
        private static int Click(Game1 g, Vector2 at) => Send(Pointer(g, at) + " sleep 0.1 mousedown 1 sleep 0.15 mouseup 1");

        private static string Pointer(Game1 g, Vector2 at) {
            var window = g.Window.ClientBounds;
            // ClientBounds gives the window's screen position, so the point (400, 240) in a window
            // at (100, 50) becomes mousemove 500 290.
            return $"mousemove {window.X + (int)at.X} {window.Y + (int)at.Y}";
        }

        private static T Get<T>(Game1 g, string name) => (T)Field(name).GetValue(g);
        private static void Set(Game1 g, string name, object value) => Field(name).SetValue(g, value);
        /// <summary>
        /// Non-public instance fields of Game1, looked up by name; Get casts the boxed value to T.
        /// </summary>
        private static FieldInfo Field(string name) => typeof(Game1).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance);
        private static Vector2 Target(Game1 g) => Get<Vector2>(g, "targetPosition");

        [Fact]
        public void EscapeOnTheMenuQuits() {
            IEnumerable<int> steps(Game1 g) {
                yield return Press("Escape");
                // Gives the game time to quit; if it does not, the script finishes and Play's
                // check fails.
                yield return 300;
            }
            Play(steps, quits: true);
        }

        [Fact]
        public void EnterOnTheMenuStartsARoundWhoseTimerFalls() {
            IEnumerable<int> steps(Game1 g) {
                yield return HOLD;
                Assert.Equal(10f, Get<float>(g, "timer"));
                yield return Press("Return");
                Assert.True(Get<bool>(g, "isRunning"));
                var timer = Get<float>(g, "timer");
                Assert.True(timer < 10f);
                yield return HOLD;
                Assert.True(Get<float>(g, "timer") < timer);
            }
            Play(steps);
        }

        [Fact]
        public void AClickOnTheTargetScoresByRingAndMovesIt() {
            // Offsets point towards the middle of the window, so the pointer stays inside it.
            Vector2 aside(Vector2 target, int by) => target + new Vector2(target.X < 400 ? by : -by, 0);
            IEnumerable<int> steps(Game1 g) {
                yield return Press("Return");
                // Offsets of 0, 20 and 40 pixels from the target's centre fall in rings worth 3, 2
                // and 1, so a round started at 0 has 6 after the loop.
                foreach (var (by, points) in new[] { (0, 3), (20, 2), (40, 1) }) {
                    var (target, score) = (Target(g), Get<int>(g, "score"));
                    yield return Click(g, aside(target, by));
                    Assert.Equal(score + points, Get<int>(g, "score"));
                    var moved = Target(g);
                    Assert.NotEqual(target, moved);
                    // The moved target stays 45 pixels inside each edge of the 800 by 480 window.
                    Assert.InRange(moved.X, 45, 800 - 45);
                    Assert.InRange(moved.Y, 45, 480 - 45);
                }
                var missed = Target(g);
                // 50 pixels aside misses: the score stays 6 and the target does not move.
                yield return Click(g, aside(missed, 50));
                Assert.Equal(6, Get<int>(g, "score"));
                Assert.Equal(missed, Target(g));

                // A held button scores once, even when the target is put back under the pointer.
                var held = Target(g);
                // Only the press is sent, so the button is still down when the next step runs; it
                // scores 3, taking 6 to 9.
                yield return Send(Pointer(g, held) + " sleep 0.1 mousedown 1");
                Assert.Equal(9, Get<int>(g, "score"));
                // Puts the target back under the pointer while the button is still held; this must
                // not score again.
                Set(g, "targetPosition", held);
                yield return HOLD;
                Assert.Equal(9, Get<int>(g, "score"));
                yield return Send("mouseup 1");
            }
            Play(steps);
        }

        [Fact]
        public void EscapePausesARoundAndEnterResumesIt() {
            IEnumerable<int> steps(Game1 g) {
                yield return Press("Return");
                yield return Press("Escape");
                Assert.True(Get<bool>(g, "isRunning"));
                Assert.True(Get<bool>(g, "isPaused"));
                var timer = Get<float>(g, "timer");
                // A click on the target during the pause must change neither the timer nor the
                // score.
                yield return Click(g, Target(g));
                Assert.Equal(timer, Get<float>(g, "timer"));
                Assert.Equal(0, Get<int>(g, "score"));
                yield return Press("Return");
                Assert.False(Get<bool>(g, "isPaused"));
                Assert.True(Get<float>(g, "timer") < timer);
            }
            Play(steps);
        }

        [Fact]
        public void EscapeWhilePausedAbandonsTheRound() {
            IEnumerable<int> steps(Game1 g) {
                // These run on the first step, before the round starts, and must come through the
                // abandoned round unchanged.
                Set(g, "topScore", 7);
                Set(g, "lastScore", 4);
                yield return Press("Return");
                yield return Click(g, Target(g));
                Assert.Equal(3, Get<int>(g, "score"));
                yield return Press("Escape");
                // The first Escape pauses, the second abandons the round.
                yield return Press("Escape");
                Assert.False(Get<bool>(g, "isRunning"));
                Assert.False(Get<bool>(g, "isPaused"));
                Assert.Equal(0, Get<int>(g, "score"));
                Assert.Equal(10f, Get<float>(g, "timer"));
                Assert.Equal(7, Get<int>(g, "topScore"));
                Assert.Equal(4, Get<int>(g, "lastScore"));
            }
            Play(steps);
        }

        [Fact]
        public void WhenTimeRunsOutTheRoundEndsAndAHigherScoreBecomesTheTopScore() {
            IEnumerable<int> steps(Game1 g) {
                yield return Press("Return");
                yield return Click(g, Target(g));
                // With 0.01 seconds left, the frames waited run the timer out.
                Set(g, "timer", 0.01f);
                yield return HOLD;
                Assert.True(Get<bool>(g, "gameOver"));
                Assert.False(Get<bool>(g, "isRunning"));
                Assert.Equal(3, Get<int>(g, "lastScore"));
                Assert.Equal(3, Get<int>(g, "topScore"));
                Assert.True(Get<bool>(g, "beatTopScore"));
                yield return Press("Escape");
                Assert.False(Get<bool>(g, "gameOver"));
                Assert.False(Get<bool>(g, "beatTopScore"));

                // A tie does not beat the top score.
                yield return Press("Return");
                // The same single centred click scores 3 again, equal to the top score.
                yield return Click(g, Target(g));
                Set(g, "timer", 0.01f);
                yield return HOLD;
                Assert.True(Get<bool>(g, "gameOver"));
                Assert.Equal(3, Get<int>(g, "lastScore"));
                Assert.Equal(3, Get<int>(g, "topScore"));
                Assert.False(Get<bool>(g, "beatTopScore"));
            }
            Play(steps);
        }
    }
}
