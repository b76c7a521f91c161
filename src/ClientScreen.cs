/*
 * Client-side view of a networked, turn-based sea map. Packets arriving through an XNA network
 * session are decoded into local state, and that state is drawn each frame as a tiled map with
 * fog, ships, ports, paths and dialogs. ReceiveData drains queued packets and hands each stream to
 * the base class's Execute, while ExecuteOp routes every op code to one On* handler that stores
 * data and stamps start times from game.RealTime. Draw reads those fields in a set layer order,
 * and most timed effects (fades, ship moves, drifting fog, card flights) are computed from the
 * stored times rather than advanced by an update step. Update and MoveView handle input: the first
 * leaves error and game-over overlays for the main menu, and the second scrolls the camera. Map
 * tile coordinates exclude a one-tile border, so drawing adds one tile (128 pixels) to each of
 * them.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using Microsoft.Xna.Framework.Net;
using Microsoft.Xna.Framework.Storage;

namespace At
{
    /// <summary>
    /// Keeps the last state received for each kind of op. Fields set by one handler are read by
    /// several draw methods, so a field's meaning (for example null meaning a dialog is closed) is
    /// a contract between the two halves of this class.
    /// </summary>
    public class ClientScreen : BaseClientScreen
    {
        /// <summary>
        /// Update compares RealTime minus an overlay's start time against this value, so the A
        /// button is ignored during the first three seconds of any overlay.
        /// </summary>
        public const double ButtonPause = 3;

        /// <summary>
        /// Overlay drawn above everything else. Normal draws none; each of the other three has its
        /// own start time field and leads back to the main menu through Update.
        /// </summary>
        public enum TopLevelState
        {
            Normal,
            NoLocalGamer,
            NoNetworkSession,
            GameOver
        }

        /// <summary>
        /// Signature of the callback OnPlayerGamepad invokes with a player id and the gamepad state
        /// read from the stream.
        /// </summary>
        public delegate void GamepadStateReceived(uint id, RecorderGamepad.State state);

        /// <summary>
        /// OnPlayerGamepad calls this directly, so it has to be assigned before a PlayerGamepad op
        /// can arrive.
        /// </summary>
        public GamepadStateReceived ServerGamepadReceiver;

        /// <summary>
        /// Width in tiles of the border ring on each side of the playable map. The camera clamps
        /// add it twice to the tile counts, and the draw methods add one tile for it to map
        /// coordinates.
        /// </summary>
        private const int MapBorder = 1;

        /// <summary>
        /// RealTime when the GameOver op arrived; Update waits ButtonPause from here and
        /// DrawGameOver fades in from it.
        /// </summary>
        public double GameOverStart;

        /// <summary>
        /// Stamped only on entering NoLocalGamer, so repeated signals do not restart the pause or
        /// the fade.
        /// </summary>
        public double NoLocalGamerStart;

        /// <summary>
        /// Stamped only on entering NoNetworkSession, for the same pause and fade as the other
        /// overlays.
        /// </summary>
        public double NoNetworkSessionStart;

        /// <summary>
        /// Starts at Normal; only SignalNoLocalGamer, SignalNoNetworkSession and OnGameOver change
        /// it, and nothing here sets it back to Normal.
        /// </summary>
        public TopLevelState CurTopLevelState = TopLevelState.Normal;

        /// <summary>
        /// The local player's id from InitMap. When CurrentPlayerId differs from it, MoveView may
        /// free the camera and Draw shows the other player's move banner instead of the port and
        /// info dialogs.
        /// </summary>
        public uint PlayerId;

        /// <summary>
        /// Icon drawn in every message dialog; read from InitMap.
        /// </summary>
        public string PlayerIcon;

        /// <summary>
        /// Camera top-left in map pixels, border included, at 128 pixels per tile. Both camera
        /// methods clamp it to the map, and every map layer subtracts its truncated value from
        /// positions.
        /// </summary>
        public double ViewX;

        public double ViewY;

        /// <summary>
        /// Set by each CursorMoved op and cleared by MoveView once the camera stops moving; while
        /// set, MoveView uses a wider margin that centres the cursor.
        /// </summary>
        public bool ViewFocus;

        /// <summary>
        /// HUD values, replaced as a whole by each GameScreenChanged op and drawn by
        /// DrawGameScreen.
        /// </summary>
        private RemoteGameScreenInfo ScreenInfo;

        /// <summary>
        /// Playable size in tiles, without the border; 30 by 20 until InitMap replaces them.
        /// </summary>
        private int MapWidth;

        private int MapHeight;

        /// <summary>
        /// Cursor tile in map coordinates without the border, as sent by CursorMoved.
        /// </summary>
        public int CursorX;

        public int CursorY;

        /// <summary>
        /// Decorations and stains carry their own pixel positions and are drawn by
        /// DrawGraphicObjects; both lists are null until InitMap.
        /// </summary>
        private List<GraphicObject> Decorations;

        private List<GraphicObject> Stains;

        /// <summary>
        /// Islands with their ports, from InitMap; drawn on the map and the minimap, and walked by
        /// DrawPorts for every port.
        /// </summary>
        private List<Island> Islands;

        /// <summary>
        /// Tiles the local player may choose, or null when the last SetTargetTiles op sent none;
        /// DrawHumanHighlights returns early on null.
        /// </summary>
        private List<RemoteTargetTile> PossibleTargetTiles;

        /// <summary>
        /// Move paths packed four directions to a byte, two bits each from the low bits up; each
        /// target tile points into this buffer with path_offset and path_len.
        /// </summary>
        private List<byte> PossibleTargetTilesPath = new List<byte>();

        /// <summary>
        /// Quick moves shown as fading arrows by DrawPlayerPaths, which also drops entries older
        /// than 3.5 seconds.
        /// </summary>
        public List<RemoteFastPath> FastPaths = new List<RemoteFastPath>();

        /// <summary>
        /// Message queue; only index 0 is on screen, and MessageStartTime belongs to that entry.
        /// </summary>
        public List<RemoteMessage> Messages = new List<RemoteMessage>();

        /// <summary>
        /// Animations added by AddTileAnimation ops and removed by DrawTileAnimations once their
        /// duration has passed.
        /// </summary>
        private List<TileAnimation> TileAnimations;

        /// <summary>
        /// Used as a set of visited ports; DrawPorts tests keys built as Y * 1024 + X.
        /// </summary>
        private Dictionary<int, bool> VisitedPorts;

        /// <summary>
        /// Players by id, rebuilt from scratch by every PlayersChanged op alongside
        /// PlayersRenderList.
        /// </summary>
        private Dictionary<uint, RemotePlayerInfo> Players;

        /// <summary>
        /// Pairs a player with its draw-order key so the render list is sorted once per
        /// PlayersChanged op rather than every frame.
        /// </summary>
        struct RemotePlayerSortItem
        {
            public RemotePlayerInfo player_info;
            /// <summary>
            /// Row-major key: y * 1000 + x, plus 2 for monsters.
            /// </summary>
            public int sort_key;
        }

        /// <summary>
        /// Fade-out state of fog on tiles revealed by AddVisibleTile, indexed [x, y] with the
        /// border; DrawClouds nulls an entry once its fade time is over.
        /// </summary>
        private RemoteMovingCloud[,] MovingClouds;

        /// <summary>
        /// True where a tile is still fogged; indexed [x, y] including the border, all true after
        /// InitMap and cleared tile by tile by AddVisibleTile.
        /// </summary>
        private bool[,] Clouds;

        /// <summary>
        /// Players sorted by sort_key; this is the order DrawPlayers and DrawMinimap draw them in.
        /// </summary>
        private List<RemotePlayerSortItem> PlayersRenderList;

        /// <summary>
        /// Id of the one ship animating along MovingPlayerPath, or uint.MaxValue when none is; set
        /// by a slow PlayerStartMove and reset by the draw code when the path runs out.
        /// </summary>
        private uint MovingPlayerId;

        private MapPath MovingPlayerPath;

        /// <summary>
        /// RealTime at which the slow move began; the animation advances six path points per second
        /// from here.
        /// </summary>
        private double MovingPlayerStartTime;

        /// <summary>
        /// Id of whose turn it is, or uint.MaxValue for nobody; the icon, type and name below are
        /// refreshed only when it is not uint.MaxValue.
        /// </summary>
        public uint CurrentPlayerId;

        public string CurrentPlayerIcon;

        public byte CurrentPlayerType;

        public string CurrentPlayerName;

        /// <summary>
        /// Result shown by DrawGameOver; set together with the GameOver state.
        /// </summary>
        public RemoteGameOverInfo GameOverInfo;

        /// <summary>
        /// Non-null while the fight dialog is open; Draw switches to battle music and the fight
        /// view while it is set.
        /// </summary>
        private RemotePlayerInFight PlayerInFight;

        /// <summary>
        /// RealTime from which card fades and the ship and card movement in DrawPlayerInFight are
        /// timed; reset to 0 when a fight dialog opens and set again whenever a fight packet
        /// reports AttacksChosen.
        /// </summary>
        private double LastFightStart;

        /// <summary>
        /// RealTime of the last fight packet with StateChanged set; drives the flash fade during
        /// FightAnimation.
        /// </summary>
        private double CombatStateChangeTime;

        /// <summary>
        /// Non-null while the port dialog is open.
        /// </summary>
        private RemotePlayerInPort PlayerInPort;

        /// <summary>
        /// Non-null while the player info dialog is open; its Tab picks which of three screens
        /// DrawPlayerInfo draws.
        /// </summary>
        private RemoteShowPlayerInfo ShowPlayerInfo;

        /// <summary>
        /// RealTime from which the message at the head of the queue fades in; restarted whenever a
        /// message becomes the head.
        /// </summary>
        public double MessageStartTime;

        /// <summary>
        /// Index into PossibleTargetTiles of the tile under the cursor, or -1; recomputed by
        /// UpdateCurrentTile after the cursor or the tile list changes.
        /// </summary>
        private int CurrentTargetTileIndex = -1;

        /// <summary>
        /// Enters the NoLocalGamer overlay. The start time is stamped only on the transition, so
        /// repeated calls keep the first time and the three second pause can still run out.
        /// </summary>
        public void SignalNoLocalGamer()
        {
            if (CurTopLevelState != TopLevelState.NoLocalGamer)
            {
                CurTopLevelState = TopLevelState.NoLocalGamer;
                NoLocalGamerStart = game.RealTime;
            }
        }

        /// <summary>
        /// Same pattern as SignalNoLocalGamer for the lost-session overlay; calling it while
        /// NoLocalGamer is showing replaces that overlay.
        /// </summary>
        public void SignalNoNetworkSession()
        {
            if (CurTopLevelState != TopLevelState.NoNetworkSession)
            {
                CurTopLevelState = TopLevelState.NoNetworkSession;
                NoNetworkSessionStart = game.RealTime;
            }
        }

        /// <summary>
        /// In GameOver, NoLocalGamer or NoNetworkSession, a released A switches to the main menu
        /// once ButtonPause seconds have passed; Normal does nothing here. Example: an overlay
        /// started at RealTime 10.0 ignores A until RealTime passes 13.0.
        /// </summary>
        public void Update()
        {
            switch (CurTopLevelState)
            {
                case TopLevelState.GameOver:
                    if (game.RealTime - GameOverStart > ButtonPause && game.gamepads.ButtonReleased(Buttons.A))
                    {
                        game.SwitchControlMode("MainMenu");
                        return;
                    }
                    break;

                case TopLevelState.NoLocalGamer:
                    if (game.RealTime - NoLocalGamerStart > ButtonPause && game.gamepads.ButtonReleased(Buttons.A))
                    {
                        game.SwitchControlMode("MainMenu");
                        return;
                    }
                    break;

                case TopLevelState.NoNetworkSession:
                    if (game.RealTime - NoNetworkSessionStart > ButtonPause && game.gamepads.ButtonReleased(Buttons.A))
                    {
                        game.SwitchControlMode("MainMenu");
                        return;
                    }
                    break;
            }
        }

        /// <summary>
        /// Sets the defaults used until InitMap arrives: no moving ship, a 30 by 20 map, camera and
        /// cursor at the origin. Decorations, Islands, Stains, Clouds and MovingClouds stay null
        /// until InitMap, and several draw methods read them, so InitMap has to be received before
        /// the first Draw.
        /// </summary>
        public ClientScreen(AtGame g)
            : base(g)
        {
            MovingPlayerId = uint.MaxValue;
            MapWidth = 30;
            MapHeight = 20;
            ViewX = 0;
            ViewY = 0;
            ScreenInfo = new RemoteGameScreenInfo();
            CursorX = 0;
            CursorY = 0;
            VisitedPorts = new Dictionary<int, bool>();
            TileAnimations = new List<TileAnimation>();
            Players = new Dictionary<uint, RemotePlayerInfo>();
            PlayersRenderList = new List<RemotePlayerSortItem>();
        }

        /// <summary>
        /// Scrolls the camera so the cursor tile stays inside a margin of the game viewport, faster
        /// the further the cursor is past that margin. When another player is moving and no fight,
        /// port dialog or game menu is up, control goes to MoveBackgroundView instead.
        /// </summary>
        public void MoveView(double dt, GameControlMode gcm)
        {
            // The free camera applies only when all four conditions hold; the local player's own
            // turn, or any open fight, port dialog or game menu, keeps the camera following the
            // cursor.
            if (CurrentPlayerId != PlayerId && PlayerInFight == null && PlayerInPort == null && !game.GameMenuActive)
            {
                MoveBackgroundView(dt);
                return;
            }
            double prev_view_x = ViewX;
            double prev_view_y = ViewY;
            int x, y, w, h;
            gcm.GetGameViewport(out x, out y, out w, out h);
            // Cursor tile centre relative to the viewport: one tile is added for the border and 64
            // is half a tile. Example: CursorX 3 with ViewX 200 gives 4 * 128 - 200 + 64 = 376.
            int vx = (CursorX + 1) * 128 - (int)ViewX + 64;
            int vy = (CursorY + 1) * 128 - (int)ViewY + 64;
            int dx = 0;
            int dy = 0;
            // The normal margin is a third of the viewport height on all four sides; the height is
            // used for the horizontal margin too.
            int safe_zone_w = h / 3;
            // After a cursor move the margin grows to half the height, so vertically only the
            // centre line lies inside it and the view keeps moving until the cursor is centred. dx
            // and dy are how far the cursor is past the margin, negative for left or up, zero
            // inside.
            if (ViewFocus)
            {
                int safe_zone_w2 = h / 2;
                if (vx < safe_zone_w2)
                    dx = vx - safe_zone_w2;
                if (vx > w - safe_zone_w2)
                    dx = vx - (w - safe_zone_w2);
                if (vy < safe_zone_w2)
                    dy = vy - safe_zone_w2;
                if (vy > h - safe_zone_w2)
                    dy = vy - (h - safe_zone_w2);
            }
            else
            {
                if (vx < safe_zone_w)
                    dx = vx - safe_zone_w;
                if (vx > w - safe_zone_w)
                    dx = vx - (w - safe_zone_w);
                if (vy < safe_zone_w)
                    dy = vy - safe_zone_w;
                if (vy > h - safe_zone_w)
                    dy = vy - (h - safe_zone_w);
            }

            // Speed profile: the first 10 pixels past the margin are ignored, the next ones give
            // 20 pixels per second per pixel capped at 1200, and anything beyond a further 200
            // pixels adds 10 per pixel capped at 1500.
            const double lin_mul = 20.0;
            const int max_lin_sp = 1200;
            const int nonlin_mul = 10;
            const int max_nonlin_sp = 1500;
            const int view_focusl_lin_center = 10;
            const int view_focusl_lin_bound = 200;

            int x_speed;
            // Example with dx = 250: 10 is dropped leaving 240, the linear speed is min(1200,
            // 4800) = 1200; 240 exceeds 200 so 40 remains and adds min(1500, 400) = 400, giving
            // 1600 pixels per second.
            if (Math.Abs(dx) > view_focusl_lin_center)
            {
                dx -= view_focusl_lin_center * Math.Sign(dx);
                x_speed = Math.Sign(dx) * Math.Min(max_lin_sp, (int)(Math.Abs(dx) * lin_mul));
                if (Math.Abs(dx) > view_focusl_lin_bound)
                {
                    dx -= view_focusl_lin_bound * Math.Sign(dx);
                    x_speed += Math.Sign(dx) * Math.Min(max_nonlin_sp, Math.Abs(dx) * nonlin_mul);
                }
                // dt is in seconds, so the speeds are pixels per second; a dx inside the 10 pixel
                // dead zone leaves ViewX unchanged.
                ViewX += dt * x_speed;
            }

            int y_speed;
            if (Math.Abs(dy) > view_focusl_lin_center)
            {
                dy -= view_focusl_lin_center * Math.Sign(dy);
                y_speed = Math.Sign(dy) * Math.Min(max_lin_sp, (int)(Math.Abs(dy) * lin_mul));
                if (Math.Abs(dy) > view_focusl_lin_bound)
                {
                    dy -= view_focusl_lin_bound * Math.Sign(dy);
                    y_speed += Math.Sign(dy) * Math.Min(max_nonlin_sp, Math.Abs(dy) * nonlin_mul);
                }
                ViewY += dt * y_speed;
            }

            // Camera bounds cover the map plus both border tiles; with MapWidth 30 that is 32 *
            // 128 = 4096 pixels, so ViewX is limited to 4096 minus the viewport width. The upper
            // clamp runs last and wins when the viewport is wider than the map.
            int map_width = (MapBorder + MapWidth + MapBorder) * 128;
            int map_height = (MapBorder + MapHeight + MapBorder) * 128;
            ViewX = Math.Max(0.0, ViewX);
            ViewY = Math.Max(0.0, ViewY);
            ViewX = Math.Min(map_width - w, ViewX);
            ViewY = Math.Min(map_height - h, ViewY);
            // Once the camera moved less than a pixel on both axes this frame, the wide focus
            // margin is dropped until the next cursor move.
            if (Math.Abs(prev_view_x - ViewX) < 1 && Math.Abs(prev_view_y - ViewY) < 1)
                ViewFocus = false;
        }

        /// <summary>
        /// Free camera while the local player is not moving: the left stick pans at 1024 pixels per
        /// second on each axis, diagonals combining both, then the same clamping as MoveView keeps
        /// the view on the map.
        /// </summary>
        public void MoveBackgroundView(double dt)
        {
            GameControlMode gcm = game.GetGameControlMode();
            int x, y, w, h;
            gcm.GetGameViewport(out x, out y, out w, out h);
            int map_width = (MapBorder + MapWidth + MapBorder) * 128;
            int map_height = (MapBorder + MapHeight + MapBorder) * 128;
            double speed = dt * 2.0 * 512;
            if (game.gamepads.LeftThumbStickDown)
                ViewY += speed;
            if (game.gamepads.LeftThumbStickUp)
                ViewY -= speed;
            if (game.gamepads.LeftThumbStickRight)
                ViewX += speed;
            if (game.gamepads.LeftThumbStickLeft)
                ViewX -= speed;
            ViewX = Math.Max(0.0, ViewX);
            ViewY = Math.Max(0.0, ViewY);
            ViewX = Math.Min(map_width - w, ViewX);
            ViewY = Math.Min(map_height - h, ViewY);
        }

        public void ReceiveData(LocalNetworkGamer g)
        {
            // IsDataAvailable is checked before each read, so one call empties the queue and
            // returns without waiting.
            while (g.IsDataAvailable)
            {
                NetworkGamer sender;
                // A new PacketReader per packet keeps each packet's stream separate.
                PacketReader r = new PacketReader();
                g.ReceiveData(r, out sender);
                this.Execute(r.BaseStream);
            }
        }

        /// <summary>
        /// Routes each op code to its handler, which reads its own payload from the reader. Codes
        /// without a case here are ignored and nothing more is read for them.
        /// </summary>
        public override void ExecuteOp(ushort op, BinaryReader r)
        {
            switch (op)
            {
                case RemoteOps.InitMap:
                    OnInitMap(r);
                    break;

                case RemoteOps.CursorMoved:
                    OnCursorMoved(r);
                    break;

                case RemoteOps.SetTargetTiles:
                    OnSetTargetTiles(r);
                    break;

                case RemoteOps.SetVisitedPorts:
                    OnSetVisitedPorts(r);
                    break;

                case RemoteOps.AddTileAnimation:
                    OnAddTileAnimation(r);
                    break;

                case RemoteOps.PlayersChanged:
                    OnPlayersChanged(r);
                    break;

                case RemoteOps.GameScreenChanged:
                    OnGameScreenChanged(r);
                    break;

                case RemoteOps.AddVisibleTile:
                    OnAddVisibleTile(r);
                    break;

                case RemoteOps.PlayerStartMove:
                    OnPlayerStartMove(r);
                    break;

                case RemoteOps.AddMessage:
                    OnAddMessage(r);
                    break;

                case RemoteOps.RemoveMessage:
                    OnRemoveMessage(r);
                    break;

                case RemoteOps.SetCurrentPlayer:
                    OnSetCurrentPlayer(r);
                    break;

                case RemoteOps.ShowPlayerInfo:
                    OnShowPlayerInfo(r);
                    break;

                case RemoteOps.PlayerInPort:
                    OnPlayerInPort(r);
                    break;

                case RemoteOps.PlayerInFight:
                    OnPlayerInFight(r);
                    break;

                case RemoteOps.PlayerGamepad:
                    OnPlayerGamepad(r);
                    break;

                case RemoteOps.PlaySoundCue:
                    OnPlaySoundCue(r);
                    break;

                case RemoteOps.GameOver:
                    OnGameOver(r);
                    break;
            }
        }

        /// <summary>
        /// Reads the result and enters the GameOver overlay; from here Update waits ButtonPause
        /// seconds before A leaves for the main menu.
        /// </summary>
        private void OnGameOver(BinaryReader r)
        {
            GameOverInfo = new RemoteGameOverInfo();
            GameOverInfo.Read(r);
            GameOverStart = game.RealTime;
            CurTopLevelState = TopLevelState.GameOver;
        }

        /// <summary>
        /// Plays the named cue; the name comes straight from the stream.
        /// </summary>
        private void OnPlaySoundCue(BinaryReader r)
        {
            string cue_name = r.ReadString();
            game.PlaySoundCue(cue_name);
        }

        /// <summary>
        /// Reads a player id and a recorded gamepad state and passes them to ServerGamepadReceiver.
        /// </summary>
        private void OnPlayerGamepad(BinaryReader r)
        {
            uint id = r.ReadUInt32();
            RecorderGamepad.State state = new RecorderGamepad.State();
            state.ReadFrom(r);
            ServerGamepadReceiver(id, state);
        }

        /// <summary>
        /// A true flag carries a full fight snapshot that replaces the previous object; a false
        /// flag closes the dialog. Timing fields are stamped here because DrawPlayerInFight
        /// animates from them.
        /// </summary>
        private void OnPlayerInFight(BinaryReader r)
        {
            bool show = r.ReadBoolean();
            if (show)
            {
                // The dialog start time and the LastFightStart reset are stamped only when the
                // dialog was closed before this packet.
                bool was_visible = PlayerInFight != null;
                PlayerInFight = new RemotePlayerInFight();
                if (!was_visible)
                {
                    PlayerInFight.StartTime = game.RealTime;
                    LastFightStart = 0;
                }
                PlayerInFight.ReadFrom(r);
                // AttacksChosen sets LastFightStart to now, which restarts the card fade and the
                // ship and card movement in DrawPlayerInFight.
                if (PlayerInFight.AttacksChosen)
                    LastFightStart = game.RealTime;
                // StateChanged restarts the FightAnimation flash timer read in DrawPlayerInFight.
                if (PlayerInFight.StateChanged)
                    CombatStateChangeTime = game.RealTime;
            }
            else
            {
                PlayerInFight = null;
            }
        }

        /// <summary>
        /// Same show or hide protocol as the fight op: a true flag replaces the port snapshot,
        /// stamping StartTime only when the dialog was closed, and a false flag closes it.
        /// </summary>
        private void OnPlayerInPort(BinaryReader r)
        {
            bool show = r.ReadBoolean();
            if (show)
            {
                bool was_visible = PlayerInPort != null;
                PlayerInPort = new RemotePlayerInPort();
                if (!was_visible)
                    PlayerInPort.StartTime = game.RealTime;
                PlayerInPort.ReadFrom(r);
            }
            else
            {
                PlayerInPort = null;
            }
        }

        /// <summary>
        /// Reads the info dialog for one tab at a time: a tab byte, then a payload whose layout
        /// depends on it. Tab values other than 0, 1 and 2 carry no payload here.
        /// </summary>
        private void OnShowPlayerInfo(BinaryReader r)
        {
            bool show = r.ReadBoolean();
            if (show)
            {
                bool was_visible = ShowPlayerInfo != null;
                ShowPlayerInfo = new RemoteShowPlayerInfo();
                if (!was_visible)
                    ShowPlayerInfo.ShowTime = game.RealTime;
                ShowPlayerInfo.Tab = r.ReadByte();
                switch (ShowPlayerInfo.Tab)
                {
                    case 0:
                        ShowPlayerInfo.QSel = r.ReadByte();
                        ShowPlayerInfo.QCount = r.ReadByte();
                        // Each of the QCount quest slots has a presence flag; slots with a false
                        // flag get no data, and DrawPlayerInfo skips any slot whose destination is
                        // empty.
                        for (byte i = 0; i < ShowPlayerInfo.QCount; i++)
                        {
                            bool has_quest = r.ReadBoolean();
                            if (has_quest)
                            {
                                ShowPlayerInfo.QDest[i] = r.ReadString();
                                ShowPlayerInfo.QLevel[i] = r.ReadByte();
                                ShowPlayerInfo.QTurns[i] = r.ReadInt16();
                            }
                        }
                        ShowPlayerInfo.QDesc = r.ReadString();
                        break;

                    case 1:
                        // Player entries form a list ended by a false flag, at most four long: a
                        // fifth true flag throws, matching the four Player regions DrawPlayerInfo
                        // lays out. Example for two players: true, entry, true, entry, false.
                        ShowPlayerInfo.PCount = 0;
                        for (int i = 0; i < 5; i++)
                        {
                            bool has_player = r.ReadBoolean();
                            if (!has_player)
                                break;
                            if (i == 4)
                                throw new InvalidOperationException("Bad stream data");
                            ShowPlayerInfo.PIcon[i] = r.ReadString();
                            ShowPlayerInfo.PMask[i] = r.ReadString();
                            ShowPlayerInfo.PColor[i].PackedValue = r.ReadUInt32();
                            ShowPlayerInfo.PName[i] = r.ReadString();
                            ShowPlayerInfo.PWealth[i] = r.ReadInt32();
                            ShowPlayerInfo.PArtefactMask[i] = r.ReadByte();
                            // PCount counts the entries actually read, which is how many rows
                            // DrawPlayerInfo draws.
                            ShowPlayerInfo.PCount++;
                        }
                        break;

                    case 2:
                        ShowPlayerInfo.Goal = r.ReadString();
                        break;
                }
            }
            else
            {
                ShowPlayerInfo = null;
            }
        }

        /// <summary>
        /// uint.MaxValue means no one's turn and carries no further fields; the previous icon, type
        /// and name then stay as they were.
        /// </summary>
        private void OnSetCurrentPlayer(BinaryReader r)
        {
            CurrentPlayerId = r.ReadUInt32();
            if (CurrentPlayerId != uint.MaxValue)
            {
                CurrentPlayerIcon = r.ReadString();
                CurrentPlayerType = r.ReadByte();
                CurrentPlayerName = r.ReadString();
            }
        }

        /// <summary>
        /// Drops the message on screen and restarts the fade timer for the next one, if any.
        /// </summary>
        private void OnRemoveMessage(BinaryReader r)
        {
            Messages.RemoveAt(0);
            MessageStartTime = game.RealTime;
        }

        /// <summary>
        /// Queues a dialog message: a front-or-back flag, then button count, size flag and text.
        /// </summary>
        private void OnAddMessage(BinaryReader r)
        {
            RemoteMessage m = new RemoteMessage();
            bool at_front = r.ReadBoolean();
            m.button_count = r.ReadInt32();
            m.big = r.ReadBoolean();
            m.msg = r.ReadString();
            // Behind the message on show, or first when none is.
            if (at_front)
                Messages.Insert(Math.Min(1, Messages.Count), m);
            else
                Messages.Add(m);
            // The fade timer starts only when this message is the only one, so a message queued
            // behind another waits without touching the current fade.
            if (Messages.Count == 1)
                MessageStartTime = game.RealTime;
        }

        /// <summary>
        /// Reads a ship id and a path of byte tile coordinates. A fast move becomes an arrow
        /// overlay in FastPaths; a slow move replaces the single animated move, so if another slow
        /// move arrives first, the earlier ship stops animating and draws at its stored position.
        /// </summary>
        private void OnPlayerStartMove(BinaryReader r)
        {
            uint id = r.ReadUInt32();
            bool fast = r.ReadBoolean();
            int length = r.ReadInt32();
            MapPath path = new MapPath();
            for (int i = 0; i < length; i++)
            {
                int x = r.ReadByte();
                int y = r.ReadByte();
                path.points.Add(new MapPathPoint(x, y));
            }
            if (fast)
            {
                RemoteFastPath fp = new RemoteFastPath();
                fp.start_time = game.RealTime;
                fp.id = id;
                fp.path = path;
                // Several fast paths can be live at once; each keeps its own start time.
                FastPaths.Add(fp);
            }
            else
            {
                MovingPlayerStartTime = game.RealTime;
                MovingPlayerId = id;
                MovingPlayerPath = path;
            }
        }

        /// <summary>
        /// Reveals one fog tile: it stops counting as fogged and gets a moving cloud whose puffs
        /// DrawClouds drifts along (dx, dy) while they fade. The op is refused if InitMap has not
        /// yet built the grids.
        /// </summary>
        private void OnAddVisibleTile(BinaryReader r)
        {
            int x = r.ReadByte();
            int y = r.ReadByte();
            float dx = r.ReadSingle();
            float dy = r.ReadSingle();

            // Coordinates are bytes, so a negative index cannot occur and only the upper bound is
            // tested against the grid size with border.
            if (Clouds == null || MovingClouds == null || x >= Clouds.GetLength(0) || y >= Clouds.GetLength(1))
                throw new InvalidOperationException("Bad stream data");

            Clouds[x, y] = false;

            RemoteMovingCloud mc = new RemoteMovingCloud();
            mc.move_start_time = (float)game.RealTime;
            mc.dx = dx;
            mc.dy = dy;
            MovingClouds[x, y] = mc;
        }

        private void OnGameScreenChanged(BinaryReader r)
        {
            ScreenInfo.ReadFrom(r);
        }

        /// <summary>
        /// Replaces all players and rebuilds the draw order from the same entries.
        /// </summary>
        private void OnPlayersChanged(BinaryReader r)
        {
            Players.Clear();
            // Entries are read in order; a later entry with an id already seen overwrites the
            // earlier one in Players while both remain in the render list.
            int count = r.ReadInt32();
            this.PlayersRenderList = new List<RemotePlayerSortItem>();
            for (int i = 0; i < count; i++)
            {
                RemotePlayerInfo pi = new RemotePlayerInfo();
                pi.ReadFrom(r);
                Players[pi.id] = pi;
                RemotePlayerSortItem si;
                si.player_info = pi;
                // Sorting by row first draws ships lower on screen over those above, and the extra
                // 2 draws a monster after a ship on the same tile. Example: a ship at (3, 2) gets
                // 2003, a monster there 2005, a ship at (0, 3) gets 3000. While x stays under 998,
                // it cannot push a key into the next row's range.
                si.sort_key = pi.y * 1000 + pi.x + (pi.IsMonster ? 2 : 0);
                PlayersRenderList.Add(si);
            }
            // List.Sort is not stable, so players with equal keys may draw in either order.
            PlayersRenderList.Sort((RemotePlayerSortItem a, RemotePlayerSortItem b) => { return a.sort_key - b.sort_key; });
        }

        /// <summary>
        /// The animation's start time is RealTime at arrival; its timing, icon and tile come from
        /// the stream.
        /// </summary>
        private void OnAddTileAnimation(BinaryReader r)
        {
            TileAnimation ta = new TileAnimation(game.RealTime);
            ta.Duration = r.ReadDouble();
            ta.FrameDuration = r.ReadDouble();
            ta.Icon = r.ReadString();
            ta.X = r.ReadInt32();
            ta.Y = r.ReadInt32();
            TileAnimations.Add(ta);
        }

        /// <summary>
        /// Replaces the whole visited set with the ints sent; DrawPorts matches them against Y *
        /// 1024 + X of each port.
        /// </summary>
        private void OnSetVisitedPorts(BinaryReader r)
        {
            VisitedPorts.Clear();
            int count = r.ReadInt32();
            for (int i = 0; i < count; i++)
            {
                int pi = r.ReadInt32();
                VisitedPorts[pi] = true;
            }
        }

        /// <summary>
        /// Reads the selectable tiles and the packed path bytes they point into, checks every
        /// non-empty path range before storing anything, then recomputes which tile is under the
        /// cursor. A count of zero stores null, which turns off highlights, path arrows and cursor
        /// actions.
        /// </summary>
        private void OnSetTargetTiles(BinaryReader r)
        {
            int count = r.ReadInt32();
            List<RemoteTargetTile> tiles = null;
            if (count != 0)
            {
                tiles = new List<RemoteTargetTile>();
                for (int i = 0; i < count; i++)
                {
                    RemoteTargetTile tile = new RemoteTargetTile();
                    tile.ReadFrom(r);
                    tiles.Add(tile);
                }
            }
            // The path bytes follow the tile list and are read even when the tile count is zero.
            List<byte> path = new List<byte>();
            count = r.ReadInt32();
            for (int i = 0; i < count; i++)
                path.Add(r.ReadByte());

            if (tiles != null)
            {
                foreach (RemoteTargetTile tile in tiles)
                {
                    if (tile.path_len > 0)
                    {
                        // Four directions fit in a byte, so path_len steps span (path_len - 1) / 4
                        // + 1 bytes. Example: offset 6 and length 5 need bytes 6 and 7. This is
                        // the range DrawHumanPaths reads, and a failing check throws before the
                        // old tiles are replaced.
                        long first = tile.path_offset;
                        long last = first + (tile.path_len - 1) / 4;
                        if (first < 0 || last >= path.Count)
                            throw new InvalidOperationException("Bad stream data");
                    }
                }
            }

            // Tiles and path buffer are stored together only after the check, so tiles never point
            // into an older buffer.
            PossibleTargetTiles = tiles;
            PossibleTargetTilesPath = path;

            UpdateCurrentTile();
        }

        /// <summary>
        /// A cursor move also asks MoveView for the wider focus margin.
        /// </summary>
        private void OnCursorMoved(BinaryReader r)
        {
            CursorX = r.ReadInt32();
            CursorY = r.ReadInt32();
            ViewFocus = true;
            UpdateCurrentTile();
        }

        /// <summary>
        /// Linear search for the first target tile at the cursor; -1 when there is none or the list
        /// is null.
        /// </summary>
        private void UpdateCurrentTile()
        {
            if (PossibleTargetTiles != null)
            {
                for (int i = 0; i < PossibleTargetTiles.Count; i++)
                {
                    RemoteTargetTile tile = PossibleTargetTiles[i];
                    if (tile.x == CursorX && tile.y == CursorY)
                    {
                        CurrentTargetTileIndex = i;
                        return;
                    }
                }
            }
            CurrentTargetTileIndex = -1;
        }

        /// <summary>
        /// Reads a new map in this order: local player id and icon, size, decorations, islands,
        /// stains. It then allocates fog and moving-cloud grids with the border and fogs every
        /// tile, which discards earlier reveals.
        /// </summary>
        private void OnInitMap(BinaryReader r)
        {
            // map dim
            this.PlayerId = r.ReadUInt32();
            this.PlayerIcon = r.ReadString();
            int map_width = r.ReadInt32();
            int map_height = r.ReadInt32();
            // tile coordinates travel as bytes, border tiles included
            if (map_width < 0 || map_height < 0 || map_width + 2 > byte.MaxValue + 1 || map_height + 2 > byte.MaxValue + 1)
                throw new InvalidOperationException("Bad stream data");
            // Example: width 254 gives 256 columns, indices 0 to 255, and passes; 255 is refused.
            MapWidth = map_width;
            MapHeight = map_height;

            // decorations
            int dec_count = r.ReadInt32();
            Decorations = new List<GraphicObject>();
            for (int i = 0; i < dec_count; i++)
            {
                GraphicObject obj = new GraphicObject();
                obj.ReadFrom(r);
                Decorations.Add(obj);
            }

            // islands
            int island_count = r.ReadInt32();
            Islands = new List<Island>();
            for (int i = 0; i < island_count; i++)
            {
                Island island = new Island();
                island.ReadFrom(r);
                Islands.Add(island);
            }

            // stains
            int stains_count = r.ReadInt32();
            Stains = new List<GraphicObject>();
            for (int i = 0; i < stains_count; i++)
            {
                GraphicObject obj = new GraphicObject();
                obj.ReadFrom(r);
                Stains.Add(obj);
            }

            // MovingClouds starts all null, so no fading puffs carry over from a previous map.
            this.MovingClouds = new RemoteMovingCloud[this.MapWidth + 2, this.MapHeight + 2];
            this.Clouds = new bool[this.MapWidth + 2, this.MapHeight + 2];
            // Every tile, border included, starts fogged.
            for (int y = 0; y < MapHeight + 2; y++)
                for (int x = 0; x < MapWidth + 2; x++)
                    this.Clouds[x, y] = true;
        }

        /// <summary>
        /// Layers go bottom to top and their order matters: port icons sit under ships while port
        /// names and prices go over them, fog covers all map layers, and the cursor path plus
        /// highlights of hidden tiles are drawn again above the fog so targets under fog stay
        /// visible. The HUD, one dialog, the message queue and the top-level overlay follow, each
        /// later one over the earlier.
        /// </summary>
        public override void Draw(double time, double dt)
        {
            GameControlMode gcm = game.GetGameControlMode();
            DrawMap();
            DrawGraphicObjects(this.Decorations);
            DrawIslands();
            DrawTileAnimations();
            DrawGraphicObjects(this.Stains);
            // First pass highlights every target tile, under ships and fog.
            DrawHumanHighlights(false);
            DrawPorts(true, false);
            DrawPlayers();
            DrawPlayerPaths();
            DrawPorts(false, true);
            DrawClouds();
            DrawHumanPaths(time);
            // Second pass repeats only the tiles marked hidden, above the fog.
            DrawHumanHighlights(true);
            DrawGameScreen();
            // Music follows the fight dialog; with no fight, another player's turn shows a banner,
            // while on the local turn the port and info dialogs may show.
            if (PlayerInFight != null)
            {
                gcm.SetActiveMusic("Battle");
                DrawPlayerInFight();
            }
            else
            {
                gcm.SetActiveMusic("Exploration");
                if (CurrentPlayerId != PlayerId)
                {
                    DrawEnemyMove();
                }
                else
                {
                    if (PlayerInPort != null)
                        DrawPlayerInPort();
                    DrawPlayerInfo();
                }
            }
            DrawMessage();
            // Top-level overlays come last so they cover any open dialog; the two error ones reuse
            // the message dialog with one button and their own start time.
            switch (CurTopLevelState)
            {
                case TopLevelState.NoLocalGamer:
                    RemoteMessage m = new RemoteMessage();
                    m.big = false;
                    m.button_count = 1;
                    m.msg = game.GetText("XBoxNoLocalGamer");
                    DrawMessage(m, NoLocalGamerStart);
                    break;

                case TopLevelState.NoNetworkSession:
                    m = new RemoteMessage();
                    m.big = false;
                    m.button_count = 1;
                    m.msg = game.GetText("XBoxNoNetworkSession");
                    DrawMessage(m, NoNetworkSessionStart);
                    break;

                case TopLevelState.GameOver:
                    DrawGameOver();
                    break;
            }
        }

        /// <summary>
        /// Passes the dialog opacity to FadeExistingGraphics and draws the result popup plus a
        /// table of players. Each table cell is laid out once for row 0: subtracting the Player0
        /// rectangle gives the cell's place within a row, and adding row p's rectangle moves it to
        /// that row. The eight Player regions fetched below are the rows available.
        /// </summary>
        public void DrawGameOver()
        {
            RemoteGameOverInfo goi = this.GameOverInfo;
            int text_padding = 2;
            float alpha = game.GetDialogOpacity(GameOverStart);
            Color tex_color = new Color(255, 255, 255, (byte)(alpha * 255));
            Color font_color = game.GetFontColor((byte)(alpha * 255), TextColor.Normal);
            GameControlMode gcm = game.GetGameControlMode();
            gcm.FadeExistingGraphics(alpha);
            // Victory and defeat use different screens; without the screen nothing further is
            // drawn.
            Screen s = game.GetScreen(goi.Victory ? "GameOverVictory" : "GameOver");

            if (s != null)
            {
                // The popup, winner icon, button glyph and message are drawn over the screen at
                // the dialog opacity.
                game.SpriteBegin();
                game.DrawScreen(game.GetVirtualScreenRectangle(), s, (AtGame.EnableRegion)null, alpha);
                game.DrawIconToRegion(s, "popup_back", "InfoDialog", tex_color, AlignFlags.FillKeepRatio);
                game.DrawIconToRegion(s, goi.WinnerIcon, "InfoDialogIcon", tex_color, AlignFlags.FillKeepRatio);
                game.DrawTextToRegion(s, "\uF000", "InfoDialogButton0", game.game_font, 0, 0, font_color);
                if (goi.Victory)
                {
                    game.DrawTextToRegion(s, String.Format(game.GetText("PlayerWon"), goi.WinnerName, goi.Turns), "InfoDialogMsg", game.game_font, text_padding, text_padding, font_color, AlignFlags.HCenter | AlignFlags.VCenter);
                }
                else
                {
                    game.DrawTextToRegion(s, String.Format(game.GetText("PlayerLost"), goi.WinnerName, goi.Turns), "InfoDialogMsg", game.game_font, text_padding, text_padding, font_color, AlignFlags.HCenter | AlignFlags.VCenter);
                }
                Vector2 padding = new Vector2(0, 0);
                Vector2 screen_size = game.GetVirtualScreenSize();
                FRectangle[] prect = new FRectangle[8];
                for (int j = 0; j < 8; j++)
                {
                    prect[j] = s.GetRegion("Player" + j).GetRectangle(padding, screen_size, s);
                }
                FRectangle number_rect = s.GetRegion("Number").GetRectangle(padding, screen_size, s) - prect[0];
                FRectangle name_rect = s.GetRegion("Name").GetRectangle(padding, screen_size, s) - prect[0];
                FRectangle wealth_rect = s.GetRegion("Wealth").GetRectangle(padding, screen_size, s) - prect[0];
                FRectangle ship_rect = s.GetRegion("Ship").GetRectangle(padding, screen_size, s) - prect[0];
                FRectangle artefact_0_rect = s.GetRegion("Artefact0").GetRectangle(padding, screen_size, s) - prect[0];
                FRectangle artefact_1_rect = s.GetRegion("Artefact1").GetRectangle(padding, screen_size, s) - prect[0];
                FRectangle artefact_2_rect = s.GetRegion("Artefact2").GetRectangle(padding, screen_size, s) - prect[0];
                for (byte p = 0; p < goi.PlayerCount; p++)
                {

                    FRectangle rect = ship_rect + prect[p];
                    Icon icon = game.GetIcon(goi.PlayerMapIcon[p]);
                    FRectangle srcRect = icon.ComputeFRectangle(icon.TextureHandle.Width, icon.TextureHandle.Height);
                    game.SpriteDraw(icon.TextureHandle, rect, srcRect, Color.White, 0, 0);
                    Color color = new Color();
                    // The tinted mask overlay is drawn only when the player has a mask icon.
                    if (!String.IsNullOrEmpty(goi.PlayerMapIconMask[p]))
                    {
                        color.PackedValue = goi.PlayerMapIconMaskColor[p];
                        Icon mask_icon = game.GetIcon(goi.PlayerMapIconMask[p]);
                        FRectangle mrect = mask_icon.ComputeFRectangle(mask_icon.TextureHandle.Width, mask_icon.TextureHandle.Height);
                        game.SpriteDraw(mask_icon.TextureHandle, rect, mrect, color, SpriteEffect.Overlay, 0);
                    }

                    game.DrawTextToRectangle((p + 1).ToString(), number_rect + prect[p], game.game_font, 2, 2, font_color, AlignFlags.Left | AlignFlags.VCenter, 1.2f);
                    game.DrawTextToRectangle(goi.PlayerName[p], name_rect + prect[p], game.game_font, 2, 2, font_color, AlignFlags.Left | AlignFlags.VCenter, 0.8f);
                    game.DrawTextToRectangle(goi.PlayerWealth[p].ToString(), wealth_rect + prect[p], game.game_font, 2, 2, font_color, AlignFlags.Left | AlignFlags.VCenter, 0.8f);
                    // Artefact bits 1, 2 and 4 each select the found or _nf icon; for example a
                    // mask of 5 shows artefacts 0 and 2 as found and 1 as not.
                    game.DrawIconToRectangle((goi.PlayerArtefacts[p] & 1) != 0 ? "artefact_0" : "artefact_0_nf", artefact_0_rect + prect[p], tex_color, AlignFlags.HCenter | AlignFlags.VCenter | AlignFlags.FillKeepRatio);
                    game.DrawIconToRectangle((goi.PlayerArtefacts[p] & 2) != 0 ? "artefact_1" : "artefact_1_nf", artefact_1_rect + prect[p], tex_color, AlignFlags.HCenter | AlignFlags.VCenter | AlignFlags.FillKeepRatio);
                    game.DrawIconToRectangle((goi.PlayerArtefacts[p] & 4) != 0 ? "artefact_2" : "artefact_2_nf", artefact_2_rect + prect[p], tex_color, AlignFlags.HCenter | AlignFlags.VCenter | AlignFlags.FillKeepRatio);
                }
                game.SpriteEnd();
            }
        }

        /// <summary>
        /// Parameterless callback used to share the wave drawing between fight states.
        /// </summary>
        public delegate void DrawAction();

        /// <summary>
        /// Draws one card with the VanishCard sprite effect. The batch is ended and restarted
        /// around the draw so this card goes out in a batch of its own, with CardMask and
        /// VanishMask set to the texture rectangles of the card icon and of card_vanish_0. Unlike
        /// DrawCard it draws no button text and no level number.
        /// </summary>
        private void DrawVanishingCard(FRectangle dest_rect, Color col, Color number_color, string button_text, bool flip, bool disable_button_animation, int attack_level, string attack_icon)
        {
            game.SpriteEnd();
            game.SpriteBegin();
            Icon card_icon = game.GetIcon(attack_icon);
            Icon vanish_icon = game.GetIcon("card_vanish_0");
            FRectangle card_rect = card_icon.ComputeFRectangle(card_icon.TextureHandle.Width, card_icon.TextureHandle.Height);
            FRectangle vanish_rect = vanish_icon.ComputeFRectangle(vanish_icon.TextureHandle.Width, vanish_icon.TextureHandle.Height);
            game.eff_sprites.Parameters["CardMask"].SetValue(new Vector4(card_rect.X, card_rect.Y, card_rect.Width, card_rect.Height));
            game.eff_sprites.Parameters["VanishMask"].SetValue(new Vector4(vanish_rect.X, vanish_rect.Y, vanish_rect.Width, vanish_rect.Height));
            game.DrawIconToRectangle(card_icon, dest_rect, col, AlignFlags.FillKeepRatio | (flip ? AlignFlags.VMirror : 0), SpriteEffect.VanishCard, 0);            
            game.SpriteEnd();
            game.SpriteBegin();
        }

        /// <summary>
        /// Draws a card icon, its optional button text and its level number. Flipped cards are
        /// mirrored vertically and their button text aligns right.
        /// </summary>
        private void DrawCard(FRectangle dest_rect, Color col, Color number_color, string button_text, bool flip, bool disable_button_animation, int attack_level, string attack_icon)
        {
            game.DrawIconToRectangle(attack_icon, dest_rect, col, AlignFlags.FillKeepRatio | (flip ? AlignFlags.VMirror : 0), SpriteEffect.Normal, 0);

            String level_str = String.Format("{0}", attack_level);
            // Button glyph animation is switched off for inactive cards and restored afterwards,
            // since it is a game-wide flag read by every later text draw.
            bool saved_animation_enable_state = game.SpecialCharsAnimationEnabled;
            if (disable_button_animation)
            {
                game.SpecialCharsAnimationEnabled = false;
            }            
            if (!String.IsNullOrEmpty(button_text))
            {
                // Button text sits inside a 5% inset on each side: a 200 by 100 card at (0, 0)
                // gives a text box at (10, 5) sized 180 by 90. Its alpha follows the card colour.
                FRectangle btn_rect = new FRectangle(dest_rect.X + dest_rect.Width * 0.05f, dest_rect.Y + dest_rect.Height * 0.05f, dest_rect.Width - dest_rect.Width * 2 * 0.05f, dest_rect.Height - dest_rect.Height * 2 * 0.05f);
                                        game.DrawTextToRectangle(button_text, btn_rect, game.game_font, 0, 0, new Color(255, 255, 255, col.A), AlignFlags.VCenter | (flip ? AlignFlags.Right : AlignFlags.Left), 1.0f);
            }
            game.SpecialCharsAnimationEnabled = saved_animation_enable_state;
            // The level number is drawn with animation off, centred on a zero-size point half
            // across and 15% down the card.
            FRectangle lvl_rect = new FRectangle(dest_rect.X + dest_rect.Width / 2, dest_rect.Y + dest_rect.Height * 0.15f, 0, 0);
                                            saved_animation_enable_state = game.SpecialCharsAnimationEnabled;
            game.SpecialCharsAnimationEnabled = false;
            game.DrawTextToRectangle(level_str, lvl_rect, game.menu_font, 0, 0, number_color, AlignFlags.HCenter | AlignFlags.VCenter, 0.4f);
                    game.SpecialCharsAnimationEnabled = saved_animation_enable_state;
        }

        /// <summary>
        /// Draws the fight dialog for the current combat state. FightFinished shows a result popup;
        /// PlayerInput shows both ships with their selectable cards; Fight, FightAnimation and
        /// WaitAfterFight fly the chosen cards to the middle and bump the ships. Timing comes from
        /// PlayerInFight.StartTime, LastFightStart and CombatStateChangeTime, stamped by the fight
        /// op handler.
        /// </summary>
        private void DrawPlayerInFight()
        {
            int text_padding = 2;
            GameControlMode gcm = game.GetGameControlMode();
            float alpha = game.GetDialogOpacity(PlayerInFight.StartTime);
            byte a = (byte)(255f * alpha);
            Color col = new Color(255, 255, 255, a);
            Color border_col = game.GetFontColor(a, TextColor.Normal);
            Color font_color = game.GetFontColor(a, TextColor.Grey);
            Color font_color_n = game.GetFontColor(a, TextColor.CardNumber);
            gcm.FadeExistingGraphics(alpha);

            Screen s = game.GetScreen("GameAttack");

            if (s != null)
            {
                game.SpriteBegin();
                // The result popup replaces the whole fight screen; every other state draws the
                // GameAttack screen and the clipped fight area.
                if (PlayerInFight.CombatState == (int)Combat.State.FightFinished)
                {
                    ////////////////////////////////////////////////////////////////////////////
                    // END OF FIGHT
                    game.DrawIconToRegion(s, "popup_back", "InfoDialog", col, AlignFlags.FillKeepRatio);
                    game.DrawIconToRegion(s, PlayerInFight.FFWinnerIcon, "InfoDialogIcon", col, AlignFlags.FillKeepRatio);
                    // Result text depends on which side is human: a human winner against a
                    // non-human gets YouWonGold, a human loser against a non-human gets YouLost or
                    // YouLostMsg, and fights with two humans or none use SomebodyWonGold.
                    bool human_won = PlayerInFight.FFWinnerIsHuman;
                    bool human_lost = PlayerInFight.FFLooserIsHuman;
                    if (human_won && !human_lost)
                    {
                        game.DrawTextToRegion(s, String.Format(game.GetText("YouWonGold"), PlayerInFight.FFWinnerName, PlayerInFight.FFWinnerReward), "InfoDialogMsg", game.game_font, text_padding, text_padding, border_col, AlignFlags.HCenter | AlignFlags.VCenter);
                    }
                    else if (human_lost && !human_won)
                    {
                        if (PlayerInFight.FFLooserMsg.Length > 0)
                        {
                            game.DrawTextToRegion(s, String.Format(game.GetText("YouLostMsg"), PlayerInFight.FFLooserMsg), "InfoDialogMsg", game.game_font, text_padding, text_padding, border_col, AlignFlags.HCenter | AlignFlags.VCenter);
                        }
                        else
                        {
                            game.DrawTextToRegion(s, game.GetText("YouLost"), "InfoDialogMsg", game.game_font, text_padding, text_padding, border_col, AlignFlags.HCenter | AlignFlags.VCenter);
                        }
                    }
                    else
                    {
                        if (PlayerInFight.FFWinnerReward > 0)
                        {
                            game.DrawTextToRegion(s, String.Format(game.GetText("SomebodyWonGold"), PlayerInFight.FFWinnerName, PlayerInFight.FFWinnerReward), "InfoDialogMsg", game.game_font, text_padding, text_padding, border_col, AlignFlags.HCenter | AlignFlags.VCenter);
                        }
                        else
                        {
                            game.DrawTextToRegion(s, String.Format(game.GetText("SomebodyWonGold"), PlayerInFight.FFWinnerName, 0), "InfoDialogMsg", game.game_font, text_padding, text_padding, border_col, AlignFlags.HCenter | AlignFlags.VCenter);
                        }
                    }
                    game.DrawTextToRegion(s, game.GetText("ButtonsPopupContinue"), "InfoDialogButton0", game.game_font, 0, 0, border_col, AlignFlags.Right | AlignFlags.VCenter);

                    ////////////////////////////////////////////////////////////////////////////
                    // /END OF FIGHT
                }
                else
                {
                    game.DrawScreen(game.GetVirtualScreenRectangle(), s, alpha);
                    FRectangle clip_area_rect = s.GetRegion("ClipArea").GetRectangle(new Vector2(0f, 0f), game.GetVirtualScreenSize(), s);
                    // Clip window components are, in order, the left, right, top and bottom of the
                    // ClipArea region.
                    game.ClipWindow = new Vector4((int)clip_area_rect.X, (int)(clip_area_rect.X + clip_area_rect.Width), (int)clip_area_rect.Y, (int)(clip_area_rect.Y + clip_area_rect.Height));
                    FRectangle top_rect = s.GetRegion("AttackerIcon").GetRectangle(new Vector2(0f, 0f), game.GetVirtualScreenSize(), s);
                    // Ships bob by up to 4 pixels and tilt by up to 0.02 radians; the phase comes
                    // from the id modulo 100, so ships with different ids usually move out of
                    // step.
                    top_rect.Y += (float)Math.Sin(2 * game.RealTime + ((PlayerInFight.AttackerId % 100) * 1.5)) * 4;
                    float top_rect_angle = (float)Math.Sin(1 * game.RealTime + ((PlayerInFight.AttackerId % 100) * 0.5)) * 0.02f;
                    FRectangle bottom_rect = s.GetRegion("VictimIcon").GetRectangle(new Vector2(0f, 0f), game.GetVirtualScreenSize(), s);
                    bottom_rect.Y += (float)Math.Sin(2 * game.RealTime + ((PlayerInFight.VictimId % 100) * 1.5)) * 4;
                    float bottom_rect_angle = (float)Math.Sin(1 * game.RealTime + ((PlayerInFight.VictimId % 100) * 0.5)) * 0.02f;
                    // Two wave sprites sit at the bottom of the clip area, each circling 8 pixels
                    // across and 4 down with its own phase; each state calls this after its ship
                    // and card rows.
                    DrawAction draw_waves = () =>
                    {
                        FRectangle wave_rect = new FRectangle(clip_area_rect.X, clip_area_rect.Y + clip_area_rect.Height - 128, 1024, 128);
                        double alpha_angle = 2 * game.RealTime + 2.34;
                        wave_rect.X = clip_area_rect.X + (float)Math.Cos(alpha_angle) * 8 - 100;
                        wave_rect.Y = clip_area_rect.Y + clip_area_rect.Height - 128 + (float)Math.Sin(alpha_angle) * 4;
                        game.DrawIconToRectangle("wave", wave_rect, Color.White, AlignFlags.FillKeepRatio, SpriteEffect.NormalClipped, 0);
                        alpha_angle = 2 * game.RealTime + 4.45;
                        wave_rect.X = clip_area_rect.X + (float)Math.Cos(alpha_angle) * 8 + 64 - 100;
                        wave_rect.Y = clip_area_rect.Y + clip_area_rect.Height - 128 + 32 + (float)Math.Sin(alpha_angle) * 4;
                        game.DrawIconToRectangle("wave", wave_rect, Color.White, AlignFlags.FillKeepRatio, SpriteEffect.NormalClipped, 0);
                    };
                    // States without a case here draw only the screen and nothing in the clip
                    // area.
                    Combat.State combat_state = (Combat.State)PlayerInFight.CombatState;
                    switch (combat_state)
                    {
                        case Combat.State.PlayerInput:
                            game.DrawIconToRegion(s, "pyramid", "pyramid", Color.White, AlignFlags.FillKeepRatio);

                            // Cards and their numbers fade in over 1 / 1.5, about 0.67 seconds,
                            // after LastFightStart; with LastFightStart at 0 from dialog open the
                            // fade is already complete.
                            byte text_anim_alpha = (byte)(255f * Math.Min(1.0f, 1.5f * (float)(game.RealTime - LastFightStart)));

                            // ATTACKER
                            bool attacker_active = PlayerInFight.PIAttackerActive;
                            Color top_col = Color.White;
                            top_col.A = col.A;
                            game.DrawIconToRegion(s, PlayerInFight.AttackerIcon, "TopPicture", top_col, AlignFlags.FillKeepRatio | AlignFlags.HMirror);
                            // The attacking side's icons are mirrored horizontally; the victim's
                            // are not.
                            game.DrawIconToRectangle(PlayerInFight.AttackerBigIcon, top_rect, col, AlignFlags.FillKeepRatio | AlignFlags.HMirror, SpriteEffect.NormalClipped, top_rect_angle);
                            // The side whose turn it is not gets grey text and no button glyph
                            // animation on its cards.
                            game.DrawTextToRegion(s, PlayerInFight.AttackerName, "TopName", game.game_font, text_padding, text_padding, attacker_active ? border_col : font_color, AlignFlags.HCenter | AlignFlags.VCenter);
                            font_color_n = new Color(font_color_n.R, font_color_n.G, font_color_n.B, Math.Min(text_anim_alpha, col.A));
                            for (int i = 0; i < PlayerInFight.PIAttackerAttackCount; i++)
                            {
                                BaseRegion rect_src = s.GetRegion(String.Format("TopAttack{0}", i));
                                FRectangle dest_rect = rect_src.GetRectangle(new Vector2(0f, 0f), game.GetVirtualScreenSize(), s);
                                DrawCard(dest_rect, top_col, font_color_n, PlayerInFight.PIAttackerAttackButton[i], false, !attacker_active, PlayerInFight.PIAttackerAttackLevel[i], PlayerInFight.PIAttackerAttackIcon[i]);

                            }

                            // VICTIM
                            bool victim_active = PlayerInFight.PIVictimActive;
                            Color bottom_col = Color.White;
                            bottom_col.A = col.A;
                            game.DrawIconToRegion(s, PlayerInFight.VictimIcon, "BottomPicture", bottom_col, AlignFlags.FillKeepRatio);
                            game.DrawIconToRectangle(PlayerInFight.VictimBigIcon, bottom_rect, col, AlignFlags.FillKeepRatio, SpriteEffect.NormalClipped, bottom_rect_angle);
                            game.DrawTextToRegion(s, PlayerInFight.VictimName, "BottomName", game.game_font, text_padding, text_padding, victim_active ? border_col : font_color, AlignFlags.HCenter | AlignFlags.VCenter);                            
                            for (int i = 0; i < PlayerInFight.PIVictimAttackCount; i++)
                            {
                                BaseRegion rect_src = s.GetRegion(String.Format("BottomAttack{0}", i));
                                FRectangle dest_rect = rect_src.GetRectangle(new Vector2(0f, 0f), game.GetVirtualScreenSize(), s);
                                DrawCard(dest_rect, bottom_col, font_color_n, PlayerInFight.PIVictimAttackButton[i], true, !victim_active, PlayerInFight.PIVictimAttackLevel[i], PlayerInFight.PIVictimAttackIcon[i]);
                            }
                            draw_waves();
                            break;


                        case Combat.State.Fight:
                        case Combat.State.FightAnimation:
                        case Combat.State.WaitAfterFight:
                            // Cards fade out at 0.3 per second from LastFightStart and are gone
                            // after about 3.3 seconds; Math.Max keeps the value from going
                            // negative before the byte cast.
                            byte cards_alpha = (byte)(255f * Math.Max(0, 1.0f - 0.3f * (float)(game.RealTime - LastFightStart)));
                            game.DrawIconToRegion(s, "pyramid", "pyramid", new Color(255, 255, 255, cards_alpha), AlignFlags.FillKeepRatio);
                            Vector2 attacker_offset = new Vector2(0, 0);
                            Vector2 victim_offset = new Vector2(0, 0);
                            float flash_int;
                            // flash_int is how visible the losing flying card stays: full during
                            // Fight, none in WaitAfterFight, and in FightAnimation full for one
                            // second after the state change, then linear to zero by two seconds.
                            // Example: 1.5 seconds in gives 0.5.
                            if (PlayerInFight.CombatState == (int)Combat.State.Fight)
                            {
                                flash_int = 1.0f;
                            }
                            else if (PlayerInFight.CombatState == (int)Combat.State.WaitAfterFight)
                            {
                                flash_int = 0.0f;
                            }
                            else
                            {
                                double t = game.RealTime - CombatStateChangeTime;
                                if (t < 1.0)
                                {
                                    flash_int = 1.0f;
                                }
                                else if (t > 2)
                                {
                                    flash_int = 0;
                                }
                                else
                                {
                                    flash_int = (float)(1 - (t - 1) / (2 - 1));
                                }
                            }

                            // Movement timeline from LastFightStart: the first 0.8 seconds fly the
                            // chosen cards in with two_circle_parameter going 0 to 1, then phase
                            // runs from 0 to 1 over the next three seconds.
                            const double fight_circle_first_phase_length = 0.8;
                            const double fight_circle_x_amplitude = 30;
                            const double fight_circle_y_amplitude = 35;
                            double phase = game.RealTime - LastFightStart;
                            float two_circle_parameter;

                            // 1st part: move into center
                            if (phase <= fight_circle_first_phase_length)
                            {
                                two_circle_parameter = (float)(phase / fight_circle_first_phase_length);
                                phase = 0;
                            }
                            else
                            {
                                phase -= fight_circle_first_phase_length;
                                two_circle_parameter = 1;
                            }
                            double two_circle_oscs = 3.0;
                            phase /= two_circle_oscs;
                            phase = Math.Min(phase, 1);
                            // Ships push apart horizontally, 30 pixels at the midpoint and back by
                            // the end; in the second half the losing ship also dips up to 35
                            // pixels. Example: 3.05 seconds in, phase is (3.05 - 0.8) / 3 = 0.75,
                            // the x offset is 30 * sin(0.75 pi), about 21, and g_t 0.5 gives the
                            // full 35 pixel dip.
                            victim_offset.X += (float)(fight_circle_x_amplitude * Math.Sin(phase * Math.PI));
                            attacker_offset.X -= (float)(fight_circle_x_amplitude * Math.Sin(phase * Math.PI));
                            bool attacker_won = PlayerInFight.FAttackerWon;
                            float gradual_y_amplitude = 0;
                            if (phase > 0.5)
                            {
                                double g_t = (phase - 0.5) * 2;
                                gradual_y_amplitude = (float)(Math.Sin(g_t * Math.PI) * fight_circle_y_amplitude);
                            }
                            // The dip goes to the loser: the victim when the attacking side won,
                            // otherwise the attacking ship.
                            if (attacker_won)
                            {
                                victim_offset.Y += gradual_y_amplitude;
                            }
                            else
                            {
                                attacker_offset.Y += gradual_y_amplitude;
                            }

                            // ATTACKER
                            top_rect.X += attacker_offset.X;
                            top_rect.Y += attacker_offset.Y;
                            game.DrawIconToRegion(s, PlayerInFight.AttackerIcon, "TopPicture", Color.White, AlignFlags.FillKeepRatio | AlignFlags.HMirror);                            
                            game.DrawIconToRectangle(PlayerInFight.AttackerBigIcon, top_rect, Color.White, AlignFlags.FillKeepRatio | AlignFlags.HMirror, SpriteEffect.NormalClipped, top_rect_angle);
                            game.DrawTextToRegion(s, PlayerInFight.AttackerName, "TopName", game.game_font, text_padding, text_padding, border_col, AlignFlags.HCenter | AlignFlags.VCenter);

                            // VICTIM
                            bottom_rect.X += victim_offset.X;
                            bottom_rect.Y += victim_offset.Y;
                            game.DrawIconToRegion(s, PlayerInFight.VictimIcon, "BottomPicture", Color.White, AlignFlags.FillKeepRatio);                            
                            game.DrawIconToRectangle(PlayerInFight.VictimBigIcon, bottom_rect, Color.White, AlignFlags.FillKeepRatio, SpriteEffect.NormalClipped, bottom_rect_angle);
                            game.DrawTextToRegion(s, PlayerInFight.VictimName, "BottomName", game.game_font,text_padding, text_padding, border_col, AlignFlags.HCenter | AlignFlags.VCenter);                            

                            attacker_active = true;
                            Color attacker_color = attacker_active ? Color.White : Color.Gray;
                            attacker_color.A = Math.Min(col.A, cards_alpha);
                            Color card_number_color = new Color(font_color_n.R, font_color_n.G, font_color_n.B, Math.Min(col.A, cards_alpha));
                            FRectangle top_chosen_card_rect = new FRectangle(0, 0, 0, 0);
                            for (byte i = 0; i < PlayerInFight.FAttackerAttackCount; i++)
                            {
                                BaseRegion rect_src = s.GetRegion(String.Format("TopAttack{0}", i));
                                FRectangle dest_rect = rect_src.GetRectangle(new Vector2(0f, 0f), game.GetVirtualScreenSize(), s);
                                // The chosen card is left out of its row and its slot kept as the
                                // start of its flight; with no matching index the flight starts
                                // from the zero rectangle.
                                if (i != PlayerInFight.FAttackerChosenAttackIndex)
                                {
                                    DrawCard(dest_rect, attacker_color, card_number_color, PlayerInFight.FAttackerAttackButton[i], false, !attacker_active, PlayerInFight.FAttackerAttackLevel[i], PlayerInFight.FAttackerAttackIcon[i]);
                                }
                                else
                                {
                                    top_chosen_card_rect = dest_rect;
                                }
                            }

                            victim_active = true;
                            Color victim_color = victim_active ? Color.White : Color.Gray;
                            victim_color.A = Math.Min(col.A, cards_alpha);
                            FRectangle bottom_chosen_card_rect = new FRectangle(0, 0, 0, 0);
                            for (byte i = 0; i < PlayerInFight.FVictimAttackCount; i++)
                            {
                                BaseRegion rect_src = s.GetRegion(String.Format("BottomAttack{0}", i));
                                FRectangle dest_rect = rect_src.GetRectangle(new Vector2(0f, 0f), game.GetVirtualScreenSize(), s);
                                if (i != PlayerInFight.FVictimChosenAttackIndex)
                                {
                                    DrawCard(dest_rect, victim_color, card_number_color, PlayerInFight.FVictimAttackButton[i], true, !victim_active, PlayerInFight.FVictimAttackLevel[i], PlayerInFight.FVictimAttackIcon[i]);
                                }
                                else
                                {
                                    bottom_chosen_card_rect = dest_rect;
                                }
                            }
                            draw_waves();
                            // Both flying cards use this value, GameControlMode.Smooth applied to
                            // the 0 to 1 progress.
                            float smoothed_fap = GameControlMode.Smooth(two_circle_parameter, 3);
                            // ATTACKER MOVING CARD
                            if (PlayerInFight.FAttackerMovingCardLevel != 255)
                            {
                                float fader = !PlayerInFight.FAttackerWon ? flash_int : 1.0f;
                                BaseRegion rect_src = s.GetRegion("AttackerCard");
                                FRectangle end_rect = rect_src.GetRectangle(new Vector2(0f, 0f), game.GetVirtualScreenSize(), s);
                                Color tex_col = new Color(1.0f, 1.0f, 1.0f, fader);

                                // The card moves from its slot in the row to its destination
                                // region as the progress goes from 0 to 1.
                                FRectangle cur_rect = top_chosen_card_rect.Lerp(end_rect, smoothed_fap);
                                card_number_color = new Color(font_color_n.R, font_color_n.G, font_color_n.B, (byte)(fader * 255));
                                if (!PlayerInFight.FAttackerWon && smoothed_fap >= 1.0f)
                                {
                                    DrawVanishingCard(cur_rect, tex_col, card_number_color, null, false, false, PlayerInFight.FAttackerMovingCardLevel, PlayerInFight.FAttackerMovingCardIcon);
                                }
                                else
                                {
                                    DrawCard(cur_rect, tex_col, font_color_n, null, false, false, PlayerInFight.FAttackerMovingCardLevel, PlayerInFight.FAttackerMovingCardIcon);
                                }
                            }

                            // VICTIM MOVING CARD
                            if (PlayerInFight.FVictimMovingCardLevel != 255)
                            {
                                float fader = PlayerInFight.FAttackerWon ? flash_int : 1.0f;
                                BaseRegion rect_src = s.GetRegion("VictimCard");
                                FRectangle end_rect = rect_src.GetRectangle(new Vector2(0f, 0f), game.GetVirtualScreenSize(), s);
                                Color tex_col = new Color(1.0f, 1.0f, 1.0f, fader);

                                FRectangle cur_rect = bottom_chosen_card_rect.Lerp(end_rect, smoothed_fap);
                                card_number_color = new Color(font_color_n.R, font_color_n.G, font_color_n.B, (byte)(fader * 255));
                                if (PlayerInFight.FAttackerWon && smoothed_fap >= 1.0f)
                                {
                                    DrawVanishingCard(cur_rect, tex_col, card_number_color, null, true, false, PlayerInFight.FVictimMovingCardLevel, PlayerInFight.FVictimMovingCardIcon);
                                }
                                else
                                {
                                    DrawCard(cur_rect, tex_col, font_color_n, null, true, false, PlayerInFight.FVictimMovingCardLevel, PlayerInFight.FVictimMovingCardIcon);
                                }
                            }
                            break;
                    }
                }
                game.SpriteEnd();
            }
        }

        /// <summary>
        /// Draws the port dialog on one of three screens chosen by Tab, with the active tab label
        /// in the normal colour and the other two grey. Tab values other than 0, 1 and 2 draw no
        /// screen and no pointers.
        /// </summary>
        private void DrawPlayerInPort()
        {
            float alpha = game.GetDialogOpacity(PlayerInPort.StartTime);
            byte a = (byte)(alpha * 255);
            Color font_color = game.GetFontColor(a, TextColor.Normal);
            Color font_grey = game.GetFontColor(a, TextColor.Grey);
            int text_padding = 2;
            GameControlMode gcm = game.GetGameControlMode();
            gcm.FadeExistingGraphics(alpha);
            game.SpriteBegin();
            Screen s = null;
            // Trade rows run over every good in MatchGood: name, paid price, buy amount and state.
            if (PlayerInPort.Tab == 0)
            {
                ////////////////////////////////////////////////////////////////////////////
                // TRADE
                s = game.GetScreen("GameInPortTrade");
                game.DrawScreen(game.GetVirtualScreenRectangle(), s, alpha);
                game.DrawTextToRegion(s, game.texts["Trade"], "TradeLabel", game.game_font, text_padding, text_padding, font_color, AlignFlags.HCenter | AlignFlags.VCenter, 1.2f);
                game.DrawTextToRegion(s, game.texts["Upgrade"], "UpgradeLabel", game.game_font, text_padding, text_padding, font_grey, AlignFlags.HCenter | AlignFlags.VCenter, 1.2f);
                game.DrawTextToRegion(s, game.texts["Quests"], "QuestsLabel", game.game_font, text_padding, text_padding, font_grey, AlignFlags.HCenter | AlignFlags.VCenter, 1.2f);
                game.DrawTextToRegion(s, game.texts["TradeBuy"], "TradeBuyLabel", game.game_font, text_padding, text_padding, font_color);
                game.DrawTextToRegion(s, game.texts["TradeOnShip"], "TradeOnShipLabel", game.game_font, text_padding, text_padding, font_color);
                game.DrawTextToRegion(s, game.texts["TradePaidPrice"], "TradePaidPriceLabel", game.game_font, text_padding, text_padding, font_color);
                // A KeyNotFoundException from any row ends the row loop at that point, and the
                // dialog continues with the pointer markers.
                try
                {
                    for (byte i = 0; i < (int)MatchGood.Count; i++)
                    {
                        Color active_col;
                        Color off_col;
                        // The row under the trade cursor uses the TradeActive colour; in every row
                        // the buy amount turns to the TradeUnable colour when TCanBuy is false.
                        if (i == PlayerInPort.TRow)
                        {
                            active_col = game.GetFontColor(TextColor.TradeActive);
                            off_col = game.GetFontColor(TextColor.TradeUnable);
                        }
                        else
                        {
                            active_col = font_color;
                            off_col = game.GetFontColor(TextColor.TradeUnable);
                        }
                        // Both row colours take the dialog alpha, so the fade-in also covers rows
                        // that use fixed colours.
                        active_col.A = off_col.A = a;
                        game.DrawTextToRegion(s, game.GetText("Good" + i), "TradeSellGood" + i, game.game_font, text_padding, text_padding, active_col);
                        game.DrawTextToRegion(s, String.Format("{0}", PlayerInPort.TPaidPrice[i]), "TradePaidPriceGood" + i, game.game_font, text_padding, text_padding, active_col);
                        game.DrawTextToRegion(s, String.Format("{0}", PlayerInPort.TBuy[i]), "TradeBuyGood" + i, game.game_font, text_padding, text_padding, PlayerInPort.TCanBuy[i] ? active_col : off_col);
                        game.DrawTextToRegion(s, String.Format("{0}", PlayerInPort.TState[i]), "TradeStateGood" + i, game.game_font, text_padding, text_padding, active_col);
                    }
                }
                catch (KeyNotFoundException)
                {
                }
                ////////////////////////////////////////////////////////////////////////////
                // /TRADE
            }
            else if (PlayerInPort.Tab == 1)
            {
                ////////////////////////////////////////////////////////////////////////////
                // UPGRADE
                s = game.GetScreen("GameInPortUpgrade");
                game.DrawScreen(game.GetVirtualScreenRectangle(), s, alpha);
                game.DrawTextToRegion(s, game.texts["Trade"], "TradeLabel", game.game_font, text_padding, text_padding, font_grey, AlignFlags.HCenter | AlignFlags.VCenter, 1.2f);
                game.DrawTextToRegion(s, game.texts["Upgrade"], "UpgradeLabel", game.game_font, text_padding, text_padding, font_color, AlignFlags.HCenter | AlignFlags.VCenter, 1.2f);
                game.DrawTextToRegion(s, game.texts["Quests"], "QuestsLabel", game.game_font, text_padding, text_padding, font_grey, AlignFlags.HCenter | AlignFlags.VCenter, 1.2f);
                // Each upgrade slot is in the normal colour when the upgrade cursor is on it and
                // grey otherwise.
                Color sel_color = PlayerInPort.UIndex == 0 ? font_color : font_grey;
                sel_color.A = a;
                game.DrawIconToRegion(s, String.Format("upgrade_icon_{0}", PlayerInPort.UAttack), "UpgradeIcon0", sel_color, AlignFlags.HCenter | AlignFlags.VCenter);
                // A negative price hides arrow and price, and a price above UMoney switches the
                // slot to the TradeUnable colour. Example: price 300 with 250 money shows 300 in
                // that colour.
                int p = PlayerInPort.UAttackPrice;
                if (p >= 0 && p > PlayerInPort.UMoney)
                {
                    sel_color = game.GetFontColor(a, TextColor.TradeUnable);
                }
                if (p >= 0)
                {
                    game.DrawIconToRegion(s, "upgrade_icon_arrow", "Arrow0", sel_color, AlignFlags.HCenter | AlignFlags.VCenter);
                    game.DrawTextToRegion(s, String.Format("{0}", p), "Price0", game.game_font, text_padding, text_padding, sel_color);
                }
                game.DrawTextToRegion(s, PlayerInPort.UAttackLevel.ToString(), "Level0", game.menu_font, 1, 1, sel_color, AlignFlags.HCenter | AlignFlags.VCenter, 0.8f);
                sel_color = PlayerInPort.UIndex == 1 ? font_color : font_grey;
                sel_color.A = a;
                game.DrawIconToRegion(s, "upgrade_icon_cargo", "UpgradeIcon1", sel_color, AlignFlags.HCenter | AlignFlags.VCenter);
                p = PlayerInPort.UCargoPrice;
                if (p >= 0 && p > PlayerInPort.UMoney)
                {
                    sel_color = game.GetFontColor(a, TextColor.TradeUnable);
                }
                if (p >= 0)
                {
                    game.DrawIconToRegion(s, "upgrade_icon_arrow", "Arrow1", sel_color, AlignFlags.HCenter | AlignFlags.VCenter);
                    game.DrawTextToRegion(s, String.Format("{0}", p), "Price1", game.game_font, text_padding, text_padding, sel_color);
                }
                game.DrawTextToRegion(s, PlayerInPort.UCargo.ToString(), "Level1", game.menu_font, text_padding, text_padding, sel_color, AlignFlags.HCenter | AlignFlags.VCenter, 0.8f);
                sel_color = PlayerInPort.UIndex == 2 ? font_color : font_grey;
                sel_color.A = a;
                game.DrawIconToRegion(s, "upgrade_icon_speed", "UpgradeIcon2", sel_color, AlignFlags.HCenter | AlignFlags.VCenter);
                p = PlayerInPort.USpeedPrice;
                if (p >= 0 && p > PlayerInPort.UMoney)
                {
                    sel_color = game.GetFontColor(a, TextColor.TradeUnable);
                }
                if (p >= 0)
                {
                    game.DrawIconToRegion(s, "upgrade_icon_arrow", "Arrow2", sel_color, AlignFlags.HCenter | AlignFlags.VCenter);
                    game.DrawTextToRegion(s, String.Format("{0}", p), "Price2", game.game_font, text_padding, text_padding, sel_color);
                }
                game.DrawTextToRegion(s, PlayerInPort.USpeed.ToString(), "Level2", game.menu_font, text_padding, text_padding, sel_color, AlignFlags.HCenter | AlignFlags.VCenter, 0.8f);
                p = PlayerInPort.UArtefactPrice;
                // Int32.MaxValue hides the artefact slot entirely. A price of 0 draws the artefact
                // icon at half alpha, hides arrow and price and shows 1 as its level; any other
                // price shows 0.
                if (p != Int32.MaxValue)
                {
                    sel_color = PlayerInPort.UIndex == 3 ? font_color : font_grey;
                    sel_color.A = a;
                    string art = String.Format("artefact_{0}", PlayerInPort.UArtefactInPort);
                    game.DrawIconToRegion(s, art, "UpgradeIcon3", p == 0 ? new Color(sel_color.R, sel_color.G, sel_color.B, 128) : sel_color, AlignFlags.HCenter | AlignFlags.VCenter);
                    if (p >= 0 && p > PlayerInPort.UMoney)
                    {
                        sel_color = game.GetFontColor(a, TextColor.TradeUnable);
                    }
                    if (p > 0)
                    {
                        game.DrawIconToRegion(s, "upgrade_icon_arrow", "Arrow3", sel_color, AlignFlags.HCenter | AlignFlags.VCenter);
                        game.DrawTextToRegion(s, String.Format("{0}", p), "Price3", game.game_font, text_padding, text_padding, sel_color);
                    }

                    game.DrawTextToRegion(s, (p == 0 ? 1 : 0).ToString(), "Level3", game.menu_font, text_padding, text_padding, sel_color, AlignFlags.HCenter | AlignFlags.VCenter, 0.8f);
                }
                
                ////////////////////////////////////////////////////////////////////////////
                // /UPGRADE
            }
            else if (PlayerInPort.Tab == 2)
            {
                ////////////////////////////////////////////////////////////////////////////
                // QUESTS
                s = game.GetScreen("GameInPortQuests");
                game.DrawScreen(game.GetVirtualScreenRectangle(), s, alpha);
                game.DrawTextToRegion(s, game.texts["Trade"], "TradeLabel", game.game_font, text_padding, text_padding, font_grey, AlignFlags.HCenter | AlignFlags.VCenter, 1.2f);
                game.DrawTextToRegion(s, game.texts["Upgrade"], "UpgradeLabel", game.game_font, text_padding, text_padding, font_grey, AlignFlags.HCenter | AlignFlags.VCenter, 1.2f);
                game.DrawTextToRegion(s, game.texts["Quests"], "QuestsLabel", game.game_font, text_padding, text_padding, font_color, AlignFlags.HCenter | AlignFlags.VCenter, 1.2f);                
                                
                game.DrawTextToRegion(s, game.texts["QuestType"], "QuestLabelType", game.game_font, text_padding, text_padding, font_color, AlignFlags.HCenter | AlignFlags.VCenter, 0.8f);
                game.DrawTextToRegion(s, game.texts["QuestDifficulty"], "QuestLabelDifficulty", game.game_font, text_padding, text_padding, font_color, AlignFlags.HCenter | AlignFlags.VCenter, 0.8f);
                game.DrawTextToRegion(s, game.texts["QuestExpire"], "QuestLabelExpire", game.game_font, text_padding, text_padding, font_color, AlignFlags.HCenter | AlignFlags.VCenter, 0.8f);
                for (byte i = 0; i < PlayerInPort.QCount; i++)
                {
                    Color sel_color = PlayerInPort.QIndex == i ? font_color : font_grey;
                    sel_color.A = a;

                    // Accepted quests use their own colour pair, replacing the selection colour
                    // and its dialog alpha.
                    if (PlayerInPort.QAccepted[i])
                    {
                        sel_color = (PlayerInPort.QIndex == i) ? game.GetFontColor(TextColor.AcceptedQuest) : game.GetFontColor(TextColor.AcceptedQuestGrey);
                    }

                    game.DrawTextToRegion(s, PlayerInPort.QDest[i], "Type" + i, game.game_font, text_padding, text_padding, sel_color, AlignFlags.HCenter | AlignFlags.VCenter, 0.8f);
                    // Difficulty icons are zero based: level 1 uses level_0.
                    game.DrawIconToRegion(s, "level_" + (PlayerInPort.QLevel[i]-1), "Diff" + i, sel_color, AlignFlags.HCenter | AlignFlags.VCenter);
                    int turns_left = PlayerInPort.QTurnsLeft[i];
                    string txt;
                    // Negative turns left shows the expired text instead of a count.
                    if (turns_left < 0)
                    {
                        txt = game.texts["QuestExpired"];
                    }
                    else
                    {
                        txt = String.Format(game.texts["QuestTurnsLeft"], turns_left);
                    }
                    game.DrawTextToRegion(s, txt, "Expire" + i, game.game_font, text_padding, text_padding, sel_color, AlignFlags.HCenter | AlignFlags.VCenter, 0.8f);
                    game.DrawTextToRegion(s, PlayerInPort.QDesc, "QuestDescription", game.game_font, text_padding, text_padding, font_color, AlignFlags.HCenter | AlignFlags.Bottom | AlignFlags.WrapText, 0.8f);
                }
                                
                ////////////////////////////////////////////////////////////////////////////
                // /QUESTS
            }

            if (s != null)
            {
                // Pointer markers flag the Upgrade or Quests tab when the port holds an artefact
                // or a quest; each is a 52 pixel square placed from the label's bottom-right
                // corner. Example: a 200 by 60 label at (100, 50) gives a pointer at (262, 70).
                if (PlayerInPort.IsArtefact)
                {
                    BaseRegion r = s.GetRegion("UpgradeLabel");
                    if (r != null)
                    {
                        FRectangle root_r = r.GetRectangle(new Vector2(0f, 0f), game.GetVirtualScreenSize(), s);
                        root_r.X += root_r.Width - 38;
                        root_r.Y += root_r.Height - 40;
                        root_r.Width = 52;
                        root_r.Height = 52;
                        game.DrawIconToRectangle("pointer", root_r, Color.White, AlignFlags.HCenter | AlignFlags.VCenter | AlignFlags.FillKeepRatio);
                    }
                }
                if (PlayerInPort.IsQuest)
                {
                    BaseRegion r = s.GetRegion("QuestsLabel");
                    if (r != null)
                    {
                        FRectangle root_r = r.GetRectangle(new Vector2(0f, 0f), game.GetVirtualScreenSize(), s);
                        root_r.X += root_r.Width - 38;
                        root_r.Y += root_r.Height - 40;
                        root_r.Width = 52;
                        root_r.Height = 52;
                        game.DrawIconToRectangle("pointer", root_r, Color.White, AlignFlags.HCenter | AlignFlags.VCenter | AlignFlags.FillKeepRatio);
                    }
                }
            }

            game.SpriteEnd();
        }

        /// <summary>
        /// Draws the player info dialog when one is open, on the QuestInfo, PlayerInfo or GoalInfo
        /// screen for tab 0, tab 1 and any other tab. A missing screen skips its tab after
        /// FadeExistingGraphics has been called.
        /// </summary>
        private void DrawPlayerInfo()
        {
            GameControlMode gcm = game.GetGameControlMode();
            int text_padding = 2;
            if (ShowPlayerInfo == null)
            {
                return;
            }
            // Opacity fades in from the moment the dialog opened and is passed to
            // FadeExistingGraphics.
            float opacity = game.GetDialogOpacity(ShowPlayerInfo.ShowTime);
            byte a = (byte)(opacity * 255);

            Color font_color = game.GetFontColor(a, TextColor.Normal);
            Color font_grey = game.GetFontColor(a, TextColor.Grey);
            gcm.FadeExistingGraphics(opacity);

            if (ShowPlayerInfo.Tab == 0)
            {
                Screen s = game.GetScreen("QuestInfo");
                if (s != null)
                {
                    game.SpriteBegin();
                    game.DrawScreen(game.GetVirtualScreenRectangle(), s, (AtGame.EnableRegion)null, opacity);
                    game.DrawTextToRegion(s, game.texts["PlayerInfoQuests"], "QuestsLabel", game.game_font, text_padding, text_padding, font_color, AlignFlags.HCenter | AlignFlags.VCenter, 1.2f);
                    game.DrawTextToRegion(s, game.texts["PlayerInfoInfo"], "InfoLabel", game.game_font, text_padding, text_padding, font_grey, AlignFlags.HCenter | AlignFlags.VCenter, 1.2f);
                    game.DrawTextToRegion(s, game.texts["PlayerInfoGoal"], "GoalLabel", game.game_font, text_padding, text_padding, font_grey, AlignFlags.HCenter | AlignFlags.VCenter, 1.2f);

                    game.DrawTextToRegion(s, game.texts["QuestType"], "QuestLabelType", game.game_font, text_padding, text_padding, font_color, AlignFlags.HCenter | AlignFlags.VCenter, 0.8f);
                    game.DrawTextToRegion(s, game.texts["QuestDifficulty"], "QuestLabelDifficulty", game.game_font, text_padding, text_padding, font_color, AlignFlags.HCenter | AlignFlags.VCenter, 0.8f);
                    game.DrawTextToRegion(s, game.texts["QuestEnd"], "QuestLabelExpire", game.game_font, text_padding, text_padding, font_color, AlignFlags.HCenter | AlignFlags.VCenter, 0.8f);
                    // Only slots with a destination are drawn, so slots sent with a false presence
                    // flag leave gaps.
                    for (byte i = 0; i < ShowPlayerInfo.QCount; i++)
                    {
                        Color sel_color = ShowPlayerInfo.QSel == i ? font_color : font_grey;

                        if (!String.IsNullOrEmpty(ShowPlayerInfo.QDest[i]))
                        {
                            game.DrawTextToRegion(s, ShowPlayerInfo.QDest[i], "Type" + i, game.game_font, text_padding, text_padding, sel_color, AlignFlags.HCenter | AlignFlags.VCenter, 0.8f);
                            game.DrawIconToRegion(s, "level_" + (ShowPlayerInfo.QLevel[i] - 1), "Diff" + i, sel_color, AlignFlags.HCenter | AlignFlags.VCenter);
                            game.DrawTextToRegion(s, String.Format(game.texts["QuestFinishTurnsLeft"], ShowPlayerInfo.QTurns[i]), "Expire" + i, game.game_font, text_padding, text_padding, sel_color, AlignFlags.HCenter | AlignFlags.VCenter, 0.8f);
                        }
                    }

                    game.DrawTextToRegion(s, ShowPlayerInfo.QDesc, "QuestDescription", game.game_font, text_padding, text_padding, font_color, AlignFlags.HCenter | AlignFlags.Bottom | AlignFlags.WrapText, 0.8f);

                    game.SpriteEnd();
                }
            }
            else if (ShowPlayerInfo.Tab == 1)
            {
                Screen s = game.GetScreen("PlayerInfo");
                if (s != null)
                {
                    Vector2 padding = new Vector2(0, 0);
                    Vector2 screen_size = game.GetVirtualScreenSize();
                    // Row cells are placed as in DrawGameOver, relative to Player0 and moved to
                    // Player0 through Player3; OnShowPlayerInfo keeps PCount at four or fewer, so
                    // the loop stays within these rows.
                    FRectangle[] prect = new FRectangle[4];
                    prect[0] = s.GetRegion("Player0").GetRectangle(padding, screen_size, s);
                    prect[1] = s.GetRegion("Player1").GetRectangle(padding, screen_size, s);
                    prect[2] = s.GetRegion("Player2").GetRectangle(padding, screen_size, s);
                    prect[3] = s.GetRegion("Player3").GetRectangle(padding, screen_size, s);
                    FRectangle number_rect = s.GetRegion("Number").GetRectangle(padding, screen_size, s) - prect[0];
                    FRectangle name_rect = s.GetRegion("Name").GetRectangle(padding, screen_size, s) - prect[0];
                    FRectangle wealth_rect = s.GetRegion("Wealth").GetRectangle(padding, screen_size, s) - prect[0];
                    FRectangle ship_rect = s.GetRegion("Ship").GetRectangle(padding, screen_size, s) - prect[0];
                    FRectangle artefact_0_rect = s.GetRegion("Artefact0").GetRectangle(padding, screen_size, s) - prect[0];
                    FRectangle artefact_1_rect = s.GetRegion("Artefact1").GetRectangle(padding, screen_size, s) - prect[0];
                    FRectangle artefact_2_rect = s.GetRegion("Artefact2").GetRectangle(padding, screen_size, s) - prect[0];

                    game.SpriteBegin();
                    game.DrawScreen(game.GetVirtualScreenRectangle(), s, (AtGame.EnableRegion)null, opacity);
                    game.DrawTextToRegion(s, game.texts["PlayerInfoQuests"], "QuestsLabel", game.game_font, text_padding, text_padding, font_grey, AlignFlags.HCenter | AlignFlags.VCenter, 1.2f);
                    game.DrawTextToRegion(s, game.texts["PlayerInfoInfo"], "InfoLabel", game.game_font, text_padding, text_padding, font_color, AlignFlags.HCenter | AlignFlags.VCenter, 1.2f);
                    game.DrawTextToRegion(s, game.texts["PlayerInfoGoal"], "GoalLabel", game.game_font, text_padding, text_padding, font_grey, AlignFlags.HCenter | AlignFlags.VCenter, 1.2f);
                    Color col = game.GetFontColor(TextColor.Normal);
                    for (int p = 0; p < ShowPlayerInfo.PCount; p++)
                    {

                        FRectangle rect = ship_rect + prect[p];
                        Icon icon = game.GetIcon(ShowPlayerInfo.PIcon[p]);
                        FRectangle srcRect = icon.ComputeFRectangle(icon.TextureHandle.Width, icon.TextureHandle.Height);
                        game.SpriteDraw(icon.TextureHandle, rect, srcRect, Color.White, 0, 0);
                        Icon mask_icon = game.GetIcon(ShowPlayerInfo.PMask[p]);
                        FRectangle mrect = mask_icon.ComputeFRectangle(mask_icon.TextureHandle.Width, mask_icon.TextureHandle.Height);
                        game.SpriteDraw(mask_icon.TextureHandle, rect, mrect, ShowPlayerInfo.PColor[p], SpriteEffect.Overlay, 0);
                        game.DrawTextToRectangle((p + 1).ToString(), number_rect + prect[p], game.game_font, 2, 2, col, AlignFlags.Left | AlignFlags.VCenter, 1.2f);
                        game.DrawTextToRectangle(ShowPlayerInfo.PName[p], name_rect + prect[p], game.game_font, 2, 2, col, AlignFlags.Left | AlignFlags.VCenter, 0.8f);
                        game.DrawTextToRectangle(ShowPlayerInfo.PWealth[p].ToString(), wealth_rect + prect[p], game.game_font, 2, 2, col, AlignFlags.Left | AlignFlags.VCenter, 0.8f);
                        byte pa = ShowPlayerInfo.PArtefactMask[p];
                        game.DrawIconToRectangle((pa & 1) != 0 ? "artefact_0" : "artefact_0_nf", artefact_0_rect + prect[p], col, AlignFlags.HCenter | AlignFlags.VCenter | AlignFlags.FillKeepRatio);
                        game.DrawIconToRectangle((pa & 2) != 0 ? "artefact_1" : "artefact_1_nf", artefact_1_rect + prect[p], col, AlignFlags.HCenter | AlignFlags.VCenter | AlignFlags.FillKeepRatio);
                        game.DrawIconToRectangle((pa & 4) != 0 ? "artefact_2" : "artefact_2_nf", artefact_2_rect + prect[p], col, AlignFlags.HCenter | AlignFlags.VCenter | AlignFlags.FillKeepRatio);
                    }
                    game.SpriteEnd();
                }
            }
            else
            {
                Screen s = game.GetScreen("GoalInfo");
                if (s != null)
                {
                    game.SpriteBegin();
                    game.DrawScreen(game.GetVirtualScreenRectangle(), s, (AtGame.EnableRegion)null, opacity);
                    game.DrawTextToRegion(s, game.texts["PlayerInfoQuests"], "QuestsLabel", game.game_font, text_padding, text_padding, font_grey, AlignFlags.HCenter | AlignFlags.VCenter, 1.2f);
                    game.DrawTextToRegion(s, game.texts["PlayerInfoInfo"], "InfoLabel", game.game_font, text_padding, text_padding, font_grey, AlignFlags.HCenter | AlignFlags.VCenter, 1.2f);
                    game.DrawTextToRegion(s, game.texts["PlayerInfoGoal"], "GoalLabel", game.game_font, text_padding, text_padding, font_color, AlignFlags.HCenter | AlignFlags.VCenter, 1.2f);
                    game.DrawTextToRegion(s, ShowPlayerInfo.Goal, "Goal", game.game_font, text_padding, text_padding, font_color, AlignFlags.HCenter | AlignFlags.VCenter | AlignFlags.WrapText, 1.0f);
                    game.SpriteEnd();
                }
            }
        }


        /// <summary>
        /// Draws one message dialog faded in from start_time on the big or normal message screen.
        /// Two-button messages pass "ab" to DrawScreen and draw the second button glyph; others
        /// pass "a".
        /// </summary>
        private void DrawMessage(RemoteMessage m, double start_time)
        {
            GameControlMode gcm = game.GetGameControlMode();
            float opacity = game.GetDialogOpacity(start_time);
            Color tex_col = new Color(255, 255, 255, (byte)(opacity * 255));
            Color font_color = game.GetFontColor((byte)(opacity * 255), TextColor.Normal);
            gcm.FadeExistingGraphics(opacity);
            Screen s = game.GetScreen(m.big ? "PlayerControlMessageBig" : "PlayerControlMessage");
            if (s != null)
            {
                game.SpriteBegin();
                game.DrawScreen(game.GetVirtualScreenRectangle(), s, m.button_count == 2 ? "ab" : "a", opacity);
                game.DrawIconToRegion(s, "popup_back", "InfoDialog", tex_col, AlignFlags.FillKeepRatio);
                game.DrawIconToRegion(s, PlayerIcon, "InfoDialogIcon", tex_col, AlignFlags.FillKeepRatio);
                game.DrawTextToRegion(s, "\uF000", "InfoDialogButton0", game.game_font, 0, 0, tex_col);
                if (m.button_count > 1)
                    game.DrawTextToRegion(s, "\uF001", "InfoDialogButton1", game.game_font, 0, 0, tex_col);
                game.DrawTextToRegion(s, m.msg, "InfoDialogMsg", game.game_font, 2, 2, font_color, AlignFlags.HCenter | AlignFlags.VCenter | AlignFlags.WrapText);
                game.SpriteEnd();
            }
        }

        /// <summary>
        /// Only the head of the queue is shown; the rest wait for RemoveMessage.
        /// </summary>
        private void DrawMessage()
        {
            if (Messages.Count == 0)
                return;
            DrawMessage(Messages[0], MessageStartTime);
        }

        /// <summary>
        /// Banner at a fixed 70% opacity, with no fade, while another player moves. The text is
        /// picked by player type; an unknown type draws an empty message. Nothing is drawn until a
        /// current player icon has arrived.
        /// </summary>
        private void DrawEnemyMove()
        {
            if (String.IsNullOrEmpty(CurrentPlayerIcon))
                return;
            float opacity = 0.7f;
            Color tex_col = new Color(255, 255, 255, (byte)(opacity * 255));
            Color font_color = game.GetFontColor((byte)(opacity * 255), TextColor.Normal);
            Screen s = game.GetScreen("PlayerControlMessage");
            if (s != null)
            {
                String msg;
                switch ((ServerScreen.PlayerType)CurrentPlayerType)
                {
                    case ServerScreen.PlayerType.Monster:
                        msg = String.Format(game.GetText("EnemyMove"), CurrentPlayerName);
                        break;

                    case ServerScreen.PlayerType.Computer:
                        msg = String.Format(game.GetText("ComputerPlayerMove"), CurrentPlayerName);
                        break;

                    case ServerScreen.PlayerType.Human:
                        msg = String.Format(game.GetText("HumanPlayerMove"), CurrentPlayerName);
                        break;

                    default:
                        msg = "";
                        break;
                }
                game.SpriteBegin();
                game.DrawScreen(game.GetVirtualScreenRectangle(), s, "enemymove", opacity);
                game.DrawIconToRegion(s, "popup_back", "InfoDialog", tex_col, AlignFlags.FillKeepRatio);
                game.DrawIconToRegion(s, CurrentPlayerIcon, "InfoDialogIcon", tex_col, AlignFlags.FillKeepRatio);
                game.DrawTextToRegion(s, msg, "InfoDialogMsg", game.game_font, 2, 2, font_color, AlignFlags.HCenter | AlignFlags.VCenter | AlignFlags.WrapText);
                game.SpriteEnd();
            }
        }

        /// <summary>
        /// Draws arrows along each fast path and drops paths older than static_length by rebuilding
        /// the list, so removal happens as part of drawing.
        /// </summary>
        private void DrawPlayerPaths()
        {
            game.SpriteBegin();
            GameControlMode gcm = game.GetGameControlMode();
            GraphicsDevice gd = game.GraphicsDevice;
            int x, y, w, h;
            gcm.GetGameViewport(out x, out y, out w, out h);
            // Each map layer switches to the game viewport and restores the previous one before
            // ending its batch.
            Viewport saved_viewport = gcm.SetupGameViewport(x, y, w, h);
            FRectangle dest = new FRectangle(0, 0, 128, 128);
            int view_x = (int)ViewX;
            int view_y = (int)ViewY;
            const double static_length = 3.5;
            const double fade_length = 0.5;
            List<RemoteFastPath> keeps = new List<RemoteFastPath>();
            foreach (RemoteFastPath fp in FastPaths)
            {
                double elapsed = game.RealTime - fp.start_time;
                if (elapsed >= static_length)
                    continue;
                keeps.Add(fp);
                float opacity = 1.0f;
                // Paths stay at half alpha for 3 seconds and fade over the last 0.5. Example: 3.2
                // seconds in gives opacity 1 - 0.2 / 0.5 = 0.6, an alpha of about 76.
                if (elapsed > static_length - fade_length)
                    opacity = (float)((1 - (elapsed - (static_length - fade_length)) / (fade_length))); 
                dest.Width = 128;
                dest.Height = 128;
                Color col = new Color(255, 255, 255, (byte)(128f*opacity));
                // Every point but the last gets an arrow toward the next; horizontal steps win
                // over vertical, and a repeated point draws arrow_down.
                for (int i = 0; i < fp.path.points.Count - 1; i++)
                {
                    MapPathPoint p = fp.path.points[i];
                    MapPathPoint n = fp.path.points[i + 1];
                    dest.X = x + (p.x + 1) * 128 - view_x;
                    dest.Y = y + (p.y + 1) * 128 - view_y;
                    int dx = n.x - p.x;
                    int dy = n.y - p.y;
                    string icon_name;
                    if (dx < 0)
                        icon_name = "arrow_left";
                    else if (dx > 0)
                        icon_name = "arrow_right";
                    else if (dy < 0)
                        icon_name = "arrow_up";
                    else
                        icon_name = "arrow_down"; 
                    game.DrawIcon(icon_name, dest, col, SpriteEffect.Normal);
                }
            }
            FastPaths = keeps;  
            gd.Viewport = saved_viewport;
            game.SpriteEnd();
        }

        /// <summary>
        /// Draws fog as random puffs per tile. Each tile seeds its own Random from its coordinates,
        /// so a tile gets the same puffs every frame and only the sway changes with time. Fogged
        /// tiles and tiles past the map draw puffs at full alpha; revealed tiles with a recent
        /// moving cloud draw the same puffs fading and drifting away.
        /// </summary>
        private void DrawClouds()
        {
            GameControlMode gcm = game.GetGameControlMode();
            if (gcm.DebugDisableFog)
                return;

            game.SpriteBegin();
            GraphicsDevice gd = game.GraphicsDevice;
            int x, y, w, h;
            gcm.GetGameViewport(out x, out y, out w, out h);
            Viewport saved_viewport = gcm.SetupGameViewport(x, y, w, h);
            int view_x = (int)this.ViewX;
            int view_y = (int)this.ViewY;
            // Tiles are drawn half a tile up and left of their grid cell and puffs scatter across
            // up to a tile, so the visited range gets extra tiles right and below and one row
            // above.
            int first_tile_x = view_x / 128;
            int last_tile_x = (view_x + w + 128 + 128) / 128;
            int first_tile_y = Math.Max(0, view_y / 128 - 1);
            int last_tile_y = (view_y + h + 128 + 128) / 128;
            FRectangle dest = new FRectangle(0, 0, 128, 128);

            Texture2D[] sheets = new Texture2D[8];
            FRectangle[] sheets_regions = new FRectangle[8];
            for (int i = 0; i < 8; i++)
            {
                Icon icon = game.GetIcon("cloud" + i);
                Texture2D tex = icon.TextureHandle;
                sheets_regions[i] = icon.ComputeFRectangle(tex.Width, tex.Height);
                sheets[i] = tex;
            }

            int DimX = MapWidth + 2;
            int DimY = MapHeight + 2;
            // The phase settings act as the chance that a puff sways on that axis, and the
            // amplitudes are in tiles, scaled here to pixels.
            float pos_as_ff_x = Global.Settings.FogPhaseY;
            float pos_as_ff_ampl = Global.Settings.FogAmplitudeY * 128;
            float pos_ff_x = Global.Settings.FogPhaseX;
            float pos_ff_ampl = Global.Settings.FogAmplitudeX * 128;
            float mc_speed_min = Global.Settings.FogSpeedBase;
            float mc_speed_mul = Global.Settings.FogSpeedMul;
            float mc_time = Global.Settings.FogFadeTime;
            // Sway time runs at half the rate of RealTime.
            float fog_time = (float)(game.RealTime * 0.5);
            int tile_cloud_density = Global.Settings.FogDensity;
            dest.Width = 128;
            dest.Height = 128;
            for (int tile_y = first_tile_y; tile_y < last_tile_y; tile_y++)
            {
                float dst_y = y + tile_y * 128 - view_y - dest.Height / 2;
                for (int tile_x = first_tile_x; tile_x < last_tile_x; tile_x++)
                {
                    float dst_x = x + tile_x * 128 - view_x - dest.Width / 2;
                    // Seeds are tile_x * 77 + tile_y * 43453, distinct for every tile while tile_x
                    // stays below 565.
                    Random rand = new Random((tile_x * 77) + (tile_y * 43453));
                    // Tiles outside the grid count as fogged, which also keeps the index within
                    // the array.
                    if (tile_x >= DimX || tile_y >= DimY || Clouds[tile_x, tile_y])
                    {
                        for (int i = 0; i < tile_cloud_density; i++)
                        {
                            float val = (float)rand.NextDouble();
                            float as_ff_val, ff_val;
                            if (val < pos_as_ff_x)
                            {
                                val *= 1.0f / pos_as_ff_x;
                                as_ff_val = (float)(Math.Sin(val * Math.PI * 2 + fog_time) * pos_as_ff_ampl);
                            }
                            else
                            {
                                as_ff_val = 0;
                            }
                            val = (float)rand.NextDouble();
                            if (val < pos_ff_x)
                            {
                                val *= 1.0f / pos_ff_x;
                                ff_val = (float)(Math.Sin(val * Math.PI * 2 + fog_time) * pos_ff_ampl);
                            }
                            else
                            {
                                ff_val = 0;
                            }
                            int cloud_index = rand.Next(8);
                            dest.X = ff_val + dst_x + (float)(128.0 * rand.NextDouble());
                            dest.Y = as_ff_val + dst_y + (float)(128.0 * rand.NextDouble());
                            game.SpriteDraw(sheets[cloud_index], dest, sheets_regions[cloud_index], Color.White);
                        }
                    }
                    else
                    {
                        // This branch makes the same Random calls in the same order as the fogged
                        // branch, so each puff starts exactly where it sat in the fog before
                        // drifting.
                        RemoteMovingCloud emc = MovingClouds[tile_x, tile_y];
                        if (emc != null)
                        {
                            float mc_time_f = (float)(game.RealTime - emc.move_start_time);
                            if (mc_time_f < mc_time)
                            {
                                mc_time_f /= mc_time;
                                mc_time_f = Math.Max(0, mc_time_f);
                                mc_time_f = Math.Min(1, mc_time_f);
                                Color col = new Color(255, 255, 255, (byte)((1 - mc_time_f) * 255));
                                for (int i = 0; i < tile_cloud_density; i++)
                                {
                                    float val = (float)rand.NextDouble();
                                    float as_ff_val, ff_val;
                                    if (val < pos_as_ff_x)
                                    {
                                        val *= 1.0f / pos_as_ff_x;
                                        as_ff_val = (float)(Math.Sin(val * Math.PI * 2 + fog_time) * pos_as_ff_ampl);
                                    }
                                    else
                                    {
                                        as_ff_val = 0;
                                    }
                                    val = (float)rand.NextDouble();
                                    if (val < pos_ff_x)
                                    {
                                        val *= 1.0f / pos_ff_x;
                                        ff_val = (float)(Math.Sin(val * Math.PI * 2 + fog_time) * pos_ff_ampl);
                                    }
                                    else
                                    {
                                        ff_val = 0;
                                    }
                                    // Later puffs drift faster: speed grows by FogSpeedMul per
                                    // puff index, times (dx, dy) and the 0 to 1 fade progress.
                                    float speed = mc_speed_min + i * mc_speed_mul;
                                    int cloud_index = rand.Next(8);
                                    dest.X = ff_val + dst_x + (float)(128.0 * rand.NextDouble()) + mc_time_f * emc.dx * speed;
                                    dest.Y = as_ff_val + dst_y + (float)(128.0 * rand.NextDouble()) + mc_time_f * emc.dy * speed;
                                    game.SpriteDraw(sheets[cloud_index], dest, sheets_regions[cloud_index], col);
                                }
                            }
                            else
                            {
                                // After the fade time the entry is cleared, so the tile draws
                                // nothing from then on.
                                MovingClouds[tile_x, tile_y] = null;
                            }
                        }
                    }
                }
            }
            gd.Viewport = saved_viewport;
            game.SpriteEnd();
        }

        /// <summary>
        /// Draws the path to the tile under the cursor and then the flashing cursor. The path is
        /// walked backwards from the target: each two-bit direction moves one tile away from the
        /// target and draws the arrow that points back toward it.
        /// </summary>
        private void DrawHumanPaths(double time)
        {
            game.SpriteBegin();
            GameControlMode gcm = game.GetGameControlMode();
            GraphicsDevice gd = game.GraphicsDevice;
            int x, y, w, h;
            gcm.GetGameViewport(out x, out y, out w, out h);
            Viewport saved_viewport = gcm.SetupGameViewport(x, y, w, h);
            FRectangle dest = new FRectangle(0, 0, 128, 128);
            int view_x = (int)ViewX;
            int view_y = (int)ViewY;
            RemoteTargetTile tile = null;
            if (CurrentTargetTileIndex >= 0)
            {
                tile = PossibleTargetTiles[CurrentTargetTileIndex];
                if (tile.path_len > 0)
                {
                    int start_x = tile.x;
                    int start_y = tile.y;
                    dest.Width = 128;
                    dest.Height = 128;
                    {
                        byte b_path = PossibleTargetTilesPath[tile.path_offset];
                        int b_path_idx = 1;
                        int sh = 0;
                        for (int i = 0; i < tile.path_len; i++)
                        {
                            // Directions are read from the low bits up. A new byte is loaded only
                            // after four steps and only if more steps remain, which keeps reads
                            // within the range checked by OnSetTargetTiles.
                            byte dir = (byte)((b_path >> sh) & 3);
                            sh += 2;
                            if (sh >= 8 && i + 1 < tile.path_len)
                            {
                                sh = 0;
                                b_path = PossibleTargetTilesPath[tile.path_offset + b_path_idx];
                                b_path_idx++;
                            }
                            string icon_name;
                            switch (dir)
                            {
                                // Example: at target (5, 3), direction 0 steps to (4, 3) and draws
                                // arrow_right there, pointing at the target.
                                case 0:
                                    icon_name = "arrow_right";
                                    --start_x;
                                    break;

                                case 1:
                                    icon_name = "arrow_left";
                                    ++start_x;
                                    break;

                                case 2:
                                    icon_name = "arrow_up";
                                    ++start_y;
                                    break;

                                default:
                                    icon_name = "arrow_down";
                                    --start_y;
                                    break;

                            }
                            dest.X = x + (start_x + 1) * 128 - view_x;
                            dest.Y = y + (start_y + 1) * 128 - view_y;
                            game.DrawIcon(icon_name, dest, Color.White, SpriteEffect.Normal);
                        }
                    }
                }
            }
            // The cursor is drawn whether or not a target tile lies under it.
            dest.X = x + (CursorX + 1) * 128 - view_x;
            dest.Y = y + (CursorY + 1) * 128 - view_y;
            dest.Width = 128;
            dest.Height = 128;

            // Cursor opacity cycles through fade-in, on, fade-out and off, driven by the time
            // argument. Example with 0.2, 0.5, 0.2 and 0.1 seconds: time 3.05 lands at 0.05 in the
            // cycle, so t is 0.25 during fade-in.
            float t = 1.0f;
            float fadein_time = Global.Settings.CursorFlashingTimeAttack;
            float on_time = Global.Settings.CursorFlashingTimeOn;
            float fadeout_time = Global.Settings.CursorFlashingTimeDecay;
            float off_time = Global.Settings.CursorFlashingTimeOff;
            float cycle_t = fadein_time + on_time + fadeout_time + off_time;
            float cycled_t = ((float)time) % (cycle_t);
            if (cycled_t < fadein_time)
            {
                t = cycled_t / fadein_time;
            }
            else
            {
                cycled_t -= fadein_time;
                if (cycled_t < on_time)
                {
                    t = 1.0f;
                }
                else
                {
                    cycled_t -= on_time;
                    if (cycled_t < fadeout_time)
                    {
                        t = 1 - cycled_t / fadeout_time;
                    }
                    else
                    {
                        cycled_t -= fadeout_time;
                        t = 0;
                    }
                }
            }

            String cursor_icon;
            // The cursor shape comes from the target tile's action code 1 to 4; other codes or no
            // target tile show the no-action cursor.
            if (tile != null)
            {
                switch (tile.Cursor)
                {
                    case 1:
                        cursor_icon = "cursor_move";
                        break;

                    case 2:
                        cursor_icon = "cursor_take";
                        break;

                    case 3:
                        cursor_icon = "cursor_trade";
                        break;

                    case 4:
                        cursor_icon = "cursor_attack";
                        break;

                    default:
                        cursor_icon = "cursor_no_action";
                        break;
                }
            }
            else
            {
                cursor_icon = "cursor_no_action";
            }
            // t scales opacity between CursorMinOpacity and 255, so in its off phase the cursor
            // stays at that minimum.
            game.DrawIcon(cursor_icon, dest, new Color(255, 255, 255, (byte)(Global.Settings.CursorMinOpacity + (byte)(t * (255 - Global.Settings.CursorMinOpacity)))), SpriteEffect.Normal);
            gd.Viewport = saved_viewport;
            game.SpriteEnd();
        }

        /// <summary>
        /// Draws ships and monsters in render-list order with a small bob, animating the one moving
        /// ship along its path and ending the move when its path runs out.
        /// </summary>
        private void DrawPlayers()
        {
            game.SpriteBegin();
            GraphicsDevice gd = game.GraphicsDevice;
            GameControlMode gcm = game.GetGameControlMode();
            FRectangle dest = new FRectangle(0, 0, 128, 128);
            int x, y, w, h;
            gcm.GetGameViewport(out x, out y, out w, out h);
            Viewport saved_viewport = gcm.SetupGameViewport(x, y, w, h);
            int view_x = (int)ViewX;
            int view_y = (int)ViewY;


            foreach (var it in this.PlayersRenderList)
            {
                RemotePlayerInfo pi = it.player_info;
                // Bob of up to 2 pixels, phase taken from the low 16 bits of the id.
                float offset = 2 * (float)Math.Sin(game.RealTime * 2.2f + (pi.id & 0xFFFF));
                float icon_angle = 0;
                int icon_size = pi.IconSize;
                Vector2 pos;
                if (pi.id == MovingPlayerId)
                {
                    // The moving ship advances six path points per second, interpolating between
                    // neighbours. Past the last segment, the final point is written into the
                    // player's own x and y and the move ends, so the ship stays there until the
                    // next PlayersChanged. DrawMinimap runs the same code, and whichever runs
                    // first ends the move.
                    double t = (game.RealTime - MovingPlayerStartTime) * 6;
                    int index = (int)Math.Floor(t);
                    float fx, fy;
                    if (index + 1 < MovingPlayerPath.points.Count)
                    {
                        MapPathPoint p1 = MovingPlayerPath.points[index];
                        MapPathPoint p2 = MovingPlayerPath.points[index + 1];
                        double alpha = (t - index);
                        fx = (float)(p1.x + (p2.x - p1.x) * alpha);
                        fy = (float)(p1.y + (p2.y - p1.y) * alpha);
                    }
                    else
                    {
                        fx = pi.x = (short)MovingPlayerPath.points[MovingPlayerPath.points.Count - 1].x;
                        fy = pi.y = (short)MovingPlayerPath.points[MovingPlayerPath.points.Count - 1].y;
                        MovingPlayerId = uint.MaxValue;
                    }
                    pos = new Vector2((fx - 0.5f) * 128, (fy - 0.5f) * 128);
                }
                else
                    pos = new Vector2((pi.x - 0.5f) * 128, (pi.y - 0.5f) * 128);
                // (f - 0.5) * 128 plus two tiles is the centre of tile f + 1, the border-shifted
                // tile, and half the icon size centres the icon. Example: fx 2 with icon size 96
                // gives 192 + 256 - 48 = 400, centring the icon in the tile spanning 384 to 512.
                dest.X = x + (int)(pos.X) - view_x + 128 + 128 - icon_size / 2;
                dest.Y = y + (int)(pos.Y) - view_y + 128 + 128 - icon_size / 2 + offset;

                dest.Width = icon_size;
                dest.Height = icon_size;
                // The base icon is drawn untinted and the mask on top in the player's colour
                // through the Overlay effect.
                Icon icon = game.GetIcon(pi.icon);
                FRectangle srcRect = icon.ComputeFRectangle(icon.TextureHandle.Width, icon.TextureHandle.Height);
                game.SpriteDraw(icon.TextureHandle, dest, srcRect, Color.White, 0, icon_angle);
                if (!String.IsNullOrEmpty(pi.mask))
                {
                    Icon mask_icon = game.GetIcon(pi.mask);
                    FRectangle mrect = mask_icon.ComputeFRectangle(mask_icon.TextureHandle.Width, mask_icon.TextureHandle.Height);
                    game.SpriteDraw(mask_icon.TextureHandle, dest, mrect, pi.mask_color, SpriteEffect.Overlay, icon_angle);
                }

                if (pi.ShowLevel)
                {
                    // Level badge is a quarter of the icon, placed five eighths across and a
                    // quarter down.
                    FRectangle level_dest = new FRectangle(dest.X + (dest.Width / 8 * 5), dest.Y + (dest.Width / 4), dest.Width / 4, dest.Height / 4);
                    Icon level_icon = game.GetIcon("level_" + (pi.Level - 1));
                    FRectangle level_srcRect = level_icon.ComputeFRectangle(level_icon.TextureHandle.Width, level_icon.TextureHandle.Height);
                    game.SpriteDraw(level_icon.TextureHandle, level_dest, level_srcRect, Color.White, 0, icon_angle);
                }
            }

            gd.Viewport = saved_viewport;
            game.SpriteEnd();
        }

        /// <summary>
        /// Draws each animation's current frame on its tile, then removes those whose Duration has
        /// passed. GetSubTile writes the frame into the icon's TextureTileX and TextureTileY just
        /// before the draw that uses them.
        /// </summary>
        private void DrawTileAnimations()
        {
            double time = game.RealTime;
            game.SpriteBegin();
            GraphicsDevice gd = game.GraphicsDevice;
            GameControlMode gcm = game.GetGameControlMode();
            FRectangle dest = new FRectangle(0, 0, 128, 128);
            int x, y, w, h;
            gcm.GetGameViewport(out x, out y, out w, out h);
            Viewport saved_viewport = gcm.SetupGameViewport(x, y, w, h);
            int view_x = (int)ViewX;
            int view_y = (int)ViewY;
            dest.Width = 128;
            dest.Height = 128;
            foreach (TileAnimation ta in TileAnimations)
            {
                dest.X = x + (ta.X + 1) * 128 - view_x;
                dest.Y = y + (ta.Y + 1) * 128 - view_y;
                Icon icon = game.GetIcon(ta.Icon);
                ta.GetSubTile(time, icon, out icon.TextureTileX, out icon.TextureTileY);
                game.DrawIcon(icon, dest, Color.White, SpriteEffect.Normal);
            }
            gd.Viewport = saved_viewport;
            game.SpriteEnd();
            // Removal uses the time captured at the start, so this frame's draw and cleanup agree
            // on which animations are live.
            TileAnimations.RemoveAll(delegate(TileAnimation ta) { return time > ta.StartTime + ta.Duration; });
        }

        /// <summary>
        /// Draws every port of every island in one of two passes: show_icon draws the port icon and
        /// the screen's background part, show_info the foreground part, the port name and its
        /// static price for each good. Draw calls it once per pass with ships in between.
        /// </summary>
        private void DrawPorts(bool show_icon, bool show_info)
        {
            game.SpriteBegin();
            GraphicsDevice gd = game.GraphicsDevice;
            GameControlMode gcm = game.GetGameControlMode();
            int x, y, w, h;
            gcm.GetGameViewport(out x, out y, out w, out h);
            Viewport saved_viewport = gcm.SetupGameViewport(x, y, w, h);
            int view_x = (int)ViewX;
            int view_y = (int)ViewY;
            const int font_padding = 2;
            Color font_col = game.GetFontColor(TextColor.Normal);
            Screen s = game.GetScreen("Port");
            if (s == null)
                return;

            foreach (Island it in Islands)
            {
                foreach (Port p in it.Ports)
                {
                    // Port coordinates gain one tile for the border; the Port screen's regions are
                    // laid out as if the port tile's corner were at the origin, so each is shifted
                    // by (cx, cy).
                    int tx = 1 + p.X;
                    int ty = 1 + p.Y;
                    int cx = x + tx * 128 - view_x;
                    int cy = y + ty * 128 - view_y;
                    if (show_icon)
                    {
                        String icon;
                        // Unvisited ports show the undiscovered icon; visited ones show the
                        // artefact icon while ArtefactInPort is 0 or more, else their own icon.
                        // The key Y * 1024 + X matches the ints OnSetVisitedPorts stores.
                        if (VisitedPorts.ContainsKey(p.Y * 1024 + p.X))
                        {
                            if (p.ArtefactInPort >= 0)
                                icon = "port_artefact";
                            else
                                icon = p.Icon;
                        }
                        else
                            icon = "port_undiscovered";
                        FRectangle to_rect = s.GetRegion("background").GetRectangle(new Vector2(0f, 0f), game.GetVirtualScreenSize(), s);
                        to_rect.X += cx;
                        to_rect.Y += cy;
                        game.DrawIcon(icon, to_rect, Color.White, SpriteEffect.Normal);
                        Rectangle to_rect2 = game.GetVirtualScreenRectangle();
                        to_rect2.X += cx;
                        to_rect2.Y += cy;
                        game.DrawScreen(to_rect2, s, "background", 1);
                    }
                    if (show_info)
                    {
                        Rectangle to_rect2 = game.GetVirtualScreenRectangle();
                        to_rect2.X += cx;
                        to_rect2.Y += cy;
                        game.DrawScreen(to_rect2, s, "foreground", 1);

                        FRectangle to_rect = s.GetRegion("name").GetRectangle(new Vector2(0f, 0f), game.GetVirtualScreenSize(), s);
                        to_rect.X += cx;
                        to_rect.Y += cy;
                        game.DrawTextToRectangle(p.MapName, to_rect, game.game_font, font_padding, font_padding, font_col, AlignFlags.HCenter | AlignFlags.VCenter, 1.0f);
                    }
                    if (show_info)
                    {
                        for (int i = 0; i < (int)MatchGood.Count; i++)
                        {
                            String n = String.Format("good{0}", i);
                            FRectangle to_rect = s.GetRegion(n).GetRectangle(new Vector2(0f, 0f), game.GetVirtualScreenSize(), s);
                            to_rect.X += cx;
                            to_rect.Y += cy;
                            game.DrawTextToRectangle(p.StaticGoodsPrices[i].ToString(), to_rect, game.game_font, font_padding, font_padding, font_col, AlignFlags.HCenter | AlignFlags.VCenter, 1.1f);
                        }
                    }
                }
            }

            gd.Viewport = saved_viewport;
            game.SpriteEnd();
        }

        /// <summary>
        /// Marks target tiles with the move highlight; with hidden_tiles_only only tiles flagged
        /// IsHidden are drawn, for the pass above the fog.
        /// </summary>
        private void DrawHumanHighlights(bool hidden_tiles_only)
        {
            if (PossibleTargetTiles == null)
                return;
            GraphicsDevice gd = game.GraphicsDevice;
            GameControlMode gcm = game.GetGameControlMode();
            game.SpriteBegin();
            int x, y, w, h;
            gcm.GetGameViewport(out x, out y, out w, out h);
            Viewport saved_viewport = gcm.SetupGameViewport(x, y, w, h);
            int view_x = (int)ViewX;
            int view_y = (int)ViewY;
            FRectangle dest = new FRectangle(0, 0, 128, 128);
            Icon move_hl = game.GetIcon("cursor_move_h");
            Icon trade_hl = game.GetIcon("cursor_trade_h");
            Icon attack_hl = game.GetIcon("cursor_attack_h");
            Icon take_hl = game.GetIcon("cursor_take_h");

            Color col = new Color(255, 255, 255, 255);


            foreach (RemoteTargetTile tile in PossibleTargetTiles)
            {
                if (hidden_tiles_only && !tile.IsHidden)
                    continue;
                dest.X = x + (tile.x + 1) * 128 - view_x;
                dest.Y = y + (tile.y + 1) * 128 - view_y;
                dest.Width = 128;
                dest.Height = 128;
                game.DrawIcon(move_hl, dest, col, SpriteEffect.Normal);
            }

            gd.Viewport = saved_viewport;
            game.SpriteEnd();
        }

        /// <summary>
        /// Each island image starts half a tile before its border-shifted tile and spans its mask
        /// plus one tile. Example: a 3 by 2 mask at (5, 4) starts at 6 * 128 - 64 = 704 and is 512
        /// by 384 pixels.
        /// </summary>
        private void DrawIslands()
        {
            GraphicsDevice gd = game.GraphicsDevice;
            GameControlMode gcm = game.GetGameControlMode();
            game.SpriteBegin();
            int x, y, w, h;
            gcm.GetGameViewport(out x, out y, out w, out h);
            Viewport saved_viewport = gcm.SetupGameViewport(x, y, w, h);
            int view_x = (int)ViewX;
            int view_y = (int)ViewY;
            FRectangle dest = new FRectangle(0, 0, 128, 128);

            foreach (Island it in Islands)
            {
                dest.X = x + (it.X + 1) * 128 - view_x - 64;
                dest.Y = y + (it.Y + 1) * 128 - view_y - 64;
                dest.Width = (it.Mask.Width + 1) * 128;
                dest.Height = (it.Mask.Height + 1) * 128;
                game.DrawIcon(it.Icon, dest, Color.White, SpriteEffect.Normal);
            }

            gd.Viewport = saved_viewport;
            game.SpriteEnd();
        }

        /// <summary>
        /// Draws objects placed in map pixels; those wholly outside a viewport-sized window are
        /// skipped before the viewport origin is added.
        /// </summary>
        private void DrawGraphicObjects(List<GraphicObject> glist)
        {
            GraphicsDevice gd = game.GraphicsDevice;
            GameControlMode gcm = game.GetGameControlMode();
            game.SpriteBegin();
            int x, y, w, h;
            gcm.GetGameViewport(out x, out y, out w, out h);
            Viewport saved_viewport = gcm.SetupGameViewport(x, y, w, h);
            int view_x = (int)ViewX;
            int view_y = (int)ViewY;
            FRectangle dest = new FRectangle(0, 0, 128, 128);

            foreach (GraphicObject item in glist)
            {
                dest.X = item.X - view_x;
                dest.Y = item.Y - view_y;
                dest.Width = item.W;
                dest.Height = item.H;
                // Example: with ViewX 1000, an object at x 900 and 64 wide ends at -36 and is
                // skipped.
                if (dest.X + dest.Width < 0 || dest.Y + dest.Height < 0 || dest.X > w || dest.Y > h)
                    continue;
                dest.X += x;
                dest.Y += y;
                Icon icon = game.GetIcon(item.Icon);
                game.SpriteDraw(icon.TextureHandle, dest, icon.ComputeFRectangle(icon.TextureHandle.Width, icon.TextureHandle.Height), item.Color, item.Effect, item.Rotation);
            }

            gd.Viewport = saved_viewport;
            game.SpriteEnd();
        }

        /// <summary>
        /// Draws islands, players and fog in a small map fitted to the minimap height. One tile is
        /// the height divided by MapHeight + 2, and the map is centred horizontally. Example: a 220
        /// pixel tall rectangle with MapHeight 20 gives 10 pixel tiles.
        /// </summary>
        private void DrawMinimap(FRectangle minimap_rect)
        {
            game.SpriteBegin();
            float map_height = minimap_rect.Height;
            float tile_w = map_height / (MapHeight + 2);
            float map_width = tile_w * MapWidth;
            float x = minimap_rect.X + (minimap_rect.Width - map_width) / 2;
            float y = minimap_rect.Y + (minimap_rect.Height - map_height) / 2;
            FRectangle rect = new FRectangle(0, 0, 0, 0);
            foreach (Island it in Islands)
            {
                rect.X = x + (1 + it.X) * tile_w - tile_w / 2;
                rect.Y = y + (1 + it.Y) * tile_w - tile_w / 2;
                rect.Width = (it.Mask.Width + 1) * tile_w;
                rect.Height = (it.Mask.Height + 1) * tile_w;
                game.DrawIcon(it.Icon, rect, Color.White, SpriteEffect.Normal);
            }

            Icon ship_icon = game.GetIcon("ship_symbol");
            Icon monster_icon = game.GetIcon("monster_symbol");

            // Players are positioned and moved as in DrawPlayers, scaled to tile_w. Monsters draw
            // a red symbol, other players with a mask a ship symbol in the mask colour at full
            // alpha, and players with neither are left out.
            foreach (var it in this.PlayersRenderList)
            {
                RemotePlayerInfo pi = it.player_info;
                Vector2 pos;
                if (pi.id == MovingPlayerId)
                {
                    double t = (game.RealTime - MovingPlayerStartTime) * 6;
                    int index = (int)Math.Floor(t);
                    float fx, fy;
                    if (index + 1 < MovingPlayerPath.points.Count)
                    {
                        MapPathPoint p1 = MovingPlayerPath.points[index];
                        MapPathPoint p2 = MovingPlayerPath.points[index + 1];
                        double alpha = (t - index);
                        fx = (float)(p1.x + (p2.x - p1.x) * alpha);
                        fy = (float)(p1.y + (p2.y - p1.y) * alpha);
                    }
                    else
                    {
                        fx = pi.x = (short)MovingPlayerPath.points[MovingPlayerPath.points.Count - 1].x;
                        fy = pi.y = (short)MovingPlayerPath.points[MovingPlayerPath.points.Count - 1].y;
                        MovingPlayerId = uint.MaxValue;
                    }
                    pos = new Vector2((fx - 0.5f) * tile_w, (fy - 0.5f) * tile_w);
                }
                else
                    pos = new Vector2((pi.x - 0.5f) * tile_w, (pi.y - 0.5f) * tile_w);
                // Icon sizes are in map pixels, so dividing by 128 scales them to a minimap tile.
                float w = pi.IconSize / 128.0f * tile_w;
                rect = new FRectangle(x + (int)(pos.X) + 1 * tile_w, y + (int)(pos.Y) + 1 * tile_w, w, w);
                if (pi.IsMonster)
                {
                    game.DrawIcon(monster_icon, rect, Color.Red, SpriteEffect.Normal);
                }
                else if (!String.IsNullOrEmpty(pi.mask))
                {
                    Color mask = new Color(pi.mask_color.R, pi.mask_color.G, pi.mask_color.B, 255);
                    game.DrawIcon(ship_icon, rect, mask, SpriteEffect.Normal);
                }
            }

            game.SpriteEnd();
            Icon cloud_icon = game.GetIcon("minimap_clouds");
            FRectangle srcRect = cloud_icon.ComputeFRectangle(cloud_icon.TextureHandle.Width, cloud_icon.TextureHandle.Height);
            game.SpriteBegin();
            Color scol = new Color(255, 255, 255, 255);
            // Each fogged cell copies the matching part of the minimap_clouds texture, mapping the
            // cell's place in minimap_rect to the same fraction of the texture's source rectangle,
            // so neighbouring pieces join into one picture.
            FRectangle ssrect = new FRectangle(0, 0, tile_w / minimap_rect.Width * srcRect.Width, tile_w / minimap_rect.Height * srcRect.Height);
            rect = new FRectangle(0, 0, tile_w, tile_w);
            // Fog cells cover the whole grid with border, MapWidth + 2 by MapHeight + 2, starting
            // at the map's left edge x.
            for (int i = 0; i < MapHeight + 2; i++)
            {
                rect.Y = y + i * tile_w;
                ssrect.Y = (rect.Y - minimap_rect.Y) / minimap_rect.Height * srcRect.Height + srcRect.Y;
                for (int j = 0; j < MapWidth + 2; j++)
                {
                    if (Clouds[j, i])
                    {
                        rect.X = x + j * tile_w;
                        ssrect.X = (rect.X - minimap_rect.X) / minimap_rect.Width * srcRect.Width + srcRect.X;
                        game.SpriteDraw(cloud_icon.TextureHandle, rect, ssrect, scol, SpriteEffect.Normal);
                    }
                }
            }
            // The left band runs from the minimap's left edge to the map, mapped to the texture
            // the same way.
            rect = new FRectangle(minimap_rect.X, minimap_rect.Y, x - minimap_rect.X, minimap_rect.Height);
            ssrect.Y = (rect.Y - minimap_rect.Y) / minimap_rect.Height * srcRect.Height + srcRect.Y;
            ssrect.X = (rect.X - minimap_rect.X) / minimap_rect.Width * srcRect.Width + srcRect.X;
            ssrect.Width = rect.Width / minimap_rect.Width * srcRect.Width;
            ssrect.Height = rect.Height / minimap_rect.Height * srcRect.Height;
            game.SpriteDraw(cloud_icon.TextureHandle, rect, ssrect, scol, SpriteEffect.Normal);

            // The right band starts one tile past the map's width and ends at the minimap's right
            // edge.
            rect = new FRectangle(x + map_width + tile_w, minimap_rect.Y, minimap_rect.X - tile_w + minimap_rect.Width - (x + map_width), minimap_rect.Height);
            ssrect.Y = (rect.Y - minimap_rect.Y) / minimap_rect.Height * srcRect.Height + srcRect.Y;
            ssrect.X = (rect.X - minimap_rect.X) / minimap_rect.Width * srcRect.Width + srcRect.X;
            ssrect.Width = rect.Width / minimap_rect.Width * srcRect.Width;
            ssrect.Height = rect.Height / minimap_rect.Height * srcRect.Height;
            game.SpriteDraw(cloud_icon.TextureHandle, rect, ssrect, scol, SpriteEffect.Normal);
            game.SpriteEnd();
        }

        /// <summary>
        /// Draws the HUD frame, the minimap and the local player's stats from ScreenInfo.
        /// </summary>
        private void DrawGameScreen()
        {
            int text_padding = 2;
            Screen s = game.GetScreen("Game");
            game.SpriteBegin();
            game.DrawScreen(game.GetVirtualScreenRectangle(), s);
            game.SpriteEnd();
            Color col = game.GetFontColor(TextColor.Normal);
            if (s != null)
            {
                // The minimap is drawn only if the Game screen has a MiniMap region; it opens its
                // own sprite batches, so it runs between the frame's batch and the text batch.
                BaseRegion r = s.GetRegion("MiniMap");
                if (r != null)
                {
                    FRectangle rect = r.GetRectangle(new Vector2(0f, 0f), game.GetVirtualScreenSize(), s);
                    DrawMinimap(rect);
                }

                game.SpriteBegin();
                game.DrawTextToRegion(s, ScreenInfo.Wealth.ToString(), "Wealth", game.game_font, 2, 2, col, AlignFlags.Right | AlignFlags.VCenter);
                game.DrawTextToRegion(s, ScreenInfo.Money.ToString(), "Money", game.game_font, 2, 2, col, AlignFlags.Right | AlignFlags.VCenter);
                game.DrawTextToRegion(s, String.Format("{0}", ScreenInfo.Cargo), "Cargo", game.game_font, 2, 2, game.GetFontColor(TextColor.Normal));
                // One wind icon per speed point, in regions Speed_0 upward.
                for (int i = 0; i < ScreenInfo.CurSpeed; i++)
                {
                    game.DrawIconToRegion(s, "wind_small", String.Format("Speed_{0}", i), Color.White, AlignFlags.Fill);
                }
                // Cargo slots fill in order with good 0, then good 1, then good 2, and the
                // remaining slots up to capacity get empty boxes. Example: Cargo 5 with one good0
                // and two good2 fills Cargo_0 with good0, Cargo_1 and Cargo_2 with good2, and
                // leaves Cargo_3 and Cargo_4 empty.
                int ci = 0;
                for (int i = 0; i < ScreenInfo.Good0; i++)
                    game.DrawIconToRegion(s, "good0_small", String.Format("Cargo_{0}", ci++), Color.White, AlignFlags.Fill);
                for (int i = 0; i < ScreenInfo.Good1; i++)
                    game.DrawIconToRegion(s, "good1_small", String.Format("Cargo_{0}", ci++), Color.White, AlignFlags.Fill);
                for (int i = 0; i < ScreenInfo.Good2; i++)
                    game.DrawIconToRegion(s, "good2_small", String.Format("Cargo_{0}", ci++), Color.White, AlignFlags.Fill);
                while (ci < ScreenInfo.Cargo)
                    game.DrawIconToRegion(s, "rect_small", String.Format("Cargo_{0}", ci++), Color.White, AlignFlags.Fill);
                // Each attack level goes into the region named after its attack type, so the HUD
                // places attacks by type, not by slot.
                game.DrawTextToRegion(s, String.Format("{0}", ScreenInfo.Attack0_level), String.Format("Attack{0}", ScreenInfo.Attack0_type), game.game_font, text_padding, text_padding, col);
                game.DrawTextToRegion(s, String.Format("{0}", ScreenInfo.Attack1_level), String.Format("Attack{0}", ScreenInfo.Attack1_type), game.game_font, text_padding, text_padding, col);
                game.DrawTextToRegion(s, String.Format("{0}", ScreenInfo.Attack2_level), String.Format("Attack{0}", ScreenInfo.Attack2_type), game.game_font, text_padding, text_padding, col);
                // Artefact bits 1, 2 and 4 switch the three HUD artefact icons between found and
                // _nf.
                game.DrawIconToRegion(s, (ScreenInfo.ArtefactMask & 1) != 0 ? "artefact_0" : "artefact_0_nf", "Artefact0", Color.White, AlignFlags.Fill);
                game.DrawIconToRegion(s, (ScreenInfo.ArtefactMask & 2) != 0 ? "artefact_1" : "artefact_1_nf", "Artefact1", Color.White, AlignFlags.Fill);
                game.DrawIconToRegion(s, (ScreenInfo.ArtefactMask & 4) != 0 ? "artefact_2" : "artefact_2_nf", "Artefact2", Color.White, AlignFlags.Fill);
                game.SpriteEnd();
            }
        }

        /// <summary>
        /// Draws the paper background and the border ring of the map, with ruler numbers along the
        /// border. Interior tiles draw nothing here; everything on them comes from later layers.
        /// </summary>
        private void DrawMap()
        {
            GraphicsDevice gd = game.GraphicsDevice;
            GameControlMode gcm = game.GetGameControlMode();
            game.SpriteBegin();
            int x, y, w, h;
            gcm.GetGameViewport(out x, out y, out w, out h);
            Viewport saved_viewport = gcm.SetupGameViewport(x, y, w, h);
            int view_x = (int)ViewX;
            int view_y = (int)ViewY;
            // Only tiles overlapping the viewport, plus one extra column and row, are visited.
            int first_tile_x = view_x / 128;
            int last_tile_x = (view_x + w + 128) / 128;
            int first_tile_y = view_y / 128;
            int last_tile_y = (view_y + h + 128) / 128;
            FRectangle dest = new FRectangle(0, 0, 128, 128);
            int i;
            // The paper is a 3 by 4 grid of 2048 by 1024 sheets, 6144 by 4096 pixels, starting at
            // the map origin.
            for (i = 0; i < 4; i++)
            {
                for (int j = 0; j < 3; j++)
                {
                    dest.X = x + 128 - view_x + 2048 * j - 128;
                    dest.Y = y + 128 - view_y + 1024 * i - 128;
                    dest.Width = 2048;
                    dest.Height = 1024;
                    game.DrawIcon("big_paper", dest, Color.White, SpriteEffect.Normal);
                }
            }
            dest = new FRectangle(0, 0, 128, 128);
            List<int> left_indices = new List<int>();
            List<int> right_indices = new List<int>();
            List<int> top_indices = new List<int>();
            List<int> bottom_indices = new List<int>();
            int tile_size = 128;
            FRectangle dest_region = new FRectangle(0, 0, tile_size, tile_size);
            for (i = first_tile_y; i < last_tile_y; i++)
            {
                dest.Y = y + i * 128 - view_y;
                for (int j = first_tile_x; j < last_tile_x; j++)
                {
                    Texture2D src_tex;
                    FRectangle source_region;
                    // Column 0 and column MapWidth + 1 are the side borders, row 0 and row
                    // MapHeight + 1 the top and bottom; corners take the side branch first. Border
                    // textures hold two tile variants that alternate with the index, so rows 1, 3,
                    // 5 take the upper variant of the left border and rows 2, 4 the lower one.
                    if (j == 0)
                    {
                        if (i == 0)
                        {
                            src_tex = gcm.map_corners[0];
                            dest_region.X = 0;
                            dest_region.Y = 0;
                        }
                        else if (i == MapHeight + 1)
                        {
                            src_tex = gcm.map_corners[2];
                            dest_region.X = 0;
                            dest_region.Y = 0;
                        }
                        else
                        {
                            src_tex = gcm.map_borders[0];
                            int sub_tile = (i - 1) & 1;
                            dest_region.X = 0;
                            dest_region.Y = sub_tile == 1 ? tile_size : 0;
                            left_indices.Add(i);
                        }
                        source_region = dest_region;
                    }
                    else if (j >= MapWidth + 1)
                    {
                        if (i == 0)
                        {
                            src_tex = gcm.map_corners[1];
                            dest_region.X = 0;
                            dest_region.Y = 0;
                        }
                        else if (i == MapHeight + 1)
                        {
                            src_tex = gcm.map_corners[3];
                            dest_region.X = 0;
                            dest_region.Y = 0;
                        }
                        else
                        {
                            src_tex = gcm.map_borders[2];
                            int sub_tile = (i - 1) & 1;
                            dest_region.X = tile_size;
                            dest_region.Y = sub_tile == 1 ? tile_size : 0;
                            right_indices.Add(i);
                        }
                        source_region = dest_region;
                    }
                    else if (i == 0)
                    {
                        src_tex = gcm.map_borders[1];
                        int sub_tile = (j - 1) & 1;
                        dest_region.X = sub_tile == 1 ? tile_size : 0;
                        dest_region.Y = 0;
                        source_region = dest_region;
                        top_indices.Add(j);
                    }
                    else if (i >= MapHeight + 1)
                    {
                        src_tex = gcm.map_borders[3];
                        int sub_tile = (j - 1) & 1;
                        dest_region.X = sub_tile == 1 ? tile_size : 0;
                        dest_region.Y = tile_size;
                        source_region = dest_region;
                        bottom_indices.Add(j);
                    }
                    else
                        continue;
                    dest.X = x + j * 128 - view_x + 0;
                    // Source regions are in pixels and become texture coordinates by dividing by
                    // the texture size; a 128 pixel region in a 256 pixel texture becomes 0.5
                    // wide.
                    float uv_kx = 1.0f / src_tex.Width;
                    float uv_ky = 1.0f / src_tex.Height;
                    source_region.X *= uv_kx;
                    source_region.Width *= uv_kx;
                    source_region.Y *= uv_ky;
                    source_region.Height *= uv_ky;
                    game.SpriteDraw(src_tex, dest, source_region, Color.White);
                }
            }
            // Each border tile recorded above gets a ruler label of its index times 10, nudged 20
            // pixels inward from the tile centre on the top and side rulers and 10 on the bottom;
            // corners get none.
            Color rcol = game.GetFontColor(TextColor.Ruler);
            FRectangle text_dest_rect = new FRectangle(0, 0, 0, 0);
            foreach (int ix in top_indices)
            {
                uint k = (uint)ix;
                // Top and bottom labels centre on each column; side labels centre on each row.
                text_dest_rect.X = x + 128 * k + 64 - view_x;
                text_dest_rect.Y = y + 64 - view_y + 20;
                game.DrawTextToRectangle((k * 10).ToString(), text_dest_rect, game.ruler_font, 0, 0, rcol, AlignFlags.HCenter | AlignFlags.VCenter, 1);
            }
            foreach (int ix in bottom_indices)
            {
                uint k = (uint)ix;
                text_dest_rect.X = x + 128 * k + 64 - view_x;
                text_dest_rect.Y = y + 128 * (1 + MapHeight) + 64 - view_y - 10;
                game.DrawTextToRectangle((k * 10).ToString(), text_dest_rect, game.ruler_font, 0, 0, rcol, AlignFlags.HCenter | AlignFlags.VCenter, 1);
            }
            foreach (int ix in left_indices)
            {
                uint k = (uint)ix;
                text_dest_rect.Y = y + 128 * k + 64 - view_y;
                text_dest_rect.X = x + 64 - view_x + 20;
                game.DrawTextToRectangle((k * 10).ToString(), text_dest_rect, game.ruler_font, 0, 0, rcol, AlignFlags.HCenter | AlignFlags.VCenter, 1);
            }
            foreach (int ix in right_indices)
            {
                uint k = (uint)ix;
                text_dest_rect.Y = y + 128 * k + 64 - view_y;
                text_dest_rect.X = x + 128 * (1 + MapWidth) + 64 - view_x - 20;
                game.DrawTextToRectangle((k * 10).ToString(), text_dest_rect, game.ruler_font, 0, 0, rcol, AlignFlags.HCenter | AlignFlags.VCenter, 1);
            }
            gd.Viewport = saved_viewport;
            game.SpriteEnd();
        }
    }
}
