/*
 * Runs a timed click-the-target game with three states held in the isRunning, isPaused and
 * gameOver flags: a menu, a ten-second round that can be paused, and a game-over screen. Update
 * reads the keyboard and mouse each frame and moves between these states. It counts the timer down
 * only while gameIsRunning is true, and it scores clicks by their distance from targetPosition.
 * Draw reads the same flags and fields to pick what to render, so it shows whatever state Update
 * last left. resetGame goes back to the menu and keeps topScore and lastScore.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System;
using Microsoft.Xna.Framework.Input;

namespace shootingGallery {
    public class Game1 : Game {
        private GraphicsDeviceManager graphics;
        private SpriteBatch spriteBatch;
        private Texture2D target_Sprite, crosshairs_Sprite, background_Sprite;
        private SpriteFont gameFont;
        /// <summary>
        /// Ring radii in pixels from the target centre: a click closer than 17 scores 3, closer
        /// than 29 scores 2, and closer than 45 scores 1, so a click 20 pixels away scores 2.
        /// </summary>
        private const int TARGET_RADIUS = 45;
        private const int TARGET_RADIUS_INNER = 29;
        private const int TARGET_RADIUS_CENTER = 17;
        /// <summary>
        /// Centre of the target, the point that hit distances are measured from; it starts at (300,
        /// 300) and moves after each hit.
        /// </summary>
        private Vector2 targetPosition = new Vector2(300, 300);
        private MouseState mState;
        float mouseTargetDist;
        /// <summary>
        /// Edge flag for the left button: it is cleared on any press and set again only once the
        /// button is up, so holding the button counts as one click.
        /// </summary>
        bool mReleased = true;
        int score;
        /// <summary>
        /// Seconds left in the round; it counts down only while gameIsRunning is true and resetGame
        /// sets it back to 10.
        /// </summary>
        float timer = 10;
        /// <summary>
        /// escReleased works like mReleased but for Escape, so one held press cannot pause the
        /// round and then reset it on the following frames.
        /// </summary>
        bool isRunning, isPaused, gameOver, escReleased = true;
        int topScore = 0, lastScore = 0;
        bool beatTopScore = false;




        public Game1() {
            graphics = new GraphicsDeviceManager(this);
            Content.RootDirectory = "Content";
        }

        /// <summary>
        /// Allows the game to perform any initialization it needs to before starting to run.
        /// This is where it can query for any required services and load any non-graphic
        /// related content.  Calling base.Initialize will enumerate through any components
        /// and initialize them as well.
        /// </summary>
        protected override void Initialize() {
            base.Initialize();
        }

        /// <summary>
        /// LoadContent will be called once per game and is the place to load
        /// all of your content.
        /// </summary>
        protected override void LoadContent() {
            // Create a new SpriteBatch, which can be used to draw textures.
            spriteBatch = new SpriteBatch(GraphicsDevice);

            target_Sprite = Content.Load<Texture2D>("target");
            crosshairs_Sprite = Content.Load<Texture2D>("crosshairs");
            background_Sprite = Content.Load<Texture2D>("sky");
            gameFont = Content.Load<SpriteFont>("galleryFont");
            
        }

        /// <summary>
        /// UnloadContent will be called once per game and is the place to unload
        /// all content.
        /// </summary>
        protected override void UnloadContent() {
        }

        /// <summary>
        /// Allows the game to run logic such as updating the world,
        /// checking for collisions, gathering input, and playing audio.
        /// </summary>
        /// <param name="gameTime">Provides a snapshot of timing values.</param>
        protected override void Update(GameTime gameTime) {
            // Menu state, neither playing nor finished: Enter starts the round, and Escape quits
            // only if Escape has been let go since it was last used.
            if (!isRunning && !gameOver) {
                if(Keyboard.GetState().IsKeyDown(Keys.Escape) && escReleased) {
                    Exit();
                }
                if (Keyboard.GetState().IsKeyDown(Keys.Enter)) {
                    isRunning = true;
                }
            }
            // While playing, a fresh Escape press pauses the round; on the game-over screen it
            // clears beatTopScore and returns to the menu.
            if (Keyboard.GetState().IsKeyDown(Keys.Escape) && escReleased && !isPaused) {
                if (gameOver) {
                    beatTopScore = false;
                    escReleased = false;
                    resetGame();
                } else {
                    isPaused = true;
                    escReleased = false;
                }
            } else if (isPaused) {
                // While paused, a fresh Escape abandons the round and returns to the menu, and
                // Enter resumes with the timer where it stopped.
                if (Keyboard.GetState().IsKeyDown(Keys.Escape) && escReleased) {
                    escReleased = false;
                    resetGame();
                }
                if (Keyboard.GetState().IsKeyDown(Keys.Enter)) {
                    isPaused = false;
                }
            }

            // The end of the round is checked before this frame's countdown, so the frame that
            // takes timer to zero or below still accepts clicks and the end is seen on the next
            // frame. This check repeats every frame on the game-over screen, but topScore already
            // equals score by then, so beatTopScore is not set again.
            if (timer <= 0) {
                lastScore = score;
                if (score > topScore) {
                    beatTopScore = true;
                    topScore = score;
                }
                gameOver = true;
                isRunning = false;
            }

            if (gameIsRunning()) {
                timer -= (float)gameTime.ElapsedGameTime.TotalSeconds;
            }

            // The mouse is read every frame in every state, because Draw uses mState to place the
            // crosshair even on the menu screens.
            mState = Mouse.GetState();

            mouseTargetDist = Vector2.Distance(targetPosition, new Vector2(mState.X, mState.Y));

            // Only a press that follows a release counts, and a press outside the target or while
            // no round is running still uses up that press.
            if (mState.LeftButton == ButtonState.Pressed && mReleased) {
                if (mouseTargetDist < TARGET_RADIUS && gameIsRunning()) {
                    if(mouseTargetDist < TARGET_RADIUS_CENTER) { //hit TRIPLE SHOT SCORE
                        score += 3;
                    } else if (mouseTargetDist < TARGET_RADIUS_INNER) {//hit DOUBLE SHOT SCORE
                        score += 2;
                    } else {
                        score++;
                    }
                    // The new centre keeps the whole target on screen: the upper bound of Next is
                    // exclusive, so for an 800-pixel-wide buffer X falls between 45 and 754.
                    Random rnd = new Random();
                    targetPosition.X = rnd.Next(TARGET_RADIUS, graphics.PreferredBackBufferWidth - TARGET_RADIUS);
                    targetPosition.Y = rnd.Next(TARGET_RADIUS, graphics.PreferredBackBufferHeight - TARGET_RADIUS);
                    }
                mReleased = false;
            }
            // These re-arm the click and Escape edges once the button or key is up again, whatever
            // state the game is in.
            if (mState.LeftButton == ButtonState.Released) {
                mReleased = true;
            }
            if(Keyboard.GetState().IsKeyUp(Keys.Escape)) {
                escReleased = true;
            }
            base.Update(gameTime);
        }

        /// <summary>
        /// This is called when the game should draw itself.
        /// </summary>
        /// <param name="gameTime">Provides a snapshot of timing values.</param>
        protected override void Draw(GameTime gameTime) {
            spriteBatch.Begin();
            // The background is greyed out while paused and on the game-over screen.
            spriteBatch.Draw(background_Sprite, new Vector2(0,0), (isPaused || gameOver) ? Color.Gray : Color.White);
            if (isRunning) {
                // The target is hidden while paused, and it is drawn with its top-left corner
                // TARGET_RADIUS up and left of targetPosition, the point the hit test measures
                // from.
                if(!isPaused)
                    spriteBatch.Draw(target_Sprite, new Vector2(targetPosition.X - TARGET_RADIUS, targetPosition.Y - TARGET_RADIUS), Color.White);
                // Math.Ceiling rounds the countdown up, so 9.2 seconds shows as 10 and 0.3 shows
                // as 1; the text is dimmed while paused.
                spriteBatch.DrawString(gameFont, "Time Remaining: " + Math.Ceiling(timer), new Vector2(3, 3), isPaused ? (Color.Gray * 0.3f) : Color.White);
                spriteBatch.DrawString(gameFont, "Score: " + score, new Vector2(3, 40), isPaused ? (Color.Gray * 0.3f) : Color.White);
            } else {
                if (gameOver) {
                    // The game-over text is placed at fixed pixel offsets from the centre of the
                    // back buffer.
                    spriteBatch.DrawString(gameFont, "Score: " + lastScore, new Vector2(graphics.PreferredBackBufferWidth / 2 - 70, graphics.PreferredBackBufferHeight / 2 - 80), Color.White);
                    spriteBatch.DrawString(gameFont, beatTopScore ? "You beat your top score!" : "Better Luck next time!", new Vector2(graphics.PreferredBackBufferWidth / 2 - 170, graphics.PreferredBackBufferHeight / 2 + 8), beatTopScore ? Color.Gold : Color.Red);
                    spriteBatch.DrawString(gameFont, "Press Esc to return to main menu", new Vector2(graphics.PreferredBackBufferWidth / 2 - 235, graphics.PreferredBackBufferHeight / 2 + 40), Color.White);
                } else {
                    spriteBatch.DrawString(gameFont, "Target Bapper", new Vector2(graphics.PreferredBackBufferWidth / 2 - 100, graphics.PreferredBackBufferHeight / 2 - 100), Color.Red);
                    spriteBatch.DrawString(gameFont, "Press Enter to start", new Vector2(graphics.PreferredBackBufferWidth / 2 - 140, graphics.PreferredBackBufferHeight / 2 - 20), Color.White);
                    spriteBatch.DrawString(gameFont, "Press Esc to quit", new Vector2(graphics.PreferredBackBufferWidth / 2 - 120, graphics.PreferredBackBufferHeight / 2 + 10), Color.White);
                    spriteBatch.DrawString(gameFont, "Top Score: " + topScore, new Vector2(5, graphics.PreferredBackBufferHeight - 70), Color.White);
                    spriteBatch.DrawString(gameFont, "Recent Score: " + lastScore, new Vector2(5, graphics.PreferredBackBufferHeight - 40), Color.White);
                }
            }

            // The crosshair is drawn last so it sits above every screen, shifted 25 pixels up and
            // left of the cursor.
            spriteBatch.Draw(crosshairs_Sprite, new Vector2(mState.X - 25, mState.Y - 25), Color.White);
            spriteBatch.End();

            base.Draw(gameTime);
        }

        /// <summary>
        /// True only during a round that is not paused; it gates both the countdown and scoring.
        /// </summary>
        public bool gameIsRunning() {
            return isRunning && !isPaused;
        }

        /// <summary>
        /// Goes back to the menu with a fresh 10-second round. It leaves topScore, lastScore and
        /// beatTopScore as they are, so the caller clears beatTopScore where that is needed.
        /// </summary>
        public void resetGame() {
            score = 0;
            timer = 10;
            isRunning = false;
            isPaused = false;
            gameOver = false;
        }
    }
}
