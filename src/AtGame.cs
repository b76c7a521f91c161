/*
 * Runs the game: the constructor sets up full-screen graphics at the desktop resolution, and the
 * game loop calls Update to poll input and drive the active control mode, and Draw to render it.
 * Game data is loaded on the second Draw. The first frame only shows the logo, and Update does
 * nothing but the base call until DataLoaded is set. All drawing goes through a deferred sprite
 * list: callers queue Sprite entries between SpriteBegin and SpriteEnd, and SpriteEnd groups runs
 * of entries into indexed-triangle draws through one custom effect. Layout uses a virtual screen
 * 1080 units high. Frames go to an off-screen target and are stretched whenever that differs from
 * the physical size. Control modes are switched by name, and the switch takes effect at the next
 * UpdateControlMode.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Xml;
using System.Xml.Serialization;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using Microsoft.Xna.Framework.Storage;
using Microsoft.Xna.Framework.Net;

namespace At
{
    /// <summary>
    /// This is the main type for your game
    /// </summary>
    public class AtGame : Microsoft.Xna.Framework.Game
    {
        public const bool REALTIME_UPDATES_ENABLED = false;
        /// <summary>
        /// Assigned in the constructor, so it stays null until an AtGame has been created and then
        /// refers to the most recently created one.
        /// </summary>
        public static At.AtGame Instance;     // hack to access context from anywhere

        // sound stuff
        public AudioEngine audio_engine;
        public SoundBank sound_bank_music;           // for playing music
        public SoundBank sound_bank_sounds;          // for playing sounds
        /// <summary>
        /// Wave banks hold the audio data that sound-bank cues play. LoadGameData creates them
        /// right after the audio engine, before LoadData builds the two sound banks on the same
        /// engine.
        /// </summary>
        public WaveBank wave_bank_music;
        public WaveBank wave_bank_sounds; 

        // network stuff
        public NetworkSession ns;

        // match stuff
        public Match match;

        // GameScreen connection for each human player
        public Dictionary<uint, ClientScreen> client_screens;
        /// <summary>
        /// Match time of the last TestUpdateScreens pass, used to throttle it. client_screens, just
        /// above, is keyed by player id and must hold only ids that match.GetPlayerById resolves to
        /// a HumanPlayer.
        /// </summary>
        public double test_last_update;

        /// <summary>
        /// Every name here is loaded by LoadScreens from Content/def/screen/&lt;name&gt;.xml.
        /// GetScreen only knows these names, so a new screen must be added both here and as a file.
        /// </summary>
        private String[] screens_list = {
            "Start",
            "MainMenu",
            "Game",
            "GameInPortTrade",
            "GameInPortUpgrade",
            "GameInPortQuests",
            "GameAttack",
            "EnemyMove",
            "Lobby",
            "Join",
            "PlayerControlMessage",
            "PlayerControlMessageBig",
            "GameOver",
            "GameOverVictory",
            "GameMenu",
            "Fighting",
            "Trading",
            "Quests",
            "Explore",
            "Controls",
            "Loading",
            "PlayerInfo",
            "GoalInfo",
            "Credits",
            "QuestInfo",
            "Port",
            "Upsell",
        };

        // screens
        public Screens screens;
        /// <summary>
        /// Filled by LoadScreens from screens_list. A null entry counts as unknown in GetScreen.
        /// </summary>
        public Dictionary<String, Screen> screens_dictionary;

        /// <summary>
        /// Records icon names already reported by GetIcon, so each missing name is logged once
        /// rather than every frame it is drawn.
        /// </summary>
        public Dictionary<string, bool> missing_icons = new Dictionary<string, bool>();

        // effects
        public Texture2D ShowFrameTexture;
        /// <summary>
        /// ShowFrameTexture, just above, is the "testgrid" texture that DrawScreen stretches over
        /// regions flagged ShowFrame. eff_save_state_mode is the mode passed to eff_sprites.Begin
        /// for every batch.
        /// </summary>
        public SaveStateMode eff_save_state_mode;
        /// <summary>
        /// Loaded in LoadContent. SpriteEnd sets its Saturation, ScreenSize and ClipWindow
        /// parameters, and SpriteDrawBatch sets BaseTexture and picks the technique whose index
        /// equals the sprite's SpriteEffect value.
        /// </summary>
        public Effect eff_sprites;
        /// <summary>
        /// The virtual-screen fields are set together by SetupVirtualScreen and read by the getters
        /// below, CreateRenderTargets and DrawLogo.
        /// </summary>
        public Rectangle virtual_scr_rect;
        public FRectangle virtual_scr_frect;
        public Vector2 virtual_scr_size, physical_scr_size;
        public float virtual_scr_scl;
        /// <summary>
        /// Size sent to the effect as ScreenSize on each SpriteEnd. SetupSprites sets it to the
        /// virtual screen size. The two-argument overload lets a caller describe a target of a
        /// different size before flushing.
        /// </summary>
        public Vector2 sprite_render_target_size;

        // sprite batch for deferred drawing
        public struct Sprite
        {
            /// <summary>
            /// One queued quad. ScrRect is in virtual-screen units. TexRect is in normalized
            /// texture coordinates from 0 to 1, and a negative width or height mirrors the image.
            /// color is the packed RGBA value, effect selects the technique, and rotation is in
            /// radians about the quad's center.
            /// </summary>
            public Texture2D tex;
            public FRectangle ScrRect;
            public FRectangle TexRect;
            public uint color;
            public SpriteEffect effect;
            public float rotation;
            /// <summary>
            /// Draws the whole texture: TexRect 0,0,1,1 maps its full extent onto ScrRect, with no
            /// rotation and the Normal technique.
            /// </summary>
            public Sprite(Texture2D t, FRectangle d, Color c)
            {
                ScrRect = d;
                TexRect = new FRectangle(0, 0, 1, 1);
                tex = t;
                color = c.PackedValue;
                effect = SpriteEffect.Normal;
                rotation = 0;
            }

            /// <summary>
            /// Draws only the normalized sub-rectangle s of the texture, for atlas icons and font
            /// glyphs, without rotation.
            /// </summary>
            public Sprite(Texture2D t, FRectangle d, FRectangle s, Color c)
            {
                tex = t;
                ScrRect = d;
                TexRect = s;
                color = c.PackedValue;
                effect = SpriteEffect.Normal;
                rotation = 0;
            }
            /// <summary>
            /// Sets every field. This is the form DrawIconToRectangle, text drawing and DrawLogo
            /// use when they need a technique other than Normal or a rotation.
            /// </summary>
            public Sprite(Texture2D t, FRectangle d, FRectangle s, Color c, SpriteEffect e, float r)
            {
                tex = t;
                ScrRect = d;
                TexRect = s;
                color = c.PackedValue;
                effect = e;
                rotation = r;
            }
        }

        // sprites
        public List<Sprite> sprite_batch = new List<Sprite>();
        /// <summary>
        /// The sprite_batch list above is the queue every Draw* and SpriteDraw method appends to.
        /// It is drawn in insertion order, so later entries cover earlier ones. ClipWindow is
        /// copied to the effect's ClipWindow parameter at each SpriteEnd, so a change applies to
        /// the whole flush that follows it.
        /// </summary>
        public Vector4 ClipWindow = new Vector4(40, 840, 50, 550);
        /// <summary>
        /// 16384 vertices and 24576 indices hold exactly 4096 quads, at 4 vertices and 6 indices
        /// each. SpriteEnd splits runs at buffer_vertices.Length / 4 = 4096 sprites. The highest
        /// vertex index, 16383, fits in a short.
        /// </summary>
        ColorVertex[] buffer_vertices = new ColorVertex[16384];
        short[] buffer_indices = new short[24576];

        // texts
        public Texts texts;

        // keyboard
        public KeyboardState keyboard_state;
        /// <summary>
        /// keyboard_state, above, is the current frame's state. last_keyboard_state is the previous
        /// frame's. Update shifts one into the other before reading the keyboard, and the edge
        /// tests below compare the pair.
        /// </summary>
        public KeyboardState last_keyboard_state;

        // control modes
        ControlMode current_control_mode;
        /// <summary>
        /// current_control_mode, above, receives Update and Draw every frame. next_control_mode is
        /// a pending switch, set by SwitchControlMode and applied and cleared by UpdateControlMode.
        /// control_modes is the registry searched by name.
        /// </summary>
        ControlMode next_control_mode;
        List<ControlMode> control_modes;

        // settings and options
        public Settings CurrentSettings = new Settings();
        /// <summary>
        /// The CurrentSettings field above starts with the defaults in the Settings field
        /// initializers, and LoadSettings replaces it. SettingsPath is relative, so the file is
        /// read and written in the process working directory.
        /// </summary>
        public String SettingsPath = "settings.xml";

        /// <summary>
        /// True only while a network session object exists and has not been disposed. The members
        /// below treat false as local play.
        /// </summary>
        public bool NetIsOk
        {
            get
            {
                if (ns == null)
                    return false;
                return !ns.IsDisposed;
            }
        }

        /// <summary>
        /// Without a live session this returns true, so single-machine play always counts as having
        /// a local player.
        /// </summary>
        public bool NetExistsLocalPlayer
        {
            get
            {
                if (!NetIsOk)
                    return true;
                return ns.LocalGamers.Count > 0;
            }
        }

        /// <summary>
        /// In a session, a player is local only if it is the Player stored in the Tag of the first
        /// local gamer. The as-cast gives null when the Tag holds something else, and then only a
        /// null p would match. With no session, every player is local.
        /// </summary>
        public bool IsLocalPlayer(Player p)
        {
            if (NetIsOk)
            {
                Player local = ns.LocalGamers[0].Tag as Player;
                return p == local;
            }
            return true;
        }

        /// <summary>
        /// The machine counts as host when there is no live session or when the session says it is
        /// host.
        /// </summary>
        public bool IsHost
        {
            get { return !NetIsOk || ns.IsHost; }
        }

        /// <summary>
        /// Runs at most once per 0.1 units of match time. For example, after a pass at t = 5.0, a
        /// call at t = 5.05 returns at once and a call at t = 5.12 runs. Each pass reads the stream
        /// from the matching human player's sscr and hands it to that player's ClientScreen to
        /// execute.
        /// </summary>
        public void TestUpdateScreens()
        {
            if (match == null)
                return;
            if (match.t < test_last_update + 0.1)
                return;
            test_last_update = match.t;

            foreach (KeyValuePair<uint, ClientScreen> cs in client_screens)
            {
                HumanPlayer hp = match.GetPlayerById(cs.Key) as HumanPlayer;
                Stream s = hp.sscr.Read();
                cs.Value.Execute(s);
            }
        }

        /// <summary>
        /// Builds a fresh dictionary each call, so calling it again reloads every screen in
        /// screens_list from disk.
        /// </summary>
        public void LoadScreens()
        {
            screens_dictionary = new Dictionary<string, Screen>();
            foreach (string s in screens_list)
                screens_dictionary[s] = Screen.LoadFromXMLFile(Content.RootDirectory + "/def/screen/" + s + ".xml");
        }

        /// <summary>
        /// Both a missing name and a null entry throw InvalidOperationException naming the screen,
        /// so callers never get a null Screen.
        /// </summary>
        public Screen GetScreen(string name) 
        {
            Screen scr;
            if (!screens_dictionary.TryGetValue(name, out scr) || scr == null)
                throw new InvalidOperationException("Unknown screen " + name);
            return scr;
        }

        /// <summary>
        /// Falls back to the "testgrid" icon for unknown names and logs each unknown name only
        /// once. It needs LoadIcons to have run. If "testgrid" is itself missing, the final lookup
        /// throws KeyNotFoundException.
        /// </summary>
        public Icon GetIcon(string name)
        {
            if (icons_dictionary.ContainsKey(name))
                return icons_dictionary[name];
            if (!missing_icons.ContainsKey(name))
            {
                missing_icons.Add(name, true);
                Log.Out("Missing icon: " + name);
            }
            return icons_dictionary["testgrid"];
        }

        public void DrawIcon(string name, FRectangle dest_rect, Color color, SpriteEffect eff)
        {
            Icon icon = GetIcon(name);
            DrawIcon(icon, dest_rect, color, eff);
        }

        /// <summary>
        /// The source rectangle comes from the icon's own atlas area, scaled by the texture's pixel
        /// size. The icon is stretched to fill dest_rect with no alignment and no rotation.
        /// </summary>
        public void DrawIcon(Icon i, FRectangle dest_rect, Color color, SpriteEffect eff)
        {
            FRectangle src_rect = i.ComputeFRectangle(i.TextureHandle.Width, i.TextureHandle.Height);
            sprite_batch.Add(new Sprite(i.TextureHandle, dest_rect, src_rect, color, eff, 0));
        }

        /// <summary>
        /// Short form: centers the text both ways at scale 1.
        /// </summary>
        public void DrawTextToRegion(Screen scr, string text, string region, AtgFont sf, int shadow_x, int shadow_y, Color color)
        {
            DrawTextToRegion(scr, text, region, sf, shadow_x, shadow_y, color, AlignFlags.HCenter | AlignFlags.VCenter, 1);
        }

        /// <summary>
        /// Keeps the given alignment and uses scale 1.
        /// </summary>
        public void DrawTextToRegion(Screen scr, string text, string region, AtgFont sf, int shadow_x, int shadow_y, Color color, AlignFlags af)
        {
            DrawTextToRegion(scr, text, region, sf, shadow_x, shadow_y, color, af, 1);
        }


        /// <summary>
        /// Runs once, from Draw, on the game thread. The order matters. Control modes come first
        /// and leave StartScreen pending. Fonts come before screens and texts. SetTextColors needs
        /// Global.Settings, which the constructor loads. The audio engine and wave banks must exist
        /// before LoadData creates the sound banks and applies volumes. DataLoaded is set true only
        /// at the end, so Update and Draw keep to the loading path until everything is in place.
        /// </summary>
        void LoadGameData()
        {
            Log.Out("LoadGameData begin\n");

            InitControlModes();
            gamepads = new GamepadGroup();

            menu_font = new AtgFont(this, "MenuFont", 118, 82, 40, 32);
            game_font = new AtgFont(this, "GameFont", 70, 42, 24, 16);
            debug_font = new AtgFont(this, "DebugFont", 24, 0, 0, 10);
            ruler_font = new AtgFont(this, "RulerFont", 35, 22, 22, 4);
            SetTextColors();

            LoadingBackgroundTexture = LoadTexture2D("game/map/big_paper");
            LoadingIconTexture = LoadTexture2D("game/animation/animated_dolphin512");

            LoadScreens();
            LoadTexts();

            DataLoaded = false;

            {
                // These audio paths are relative to the working directory and do not use
                // Content.RootDirectory.
                audio_engine = new AudioEngine("Content\\Sound\\at.xgs");
                wave_bank_music = new WaveBank(audio_engine, "Content\\Sound\\music.xwb");
                wave_bank_sounds = new WaveBank(audio_engine, "Content\\Sound\\sounds.xwb");
            }

            LoadData();
            DataLoaded = true;

            Log.Out("LoadGameData end\n");
        }

        /// <summary>
        /// Allows the game to perform any initialization it needs to before starting to run.
        /// This is where it can query for any required services and load any non-graphic
        /// related content.  Calling base.Initialize will enumerate through any components
        /// and initialize them as well.
        /// </summary>
        protected override void Initialize()
        {
            // Resetting the frame counter makes the first Draw show only the logo. The loading
            // work waits for the second Draw. base.Initialize then leads to LoadContent.
            RenderFrameIndex = 0;
            base.Initialize();
        }

        /// <summary>
        /// Draws the icon named by button into tr with the given alignment flags, with no technique
        /// change and no rotation, and returns is_mouse.
        /// </summary>
        public bool DrawButtonToRect(string button, string name, FRectangle tr, Color col, AlignFlags flags)
        {
            bool is_mouse = false;
            DrawIconToRectangle(button, tr, col, flags);
            return is_mouse;        // they use a connected mouse
        }

        /// <summary>
        /// Returns null whenever the active mode is not a GameControlMode, so callers must check
        /// the result.
        /// </summary>
        public GameControlMode GetGameControlMode() { return current_control_mode as GameControlMode; }

        /// <summary>
        /// Indexed by TextColor values and sized TextColor.Count. It is filled once by
        /// SetTextColors, so it must be filled before any GetFontColor call.
        /// </summary>
        Color[] TextColors;

        /// <summary>
        /// Copies the colors from Global.Settings at the time of the call. Later changes to those
        /// settings show up only if this runs again.
        /// </summary>
        private void SetTextColors()
        {
            TextColors = new Color[(int)TextColor.Count];
            TextColors[(int)TextColor.Normal] = Global.Settings.NormalTextColor;
            TextColors[(int)TextColor.Grey] = Global.Settings.GreyTextColor;
            TextColors[(int)TextColor.Disabled] = Global.Settings.DisabledTextColor;
            TextColors[(int)TextColor.TradeActive] = Global.Settings.TradeActiveTextColor;
            TextColors[(int)TextColor.TradeUnable] = Global.Settings.TradeUnableTextColor;
            TextColors[(int)TextColor.CardNumber] = Global.Settings.CardNumberColor;
            TextColors[(int)TextColor.Ruler] = Global.Settings.RulerColor;
            TextColors[(int)TextColor.AcceptedQuest] = Global.Settings.AcceptedQuest;
            TextColors[(int)TextColor.AcceptedQuestGrey] = Global.Settings.AcceptedQuestGrey;
            TextColors[(int)TextColor.TutorialTextColor] = Global.Settings.TutorialTextColor;
        }

        public Color GetFontColor(TextColor tc)
        {
            return TextColors[(int)tc];
        }

        /// <summary>
        /// Returns the stored color with its alpha replaced. For example, A = 128 keeps the Normal
        /// color's R, G and B with alpha 128. A = 255 returns the stored color unchanged, including
        /// its own alpha.
        /// </summary>
        public Color GetFontColor(byte A, TextColor tc)
        {
            if (A == 255)
                return TextColors[(int)tc];
            Color c = TextColors[(int)tc];
            return new Color(c.R, c.G, c.B, A);
        }

        /// <summary>
        /// LoadContent will be called once per game and is the place to load
        /// all of your content.
        /// </summary>
        protected override void LoadContent()
        {
            // SetupVirtualScreen must come first, because both CreateRenderTargets and
            // SetupSprites read the virtual and physical sizes it sets.
            Log.Out("LoadContent\n");
            SetupVirtualScreen();
            CreateRenderTargets();

            ShowFrameTexture = LoadTexture2D("testgrid");
            SetupSprites();
            spriteBatch = new SpriteBatch(GraphicsDevice);

            // Vertex layout: a Vector2 position at byte 0, a Vector2 texture coordinate at byte 8
            // and a packed color at byte 16, 20 bytes per vertex. The ColorVertex values written
            // by SpriteDrawBatch must have this same layout.
            VertexElement[] vd_elements_xyuv_color = new VertexElement[]
            {
                new VertexElement(0, 0, VertexElementFormat.Vector2, VertexElementMethod.Default, VertexElementUsage.Position, 0),
                new VertexElement(0, 8, VertexElementFormat.Vector2, VertexElementMethod.Default, VertexElementUsage.TextureCoordinate, 0),
                new VertexElement(0, 16, VertexElementFormat.Color, VertexElementMethod.Default, VertexElementUsage.Color, 0),
            };
            vd_xyuv_color = new VertexDeclaration(GraphicsDevice, vd_elements_xyuv_color);

            // The effect's techniques are picked by index from SpriteEffect values, so their order
            // in this asset must match that enum.
            eff_sprites = Content.Load<Effect>("effect/sprites");

            logo = LoadTexture2D("menu/logo");
        }

        /// <summary>
        /// The SpriteBatch here only brackets the custom batches in SpriteBegin and SpriteEnd, and
        /// copies MainRT to the back buffer in Draw.
        /// </summary>
        public SpriteBatch spriteBatch;

        /// <summary>
        /// Created in LoadGameData. DrawScreen uses game_font for text regions with Font 0 and
        /// menu_font for all others.
        /// </summary>
        public AtgFont menu_font;
        public AtgFont game_font;
        public AtgFont debug_font;
        public AtgFont ruler_font;

        /// <summary>
        /// The virtual height is always 1080 and the width keeps the display's aspect ratio. For
        /// example, 1280x720 gives a virtual size of 1920x1080 with scale 0.667, and 1280x1024
        /// gives 1350x1080 with scale about 0.948.
        /// </summary>
        public void SetupVirtualScreen()
        {
            physical_scr_size = new Vector2(GraphicsDevice.Viewport.Width, GraphicsDevice.Viewport.Height);
            virtual_scr_size = new Vector2(GraphicsDevice.Viewport.Width * (1080.0f / GraphicsDevice.Viewport.Height), 1080);
            virtual_scr_rect = new Rectangle(0, 0, (int)virtual_scr_size.X, (int)virtual_scr_size.Y);
            virtual_scr_frect = new FRectangle(0, 0, virtual_scr_size.X, virtual_scr_size.Y);
            virtual_scr_scl = GraphicsDevice.Viewport.Height / 1080.0f;
        }

        public float GetVirtualScreenScale() { return virtual_scr_scl; }
        public FRectangle GetVirtualScreenFRectangle() { return virtual_scr_frect; }
        public Rectangle GetVirtualScreenRectangle() { return virtual_scr_rect; }
        public Vector2 GetVirtualScreenSize() { return virtual_scr_size; }

        /// <summary>
        /// Converts pos from virtual units to physical pixels with the virtual scale and passes the
        /// same factor on as the text scale.
        /// </summary>
        public void DebugString(AtgFont sf, string str, Vector2 pos, Color col)
        {
            float scl = GetVirtualScreenScale();
            SpriteDrawString(sf, str, pos * scl, col, scl);
        }

        /// <summary>
        /// Resets the size sent to the effect back to the virtual screen size.
        /// </summary>
        public void SetupSprites()
        {
            SetSpriteRenderTargetSize();
        }

        public void SetSpriteRenderTargetSize()
        {
            sprite_render_target_size = GetVirtualScreenSize();
        }

        public void SetSpriteRenderTargetSize(float w, float h)
        {
            sprite_render_target_size = new Vector2(w,h);
        }

        /// <summary>
        /// Clearing first means sprites left in the queue from an earlier unfinished pass are never
        /// drawn. Every call must be paired with SpriteEnd, which ends the SpriteBatch started
        /// here.
        /// </summary>
        public void SpriteBegin()
        {
            sprite_batch.Clear();
            spriteBatch.Begin();
        }

        /// <summary>
        /// Flushes the queue in order. If the effect has been disposed, queued sprites are thrown
        /// away without drawing. spr holds the first sprite of the batch being built. For example,
        /// textures A, A, B, A give three draws covering sprites 0–1, 2 and 3.
        /// </summary>
        public void SpriteEnd()
        {
            if (sprite_batch.Count > 0)
            {
                if (!eff_sprites.IsDisposed)
                {
                    Vector2 sz = sprite_render_target_size;

                    eff_sprites.Parameters["Saturation"].SetValue(new Vector4(CurrentSettings.Saturation, 0, 0, 0));
                    // ScreenSize carries the target size and its reciprocals, so 1920x1080 sends
                    // (1920, 1080, 1/1920, 1/1080).
                    eff_sprites.Parameters["ScreenSize"].SetValue(new Vector4(sz.X, sz.Y, 1.0f / sz.X, 1.0f / sz.Y));
                    eff_sprites.Parameters["ClipWindow"].SetValue(ClipWindow);

                    GraphicsDevice.VertexDeclaration = vd_xyuv_color;

                    int batch_start = 0;
                    // Sprite 0 opens the first batch, which is why the scan starts at index 1.
                    Sprite spr = sprite_batch[0];

                    for (int i = 1; i < sprite_batch.Count; i++)
                    {
                        Sprite ss = sprite_batch[i];

                        // A new batch starts whenever the texture or technique changes, or the
                        // buffers are full. Interleaving two textures therefore costs one draw
                        // call per switch.
                        if (ss.tex != spr.tex || ss.effect != spr.effect || i - batch_start == buffer_vertices.Length / 4)
                        {
                            SpriteDrawBatch(batch_start, i - batch_start);

                            batch_start = i;
                            spr = sprite_batch[i];
                        }
                    }
                    // The open batch at the end always holds at least one sprite here, and it is
                    // drawn last.
                    if (sprite_batch.Count - batch_start > 0)
                        SpriteDrawBatch(batch_start, sprite_batch.Count - batch_start);
                }

                // The queue is emptied only after a non-empty flush, since an empty queue has
                // nothing to clear.
                sprite_batch.Clear();
            }
            spriteBatch.End();
        }

        /// <summary>
        /// Writes the batch from the start of the shared buffers every time, so each call
        /// overwrites the previous batch's vertices. The texture and technique come from the
        /// batch's first sprite, which is valid because SpriteEnd cuts a batch wherever either one
        /// changes. count must not exceed 4096.
        /// </summary>
        private void SpriteDrawBatch(int start, int count)
        {
            eff_sprites.Parameters["BaseTexture"].SetValue(sprite_batch[start].tex);
            eff_sprites.CurrentTechnique = eff_sprites.Techniques[(byte)sprite_batch[start].effect];

            GraphicsDevice gd = GraphicsDevice;
            gd.VertexDeclaration = vd_xyuv_color;

            ColorVertex[] v_writer = buffer_vertices;
            short[] i_writer = buffer_indices;
            int w = 0, o = 0;
            for (int i = 0; i < count; i++)
            {
                Sprite spr = sprite_batch[start + i];
                float x0 = spr.ScrRect.X;
                float x1 = spr.ScrRect.X + spr.ScrRect.Width;
                float y0 = spr.ScrRect.Y;
                float y1 = spr.ScrRect.Y + spr.ScrRect.Height;

                float u0 = spr.TexRect.X;
                float u1 = spr.TexRect.X + spr.TexRect.Width;
                float v0 = spr.TexRect.Y;
                float v1 = spr.TexRect.Y + spr.TexRect.Height;

                // Unrotated corners in the order top-left, top-right, bottom-right, bottom-left on
                // a y-down screen. For example, ScrRect (10, 20, 30, 40) gives x 10..40 and y
                // 20..60.
                if (spr.rotation == 0)
                {
                    v_writer[w + 0].Set(x0, y0, u0, v0, spr.color);
                    v_writer[w + 1].Set(x1, y0, u1, v0, spr.color);
                    v_writer[w + 2].Set(x1, y1, u1, v1, spr.color);
                    v_writer[w + 3].Set(x0, y1, u0, v1, spr.color);
                }
                else
                {
                    // Each corner is the center plus the half-size offset rotated by the sprite's
                    // angle. With rotation π/2 (c = 0, s = 1) and a 20x10 quad (dx = 10, dy = 5),
                    // the top-left corner lands at (cx + 5, cy − 10). Positive angles turn
                    // clockwise on screen.
                    float cx = (x0 + x1) / 2;
                    float cy = (y0 + y1) / 2;
                    float dx = (x1 - x0) / 2;
                    float dy = (y1 - y0) / 2;
                    float c = (float)Math.Cos(spr.rotation);
                    float s = (float)Math.Sin(spr.rotation);
                    float sdx = s * dx, cdx = c * dx;
                    float sdy = s * dy, cdy = c * dy;

                    v_writer[w + 0].Set(cx - cdx + sdy, cy - sdx - cdy, u0, v0, spr.color);
                    v_writer[w + 1].Set(cx + cdx + sdy, cy + sdx - cdy, u1, v0, spr.color);
                    v_writer[w + 2].Set(cx + cdx - sdy, cy + sdx + cdy, u1, v1, spr.color);
                    v_writer[w + 3].Set(cx - cdx - sdy, cy - sdx + cdy, u0, v1, spr.color);
                }

                // Two triangles per quad, (0,1,2) and (0,2,3), share the diagonal. o / 3 is
                // therefore the triangle count, 2 per sprite.
                i_writer[o + 0] = (short)(w + 0);
                i_writer[o + 1] = (short)(w + 1);
                i_writer[o + 2] = (short)(w + 2);
                i_writer[o + 3] = (short)(w + 0);
                i_writer[o + 4] = (short)(w + 2);
                i_writer[o + 5] = (short)(w + 3);
                o += 6;
                w += 4;
            }

            // The user-array draw sends only the first w vertices and o / 3 triangles, once per
            // pass of the chosen technique.
            eff_sprites.Begin(eff_save_state_mode);
            foreach (EffectPass p in eff_sprites.CurrentTechnique.Passes)
            {
                p.Begin();
                gd.DrawUserIndexedPrimitives<ColorVertex>(PrimitiveType.TriangleList, v_writer, 0, w, i_writer, 0, o / 3);
                p.End();
            }
            eff_sprites.End();
        }

        /// <summary>
        /// The SpriteDraw overloads only queue a sprite. Nothing reaches the screen until the next
        /// SpriteEnd.
        /// </summary>
        public void SpriteDraw(Texture2D tex, FRectangle dest, Color color)
        {
            sprite_batch.Add(new Sprite(tex, dest, color));
        }

        public void SpriteDraw(Texture2D tex, FRectangle dest, FRectangle src, Color color)
        {
            sprite_batch.Add(new Sprite(tex, dest, src, color));
        }

        public void SpriteDraw(Texture2D tex, FRectangle dest, FRectangle src, Color color, SpriteEffect eff)
        {
            sprite_batch.Add(new Sprite(tex, dest, src, color, eff, 0));
        }

        public void SpriteDraw(Texture2D tex, FRectangle dest, FRectangle src, Color color, SpriteEffect eff, float rotation)
        {
            sprite_batch.Add(new Sprite(tex, dest, src, color, eff, rotation));
        }

        public void SpriteDrawString(AtgFont sf, string str, Vector2 pos, Color color, float scale)
        {
        }

        public void SpriteDrawString(AtgFont sf, List<TextArea> strs, Vector2 pos, Color color, float scale)
        {
            foreach (TextArea e in strs)
            {
            }
        }

        /// <summary>
        /// A region name the screen does not define draws nothing. The region's rectangle is
        /// resolved against the whole virtual screen from origin (0, 0).
        /// </summary>
        public void DrawIconToRegion(Screen scr, Icon icon, string region, Color col, AlignFlags flags)
        {
            DrawIconToRegion(scr, icon, region, col, flags, 0);
        }

        public void DrawIconToRegion(Screen scr, Icon icon, string region, Color col, AlignFlags flags, float rot)
        {
            BaseRegion reg = scr.GetRegion(region);
            if (reg == null)
                return;

            FRectangle tr = reg.GetRectangle(new Vector2(0, 0), GetVirtualScreenSize(), scr);

            // The literal 0 passed as the effect is the zero SpriteEffect value.
            DrawIconToRectangle(icon, tr, col, flags, 0, rot);
        }

        public void DrawIconToRegion(Screen scr, string icon, string region, Color col, AlignFlags flags)
        {
            BaseRegion reg = scr.GetRegion(region);
            if (reg == null)
                return;

            FRectangle tr = reg.GetRectangle(new Vector2(0, 0), GetVirtualScreenSize(), scr);

            DrawIconToRectangle(icon, tr, col, flags);
        }
        /// <summary>
        /// Uses the zero SpriteEffect value and no rotation.
        /// </summary>
        public void DrawIconToRectangle(string icon, FRectangle tr, Color col, AlignFlags flags)
        {
            DrawIconToRectangle(icon, tr, col, flags, 0, 0);
        }

        public void DrawIconToRectangle(string icon, FRectangle tr, Color col, AlignFlags flags, SpriteEffect eff ,float rot)
        {
            At.Icon ico = GetIcon(icon);
            DrawIconToRectangle(ico, tr, col, flags, eff, rot);
        }

        /// <summary>
        /// The size depends on the flags. FillKeepRatio is checked first and scales uniformly by
        /// the smaller ratio. For example, a 100x50 icon in a 300x300 rectangle gets s = min(3, 6)
        /// = 3 and becomes 300x150, centered 75 units down. Fill stretches to tr, and no flag keeps
        /// the icon's pixel size. Without a Left/Right or Top/Bottom flag, that axis is centered.
        /// </summary>
        public void DrawIconToRectangle(Icon i, FRectangle tr, Color col, AlignFlags flags, SpriteEffect eff, float rot)
        {
            Vector2 wh = new Vector2();
            Rectangle r;
            if ((flags & AlignFlags.FillKeepRatio) != 0)
            {
                r = i.ComputeRectangle(i.TextureHandle.Width, i.TextureHandle.Height);
                float w = tr.Width / r.Width;
                float h = tr.Height / r.Height;
                float s = Math.Min(w, h);

                wh.X = r.Width * s;
                wh.Y = r.Height * s;
            }
            else if ((flags & AlignFlags.Fill) != 0)
            {
                r = i.ComputeRectangle(i.TextureHandle.Width, i.TextureHandle.Height);
                wh.X = tr.Width;
                wh.Y = tr.Height;
            }
            else
            {
                r = i.ComputeRectangle(i.TextureHandle.Width, i.TextureHandle.Height);
                wh = new Vector2(r.Width, r.Height);
            }

            Vector2 fp = new Vector2();

            if ((flags & AlignFlags.Left) != 0)
                fp.X = tr.X;
            else if ((flags & AlignFlags.Right) != 0)
                fp.X = tr.X + tr.Width - wh.X;
            else
                fp.X = tr.X + tr.Width / 2 - wh.X / 2;

            if ((flags & AlignFlags.Top) != 0)
                fp.Y = tr.Y;
            else if ((flags & AlignFlags.Bottom) != 0)
                fp.Y = tr.Y + tr.Height - wh.Y;
            else
                fp.Y = tr.Y + tr.Height / 2 - wh.Y / 2;

            // Converts the icon's pixel rectangle to normalized texture coordinates. For example,
            // pixel x 256 in a 1024-wide texture becomes u 0.25.
            float tw = 1.0f / i.TextureHandle.Width;
            float th = 1.0f / i.TextureHandle.Height;
            FRectangle fuv = new FRectangle(r.X * tw, r.Y * th, r.Width * tw, r.Height * th);

            // Mirroring moves the start to the far edge and negates the extent. A u-range of 0.25
            // width 0.5 becomes 0.75 width −0.5, so the quad samples from 0.75 back to 0.25.
            if ((flags & AlignFlags.HMirror) != 0)
            {
                fuv.X = fuv.X + fuv.Width;
                fuv.Width = -fuv.Width;
            }

            if ((flags & AlignFlags.VMirror) != 0)
            {
                fuv.Y = fuv.Y + fuv.Height;
                fuv.Height = -fuv.Height;
            }

            sprite_batch.Add(new Sprite(i.TextureHandle, new FRectangle(fp.X, fp.Y, wh.X, wh.Y), fuv, col, eff, rot));
        }

        /// <summary>
        /// Splits text at '@' pairs into plain runs and icon names. The icon name is the text
        /// between two '@' marks. An unmatched '@' throws InvalidOperationException. The output
        /// lists are appended to, not cleared, and always get one more text run than icons.
        /// </summary>
        public Vector2 MeasureStringWithIconSymbols(string text, AtgFont f, List<IconArea> out_icons, List<TextArea> out_texts)
        {
            int num_icons = 0;

            int start = 0;

            float x = 0;

            int I;
            while ((I = text.IndexOf('@', start)) >= 0)
            {
                // For example, with "Gold @coin@ x3": I = 5, so the run is "Gold ". E = 10, so the
                // icon is "coin" and the scan resumes at index 11 with " x3".
                string t = text.Substring(start, I - start);
                Vector2 siz = f.MeasureString(t);

                TextArea text_area = new TextArea();
                text_area.text_start = start;
                text_area.text_len = I - start;
                text_area.x = x;

                x += siz.X;

                text_area.text = t;
                out_texts.Add(text_area);

                int E = text.IndexOf('@', I + 1);
                if (E >= 0)
                {
                    start = E + 1;
                }
                else
                {
                    throw new InvalidOperationException("Mismatched icon directive (@) in text: " + text);
                }

                IconArea icon_area = new IconArea();
                icon_area.x = x;
                // An icon is a square whose side equals the height measured for the text run just
                // before it.
                icon_area.size = siz.Y;

                icon_area.icon = text.Substring(I + 1, E - 1 - I);

                x += icon_area.size;

                out_icons.Add(icon_area);

                num_icons++;
            }

            string st = text.Substring(start);

            TextArea last_text_area = new TextArea();
            last_text_area.text_start = start;
            last_text_area.text_len = text.Length - start;
            last_text_area.x = x;

            last_text_area.text = st;
            out_texts.Add(last_text_area);

            Vector2 siz2 = f.MeasureString(st);
            x += siz2.X;

            // The returned width is the runs and icon squares laid end to end, plus one
            // DisplayLineSpacing per icon. The height is that of the last text run only.
            return new Vector2(x + num_icons * f.DisplayLineSpacing, siz2.Y);
        }

        /// <summary>
        /// One inline icon: x is its offset from the start of the line, and size is the side of its
        /// square.
        /// </summary>
        public struct IconArea
        {
            public float x, size;
            public string icon;
        }

        /// <summary>
        /// One plain run: x is its horizontal offset. text_start and text_len locate it in the
        /// original string, and text holds a copy.
        /// </summary>
        public struct TextArea
        {
            public float x;
            public int text_start;
            public int text_len;
            public string text;
        }

        /// <summary>
        /// A sine ease over k from 0 to 1: 0 at 0, about 0.707 at 0.5 and 1 at 1. The button
        /// animation uses it for fades and scaling.
        /// </summary>
        private float ButtonFn(float k)
        {
            return (float)Math.Sin(k * Math.PI * 0.5);
        }

        /// <summary>
        /// Hands layout to the font's WriteText, which calls back for each glyph. Ordinary glyphs
        /// queue one sprite from the font texture in the given color. Special glyphs queue two
        /// sprites at the same spot: the plain glyph in white, then its pressed version, whose
        /// opacity and size follow how recently the linked gamepad button changed state.
        /// </summary>
        public void DrawTextToRectangle(string text, FRectangle tr, AtgFont sf, int ishadow_x, int ishadow_y, Color color, AlignFlags flags, float text_scale)
        {
            AtgFont.EmitSprite ese = delegate(Texture2D tex2, float x0, float x1, float y0, float y1, float u0, float u1, float v0, float v1)
            {
                sprite_batch.Add(new Sprite(sf.Texture, new FRectangle(x0, y0, x1 - x0, y1 - y0), new FRectangle(u0, v0, u1 - u0, v1 - v0), color, SpriteEffect.NormalText, 0.0f));
            };

            AtgFont.EmitSpecialSprite ess = delegate(Texture2D tex2, char code, float x0, float x1, float y0, float y1, float u0, float u1, float v0, float v1)
            {
                float pressed_opacity = 0;
                float scale = 1;

                // Special glyph codes count from 0xF000, so gx indexes SpecialCharsButtons and
                // must fall within its 64 entries.
                int gx = code - 0xF000;
                Buttons j = SpecialCharsButtons[gx];
                // A zero table entry, or disabled animation, leaves the glyph at full size with no
                // pressed overlay.
                if (j != 0 && SpecialCharsAnimationEnabled)
                {
                    uint ji = (uint)j;
                    // While held, the overlay fades in over 0.2 s and the glyph grows to 1.2x over
                    // 0.1 s. After release both run backwards. For example, 0.05 s after a press
                    // gives opacity sin(π/8) ≈ 0.38 and scale 1 + 0.2·sin(π/4) ≈ 1.14.
                    if (gamepads.ButtonDown(j))
                    {
                        if (LastTimeButtonPressed.ContainsKey(ji))
                        {
                            double lt = RealTime - LastTimeButtonPressed[ji];
                            pressed_opacity = ButtonFn((float)(Math.Min(lt / 0.2, 1.0)));
                            scale = ButtonFn((float)(Math.Min(lt / 0.1, 1.0))) * 0.2f + 1.0f;
                        }
                    }
                    else
                    {
                        if (LastTimeButtonReleased.ContainsKey(ji))
                        {
                            double lt = RealTime - LastTimeButtonReleased[ji];
                            pressed_opacity = 1.0f - ButtonFn((float)(Math.Min(lt / 0.2, 1.0)));
                            scale = (1.0f - ButtonFn((float)(Math.Min(lt / 0.1, 1.0)))) * 0.2f + 1.0f;
                        }
                    }
                }

                // Scales the glyph about its own center. A glyph 40 units wide at scale 1.2
                // becomes 48 wide and starts 4 units further left.
                float cx = x1 - x0;
                float cy = y1 - y0;
                float SCX = scale * cx;
                float SCY = scale * cy;
                float XX = x0 + (cx - SCX) * 0.5f;
                float YY = y0 + (cy - SCY) * 0.5f;

                sprite_batch.Add(new Sprite(sf.TextureSpecialChars,
                    new FRectangle(XX, YY, SCX, SCY),
                    new FRectangle(u0, v0, u1 - u0, v1 - v0),
                    Color.White, SpriteEffect.NormalText, 0.0f));

                sprite_batch.Add(new Sprite(sf.TextureSpecialCharsPressed,
                    new FRectangle(XX, YY, SCX, SCY),
                    new FRectangle(u0, v0, u1 - u0, v1 - v0),
                    new Color(255, 255, 255, (byte)(color.A * pressed_opacity)), SpriteEffect.NormalText, 0.0f));
            };                   

            // Each alignment flag is copied to the matching font flag independently, and
            // text_scale is used on both axes.
            AtgFont.WriteOpt opts = new AtgFont.WriteOpt
            {
                Flags = ((flags & AlignFlags.WrapText) == 0 ? 0 : AtgFont.WriteOpt.Flag.WrapText)
                        | ((flags & AlignFlags.Top) != 0 ? AtgFont.WriteOpt.Flag.VAlignTop : 0)
                        | ((flags & AlignFlags.Bottom) != 0 ? AtgFont.WriteOpt.Flag.VAlignBottom : 0)
                        | ((flags & AlignFlags.VCenter) != 0 ? AtgFont.WriteOpt.Flag.VAlignCenter : 0)
                        | ((flags & AlignFlags.Left) != 0 ? AtgFont.WriteOpt.Flag.HAlignLeft : 0)
                        | ((flags & AlignFlags.Right) != 0 ? AtgFont.WriteOpt.Flag.HAlignRight : 0)
                        | ((flags & AlignFlags.HCenter) != 0 ? AtgFont.WriteOpt.Flag.HAlignCenter : 0),
                Left = tr.X,
                Right = tr.X + tr.Width,
                Top = tr.Y,
                Bottom = tr.Y + tr.Height,
                ScaleX = text_scale,
                ScaleY = text_scale,
                Text = text,
            };

            sf.WriteText(opts, ese, ess);
        }

        /// <summary>
        /// A region the screen does not define draws nothing. Otherwise the text is laid out in the
        /// region's rectangle on the full virtual screen.
        /// </summary>
        public void DrawTextToRegion(Screen scr, string text, string region, AtgFont sf, int ishadow_x, int ishadow_y, Color color, AlignFlags flags, float text_scale)
        {
            BaseRegion reg = scr.GetRegion(region);
            if (reg == null)
                return;

            FRectangle tr = reg.GetRectangle(new Vector2(0, 0), GetVirtualScreenSize(), scr);

            DrawTextToRectangle(text, tr, sf, ishadow_x, ishadow_y, color, flags, text_scale);
        }

        public void DrawScreen(Rectangle parent_rect, Screen scr)
        {
            // Draws every icon and text region with no condition filter.
            DrawScreen(parent_rect, scr, (EnableRegion)null, 1);
        }

        public void DrawScreen(Rectangle parent_rect, Screen scr, float opacity)
        {
            DrawScreen(parent_rect, scr, (EnableRegion)null, opacity);
        }

        public void DrawScreen(Rectangle parent_rect, Screen scr, string filter, float opacity)
        {
            // Shows only the conditional icons and text regions whose Condition equals filter.
            // Elements with no Condition are always drawn.
            DrawScreen(parent_rect, scr, delegate(string s) { return filter == s; }, opacity);
        }

        /// <summary>
        /// Returns whether elements tagged with the given condition string should be drawn.
        /// </summary>
        public delegate bool EnableRegion(string flag);

        /// <summary>
        /// The clear happens at once, but the sprites are only queued. A clear here therefore
        /// erases what was already rendered to the target, while sprites queued earlier in the same
        /// SpriteBegin/SpriteEnd pair are still drawn afterwards. Queue order is icons, then region
        /// frames, then text regions, so text lies on top. Frames in RegionList ignore
        /// region_filter.
        /// </summary>
        public void DrawScreen(Rectangle parent_rect, Screen scr, EnableRegion region_filter, float opacity)
        {
            if (scr.EraseColor.A > 0)
                GraphicsDevice.Clear(scr.EraseColor);
            // draw icons
            byte color_byte = (byte)(opacity * 255);
            // Opacity 0.5 gives alpha 127. This alpha tints icons and frames and replaces the
            // alpha of each text color.
            Color icon_color = new Color(255, 255, 255, color_byte);
            Vector2 parent_xy = new Vector2(parent_rect.X, parent_rect.Y);
            Vector2 parent_wh = new Vector2(parent_rect.Width, parent_rect.Height);
            foreach (ScreenIcon si in scr.IconList)
            {
                if (region_filter != null && si.Condition != null && !region_filter(si.Condition))
                    continue;

                Icon i = GetIcon(si.IconName);

                Texture2D tex = i.TextureHandle;
                // An icon whose texture failed to load in LoadIcons reaches this check and stops
                // drawing with an exception.
                if (tex == null)
                    throw new InvalidOperationException("Unknown icon texture " + i.Texture);
                FRectangle src_rect = i.ComputeFRectangle(tex.Width, tex.Height);
                FRectangle dest_rect = si.GetRectangle(parent_xy, parent_wh, scr);
                SpriteDraw(tex, dest_rect, src_rect, icon_color);
            }

            foreach (Region rg in scr.RegionList)
            {
                if (!rg.ShowFrame)
                    continue;

                Texture2D tex = this.ShowFrameTexture;
                if (tex == null)
                    throw new InvalidOperationException("Unknown 'testgrid' texture");
                FRectangle dest_rect = rg.GetRectangle(parent_xy, parent_wh, scr);
                SpriteDraw(tex, dest_rect, icon_color);
            }

            foreach (TextRegion tr in scr.TextRegionList)
            {
                if (region_filter != null && tr.Condition != null && !region_filter(tr.Condition))
                    continue;

                if (tr.ShowFrame)
                {
                    Texture2D tex = this.ShowFrameTexture;
                    if (tex == null)
                        throw new InvalidOperationException("Unknown 'testgrid' texture");
                    FRectangle dest_rect = tr.GetRectangle(parent_xy, parent_wh, scr);
                    SpriteDraw(tex, dest_rect, icon_color);
                }

                FRectangle text_rect = tr.GetRectangle(parent_xy, parent_wh, scr);
                // Text regions whose rectangle lies entirely outside the vertical span 0..1920 are
                // skipped before any text lookup.
                if (text_rect.Y > 1920 || text_rect.Y + text_rect.Height < 0)
                    continue;

                string text = GetText(tr.Id);
                Color col = GetFontColor(color_byte, tr.Color);

                // Font 0 selects game_font. Every other value selects menu_font.
                AtgFont use_font = (tr.Font == 0) ? game_font : menu_font;

                DrawTextToRectangle(text, text_rect, use_font, tr.ShadowX, tr.ShadowY, col, tr.Align1 | tr.Align2 | tr.Align3, tr.Scale);
            }
        }

        /// <summary>
        /// The file name comes from Global.Settings.Language, so the constructor's settings load
        /// must happen first. Special characters are substituted once here, not on each lookup.
        /// </summary>
        public void LoadTexts()
        {
            texts = new Texts();
            texts.ReadFromXMLFile(Content.RootDirectory + "/text/" + Global.Settings.Language + ".xml");

            texts.ReplaceSpecialChars();
        }

        /// <summary>
        /// HasText lets a caller test an id before asking GetText for it.
        /// </summary>
        public bool HasText(string id)
        {
            return texts.IsValidId(id);
        }

        public string GetText(string id)
        {
            return texts[id];
        }

        /// <summary>
        /// Indexed by special glyph code minus 0xF000. Entries 0–24 link a glyph to a gamepad
        /// button for the press animation. Entries 25–63 are zero, meaning no button.
        /// </summary>
        private static Buttons[] SpecialCharsButtons = new Buttons[]
        {
         /*   0 */    Buttons.A,
         /*   1 */    Buttons.B,
         /*   2 */    Buttons.X,
         /*   3 */    Buttons.Y,         
         /*   4 */    Buttons.Start,
         /*   5 */    Buttons.Back,
         /*   6 */    Buttons.DPadDown,
         /*   7 */    Buttons.DPadLeft,
         /*   8 */    Buttons.DPadRight,
         /*   9 */    Buttons.DPadUp,
         /*  10 */    Buttons.LeftShoulder,
         /*  11 */    Buttons.LeftStick,
         /*  12 */    Buttons.LeftThumbstickDown,
         /*  13 */    Buttons.LeftThumbstickLeft,
         /*  14 */    Buttons.LeftThumbstickRight,
         /*  15 */    Buttons.LeftThumbstickUp,
         /*  16 */    Buttons.BigButton,
         /*  17 */    Buttons.LeftTrigger,
         /*  18 */    Buttons.RightShoulder,
         /*  19 */    Buttons.RightStick,
         /*  20 */    Buttons.RightThumbstickDown,
         /*  21 */    Buttons.RightThumbstickLeft,
         /*  22 */    Buttons.RightThumbstickRight,
         /*  23 */    Buttons.RightThumbstickUp,
         /*  24 */    Buttons.RightTrigger,
    
         /*  25 */    (Buttons)0,
         /*  26 */    (Buttons)0,
         /*  27 */    (Buttons)0,
         /*  28 */    (Buttons)0,
         /*  29 */    (Buttons)0,
         /*  30 */    (Buttons)0,
         /*  31 */    (Buttons)0,
         /*  32 */    (Buttons)0,
         /*  33 */    (Buttons)0,
         /*  34 */    (Buttons)0,
         /*  35 */    (Buttons)0,
         /*  36 */    (Buttons)0,
         /*  37 */    (Buttons)0,
         /*  38 */    (Buttons)0,
         /*  39 */    (Buttons)0,
         /*  40 */    (Buttons)0,
         /*  41 */    (Buttons)0,
         /*  42 */    (Buttons)0,
         /*  43 */    (Buttons)0,
         /*  44 */    (Buttons)0,
         /*  45 */    (Buttons)0,
         /*  46 */    (Buttons)0,
         /*  47 */    (Buttons)0,
         /*  48 */    (Buttons)0,
         /*  49 */    (Buttons)0,
         /*  50 */    (Buttons)0,
         /*  51 */    (Buttons)0,
         /*  52 */    (Buttons)0,
         /*  53 */    (Buttons)0,
         /*  54 */    (Buttons)0,
         /*  55 */    (Buttons)0,
         /*  56 */    (Buttons)0,
         /*  57 */    (Buttons)0,
         /*  58 */    (Buttons)0,
         /*  59 */    (Buttons)0,
         /*  60 */    (Buttons)0,
         /*  61 */    (Buttons)0,
         /*  62 */    (Buttons)0,
         /*  63 */    (Buttons)0,
       };

        /// <summary>
        /// The same 25 buttons as the first part of SpecialCharsButtons, in a different order.
        /// UpdateControlMode records press and release times only for buttons listed here.
        /// </summary>
        public static Buttons[] AllButtons = {
            Buttons.A,
            Buttons.B,
            Buttons.Back,
            Buttons.BigButton,
            Buttons.DPadDown,
            Buttons.DPadLeft,
            Buttons.DPadRight,
            Buttons.DPadUp,
            Buttons.LeftShoulder,
            Buttons.LeftStick,
            Buttons.LeftThumbstickDown,
            Buttons.LeftThumbstickLeft,
            Buttons.LeftThumbstickRight,
            Buttons.LeftThumbstickUp,
            Buttons.LeftTrigger,
            Buttons.RightShoulder,
            Buttons.RightStick,
            Buttons.RightThumbstickDown,
            Buttons.RightThumbstickLeft,
            Buttons.RightThumbstickRight,
            Buttons.RightThumbstickUp,
            Buttons.RightTrigger,
            Buttons.Start,
            Buttons.X,
            Buttons.Y,
        };

        /// <summary>
        /// When false, special glyphs draw statically, without pressed overlay or scaling.
        /// </summary>
        public bool SpecialCharsAnimationEnabled = true;

        /// <summary>
        /// True only in the first Update where the key is down, since both states advance once per
        /// Update. Edges are tracked only after data has loaded.
        /// </summary>
        public bool IsKeyPressed(Keys k)
        {
            return keyboard_state[k] == KeyState.Down && last_keyboard_state[k] == KeyState.Up;
        }

        public bool IsKeyReleased(Keys k)
        {
            return keyboard_state[k] == KeyState.Up && last_keyboard_state[k] == KeyState.Down;
        }

        /// <summary>
        /// Returns only keys that were not down in the previous frame, each converted by casting
        /// its Keys value to char. Letter keys give upper-case letters, for example Keys.A gives
        /// 'A' whatever the shift state.
        /// </summary>
        public List<char> GetPressedKeys()
        {
            Keys[] now = keyboard_state.GetPressedKeys();
            List<char> l = new List<char>();

            for (int i = 0; i < now.Length; i++)
            {
                if (last_keyboard_state.IsKeyDown(now[i]))
                    continue;

                char ch = (char)(int)now[i];
                l.Add(ch);
            }

            return l;
        }

        // key handling
        public void InitControlModes()
        {
            // Modes are found by their Name. The placeholder "Init" mode gives the first switch a
            // mode to Leave. StartScreen is only made pending here and is entered on the first
            // UpdateControlMode.
            control_modes = new List<ControlMode>
            {
                new MainMenu(this),
                new GameControlMode(this),
                new StartScreen(this),
                new Lobby(this),
                new LobbyClient(this),
                new Join(this),
                new NetSyncServer(this),
                new NetSyncClient(this),
                new Upsell(this),
                new ShowScreen(this),
            };
            current_control_mode = new ControlMode(this, "Init");
            SwitchControlMode("StartScreen");
        }
        /// <summary>
        /// A linear search where the first mode with the name wins. An unknown name throws
        /// InvalidDataException.
        /// </summary>
        public ControlMode GetControlMode(string name)
        {
            ControlMode m = control_modes.Find(delegate(ControlMode mode) { return mode.Name == name; });
            if (m == null)
                throw new InvalidDataException();
            return m;
        }

        /// <summary>
        /// Deferred: if this is called several times before the next UpdateControlMode, only the
        /// last name is entered. An unknown name still throws right away.
        /// </summary>
        public void SwitchControlMode(string name)
        {
            next_control_mode = GetControlMode(name);
        }

        public ControlMode GetNextControlMode() 
        {
            return next_control_mode;
        }

        public double RealTime;
        public double RealTimeDt;

        /// <summary>
        /// Rises linearly from 0 at start_time to 1 after DialogFadeIn seconds and stays at 1. For
        /// example, with a fade-in of 0.5 s, 0.25 s after start gives 0.5.
        /// </summary>
        public float GetDialogOpacity(double start_time)
        {
            return Math.Min(1, (float)(RealTime - start_time) * (1.0f / Global.Settings.DialogFadeIn));
        }

        /// <summary>
        /// Keyed by the Buttons value as uint. They hold the RealTime of each button's last press
        /// and release, for the special-glyph animation.
        /// </summary>
        private Dictionary<uint, double> LastTimeButtonPressed = new Dictionary<uint, double>();
        private Dictionary<uint, double> LastTimeButtonReleased = new Dictionary<uint, double>();

        /// <summary>
        /// Clearing both maps stops every button animation until the next press or release.
        /// </summary>
        public void LastTimeButtonTimesClear()
        {
            LastTimeButtonPressed.Clear();
            LastTimeButtonReleased.Clear();
        }

        static public bool IsTrialMode()
        {
            return Microsoft.Xna.Framework.GamerServices.Guide.IsTrialMode;
        }

        /// <summary>
        /// Trial state seen at construction. It only goes from true to false, so the Upsold notice
        /// runs at most once.
        /// </summary>
        bool OldTrialMode;

        /// <summary>
        /// Runs each frame once data is loaded. RealTime is advanced in Draw, so recorded button
        /// times use the previous Draw's clock. A pending mode is switched in by calling Leave on
        /// the old mode and then Enter on the new one. The new mode gets its first Update in that
        /// same frame.
        /// </summary>
        public void UpdateControlMode(GameTime gt)
        {
            if (!IsTrialMode() && OldTrialMode) 
            {
                OldTrialMode = false;
                foreach (ControlMode cm in control_modes)
                {
                    cm.Upsold();
                }
            }
            
            foreach (Buttons j in AllButtons)
            {
                uint ji = (uint)j;
                if (gamepads.ButtonPressed(j))
                    LastTimeButtonPressed[ji] = RealTime;
                if (gamepads.ButtonReleased(j))
                    LastTimeButtonReleased[ji] = RealTime;
            }

            if (next_control_mode != null)
            {
                current_control_mode.Leave(gt);
                current_control_mode = next_control_mode;
                current_control_mode.Enter(gt);
                next_control_mode = null;
                gamepads.Update(RealTime);
                gamepads.Update(RealTime);
            }

            current_control_mode.Update(gt);
        }

        public void DrawControlMode(GameTime gt)
        {
            current_control_mode.Draw(gt);
        }

        // MAPS
        MapTemplates maps;
        public Dictionary<string, MapTemplate> maps_dictionary;

        public void LoadMaps()
        {
            // Reads Content/def/maps.xml. A fresh dictionary replaces the old one on each call.
            maps = MapTemplates.LoadFromXMLFile(Content.RootDirectory + "/def/maps.xml");
            maps_dictionary = new Dictionary<string, MapTemplate>();
            foreach (MapTemplate m in maps.Map)
                maps_dictionary[m.Name] = m;
        }

        // CARDS
        public void LoadCards()
        {
            // The stream is closed when the method returns. CardDefinitionsByName keeps the last
            // card for a duplicate name, and CreateMonster looks cards up there.
            XmlSerializer serializer = Helpers.CreateXmlSerializer(typeof(CardDefs));
            using FileStream f = new FileStream(Content.RootDirectory + "/def/cards.xml", FileMode.Open, FileAccess.Read);
            CardDefinitions = serializer.Deserialize(f) as CardDefs;
            CardDefinitionsByName = new Dictionary<string, CardDef>();
            foreach (CardDef ca in CardDefinitions.All)
                CardDefinitionsByName[ca.Name] = ca;
        }

        /// <summary>
        /// Root element &lt;Cards&gt; with repeated &lt;Card&gt; children and no wrapping list
        /// element. MonsterDefs, Decorations and Stains follow the same pattern.
        /// </summary>
        [System.Xml.Serialization.XmlRootAttribute("Cards")]
        public class CardDefs
        {
            [XmlElement("Card")]
            public List<CardDef> All;
        }

        // MONSTERS
        public void LoadMonsters()
        {
            // Reads Content/def/monsters.xml. CreateMonster picks templates from
            // MonsterDefinitions.All by level.
            XmlSerializer serializer = Helpers.CreateXmlSerializer(typeof(MonsterDefs));
            using FileStream f = new FileStream(Content.RootDirectory + "/def/monsters.xml", FileMode.Open, FileAccess.Read);
            MonsterDefinitions = serializer.Deserialize(f) as MonsterDefs;
        }

        [System.Xml.Serialization.XmlRootAttribute("Monsters")]
        public class MonsterDefs
        {
            [XmlElement("Monster")]
            public List<MonsterDef> All;
        }

        // DECORATIONS
        public void LoadDecorations()
        {
            // Decoration entries are read into the same Stain type used for stains.
            XmlSerializer serializer = Helpers.CreateXmlSerializer(typeof(Decorations));
            using FileStream f = new FileStream(Content.RootDirectory + "/def/decorations.xml", FileMode.Open, FileAccess.Read);
            DecorationDefinitions = serializer.Deserialize(f) as Decorations;
        }

        [System.Xml.Serialization.XmlRootAttribute("Decorations")]
        public class Decorations
        {
            [XmlElement("Decoration")]
            public List<Stain> All;
        }


        // STAINS
        public void LoadStains()
        {
            XmlSerializer serializer = Helpers.CreateXmlSerializer(typeof(Stains));
            using FileStream f = new FileStream(Content.RootDirectory + "/def/stains.xml", FileMode.Open, FileAccess.Read);
            StainDefinitions = serializer.Deserialize(f) as Stains;
        }

        [System.Xml.Serialization.XmlRootAttribute("Stains")]
        public class Stains
        {
            [XmlElement("Stain")]
            public List<Stain> All;
        }


        /// <summary>
        /// Set by the Load* methods in LoadData. They stay null until data has loaded.
        /// </summary>
        public CardDefs CardDefinitions;
        public Dictionary<string, CardDef> CardDefinitionsByName;
        public MonsterDefs MonsterDefinitions;
        public Decorations DecorationDefinitions;
        public Stains StainDefinitions;

        // ICONS
        public Icons icons;
        /// <summary>
        /// Filled by LoadIcons and read only through GetIcon.
        /// </summary>
        Dictionary<String, Icon> icons_dictionary;

        /// <summary>
        /// Each icon is added to the dictionary before its texture loads. An icon whose texture
        /// fails is therefore still returned by name, with no texture handle, and only a console
        /// message is written.
        /// </summary>
        public void LoadIcons()
        {
            icons = Icons.LoadFromXMLFile(Content.RootDirectory + "/def/icons.xml");
            icons_dictionary = new Dictionary<String, Icon>();
            foreach (Icon i in icons.icons)
            {
                icons_dictionary[i.Name] = i;
                try
                {
                    i.TextureHandle = LoadTexture2D(i.Texture);
                }
                catch (ContentLoadException)
                {
                    Console.WriteLine("Failed to load texture "+i.Texture);
                    continue;
                }
            }
        }

        // ISLANDS
        public IslandTemplates islands;
        public Dictionary<String, IslandTemplate> islands_dictionary;
        
        /// <summary>
        /// Indexes the island templates by Name. A duplicate keeps the last one.
        /// </summary>
        public void LoadIslands()
        {
            islands = IslandTemplates.LoadFromXMLFile(Content.RootDirectory + "/def/islands.xml");
            islands_dictionary = new Dictionary<String, IslandTemplate>();
            foreach (IslandTemplate i in islands.islands)
                islands_dictionary[i.Name] = i;
        }


        // game
        public GraphicsDeviceManager graphics;
        /// <summary>
        /// GamerServiceComponent is added only if gamer services are available. GameMenuActive
        /// makes ApplySettings lower the music and silence the game sounds during a match.
        /// </summary>
        GamerServicesComponent GamerServiceComponent;
        public bool GameMenuActive;

        /// <summary>
        /// The order matters. Content.RootDirectory is set before Global.LoadFromXml builds a path
        /// from it, and the trial state is captured for UpdateControlMode. The back buffer is sized
        /// to the adapter's current display mode in full screen, with vertical sync and a variable
        /// time step.
        /// </summary>
        public AtGame()
        {
            GameMenuActive = false;
            Log.Out("AtGame\n");
            Instance = this;

            // gamer services
            try
            {
                // If gamer services are unavailable, the constructor clears the static flag and
                // continues, so the game runs without them.
                GamerServiceComponent = new Microsoft.Xna.Framework.GamerServices.GamerServicesComponent(this);
                Components.Add(GamerServiceComponent);
                GamerServiceAvailable = true;
            }
            catch (GamerServicesNotAvailableException) 
            { 
                GamerServiceAvailable = false;
            }

            Log.Out("Loading settings\n");
            Content.RootDirectory = "Content";
            Global.LoadFromXml(Content.RootDirectory + "/def/Settings.xml");

            OldTrialMode = IsTrialMode();

            Log.Out("Creating graphics device manager\n");

            // windows stuff
            graphics = new GraphicsDeviceManager(this);
            graphics.SynchronizeWithVerticalRetrace = true;
            // turn off frame-rate-lock because it "slows down" frame rate (actually no, refreshrate-fixed mode doesn't change graphics speed anyway, so..)
            IsFixedTimeStep = false;

            {
                GraphicsAdapter ga = GraphicsAdapter.DefaultAdapter;
                DisplayMode dm = ga.CurrentDisplayMode;

                graphics.IsFullScreen = true;
                graphics.PreferredBackBufferWidth = dm.Width;
                graphics.PreferredBackBufferHeight = dm.Height;
            }

            IsMouseVisible = false;
        }

        /// <summary>
        /// Runs inside LoadGameData after the audio engine and wave banks exist. Cards load before
        /// monsters, and both must be in place before CreateMonster. Saved settings are read and
        /// their volumes applied last.
        /// </summary>
        public void LoadData()
        {
            Log.Out("LoadData begin\n");
            LoadIslands();
            LoadMaps();
            LoadIcons();
            LoadStains();
            LoadDecorations();
            LoadCards();
            LoadMonsters();

            sound_bank_music = new SoundBank(audio_engine, "Content\\Sound\\music.xsb");
            sound_bank_sounds = new SoundBank(audio_engine, "Content\\Sound\\sounds.xsb");

            LoadSettings();
            ApplySettings();
            Log.Out("LoadData end\n");
        }
        
        /// <summary>
        /// Call again whenever the volumes, GameMenuActive or match change. For example,
        /// MusicVolume 0.8 with the menu open during a match gives music 0.24, game sounds 0 and
        /// menu sounds at SoundVolume.
        /// </summary>
        public void ApplySettings()
        {
            // When game menu active, we change the ratio in music and sounds
            bool lowvol = (match != null && GameMenuActive);
            
            var music_category = audio_engine.GetCategory("Music");
            music_category.SetVolume((lowvol? 0.3f: 1.0f) * CurrentSettings.MusicVolume);

            var sounds_category = audio_engine.GetCategory("Sounds");
            sounds_category.SetVolume(lowvol ? 0.0f : CurrentSettings.SoundVolume);

            var menu_sounds_category = audio_engine.GetCategory("MenuSounds");
            menu_sounds_category.SetVolume(CurrentSettings.SoundVolume);
        }

        /// <summary>
        /// FileMode.Create replaces any existing file, so the file always holds exactly the current
        /// settings.
        /// </summary>
        public void SaveSettings()
        {
            using (FileStream f = new FileStream(SettingsPath, FileMode.Create, FileAccess.Write))
                Helpers.CreateXmlSerializer(typeof(Settings)).Serialize(f, CurrentSettings);
        }

        // A missing or unreadable file keeps the defaults.
        public void LoadSettings()
        {
            // The field is assigned only after Deserialize returns, so a failure partway through
            // leaves the previous settings object in place.
            try
            {
                using (FileStream f = new FileStream(SettingsPath, FileMode.Open, FileAccess.Read))
                    CurrentSettings = (Settings)Helpers.CreateXmlSerializer(typeof(Settings)).Deserialize(f);
            }
            catch (Exception)
            {
            }
        }


        public Texture2D LoadTexture2D(string name)
        {
            // Loads through the content manager, relative to Content.RootDirectory. The content
            // manager returns the same object for repeated loads of one asset name.
            return Content.Load<Texture2D>(name);
        }

        /// <summary>
        /// UnloadContent will be called once per game and is the place to unload
        /// all content.
        /// </summary>
        protected override void UnloadContent()
        {
            // Releases what LoadContent and CreateRenderTargets made and nulls each field, so a
            // later LoadContent starts from scratch.
            Log.Out("UnloadContent\n");

            DestroyRenderTargets();
            // Get rid of textures, graphics
            ShowFrameTexture.Dispose(); ShowFrameTexture = null;

            spriteBatch.Dispose(); spriteBatch = null;
            vd_xyuv_color.Dispose(); vd_xyuv_color = null;
            eff_sprites.Dispose(); eff_sprites = null;
            logo.Dispose(); logo = null;
        }

        /*******************\
        * GAME-SPECIFIC ... *
        \*******************/

        public bool DataLoaded = false;
        /// <summary>
        /// DataLoaded, above, gates Update and the main Draw path. RenderFrameIndex counts
        /// completed Draw calls, and Draw loads data once it is nonzero.
        /// </summary>
        public int RenderFrameIndex;
        public Texture2D LoadingBackgroundTexture, LoadingIconTexture;
        private Thread LoadingThread;

        // game-specific methods

        /// <summary>
        /// Allows the game to run logic such as updating the world,
        /// checking for collisions, gathering input, and playing audio.
        /// </summary>
        /// <param name="gameTime">Provides a snapshot of timing values.</param>
        protected override void Update(GameTime gameTime)
        {
            // Before loading finishes, only base.Update runs. After that the order is gamepads,
            // each valid human player's own update and gamepad, the keyboard state shift, the
            // control mode, then the audio engine.
            if (DataLoaded)
            {
                gamepads.Update(gameTime.TotalRealTime.TotalSeconds);

                if (match != null)
                {
                    foreach (HumanPlayer hp in new ValidHumanPlayers(match))
                    {
                        hp.Update();
                        if (hp.gamepad != null)
                            hp.gamepad.Update();
                    }
                }

                // Saving the old state before reading the new one is what lets IsKeyPressed and
                // IsKeyReleased see one-frame edges.
                last_keyboard_state = keyboard_state;
                keyboard_state = Keyboard.GetState();

                UpdateControlMode(gameTime);

                audio_engine.Update();
            }

            try
            {
                // A loss of gamer services during component updates clears the flag instead of
                // ending the game.
                base.Update(gameTime);
            }
            catch (GamerServicesNotAvailableException)
            {
                GamerServiceAvailable = false;
            }
        }

        public static bool GamerServiceAvailable;
        public GamepadGroup gamepads;

        /// <summary>
        /// This is called when the game should draw itself.
        /// </summary>
        /// <param name="gameTime">Provides a snapshot of timing values.</param>
        protected override void Draw(GameTime gameTime)
        {
            // Loads data on the second call, since RenderFrameIndex is 0 only on the first. This
            // frame blocks until loading ends and then draws the game normally.
            if (!DataLoaded && RenderFrameIndex > 0)
                LoadGameData();

            if (!DataLoaded)
            {
                // Until data is loaded, the logo is drawn into MainRT when it exists and then
                // stretched onto the back buffer with SpriteBlendMode.None, an opaque copy.
                if (MainRT != null)
                    GraphicsDevice.SetRenderTarget(0, MainRT);
                GraphicsDevice.DepthStencilBuffer = null;
                GraphicsDevice.Clear(Color.Black);
                DrawLogo(255, null);
                if (MainRT != null)
                {
                    GraphicsDevice.SetRenderTarget(0, null);
                    spriteBatch.Begin(SpriteBlendMode.None);
                    spriteBatch.Draw(MainRT.GetTexture(), new Rectangle(0, 0, GraphicsDevice.Viewport.Width, GraphicsDevice.Viewport.Height), Color.White);
                    spriteBatch.End();
                }
            }

            if (DataLoaded)
            {
                // RealTime starts at 0, so the first loaded frame's RealTimeDt equals the whole
                // time since launch.
                double now = gameTime.TotalRealTime.TotalSeconds;
                RealTimeDt = now - RealTime;
                RealTime = now;

                GraphicsDevice gd = GraphicsDevice;
                // The control mode draws into MainRT in virtual resolution when a target exists,
                // or straight to the back buffer when the virtual and physical sizes match.
                if (MainRT != null)
                    gd.SetRenderTarget(0, MainRT);
                gd.DepthStencilBuffer = null;

                DrawControlMode(gameTime);

                if (MainRT != null)
                {
                    gd.SetRenderTarget(0, null);
                    spriteBatch.Begin(SpriteBlendMode.None);
                    spriteBatch.Draw(MainRT.GetTexture(), new Rectangle(0, 0, gd.Viewport.Width, gd.Viewport.Height), Color.White);
                    spriteBatch.End();
                }
            }

            base.Draw(gameTime);
            RenderFrameIndex++;
        }

        /// <summary>
        /// Returns a cue without starting it. Play and stop it through the returned object.
        /// </summary>
        public Cue GetMusicCue(string name)
        {
            return sound_bank_music.GetCue(name);
        }

        public Cue GetSoundCue(string name)
        {
            return sound_bank_sounds.GetCue(name);
        }

        /// <summary>
        /// Starts the cue and returns it, so the caller can stop or query it later.
        /// </summary>
        public Cue PlayMusicCue(string name)
        {
            Cue c = GetMusicCue(name);
            c.Play();
            return c;
        }

        public Cue PlaySoundCue(string name)
        {
            Cue c = GetSoundCue(name);
            c.Play();
            return c;
        }

        public Cue music;

        Texture2D logo;

        /// <summary>
        /// Keeps the logo at its physical pixel size by scaling with virtual height over physical
        /// height. On a 720-line display the factor is 1.5, so a 512-pixel logo takes 768 virtual
        /// units and shows 512 pixels tall. This method does its own SpriteBegin, which clears the
        /// queue, so sprites queued before the call are lost.
        /// </summary>
        public void DrawLogo(byte opacity, Texture2D tex)
        {
            tex = (tex == null) ? logo : tex;

            // compute target rectangle of logo
            float SRC_DST_SCALE_FACTOR = this.virtual_scr_size.Y / this.physical_scr_size.Y;
            float ww = logo.Width * SRC_DST_SCALE_FACTOR;
            float hh = logo.Height * SRC_DST_SCALE_FACTOR;
            FRectangle dest_rect = new FRectangle((virtual_scr_size.X - ww) / 2, (virtual_scr_size.Y - hh) / 2, ww, hh);

            // The four strips surround the centered logo exactly. For a 768-square logo on a
            // 1920x1080 virtual screen, the logo sits at (576, 156), the top strip is 1920x156 and
            // the side strips are 576 wide.
            FRectangle topscreen = new FRectangle(0, 0, virtual_scr_size.X, dest_rect.Y);
            FRectangle leftscreen = new FRectangle(0, dest_rect.Y, dest_rect.X, dest_rect.Height);
            FRectangle rightscreen = new FRectangle(dest_rect.X + dest_rect.Width, dest_rect.Y, virtual_scr_size.X - dest_rect.X - dest_rect.Width, dest_rect.Height);
            FRectangle bottomscreen = new FRectangle(0, dest_rect.Y + dest_rect.Height, virtual_scr_size.X, virtual_scr_size.Y - dest_rect.Y - dest_rect.Height);

            SpriteBegin();
            // draw logo
            {
                sprite_batch.Add(new Sprite(logo, dest_rect, new FRectangle(0, 0, 1, 1),
                       new Color(255, 255, 255, opacity), SpriteEffect.Normal, 0.0f));
            }

            Color dimncol = new Color(255, 255, 255, opacity);
            // Each strip stretches only the logo's top-left 1% corner, so the surround takes that
            // corner's color at the same opacity.
            FRectangle dimnrect = new FRectangle(0, 0, 0.01f, 0.01f);

            sprite_batch.Add(new Sprite(logo, topscreen, dimnrect, dimncol, SpriteEffect.Normal, 0.0f));
            sprite_batch.Add(new Sprite(logo, leftscreen, dimnrect, dimncol, SpriteEffect.Normal, 0.0f));
            sprite_batch.Add(new Sprite(logo, rightscreen, dimnrect, dimncol, SpriteEffect.Normal, 0.0f));
            sprite_batch.Add(new Sprite(logo, bottomscreen, dimnrect, dimncol, SpriteEffect.Normal, 0.0f));
            SpriteEnd();
        }

        public void CheckForChangedFiles()
        {
        }

        /// <summary>
        /// Finds the project's source content folder by cutting Content.RootDirectory at a fixed
        /// lower-case fragment. filename must start with a separator because it is appended
        /// directly. If the fragment is absent, Substring gets −1 and throws
        /// ArgumentOutOfRangeException. A missing content copy reports the earliest possible write
        /// time, so the source file is copied.
        /// </summary>
        public bool ContentFileUpdate(string filename)
        {
            int idx = Content.RootDirectory.ToLower().IndexOf("at\\bin\\x86");
            string src_dir = Content.RootDirectory.Substring(0, idx) + "/at/content";
            string orig_file = Content.RootDirectory + filename;
            FileInfo orig_finfo = new FileInfo(orig_file);
            string src_file = src_dir + filename;
            FileInfo src_finfo = new FileInfo(src_file);

            if (src_finfo.LastWriteTime > orig_finfo.LastWriteTime)
            {
                Console.WriteLine("FILE UPDATED: " + orig_file);
                bool retry;
                // Retries every 100 ms for as long as the copy raises IOException, then waits a
                // further 200 ms before returning true.
                do
                {
                    try
                    {
                        src_finfo.CopyTo(orig_file, true);
                        retry = false;
                    }
                    catch (IOException)
                    {
                        Console.WriteLine("Unable to overwrite file: " + orig_file);
                        retry = true;
                        Thread.Sleep(100);
                    }
                }
                while (retry);
                Thread.Sleep(200);
                return true;
            }
            return false;
        }


        /// <summary>
        /// Sets the effect's texture directly. The next SpriteDrawBatch replaces it with its
        /// batch's own texture.
        /// </summary>
        public void SetBaseTexture(string icon)
        {
            Icon i = GetIcon(icon);
            if (i == null)
                throw new InvalidDataException("invalid icon");
            eff_sprites.Parameters["BaseTexture"].SetValue(i.TextureHandle);
        }

        /// <summary>
        /// Sends the physical viewport size. SpriteEnd overwrites ScreenSize with
        /// sprite_render_target_size on every flush.
        /// </summary>
        public void SetupEffects()
        {
            GraphicsDevice gd = GraphicsDevice;

            int w = gd.Viewport.Width;
            int h = gd.Viewport.Height;
            Vector4 screen_size = new Vector4(w, h, 1.0f / w, 1.0f / h);

            eff_sprites.Parameters["ScreenSize"].SetValue(screen_size);
        }

        public VertexDeclaration vd_xyuv_color;
        public Texture2D BaseLayer;

        /// <summary>
        /// Null when the virtual and physical sizes match, for example on a 1920x1080 display. In
        /// that case Draw renders straight to the back buffer.
        /// </summary>
        public RenderTarget2D MainRT;

        /// <summary>
        /// On a 1280x720 display the virtual size is 1920x1080, so a 1920x1080 target is created.
        /// PreserveContents keeps its pixels when the device switches targets, as Draw does each
        /// frame.
        /// </summary>
        public void CreateRenderTargets()
        {
            GraphicsDevice gd = GraphicsDevice;
            int w = (int)virtual_scr_size.X;
            int h = (int)virtual_scr_size.Y;
            if (w == (int)physical_scr_size.X && h == (int)physical_scr_size.Y)
                MainRT = null;
            else
                MainRT = new RenderTarget2D(gd, w, h, 1, SurfaceFormat.Color, RenderTargetUsage.PreserveContents);

            gd.DepthStencilBuffer = null;
        }

        /// <summary>
        /// Safe to call when MainRT is null, and it leaves MainRT null.
        /// </summary>
        public void DestroyRenderTargets()
        {
            if (MainRT != null) 
            {
                MainRT.Dispose();
                MainRT = null;
            }
        }

        public void FinishLayer()
        {

        }

        /// <summary>
        /// Random.Next(2, 4) excludes 4, so the monster gets 2 or 3 attacks, each of a distinct
        /// type. A match must exist, because its random source is used.
        /// </summary>
        public Monster CreateMonster(int x, int y, int level_min, int level_max)
        {
            return CreateMonster(x, y, level_min, level_max, match.Rnd.Next(2, 4), true);
        }

        public Monster CreateMonster(int x, int y, int level_min, int level_max, int num_attacks, bool force_unique_attacks)
        {
            Log.Out("CreateMonster: x={0},y={1},level={2}..{3}\n", x, y, level_min, level_max);
            Random rnd = match.Rnd;

            // find all suitable monster templates for this level
            List<MonsterDef> monster_defs = MonsterDefinitions.All.FindAll(delegate(MonsterDef md) { return (level_min >= md.MinLevel && level_min <= md.MaxLevel); });
            // A template fits when level_min lies within its MinLevel..MaxLevel, both inclusive.
            // level_max plays no part here.
            if (monster_defs.Count == 0)
                throw new InvalidProgramException("No monsters for level " + level_min);

            // pick one a random out of these suitable templates
            MonsterDef monster_def = monster_defs[rnd.Next(monster_defs.Count)];

            // create the monster
            Monster m = new Monster();
            m.Set(x, y, GetText(monster_def.Name), monster_def.Avatar, monster_def.Icon, monster_def.FightIcon);
            Log.Out("CreateMonster: Name={0}\n", m.Name);

            // fill it with 2-3 attacks of different types
            m.ClearAttacks();


            // d is the first attack type and a the step direction, +1 or −1. With unique attacks,
            // the type moves one step per attack and wraps at COUNT. If COUNT were 4, d = 3 and a
            // = +1 would give 3, 0, 1, all distinct as long as num_attacks does not exceed COUNT.
            int d = rnd.Next((int)AttackType.COUNT);
            int a = (rnd.NextDouble() < 0.5) ? -1 : +1;
            // Level-1 monsters always get 3 attacks, whatever was passed in.
            if (level_min == 1)
                num_attacks = 3;

            for (int i = 0; i < num_attacks; i++)
            {
                AttackType attack;
                if (force_unique_attacks)
                {
                    attack = (AttackType)d;
                    d = (d + a + (int)AttackType.COUNT) % (int)AttackType.COUNT;
                }
                else
                {
                    attack = (AttackType)rnd.Next((int)AttackType.COUNT);
                }
                // The upper bound of Next is exclusive, so the level lies in max(1,
                // level_min)..min(7, level_max). For example, 2..4 stays 2..4, and 5..9 becomes
                // 5..7.
                int level = rnd.Next(Math.Max(1,level_min), Math.Min(8, level_max + 1));

                // pick a suitable attack card
                List<String> ac = monster_def.Cards.FindAll(delegate(string card_name) { return CardDefinitionsByName[card_name].Type == attack; });
                // Every card name in the template must exist in CardDefinitionsByName, or the
                // filter throws KeyNotFoundException. A template with no card of the chosen type
                // throws InvalidProgramException.
                if (ac.Count == 0)
                    throw new InvalidProgramException("Missing attack");
                CardDef card = CardDefinitionsByName[ac[rnd.Next(ac.Count)]];
                
                // add the card to the monster's deck
                m.AddAttack(level, card);
                Log.Out("CreateMonster: Attack{0}: {1}({2})\n", i, attack, level);
            }
            return m;
        }

        public void SwitchToMainMenu()
        {
            // Resetting to the root menu first means the main menu always opens at its top level.
            // The switch itself is deferred like any other.
            MainMenu mm = GetControlMode("MainMenu") as MainMenu;
            mm.cur_menu = mm.root_menu;
            SwitchControlMode("MainMenu");
        }

        /// <summary>
        /// Serialized whole to SettingsPath by SaveSettings and LoadSettings. Every public field is
        /// saved, and the initializers are the defaults used when no file loads.
        /// </summary>
        public class Settings
        {
            /// <summary>
            /// Sent to the sprite effect's Saturation parameter on every SpriteEnd, so a change
            /// shows on the next flush.
            /// </summary>
            public float Saturation = 0.75f;
            public float SoundVolume = 1.0f;
            public float MusicVolume = 1.0f;
            public string Player1Name = "Player1";
            public string Player2Name = "Player2";
            public string Player3Name = "Player3";
            public string Player4Name = "Player4";
            public bool NameTutorialDisplayed = false;

            /* 0: Island 1..6,  1: Diff=0,1,2 */
            public UInt32 FinishedMaps = 0;

            /// <summary>
            /// FinishedMaps packs one bit per map and difficulty at bit index*3 + diff. Map 2 at
            /// difficulty 1 is bit 7, mask 128. Six maps with three difficulties use the low 18
            /// bits.
            /// </summary>
            public bool MapFinished(int index, int diff)
            {
                if (((FinishedMaps >> ((index * 3) + diff)) & 1) != 0)
                    return true;
                return false;
            }

            /// <summary>
            /// Only map indexes 0–5 and difficulties 0–2 are accepted. Anything else throws
            /// InvalidOperationException before any bit is set.
            /// </summary>
            public void FinishMap(int index, int diff)
            {
                if (index < 0 || index > 5 || diff < 0 || diff > 2)
                    throw new InvalidOperationException();
                FinishedMaps |= 1u << ((index * 3) + diff);
            }

            /// <summary>
            /// Slots 0–3 map to the four name fields, and any other index returns Player1Name.
            /// </summary>
            public string GetPlayerName(int i)
            {
                switch (i)
                {
                    case 0: return Player1Name;
                    case 1: return Player2Name;
                    case 2: return Player3Name;
                    case 3: return Player4Name;
                }
                return Player1Name;
            }

            /// <summary>
            /// Indexes outside 0–3 are ignored and no name changes.
            /// </summary>
            public void SetPlayerName(int i, string n)
            {
                switch (i)
                {
                    case 0: Player1Name = n; break;
                    case 1: Player2Name = n; break;
                    case 2: Player3Name = n; break;
                    case 3: Player4Name = n; break;
                    default: break;
                }
            }
        }
    }
}
