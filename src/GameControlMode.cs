/*
 * Runs a match while it is on screen, in two modes. Update advances the match each frame,
 * throttles and sends player and screen snapshots to every human player's server screen, chooses
 * music and toggles the in-game menu. Draw paints the world in layers, map, decorations, islands,
 * ports, ships, paths and fog, into a viewport to the right of a fixed left panel, then adds the
 * HUD and any dialog (port, combat, info, messages, game over). In a network game both Update and
 * Draw hand most of the work to LocalPlayerClientScreen, and only the host holds a match.
 * SetupNormalGame or SetupNetworkGame must run before Enter, and Enter creates the minimap render
 * target that Draw reads.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Storage;
using Microsoft.Xna.Framework.Media;
using Microsoft.Xna.Framework.Net;

namespace At
{
/// <summary>
/// One instance serves a whole match. Fields hold the network flag, the last snapshots sent to
/// clients, frame timing, the loaded border and fog textures and the minimap render target, and
/// these persist across frames until Leave.
/// </summary>
public class GameControlMode : ControlMode
{
    /// <summary>
    /// Equals the 8-pixel cell that CreateMinimap and RenderMiniMap use per map tile.
    /// </summary>
    private const int MINIMAP_TILE_SIZE = 8;

    /// <summary>
    /// Set by SetupNormalGame and SetupNetworkGame; picks the branch taken in Update and Draw.
    /// </summary>
    public bool IsNetworkGame;
    /// <summary>
    /// Created in SetupNetworkGame and set to null in SetupNormalGame, so it is only valid while
    /// IsNetworkGame is true.
    /// </summary>
    public ClientScreen LocalPlayerClientScreen;
    // key - PlayerID
    public Dictionary<uint, RemotePlayerInfo> remote_player_info = new Dictionary<uint, RemotePlayerInfo>();
    /// <summary>
    /// Last RemoteGameScreenInfo sent to each human player, keyed by player Id. A new snapshot is
    /// pushed only when it differs from the stored one, and entries are never removed here.
    /// </summary>
    public Dictionary<uint, RemoteGameScreenInfo> gamescreen_info = new Dictionary<uint, RemoteGameScreenInfo>();

    public uint test_mp_screen = 0xffffffff;

    /// <summary>
    /// When true, RenderNewClouds returns at once, ports and ships are drawn whatever the player's
    /// visibility, and the minimap skips its cloud mask.
    /// </summary>
    public bool DebugDisableFog;
    /// <summary>
    /// Gates the AI text overlays drawn in RenderPlayers and at the end of Draw.
    /// </summary>
    private bool DebugShowAI = false;

    /// <summary>
    /// Time of the previous Update in seconds. While it is zero, Update treats the frame as the
    /// first one and uses a dt of 0. Enter does not reset it.
    /// </summary>
    public double last_gt;
    /// <summary>
    /// Set only in the local branch of Draw.
    /// </summary>
    public double last_fps_t;
    /// <summary>
    /// Exists only on a network client. It is created in SetupNetworkGame and polled in Update
    /// while no match exists, and its state-change callback sends packets to the host.
    /// </summary>
    public RecorderGamepad ClientGamepad;
    /// <summary>
    /// A 32 by 32 grid of values 0 to 3, filled and shuffled in the constructor.
    /// </summary>
    protected int[,] random_bg_map;

    private GameMenu game_menu;

    /// <summary>
    /// Lets DrawAttackScreen build the wave drawing once and call it from both combat layouts.
    /// </summary>
    public delegate void DrawAction();
    /// <summary>
    /// Line printer used by the two debug overlays; it writes a shadowed line and advances the
    /// captured position.
    /// </summary>
    private delegate void DrawStr(string s);

    /// <summary>
    /// Builds the game menu, shuffles the background grid and loads the map frame and fog textures
    /// that the render methods read directly.
    /// </summary>
    public GameControlMode(AtGame g) : base(g, "GameControlMode")
    {
        game_menu = new GameMenu(g);
        DebugDisableFog = false;

        // random shuffle of bg map
        Random r = new Random();
        // Cell (x,y) starts as y&3, so each value 0 to 3 fills 8 of the 32 rows: 256 cells per
        // value.
        random_bg_map = new int[32,32];
        for (int y = 0 ; y < 32 ; y++)
        {
            for (int x = 0 ; x < 32 ; x++)
            {
                random_bg_map[x,y] = y&3;
            }
        }
        // Each pass swaps two random cells. Swaps keep the multiset intact, so after 10000 of them
        // there are still exactly 256 cells of each value. When both picks land on the same cell
        // the swap changes nothing.
        for (int i = 0 ; i < 10000 ; i++)
        {
            int start_x      = r.Next(32);
            int start_y      = r.Next(32);
            int destination_x= r.Next(32);
            int destination_y= r.Next(32);
            int tmp = random_bg_map[start_x,start_y];
            random_bg_map[start_x,start_y] = random_bg_map[destination_x,destination_y];
            random_bg_map[destination_x,destination_y] = tmp;
        }

        // RenderMap uses these as follows: index 0 top-left, 1 top-right, 2 bottom-left, 3
        // bottom-right. The border array holds left, top, right, bottom in that order.
        map_corners = new Texture2D[]
        {
            game.LoadTexture2D("game/map/map_corner_0"),
            game.LoadTexture2D("game/map/map_corner_1"),
            game.LoadTexture2D("game/map/map_corner_2"),
            game.LoadTexture2D("game/map/map_corner_3")
        };
        map_borders = new Texture2D[]
        {
            game.LoadTexture2D("game/map/map_border_left"),
            game.LoadTexture2D("game/map/map_border_top"),
            game.LoadTexture2D("game/map/map_border_right"),
            game.LoadTexture2D("game/map/map_border_bottom")
        };
        // The cloud mask is stamped over hidden minimap cells. The white texture is tinted per
        // tile by RenderResources and RenderDebugMap.
        map_cloud_mask = game.LoadTexture2D("game/map/cloud_mask");
        tex_white = game.LoadTexture2D("game/white");
    }

    /// <summary>
    /// Result popup shown once combat reaches FightFinished. p is the winner and q the loser. Only
    /// the match's single human player counts as owned. If the winner is owned and the loser is
    /// not, the popup shows a personal win text. If the loser is owned and the winner is not, it
    /// shows a loss text, using LooserMsg when that is non-empty. Every other case, including a
    /// match with no single human player, shows the neutral text, with the reward shown as 0 when
    /// WinReward is not positive.
    /// </summary>
    private void DrawAttackFinished(Screen scr, Color dialog_color, Color text_color)
    {
        int text_scale = 2;
        // Any result other than AttackerWon makes the victim the winner for this popup, and q
        // takes the other side.
        Player p = (game.match.combat.last_fight_result == Combat.FightResult.AttackerWon) ? game.match.combat.attacker : game.match.combat.victim;
        Player q = (game.match.combat.last_fight_result == Combat.FightResult.AttackerWon) ? game.match.combat.victim   : game.match.combat.attacker;

        game.DrawIconToRegion(scr, "popup_back", "InfoDialog", dialog_color, AlignFlags.FillKeepRatio);
        game.DrawIconToRegion(scr, p.Icon, "InfoDialogIcon", dialog_color, AlignFlags.FillKeepRatio);

        bool p_is_owned    = Match.IsHumanPlayer(p) && p == game.match.single_human_player;
        bool q_is_owned    = Match.IsHumanPlayer(q) && q == game.match.single_human_player;

        if (p_is_owned && ! q_is_owned)
        {
            game.DrawTextToRegion(scr, String.Format(game.GetText("YouWonGold" ),p.Name, p.WinReward), "InfoDialogMsg", game.game_font, text_scale, text_scale, text_color, AlignFlags.VCenter|AlignFlags.HCenter);
        }
        else if (q_is_owned && ! p_is_owned)
        {
            // An empty loser message falls back to the plain loss text with no format arguments.
            if (q.LooserMsg.Length > 0)
            {
                game.DrawTextToRegion(scr, String.Format(game.GetText("YouLostMsg" ), q.LooserMsg), "InfoDialogMsg", game.game_font, text_scale, text_scale, text_color, AlignFlags.VCenter|AlignFlags.HCenter);
            }
            else
            {
                game.DrawTextToRegion(scr, game.GetText("YouLost" ), "InfoDialogMsg", game.game_font, text_scale, text_scale, text_color, AlignFlags.VCenter|AlignFlags.HCenter);
            }
        }
        else
        {
            // A reward of -5 is shown as 0, while a reward of 30 is shown as is.
            if (p.WinReward > 0)
                game.DrawTextToRegion(scr, String.Format(game.GetText("SomebodyWonGold"), p.Name, p.WinReward), "InfoDialogMsg", game.game_font, text_scale, text_scale, text_color, AlignFlags.VCenter|AlignFlags.HCenter);
            else
                game.DrawTextToRegion(scr, String.Format(game.GetText("SomebodyWonGold"), p.Name, 0), "InfoDialogMsg", game.game_font, text_scale, text_scale, text_color, AlignFlags.VCenter|AlignFlags.HCenter);
        }

        game.DrawTextToRegion(scr, game.GetText("ButtonsPopupContinue"), "InfoDialogButton0", game.game_font, 0, 0, text_color, AlignFlags.Right | AlignFlags.VCenter);
    }

    /// <summary>
    /// Hermite smoothstep. x is mapped to (x-vmin)/(vmax-vmin), clamped to [0,1], then eased with
    /// 3x²-2x³. For example, vmin 0, vmax 2, x 1 gives 0.5, which eases to 0.5. With x 0.5 it gives
    /// 0.25, which eases to 0.15625.
    /// </summary>
    private float SmoothStep(float vmin, float vmax, float x)
    {
        x = Math.Max(0, Math.Min(1, (x-vmin)/(vmax-vmin)));
        return x*x*(3 - 2*x);
    }

    /// <summary>
    /// Combat dialog. It fades the world, then draws one of two things. At FightFinished it draws
    /// the result popup. Otherwise it draws the card table. In PlayerInput both hands lie face up
    /// and the side whose turn it is shows button glyphs. In Fight, FightAnimation and
    /// WaitAfterFight the chosen cards fly to the centre while the ships lunge, and the losing card
    /// fades or dissolves. It opens its own sprite batch and closes it before returning.
    /// </summary>
    private void DrawAttackScreen()
    {
        const int text_scale = 2;
        const float opacity = 1f;
        // Opacity ramps from the time the attack screen was shown. alpha is that opacity scaled to
        // 0 to 255 and feeds every colour below, so the whole dialog fades in together.
        float dialog_opacity = game.GetDialogOpacity(game.match.ShowAttackScreenStartTime);
        byte alpha = (byte)(opacity * 255*dialog_opacity);
        Color dialog_color      = new Color(255,255,255,alpha);
        Color font_color        = game.GetFontColor(alpha, TextColor.Normal);
        Color font_color_inactive = game.GetFontColor(alpha, TextColor.Grey);
        Color font_color_number   = game.GetFontColor(alpha, TextColor.CardNumber);

        // FadeExistingGraphics opens and closes its own batch, so it must run before this method's
        // SpriteBegin.
        FadeExistingGraphics(dialog_opacity);

        // Indexed by the attack type cast to int, so only types 0 to 2 have a glyph.
        string[] button_labels = new string[] { "\uF000", "\uF001", "\uF002" };

        SpriteBatch sb = game.spriteBatch;
        GraphicsDevice gd = game.GraphicsDevice;

        Screen scr = game.GetScreen("GameAttack");
        // Without the GameAttack screen nothing is drawn, and the method returns before opening a
        // batch.
        if (scr == null)
        {
            game.SpriteEnd();
            return;
        }

        Player p = game.match.GetCurrentPlayer();

        game.SpriteBegin();

        // The finished fight shows only the result popup and skips the card table entirely.
        if (game.match.combat.state == Combat.State.FightFinished)
        {
            DrawAttackFinished(scr, dialog_color, font_color);
            game.SpriteEnd();
            return;
        }

        game.DrawScreen(game.GetVirtualScreenRectangle(), scr, dialog_opacity);

        Combat combat = game.match.combat;
        var clip_area = scr.GetRegion("ClipArea");
        FRectangle clip_rect = clip_area.GetRectangle(new Vector2(0,0),game.GetVirtualScreenSize(), scr);
        // The clip window is stored as (left, right, top, bottom) in virtual-screen pixels, from
        // the ClipArea region. The NormalClipped draws below (ship portraits and waves) are drawn
        // with it in place.
        game.ClipWindow = new Vector4((int)(clip_rect.X),
                                      (int)(clip_rect.X+clip_rect.Width),
                                      (int)(clip_rect.Y),
                                      (int)(clip_rect.Y+clip_rect.Height));


        var attacker_pic = scr.GetRegion("AttackerIcon");
        var victim_pic = scr.GetRegion("VictimIcon");

        FRectangle attacker_pic_rect = attacker_pic.GetRectangle(new Vector2(0,0),game.GetVirtualScreenSize(), scr);
        // Each portrait bobs by up to 4 pixels with period π seconds. Id%100 times 1.5 shifts the
        // phase so two ships rarely bob in step; for example, Id 3 starts 4.5 radians in.
        attacker_pic_rect.Y += (float)(Math.Sin(game.match.t*2 + (game.match.combat.attacker.Id%100)*1.5)*4);
        // A gentle rock of at most 0.02 radians at half the bob frequency, phased by Id the same
        // way.
        float attacker_rotation_angle = (float)(Math.Sin(game.match.t + (game.match.combat.attacker.Id%100)*0.5)*0.02);

        FRectangle victim_pic_rect = victim_pic.GetRectangle(new Vector2(0,0),game.GetVirtualScreenSize(), scr);
        victim_pic_rect.Y += (float)(Math.Sin(game.match.t*2 + (game.match.combat.victim.Id%100)*1.5)*4);
        float victim_rotation_angle = (float)(Math.Sin(game.match.t + (game.match.combat.victim.Id%100)*0.5)*0.02);

        // Draws two 1024 by 128 "wave" strips along the bottom of the clip rect. Each circles with
        // an 8-pixel horizontal and 4-pixel vertical radius. The second strip sits 64 pixels right
        // and 32 down, with a different phase so the two do not move in lockstep. It captures
        // clip_rect, so it must be called after clip_rect is set.
        DrawAction clouds_action = delegate() {
            FRectangle r = new FRectangle(clip_rect.X, clip_rect.Y+clip_rect.Height - 128, 1024, 128);
            double a = game.match.t*2 + 2.34;
            r.X = clip_rect.X + (float)(Math.Cos(a)*8) - 100;
            r.Y = clip_rect.Y+clip_rect.Height - 128 + (float)(Math.Sin(a)*4);
            game.DrawIconToRectangle("wave", r, Color.White, AlignFlags.FillKeepRatio, SpriteEffect.NormalClipped, 0);
            a = game.match.t*2 + 4.45;
            r.X = clip_rect.X + (float)(Math.Cos(a)*8) + 64 - 100;
            r.Y = clip_rect.Y+clip_rect.Height - 128 + 32 + (float)(Math.Sin(a)*4);
            game.DrawIconToRectangle("wave", r, Color.White, AlignFlags.FillKeepRatio, SpriteEffect.NormalClipped, 0);
        };

        // A local copy so the check below can swap the layout without changing the combat object.
        Combat.State combat_state = combat.state;
        bool card_shown = false;

        // Outside PlayerInput the fight layout needs both draw lists. If either is null, the input
        // layout is drawn instead with card_shown set, which makes both sides inactive (grey
        // names, no glyphs).
        if (combat_state != Combat.State.PlayerInput)
        {
            if (combat.draw_attacker_attacks_left == null || combat.draw_victim_attacks_left == null)
            {
                combat_state = Combat.State.PlayerInput;
                card_shown = true;
            }
        }

        switch (combat_state)
        {
            case Combat.State.PlayerInput:
            {
                game.DrawIconToRegion(scr, "pyramid", "pyramid", Color.White, AlignFlags.FillKeepRatio);

                // Card numbers fade in over about 0.67 seconds from the start of input; for
                // example, 0.33 seconds in gives 1.5 × 0.33 ≈ 0.5, which is 127. The number alpha
                // is the smaller of this and the dialog alpha.
                byte alpha2 = (byte)(255*Math.Min(1, 1.5f*(game.match.t - game.match.combat.last_player_input_start)));

                // ATTACKER
                {
                    var attacks = combat.attacker_attacks_left;
                    // The attacker is active when the cards are not just being shown and either
                    // both sides choose at once or it is the attacker's turn and the attacker is
                    // human.
                    bool attack_active = !card_shown && ( combat.simultaneous_input || (combat.attacker_input && Match.IsHumanPlayer(combat.attacker)));

                    Color c = Color.White;
                    c.A = dialog_color.A;

                    // The attacker's art is mirrored horizontally and the victim's is not, so the
                    // two sides face each other.
                    game.DrawIconToRegion(scr, game.match.combat.attacker.Icon, "TopPicture", c, AlignFlags.FillKeepRatio | AlignFlags.HMirror);
                    game.DrawIconToRectangle(game.match.combat.attacker.BigIcon, attacker_pic_rect, dialog_color, AlignFlags.FillKeepRatio | AlignFlags.HMirror, SpriteEffect.NormalClipped, attacker_rotation_angle);
                    game.DrawTextToRegion(scr, game.match.combat.attacker.Name, "TopName", game.game_font, text_scale, text_scale, attack_active ? font_color : font_color_inactive, AlignFlags.VCenter | AlignFlags.HCenter);

                    // draw cards
                    Color number_color = new Color(font_color_number.R, font_color_number.G, font_color_number.B, Math.Min(alpha2, dialog_color.A));
                    for (int i = 0 ; i < attacks.Count ; i++)
                    {
                        // The screen must define one TopAttack{i} region per card the attacker
                        // holds, or the lookup has nothing to place the card in.
                        var attack_rect = scr.GetRegion(string.Format("TopAttack{0}", i));
                        FRectangle attack_abs_rect = attack_rect.GetRectangle(new Vector2(0,0),game.GetVirtualScreenSize(), scr);
                        // Inactive sides pass a null glyph, so DrawCard skips the button text.
                        // Attacker cards are not flipped and victim cards are.
                        DrawCard(attack_abs_rect, c, number_color, attack_active ? button_labels[(int)attacks[i].type] : null, attacks[i], false, combat.attacker);
                    }
                }

                // VICTIM
                {
                    var attacks = combat.victim_attacks_left;
                    // The victim's turn is the inverse of attacker_input, again only for a human
                    // victim.
                    bool attack_active = !card_shown && ( combat.simultaneous_input || (!combat.attacker_input && Match.IsHumanPlayer(combat.victim)));

                    Color c = Color.White;
                    c.A = dialog_color.A;

                    game.DrawIconToRegion(scr, combat.victim.Icon, "BottomPicture", c, AlignFlags.FillKeepRatio);
                    game.DrawIconToRectangle(game.match.combat.victim.BigIcon, victim_pic_rect, dialog_color, AlignFlags.FillKeepRatio, SpriteEffect.NormalClipped, victim_rotation_angle);
                    game.DrawTextToRegion(scr, combat.victim.Name, "BottomName", game.game_font, text_scale, text_scale, attack_active ? font_color : font_color_inactive, AlignFlags.VCenter | AlignFlags.HCenter);
                    Color number_color = new Color(font_color_number.R, font_color_number.G, font_color_number.B, Math.Min(alpha2, dialog_color.A));
                    for (int i = 0 ; i < attacks.Count ; i++)
                    {
                        var attack_rect = scr.GetRegion(string.Format("BottomAttack{0}", i));
                        FRectangle attack_abs_rect = attack_rect.GetRectangle(new Vector2(0,0),game.GetVirtualScreenSize(), scr);
                        DrawCard(attack_abs_rect, c, number_color, attack_active ? button_labels[(int)attacks[i].type] : null, attacks[i], true, combat.victim);
                    }
                }

                // Called after both hands so the waves are drawn over whatever sits at the bottom
                // of the clip area.
                clouds_action();  // queue draw action

                break;
            }

            case Combat.State.Fight:
            case Combat.State.FightAnimation:
            case Combat.State.WaitAfterFight:
            {
                // The pyramid and the unchosen cards fade out over about 3.3 seconds from fight
                // start; for example, 1 second in gives 1 - 0.3 = 0.7, which is 178.
                byte alpha2 = (byte)(255*Math.Max(0, 1f-0.3f*(game.match.t - game.match.combat.last_fight_start)));
                game.DrawIconToRegion(scr, "pyramid", "pyramid", new Color(255,255,255,alpha2), AlignFlags.FillKeepRatio);

                FRectangle AttackerOffset = new FRectangle(0,0,0,0);
                FRectangle VictimOffset   = new FRectangle(0,0,0,0);

                // lift_time is the opacity of the losing card. It is 1 throughout Fight and 0 in
                // WaitAfterFight. In FightAnimation it holds 1 for the first second after the
                // state change and then falls linearly to 0 over the next second; for example, 1.5
                // seconds after the change gives 1 - 0.5 = 0.5.
                float lift_time
                        =    (combat.state == Combat.State.Fight)
                            ? 1.0f
                            : ((combat.state == Combat.State.WaitAfterFight)
                                ? 0
                                : Math.Max(0,Math.Min(1,1.0f-(float)((game.match.t-game.match.combat.state_change_t)-1.0)))
                                );

                // The elapsed time is split in two. During the first 0.8 seconds card_motion rises
                // linearly from 0 to 1 while the ships stay put. After that card_motion stays 1,
                // and the remaining time divided by the 3-second glide, capped at 1, drives the
                // ship motion.
                float card_motion;
                {
                    double attack_time = game.match.t - game.match.combat.last_fight_start;
                    double anim_length = 0.8;
                    double glide_target = 3f;
                    if (attack_time <= anim_length)
                    {
                        card_motion = (float)(attack_time/anim_length);
                        attack_time = 0;
                    }
                    else
                    {
                        attack_time -= anim_length;
                        card_motion = 1f;
                    }
                    attack_time = attack_time/glide_target;
                    attack_time = Math.Min(attack_time,1);

                    // The ships close in and part again: sin(πx) peaks at x = 0.5, which is 1.5
                    // seconds into the glide, with a 30-pixel shift, and returns to 0 at the end.
                    // The victim moves +X and the attacker -X.
                    VictimOffset.X   += (float)(30*Math.Sin(attack_time*System.Math.PI));
                    AttackerOffset.X -= (float)(30*Math.Sin(attack_time*System.Math.PI));

                    bool attacker_won = (combat.last_fight_result==Combat.FightResult.AttackerWon);
                    float extra_y_movement = 0;
                    // In the second half of the glide the loser is pushed down (positive Y) by
                    // sin(π(2x-1))·35. The push peaks at x = 0.75 with 35 pixels and returns to 0
                    // at x = 1.
                    if (attack_time > 0.5)
                    {
                        double y_move_time = (attack_time-0.5)*2; // 0 ... 1
                        extra_y_movement = (float)(Math.Sin(y_move_time * System.Math.PI)*35);
                    }
                    if (attacker_won) VictimOffset.Y += extra_y_movement;
                    else              AttackerOffset.Y += extra_y_movement;
                }

                // The bobbing portrait rect is combined with the fight offset. The offset has zero
                // width and height, so only the position changes.
                AttackerOffset = attacker_pic_rect + AttackerOffset;
                game.DrawIconToRegion(scr, combat.attacker.Icon, "TopPicture", Color.White, AlignFlags.FillKeepRatio | AlignFlags.HMirror);
                game.DrawIconToRectangle(game.match.combat.attacker.BigIcon, AttackerOffset, Color.White, AlignFlags.FillKeepRatio | AlignFlags.HMirror, SpriteEffect.NormalClipped, attacker_rotation_angle);
                game.DrawTextToRegion(scr, combat.attacker.Name, "TopName", game.game_font, text_scale, text_scale, font_color, AlignFlags.VCenter | AlignFlags.HCenter);


                VictimOffset = victim_pic_rect + VictimOffset;
                game.DrawIconToRegion(scr, combat.victim.Icon, "BottomPicture", Color.White, AlignFlags.FillKeepRatio);
                game.DrawIconToRectangle(game.match.combat.victim.BigIcon, VictimOffset, Color.White, AlignFlags.FillKeepRatio, SpriteEffect.NormalClipped, victim_rotation_angle);
                game.DrawTextToRegion(scr, combat.victim.Name, "BottomName", game.game_font, text_scale, text_scale, font_color, AlignFlags.VCenter | AlignFlags.HCenter);

                bool attack_active = true;
                Color card_background_color = attack_active ? Color.White : Color.Gray;
                card_background_color.A = Math.Min(dialog_color.A, alpha2);
                Color card_font_color = new Color(font_color_number.R, font_color_number.G, font_color_number.B, Math.Min(dialog_color.A, alpha2));

                // Stays a zero rect at the origin if the chosen index matches no card. In that
                // case the chosen card flies in from the top-left corner.
                FRectangle attacker_selected_card_rect = new FRectangle(0,0,0,0);
                {
                    var attacks = combat.draw_attacker_attacks_left;
                    if (attacks != null)
                    for (int i = 0 ; i < attacks.Count ; i++)
                    {
                        var attack_rect = scr.GetRegion(string.Format("TopAttack{0}", i));
                        FRectangle attack_abs_rect = attack_rect.GetRectangle(new Vector2(0,0),game.GetVirtualScreenSize(), scr);
                        // Every card except the chosen one stays in its slot and fades with
                        // alpha2. The chosen slot's rect is kept as the starting point of its
                        // flight.
                        if (i != combat.draw_attacker_chosen_attack_index)
                        {
                            // draw this not switching attack
                            DrawCard(attack_abs_rect, card_background_color, card_font_color, null, attacks[i], false, combat.attacker);
                        }
                        else
                        {
                            attacker_selected_card_rect = attack_abs_rect;
                        }
                    }
                }

                attack_active = true;
                Color card_background_color2 = attack_active ? Color.White : Color.Gray;
                card_background_color2.A = Math.Min(dialog_color.A, alpha2);
                Color card_font_color2 = new Color(font_color_number.R, font_color_number.G, font_color_number.B, Math.Min(dialog_color.A, alpha2));

                FRectangle victim_selected_card_rect = new FRectangle(0,0,0,0);
                {
                    var attacks = combat.draw_victim_attacks_left;
                    if (attacks != null)
                    for (int i = 0 ; i < attacks.Count ; i++)
                    {
                        var attack_rect = scr.GetRegion(string.Format("BottomAttack{0}", i));
                        FRectangle attack_abs_rect = attack_rect.GetRectangle(new Vector2(0,0),game.GetVirtualScreenSize(), scr);
                        if (i != combat.draw_victim_chosen_attack_index)
                        {
                            // draw this not switching attack
                            DrawCard(attack_abs_rect, card_background_color2, card_font_color2, null, attacks[i], true, combat.victim);
                        }
                        else
                        {
                           victim_selected_card_rect = attack_abs_rect;
                        }
                    }
                }

                clouds_action();  // queue draw action

                // Eases the linear 0 to 1 card motion with a cubic in-out curve, so the card
                // starts and lands gently.
                card_motion = Smooth(card_motion, 3);
                if (combat.draw_attacker_chosen_attack != null)
                {
                    // The losing card takes lift_time as its opacity and the winning card stays
                    // opaque. For the attacker's card, losing means VictimWon.
                    float card_opacity = combat.last_fight_result == Combat.FightResult.VictimWon ? lift_time : 1f;
                    var card_rect = scr.GetRegion("AttackerCard");
                    FRectangle attack_card_full_rect = card_rect.GetRectangle(new Vector2(0,0),game.GetVirtualScreenSize(), scr);
                    // White tint whose alpha is card_opacity, given as a float from 0 to 1.
                    Color card_overlay_color = new Color(1,1,1,card_opacity);
                    // Interpolates from the card's slot to the AttackerCard region by the eased
                    // motion.
                    FRectangle card_temp_curr_rect = attacker_selected_card_rect.Lerp(attack_card_full_rect, card_motion);
                    Color card_back_color = new Color(font_color_number.R, font_color_number.G, font_color_number.B, (byte)(card_opacity*255));
                    Attack a = combat.draw_attacker_chosen_attack;

                    // Once the losing card has arrived (motion 1), it dissolves through the vanish
                    // effect instead of being drawn normally.
                    if (combat.last_fight_result == Combat.FightResult.VictimWon && card_motion >= 1.0f)
                        DrawVanishingCard(card_temp_curr_rect, card_overlay_color, card_back_color, null, a, false);
                    else
                        DrawCard(card_temp_curr_rect, card_overlay_color, font_color_number, null, a, false, null);
                }
                // The mirror of the attacker block: the victim's card fades when the attacker won
                // and lands in the VictimCard region, flipped.
                if (combat.draw_victim_chosen_attack != null)
                {
                    float card_opacity = (combat.last_fight_result == Combat.FightResult.AttackerWon) ? lift_time : 1f;
                    var card_rect = scr.GetRegion("VictimCard");
                    FRectangle attack_card_full_rect = card_rect.GetRectangle(new Vector2(0,0),game.GetVirtualScreenSize(), scr);
                    Color card_overlay_color = new Color(1,1,1,card_opacity);
                    FRectangle card_temp_curr_rect = victim_selected_card_rect.Lerp(attack_card_full_rect, card_motion);
                    Color card_back_color = new Color(font_color_number.R, font_color_number.G, font_color_number.B, (byte)(card_opacity*255));
                    Attack a = combat.draw_victim_chosen_attack;

                    if (combat.last_fight_result == Combat.FightResult.AttackerWon && card_motion >= 1.0f)
                        DrawVanishingCard(card_temp_curr_rect, card_overlay_color, card_back_color, null, a, true);
                    else
                        DrawCard(card_temp_curr_rect, card_overlay_color, font_color_number, null, a, true, null);
                }
        break;
            }
        }

        // Closes the batch opened before the switch. The finished-fight and missing-screen paths
        // return earlier.
        game.SpriteEnd();

    }

    /// <summary>
    /// Symmetric ease-in-out. For t up to 0.5 it returns 0.5·(2t)^smooth, and above that 1 -
    /// 0.5·(2(1-t))^smooth. Both halves give 0.5 at t = 0.5. With smooth 3, t 0.25 gives 0.0625 and
    /// t 0.75 gives 0.9375. Input is not clamped, so t should stay within 0 to 1.
    /// </summary>
    public static float Smooth(float t, float smooth)
    {
        if (t <= 0.5f)
        {
            return (float)(System.Math.Pow( 2*t, smooth))*0.5f;
        }
        else
        {
            return (1.0f - (float)(System.Math.Pow( 2*(1-t),smooth))*0.5f);
        }
    }

    /// <summary>
    /// The playing cue and its name. SetActiveMusic compares against the name to avoid restarting a
    /// track.
    /// </summary>
    private Cue cur_music_cue;
    private string cur_music;

    /// <summary>
    /// Update calls this every frame. The equality guard keeps the same track playing instead of
    /// restarting it. A different name stops the current cue as authored and starts the new one
    /// from the game's cue lookup.
    /// </summary>
    public void SetActiveMusic(string m)
    {
        if (cur_music == m)
            return;

        if (cur_music_cue != null)
        {
            cur_music_cue.Stop(AudioStopOptions.AsAuthored);
        }
        cur_music_cue = game.GetMusicCue(m);
        cur_music = m;
        cur_music_cue.Play();
    }

    /// <summary>
    /// Stops and drops the cue. It also clears the remembered name so that the guard in
    /// SetActiveMusic no longer matches the stopped track.
    /// </summary>
    private void StopMusic()
    {
        if (cur_music_cue != null)
        {
            cur_music_cue.Stop(AudioStopOptions.AsAuthored);
            cur_music_cue = null;
        }
        cur_music = "";
    }

    /// <summary>
    /// Level width in pixels: the map plus a one-tile border on each side, 128 pixels per tile. For
    /// example, MapWidth 20 gives 22 × 128 = 2816.
    /// </summary>
    public int LevelW
    {
        get
        {
            Match ma = game.match;
            return (2 + ma.MapWidth)*128;
        }
    }

    /// <summary>
    /// Level height, computed the same way from MapHeight.
    /// </summary>
    public int LevelH
    {
        get
        {
            Match ma = game.match;
            return (2 + ma.MapHeight)*128;
        }
    }

    /// <summary>
    /// Replaces the device viewport with the given rectangle and returns the previous one. Every
    /// render method here restores that value on its normal exit.
    /// </summary>
    public Microsoft.Xna.Framework.Graphics.Viewport SetupGameViewport(int scr_x, int scr_y, int scr_w, int scr_h)
    {
        GraphicsDevice gd = game.GraphicsDevice;
        Microsoft.Xna.Framework.Graphics.Viewport vp = gd.Viewport;

        Microsoft.Xna.Framework.Graphics.Viewport new_vp = vp;
        new_vp.X = scr_x;
        new_vp.Y = scr_y;
        new_vp.Width = scr_w;
        new_vp.Height = scr_h;
        gd.Viewport = new_vp;

        return vp;
    }

    /// <summary>
    /// Debug heat map of one good's price. Border tiles are yellow. Each inner tile is grey, scaled
    /// by the price that PriceByDistance gives for the tile's distance to the good's centre.
    /// </summary>
    protected void RenderResources(HumanPlayer hp, MatchGood resource)
    {
        GraphicsDevice gd = game.GraphicsDevice;
        SpriteBatch sb = game.spriteBatch;
        AtgFont font = game.game_font;
        Match ma = game.match;

        int scr_x, scr_y, scr_w, scr_h;
        GetGameViewport(out scr_x, out scr_y, out scr_w, out scr_h);
        var saved_viewport = SetupGameViewport(scr_x, scr_y, scr_w, scr_h);

        int view_x = (int)hp.ViewX;
        int view_y = (int)hp.ViewY;
        // Tiles are counted in border-inclusive coordinates. The end index is exclusive and
        // reaches one tile past the view, so a partly visible tile is drawn. For example, view_x
        // 200 and scr_w 1535 give tiles 1 to 13, covering pixels 128 to 1791, past the view's
        // right edge at 1735.
        int tile_x1 = view_x/128;
        int tile_x2 = (view_x + scr_w + 128)/128;
        int tile_y1 = view_y/128;
        int tile_y2 = (view_y + scr_h + 128)/128;

        FRectangle rect = new FRectangle(0,0,128,128);

        Map map= game.match.Map;
        MapPathPoint center;
        switch (resource)
        {
        case MatchGood.Tea       : center = map.TeaCenter;   break;
        case MatchGood.Fruit     : center = map.FruitCenter; break;
        case MatchGood.Spice     : center = map.SpiceCenter; break;
        // Only the three listed goods have a centre, and any other value throws.
        default: throw new System.InvalidProgramException();
        } 

        for (int ty = tile_y1 ; ty < tile_y2 ; ty++)
        {
            // World tile ty sits at ty×128 pixels; subtracting the scroll and adding the viewport
            // origin gives its screen position.
            rect.Y = scr_y + ty*128 - view_y;
            for (int tx = tile_x1 ; tx < tile_x2 ; tx++)
            {
                rect.X = scr_x + tx*128 - view_x;

                // Column 0, row 0 and anything past MapWidth or MapHeight form the border ring,
                // which has no price.
                if (tx == 0 || tx >= ma.MapWidth + 1 || ty == 0 || ty >= ma.MapHeight+1)
                {
                    game.SpriteDraw(tex_white, rect, Color.Yellow);
                }
                else
                {
                    // Scales a price from 0 to MaxPrice-1 into a byte. The integer division means,
                    // for example, MaxPrice 10 gives 25 per step, so a price of 9 draws at
                    // brightness 225.
                    uint range = Byte.MaxValue/(uint)Global.Settings.MaxPrice;
                    int pr   = Global.Settings.PriceRange;
                    int mp   = Global.Settings.MaxPrice;

                    byte brightness =           (byte)
                        ( range
                        * map.PriceByDistance(map.Distance(tx-1,ty-1,center.x,center.y), pr, mp-1)
                        ); 

                    game.SpriteDraw(tex_white, rect, new Color(brightness, brightness, brightness, 255));
                }
            }
        }

        gd.Viewport = saved_viewport;
    }

    /// <summary>
    /// Debug view of the tile grid. It uses the same tile range and border rules as
    /// RenderResources, marking obstacle tiles inside the map.
    /// </summary>
    protected void RenderDebugMap(HumanPlayer hp)
    {
        GraphicsDevice gd = game.GraphicsDevice;
        SpriteBatch sb = game.spriteBatch;
        AtgFont font = game.game_font;
        Match ma = game.match;

        int scr_x, scr_y, scr_w, scr_h;
        GetGameViewport(out scr_x, out scr_y, out scr_w, out scr_h);
        Microsoft.Xna.Framework.Graphics.Viewport saved_viewport = SetupGameViewport(scr_x, scr_y, scr_w, scr_h);

        int view_x = (int)hp.ViewX;
        int view_y = (int)hp.ViewY;
        int tile_x1 = view_x/128;
        int tile_x2 = (view_x + scr_w + 128)/128;
        int tile_y1 = view_y/128;
        int tile_y2 = (view_y + scr_h + 128)/128;

        FRectangle rect = new FRectangle(0,0,128,128);

        for (int ty = tile_y1 ; ty < tile_y2 ; ty++)
        {
            rect.Y = scr_y + ty*128 - view_y;
            for (int tx = tile_x1 ; tx < tile_x2 ; tx++)
            {
                Vector3 col;
                // Debug colours: corners are fuchsia, edges are firebrick, and land inside is red.
                if (tx == 0)
                {
                    if (ty == 0) col = Color.Fuchsia.ToVector3();
                    else if (ty == ma.MapHeight+1) col = Color.Fuchsia.ToVector3();
                    else col = Color.Firebrick.ToVector3();
                }
                else if (tx >= ma.MapWidth + 1)
                {
                    if (ty == 0) col = Color.Fuchsia.ToVector3();
                    else if (ty == ma.MapHeight+1) col = Color.Fuchsia.ToVector3();
                    else col = Color.Firebrick.ToVector3();
                }
                else if (ty == 0)
                {
                    col = Color.Firebrick.ToVector3();
                }
                else if (ty >= ma.MapHeight+1)
                {
                    col = Color.Firebrick.ToVector3();
                }
                else
                {
                    // Map attributes have no border, so tile (tx,ty) reads cell (tx-1,ty-1). Inner
                    // tiles start black and take red only when the Obstacle flag is set.
                    TileAttributeFlags attr = ma.TileAttributes[tx-1,ty-1].Flags; 
                    col = new Vector3(0,0,0);
                    if ((attr & TileAttributeFlags.Obstacle) != 0) col += Color.Red.ToVector3();
                }

                rect.X = scr_x + tx*128 - view_x;
                game.SpriteDraw(tex_white, rect, new Color(col));
            }
        }

        gd.Viewport = saved_viewport;
    }

    /// <summary>
    /// Shows only the first queued player message. The caller checks that the queue is not empty.
    /// With two buttons the screen is drawn with the "ab" region set, otherwise with "a". The
    /// button texts are empty because the labels come from the screen itself.
    /// </summary>
    private void DrawPlayerControlMessage()
    {
        PlayerMessage mess = game.match.PlayerMessages[0];

        float dialog_opacity = game.GetDialogOpacity(game.match.PlayerMessageStartTime);
        Color dialog_color      = new Color(255,255,255,(byte)(dialog_opacity*255));
        Color font_color        = game.GetFontColor((byte)(dialog_opacity*255), TextColor.Normal);

        FadeExistingGraphics(dialog_opacity);

        Screen scr = game.GetScreen(mess.big ? "PlayerControlMessageBig" : "PlayerControlMessage");

        if (scr != null)
        {
            game.SpriteBegin();
            game.DrawScreen(game.GetVirtualScreenRectangle(), scr, mess.button_count == 2 ? "ab" : "a", dialog_opacity);

            game.DrawIconToRegion(scr, "popup_back", "InfoDialog", dialog_color, AlignFlags.FillKeepRatio);
            // A message without an icon leaves the icon region empty.
            if (!String.IsNullOrEmpty(mess.icon))
            {
                game.DrawIconToRegion(scr, mess.icon, "InfoDialogIcon", dialog_color, AlignFlags.FillKeepRatio);
            }
            game.DrawTextToRegion(scr, "", "InfoDialogButton0", game.game_font, 0, 0, dialog_color);
            if (mess.button_count > 1)
            {
                game.DrawTextToRegion(scr, "", "InfoDialogButton1", game.game_font, 0, 0, dialog_color);
            }
            game.DrawTextToRegion(scr, mess.msg, "InfoDialogMsg", game.game_font, 2, 2, font_color, AlignFlags.VCenter|AlignFlags.HCenter |AlignFlags.WrapText);

            game.SpriteEnd();
        }
    }

    /// <summary>
    /// Draws a fixed "Enemy move" banner at full opacity with the current player's icon. It opens
    /// no batch, so the caller must have one open; Draw calls it inside its world batch.
    /// </summary>
    protected void RenderEnemyMove()
    {
        Match ma = game.match;
        Player cp = ma.GetCurrentPlayer();

        if (cp == null) return;

        float dialog_opacity = 1;
        Color dialog_color      = new Color(255,255,255,(byte)(dialog_opacity*255));
        Color font_color        = game.GetFontColor((byte)(dialog_opacity*255), TextColor.Normal);

        Screen scr = game.GetScreen("PlayerControlMessage");

        if (scr != null)
        {
            game.DrawScreen(game.GetVirtualScreenRectangle(), scr, "enemymove", dialog_opacity);
            game.DrawIconToRegion(scr, "popup_back", "InfoDialog", dialog_color, AlignFlags.FillKeepRatio);
            game.DrawIconToRegion(scr, cp.Icon, "InfoDialogIcon", dialog_color, AlignFlags.FillKeepRatio);
            game.DrawTextToRegion(scr, "Enemy move", "InfoDialogMsg", game.game_font, 2, 2, font_color, AlignFlags.VCenter|AlignFlags.HCenter |AlignFlags.WrapText);
        }
    }


    /// <summary>
    /// Draws world-space sprites, positions in level pixels, that overlap the viewport. The cull
    /// test uses viewport-relative coordinates before the viewport origin is added. For example,
    /// o.X 100, view_x 300 and width 150 give -200 + 150 = -50, which is below 0, so the object is
    /// skipped.
    /// </summary>
    protected void RenderGraphicObjects(HumanPlayer hp, List<GraphicObject> glist)
    {
        if (hp == null) return;

        GraphicsDevice gd = game.GraphicsDevice;
        SpriteBatch sb = game.spriteBatch;
        AtgFont font = game.game_font;
        Match ma = game.match;

        int scr_x, scr_y, scr_w, scr_h;
        GetGameViewport(out scr_x, out scr_y, out scr_w, out scr_h);
        Microsoft.Xna.Framework.Graphics.Viewport saved_viewport = SetupGameViewport(scr_x, scr_y, scr_w, scr_h);

        int view_x = (int)hp.ViewX;
        int view_y = (int)hp.ViewY;
        FRectangle r;
        r.X = 0;
        r.Y = 0;
        r.Width = 0;
        r.Height = 0;

        foreach (GraphicObject o in glist)
        {
            r.X = o.X-view_x;
            r.Y = o.Y-view_y;
            r.Width = o.W;
            r.Height = o.H;
            // Only objects wholly outside the viewport are skipped; a partly visible one is drawn
            // and left to the viewport to clip.
            if (r.X + r.Width < 0 || r.Y + r.Height < 0 || r.X > scr_w || r.Y > scr_h) continue;
            r.X += scr_x;
            r.Y += scr_y;
            Icon icon = game.GetIcon(o.Icon);
            game.SpriteDraw(icon.TextureHandle, r, icon.ComputeFRectangle(icon.TextureHandle.Width, icon.TextureHandle.Height), o.Color, o.Effect, o.Rotation);
        }

        gd.Viewport = saved_viewport;
    }

    /// <summary>
    /// Draws fog over tiles the player cannot see, and lets it drift away from tiles that just
    /// became visible. Each tile seeds its own Random from its coordinates, so the same puffs
    /// appear in the same places every frame and only the time-based sway moves them. Both branches
    /// must draw numbers from rb in the same order, or a tile's puffs would jump the moment it
    /// turns visible.
    /// </summary>
    protected void RenderNewClouds(double t, HumanPlayer p)
    {
        if (DebugDisableFog) return;

        GraphicsDevice gd = game.GraphicsDevice;
        SpriteBatch sb = game.spriteBatch;
        AtgFont font = game.game_font;
        Match ma = game.match;

        int scr_x, scr_y, scr_w, scr_h;
        GetGameViewport(out scr_x, out scr_y, out scr_w, out scr_h);
        var saved_viewport = SetupGameViewport(scr_x, scr_y, scr_w, scr_h);

        int view_x, view_y;
        if (p == null)
        {
            view_x = 0;
            view_y = 0;
        }
        else
        {
            view_x = (int)p.ViewX;
            view_y = (int)p.ViewY;
        }

        int tile_x1 = view_x/128;
        // The range is one tile wider on the right and bottom, and one row higher at the top
        // (clamped at 0). Puffs start half a tile up-left, are scattered up to a tile and sway, so
        // they can spill into the view from neighbouring tiles.
        int tile_x2 = (view_x + scr_w + 128 + 128)/128;
        int tile_y1 = Math.Max(0, (view_y/128)-1);
        int tile_y2 = (view_y + scr_h + 128 + 128)/128;

        FRectangle rect = new FRectangle(0,0,128,128);
        // Looks up the eight cloud icons once per call, caching each texture and its source rect.
        Texture2D[] cloud = new Texture2D[8];
        FRectangle[] cloud_rect = new FRectangle[8];
        for (int i = 0 ; i < 8 ; i++)
        {
            string icon_name = string.Format("cloud{0}", i);
            Icon icon = game.GetIcon(icon_name);
            Texture2D texture = icon.TextureHandle;
            cloud_rect[i] = icon.ComputeFRectangle(texture.Width, texture.Height);
            cloud[i] = texture;
        }

        // Tiles beyond the map plus its border lie outside the visibility bitmap and are always
        // fogged.
        int cloud_upper_bound_x = ma.Map.Width + 2;
        int cloud_upper_bound_y = ma.Map.Height + 2;
        float P1 = Global.Settings.FogPhaseY;
        // Amplitudes are set in tiles and converted to pixels here. The phase settings are
        // fractions of puffs that sway.
        float A1 = Global.Settings.FogAmplitudeY * 128;
        float P2 = Global.Settings.FogPhaseX;
        float A2 = Global.Settings.FogAmplitudeX * 128;

        float S0 = Global.Settings.FogSpeedBase;
        float SD = Global.Settings.FogSpeedMul;
        float FADETIME = Global.Settings.FogFadeTime;

        // The sway phase advances 0.5 radians per second of match time.
        float WT = (float)(game.match.t*0.5f);

        int DENSITY = Global.Settings.FogDensity;

        rect.Width  = 128;
        rect.Height = 128;
        Color no_color = new Color(255,255,255,0);
        for (int ty = tile_y1 ; ty < tile_y2 ; ty++)
        {
            // Shifts the puff area half a tile (64 pixels) up-left. The rect is square, so Width
            // and Height are interchangeable here.
            float y = scr_y + ty*128 - view_y - rect.Width/2;
            for (int tx = tile_x1 ; tx < tile_x2 ; tx++)
            {
                float x = scr_x + tx*128 - view_x - rect.Height/2;
                // A tile at (1,1), for example, seeds 77 + 43453 = 43530.
                Random rb = new Random(tx*77 + ty*43453);

                // A tile is fogged when it is outside the bitmap, when there is no player, or when
                // the player cannot see it. The bounds and null tests come first so that the
                // bitmap is only read inside its range.
                if (tx >= cloud_upper_bound_x || ty >= cloud_upper_bound_y || p == null || p.VisibleBitmap[tx, ty] == false)
                {
                    for (int i = 0 ; i < DENSITY ; i++)
                    {
                        // A fraction P1 of puffs sway vertically. The draw r below P1 is stretched
                        // to [0,1) and picks the puff's phase across a full cycle; the other puffs
                        // stay put. For example, P1 0.5 and r 0.25 give phase π plus the time
                        // term.
                        float r = (float)rb.NextDouble();
                        float dy;
                        
                        if (r < P1)
                        {
                            r *= (1.0f/P1);
                            dy = (float)(Math.Sin(r * System.Math.PI * 2 + WT)*A1);
                        }
                        else
                        {
                            dy = 0;
                        }

                        r = (float)rb.NextDouble();
                        float dx;
                        
                        if (r < P2)
                        {
                            r *= (1.0f/P2);
                            dx = (float)(Math.Sin(r * System.Math.PI * 2 + WT)*A2);
                        }
                        else
                        {
                            dx = 0;
                        }

                        // The image pick and the two offset draws follow the sway draws, so the
                        // sequence stays fixed per tile.
                        int image = rb.Next(8);
                        rect.X = dx + x + (float)(rb.NextDouble()*128);
                        rect.Y = dy + y + (float)(rb.NextDouble()*128);
                        game.SpriteDraw(cloud[image], rect, cloud_rect[image], Color.White);
                    }
                }
                else
                {
                    // A visible tile keeps a movement record from the moment it was revealed.
                    // While one exists its puffs fade and drift; once the fade is over the record
                    // is cleared here, during drawing.
                    Player.VisibleTileMovement vtm = p.VisibleBitmapMovement[tx,ty];
                    if (vtm != null)
                    {
                        // Seconds since the reveal, normalised by FADETIME and clamped to [0,1].
                        // Alpha is (1-t)·255; for example, FADETIME 2 and 0.5 seconds give t 0.25
                        // and alpha 191.
                        float time_from_become_visible = (float)(game.match.t - vtm.t);
                        if (time_from_become_visible < FADETIME)
                        {
                            time_from_become_visible /= FADETIME;
                            time_from_become_visible = Math.Max(0, time_from_become_visible);
                            time_from_become_visible = Math.Min(1, time_from_become_visible);

                            Color attenuated_color = new Color(255,255,255, (byte)((1-time_from_become_visible)*255));

                            for (int i = 0 ; i < DENSITY ; i++)
                            {
                                float r = (float)rb.NextDouble();
                                float dy;
                                
                                if (r < P1)
                                {
                                    r *= (1.0f/P1);
                                    dy = (float)(Math.Sin(r * System.Math.PI * 2 + WT)*A1);
                                }
                                else
                                {
                                    dy = 0;
                                }

                                r = (float)rb.NextDouble();
                                float dx;
                                
                                if (r < P2)
                                {
                                    r *= (1.0f/P2);
                                    dx = (float)(Math.Sin(r * System.Math.PI * 2 + WT)*A2);
                                }
                                else
                                {
                                    dx = 0;
                                }

                                // Later puffs move faster: S0 + i·SD. The drift is t times the
                                // recorded direction times that speed, so with S0 10 and SD 5 the
                                // third puff (i 2) travels at 20 per unit of direction.
                                float speed = S0 + i*SD;
                                int image = rb.Next(8);
                                rect.X = dx + x + (float)(rb.NextDouble()*128) + time_from_become_visible * vtm.dx * speed;
                                rect.Y = dy + y + (float)(rb.NextDouble()*128) + time_from_become_visible * vtm.dy * speed;
                                game.SpriteDraw(cloud[image], rect, cloud_rect[image], attenuated_color);
                            }
                        }
                        else
                        {
                            // Clearing the finished record lets later frames skip this tile's fog
                            // altogether.
                            p.VisibleBitmapMovement[tx,ty] = null;
                        }
                    }
                }
            }
        }


        gd.Viewport = saved_viewport;
    }

    /// <summary>
    /// Draws the map's animated tiles. Tile coordinates get the one-tile border added before
    /// scrolling.
    /// </summary>
    protected void RenderAnimatedTiles(HumanPlayer hp)
    {
        if (hp == null) return;

        GraphicsDevice gd = game.GraphicsDevice;
        SpriteBatch sb = game.spriteBatch;
        AtgFont font = game.game_font;
        Match ma = game.match;

        int scr_x, scr_y, scr_w, scr_h;
        GetGameViewport(out scr_x, out scr_y, out scr_w, out scr_h);
        Microsoft.Xna.Framework.Graphics.Viewport saved_viewport = SetupGameViewport(scr_x, scr_y, scr_w, scr_h);

        int view_x = (int)hp.ViewX;
        int view_y = (int)hp.ViewY;

        FRectangle r = new FRectangle(0,0,128,128);

        foreach (TileAnimation ta in ma.Map.TileAnimations)
        {
            r.X = scr_x + (ta.X+1)*128-view_x;
            r.Y = scr_y + (ta.Y+1)*128-view_y;
            Icon icon = game.GetIcon(ta.Icon);
            // The current frame is written into the shared Icon's tile fields, so it must be set
            // immediately before DrawIcon for each animation.
            ta.GetSubTile(game.match.t, icon, out icon.TextureTileX, out icon.TextureTileY);
            game.DrawIcon(icon, r, Color.White, SpriteEffect.Normal);
        }

        gd.Viewport = saved_viewport;
    }

    /// <summary>
    /// Each island image starts half a tile up-left of its first tile and spans (mask size + 1)
    /// tiles, so it overhangs its mask by half a tile on every side. For example, a 3 by 2 mask
    /// draws 512 by 384 pixels.
    /// </summary>
    protected void RenderIslands(HumanPlayer hp)
    {
        if (hp == null) return;

        GraphicsDevice gd = game.GraphicsDevice;
        SpriteBatch sb = game.spriteBatch;
        AtgFont font = game.game_font;
        Match ma = game.match;

        int scr_x, scr_y, scr_w, scr_h;
        GetGameViewport(out scr_x, out scr_y, out scr_w, out scr_h);
        Microsoft.Xna.Framework.Graphics.Viewport saved_viewport = SetupGameViewport(scr_x, scr_y, scr_w, scr_h);

        int view_x = (int)hp.ViewX;
        int view_y = (int)hp.ViewY;

        FRectangle r = new FRectangle(0,0,0,0);
        foreach (Island i in ma.Map.Islands)
        {
            r.X = scr_x + (i.X+1)*128 - view_x - 64;
            r.Y = scr_y + (i.Y+1)*128 - view_y - 64;
            r.Width = (i.Mask.Width+1)*128;
            r.Height = (i.Mask.Height+1)*128;
            game.DrawIcon(i.Icon, r, Color.White, SpriteEffect.Normal);
        }

        gd.Viewport = saved_viewport;
    }


    /// <summary>
    /// Paints the paper background, then the border ring with its ruler numbers. Inner tiles are
    /// left to later layers. With no player the view stays at the level origin.
    /// </summary>
    protected void RenderMap(HumanPlayer hp)
    {
        GraphicsDevice gd = game.GraphicsDevice;
        SpriteBatch sb = game.spriteBatch;
        AtgFont font = game.game_font;
        Match ma = game.match;

        int scr_x, scr_y, scr_w, scr_h;
        GetGameViewport(out scr_x, out scr_y, out scr_w, out scr_h);
        Microsoft.Xna.Framework.Graphics.Viewport saved_viewport = SetupGameViewport(scr_x, scr_y, scr_w, scr_h);

        int view_x, view_y;
        if (hp == null)
        {
            view_x = 0;
            view_y = 0;
        }
        else
        {
            view_x = (int)hp.ViewX;
            view_y = (int)hp.ViewY;
        }
        int tile_x1 = view_x/128;
        int tile_x2 = (view_x + scr_w + 128)/128;
        int tile_y1 = view_y/128;
        int tile_y2 = (view_y + scr_h + 128)/128;

        FRectangle rect = new FRectangle(0,0,128,128);

        // A 3 by 4 grid of 2048 by 1024 sheets, drawn without culling, covers 6144 by 4096 level
        // pixels from the origin. The +128 and -128 cancel out.
        for (int j = 0 ; j < 4 ; j++)
        {
            for (int i = 0 ; i < 3 ; i++)
            {
                rect.X = scr_x + 128 - view_x + 2048*i - 128;
                rect.Y = scr_y + 128 - view_y + 1024*j - 128;
                rect.Width  = 2048;
                rect.Height = 1024;
                game.DrawIcon("big_paper", rect, Color.White, SpriteEffect.Normal);
            }
        }

        rect = new FRectangle(0,0,128,128);

        {
            List<int> border_left = new List<int>();
            List<int> border_right = new List<int>();
            List<int> border_top = new List<int>();
            List<int> border_bottom = new List<int>();

            const int S = 128; int L;
            FRectangle src_rect = new FRectangle(0,0,S,S);
            Texture2D tex;
            for (int ty = tile_y1 ; ty < tile_y2 ; ty++)
            {
                rect.Y = scr_y + ty*128 - view_y;
                for (int tx = tile_x1 ; tx < tile_x2 ; tx++)
                {
                    // Column 0 holds the left border and its two corners. Each border tile also
                    // records its index for the ruler labels drawn afterwards.
                    if (tx == 0)
                    {
                        if (ty == 0)
                        {
                            tex = map_corners[0];
                            src_rect.X = 0;
                            src_rect.Y = 0;
                        }
                        else if (ty == ma.MapHeight+1)
                        {
                            tex = map_corners[2];
                            src_rect.X = 0;
                            src_rect.Y = 0;
                        }
                        else
                        {
                            tex = map_borders[0];
                            // Alternate tiles use the two stacked frames of the border texture:
                            // row 0 for odd ty and row 1 for even ty.
                            L = (ty-1)&1;
                            src_rect.X = 0*S;
                            src_rect.Y = L*S;
                            border_left.Add(ty);
                        }
                    }
                    else if (tx >= ma.MapWidth + 1)
                    {
                        if (ty == 0)
                        {
                            tex = map_corners[1];
                            src_rect.X = 0;
                            src_rect.Y = 0;
                        }
                        else if (ty == ma.MapHeight+1)
                        {
                            tex = map_corners[3];
                            src_rect.X = 0;
                            src_rect.Y = 0;
                        }
                        else
                        {
                            tex = map_borders[2];
                            L = (ty-1)&1;
                            // The right border reads the second column of its texture. The left
                            // one reads the first, and top and bottom swap the roles of rows and
                            // columns.
                            src_rect.X = 1*128;
                            src_rect.Y = L*128;
                            border_right.Add(ty);
                        }
                    }
                    else if (ty == 0)
                    {
                        tex = map_borders[1];
                        L = (tx-1)&1;
                        src_rect.X = L*128;
                        src_rect.Y = 0*128;
                        border_top.Add(tx);
                    }
                    else if (ty >= ma.MapHeight+1)
                    {
                        tex = map_borders[3];
                        L = (tx-1)&1;
                        src_rect.X = L*128;
                        src_rect.Y = 1*128;
                        border_bottom.Add(tx);
                    }
                    else
                    {
                        // Inner tiles draw nothing in this pass.
                        continue;
                    }

                    rect.X = scr_x + tx*128 - view_x;
                    FRectangle uv_rect = src_rect;
                    // The source rectangle is turned into UVs by dividing by the texture's actual
                    // width and height.
                    float recip_w = 1.0f/tex.Width;
                    float recip_h = 1.0f/tex.Height;
                    // For example, a 256 by 256 texture with source (128,128,128,128) gives UVs
                    // (0.5,0.5,0.5,0.5).
                    uv_rect.X *= recip_w;
                    uv_rect.Width *= recip_w;
                    uv_rect.Y *= recip_h;
                    uv_rect.Height *= recip_h;
                    game.SpriteDraw(tex, rect, uv_rect, Color.White);
                }
            }

            // Ruler labels show ten times the tile index; for example, tile 3 reads "30". They sit
            // at the tile centre, nudged toward the map: top labels 20 pixels down, bottom labels
            // 10 up, left labels 20 right and right labels 20 left.
            Color color = game.GetFontColor(TextColor.Ruler);
            FRectangle pos = new FRectangle(0,0,0,0);
            foreach (int i in border_top)
            {
                uint j = (uint)i;
                pos.X = scr_x + 128*j + 128/2 - view_x;
                pos.Y = scr_y + 128/2 - view_y+20;
                game.DrawTextToRectangle((j*10).ToString(), pos, game.ruler_font, 0,0, color, AlignFlags.HCenter|AlignFlags.VCenter, 1);
            }
            foreach (int i in border_bottom)
            {
                uint j = (uint)i;
                pos.X = scr_x + 128*j + 128/2 - view_x;
                pos.Y = scr_y + 128*(1+ma.MapHeight) + 128/2 - view_y-10;
                game.DrawTextToRectangle((j*10).ToString(), pos, game.ruler_font, 0,0, color, AlignFlags.HCenter|AlignFlags.VCenter, 1);
            }
            foreach (int i in border_left)
            {
                uint j = (uint)i;
                pos.Y = scr_y + 128*j + 128/2 - view_y;
                pos.X = scr_x + 128/2 - view_x+20;
                game.DrawTextToRectangle((j*10).ToString(), pos, game.ruler_font, 0,0, color, AlignFlags.HCenter|AlignFlags.VCenter, 1);
            }
            foreach (int i in border_right)
            {
                uint j = (uint)i;
                pos.Y = scr_y + 128*j + 128/2 - view_y;
                pos.X = scr_x + 128*(1+ma.MapWidth) + 128/2 - view_x-20;
                game.DrawTextToRectangle((j*10).ToString(), pos, game.ruler_font, 0,0, color, AlignFlags.HCenter|AlignFlags.VCenter, 1);
            }
        }

        gd.Viewport = saved_viewport;
    }

    /// <summary>
    /// Draws port icons or port info cards. Draw calls it twice: icons before the ships and info
    /// after them, so labels sit on top. Without the Port screen it returns at once.
    /// </summary>
    protected void RenderPorts(HumanPlayer p, bool show_icon, bool show_info)
    {
        if (p == null) return;

        GraphicsDevice gd = game.GraphicsDevice;
        SpriteBatch sb = game.spriteBatch;
        AtgFont font = game.game_font;
        Match ma = game.match;

        int scr_x, scr_y, scr_w, scr_h;
        GetGameViewport(out scr_x, out scr_y, out scr_w, out scr_h);
        Microsoft.Xna.Framework.Graphics.Viewport saved_viewport = SetupGameViewport(scr_x, scr_y, scr_w, scr_h);

        int view_x = (int)p.ViewX;
        int view_y = (int)p.ViewY;
        int tile_x1 = view_x/128;
        int tile_x2 = (view_x + scr_w + 128)/128;
        int tile_y1 = view_y/128;
        int tile_y2 = (view_y + scr_h + 128)/128;

        FRectangle rect = new FRectangle(0,0,0,0);

        int text_scale = 2;
        Color font_color = game.GetFontColor(TextColor.Normal);
        Screen scr = game.GetScreen("Port");
        // The Port screen is laid out in virtual-screen coordinates, and each region is shifted by
        // the port tile's screen origin, so the layout is relative to the tile's top-left.
        if (scr == null) return;

        for (int i = 0 ; i < ma.Map.Ports.Count ; i++)
        {
            Port port = ma.Map.Ports[i];
            int tx = 1 + port.X;
            int ty = 1 + port.Y;

            // Hidden ports are skipped unless fog is off. The bounds tests keep a port beyond the
            // bitmap from being read, and such a port is drawn.
            if (DebugDisableFog == false && p != null && tx < p.VisibleBitmap.GetLength(0) && ty < p.VisibleBitmap.GetLength(1) && p.VisibleBitmap[tx,ty] == false) continue;

            int x = scr_x + tx*128 - view_x;
            int y = scr_y + ty*128 - view_y;
            rect.X = x + 20;
            rect.Y = y - 20;
            rect.Width  = 128;
            rect.Height = 128;

            if (show_icon)
            {
                string port_icon;
                // An unvisited port shows the undiscovered icon. A visited port with an artefact
                // index of 0 or more shows the artefact icon, and otherwise its own icon.
                if (p.VisitedPorts.Contains(port))
                {
                    if (port.ArtefactInPort >= 0)
                    {
                        port_icon = "port_artefact";
                    }
                    else
                    {
                        port_icon = port.Icon;
                    }
                }
                else
                {
                    port_icon = "port_undiscovered";
                }
                FRectangle r = scr.GetRegion("background").GetRectangle(new Vector2(0,0),game.GetVirtualScreenSize(), scr);
                r.X += x;
                r.Y += y;
                game.DrawIcon(port_icon, r, Color.White, SpriteEffect.Normal);

                Rectangle scr_rect = game.GetVirtualScreenRectangle();
                scr_rect.X += x;
                scr_rect.Y += y;
                // The screen's background regions are drawn after the icon, shifted to the port
                // tile.
                game.DrawScreen(scr_rect, scr, "background", 1);
            }
            if (show_info)
            {
                Rectangle scr_rect = game.GetVirtualScreenRectangle();
                scr_rect.X += x;
                scr_rect.Y += y;
                game.DrawScreen(scr_rect, scr, "foreground", 1);

                FRectangle r = scr.GetRegion("name").GetRectangle(new Vector2(0,0),game.GetVirtualScreenSize(), scr);
                r.X += x;
                r.Y += y;
                game.DrawTextToRectangle(port.MapName, r, game.game_font, text_scale, text_scale, font_color, AlignFlags.HCenter|AlignFlags.VCenter, 1);
            }

            if (show_info)
            {
                // One price label per good, read from the good{j} regions, so the screen needs one
                // region for each good.
                for (int j = 0 ; j < (int)MatchGood.Count ; j++)
                {
                    string rname = string.Format("good{0}", j);
                    FRectangle r = scr.GetRegion(rname).GetRectangle(new Vector2(0,0),game.GetVirtualScreenSize(), scr);
                    r.X += x;
                    r.Y += y;
                    game.DrawTextToRectangle(port.StaticGoodsPrices[j].ToString(), r, game.game_font, text_scale, text_scale, font_color, AlignFlags.HCenter|AlignFlags.VCenter, 1.1f);
                }
            }
        }

        gd.Viewport = saved_viewport;
    }

    /// <summary>
    /// Shows the paths of fast-moving ships for 3.5 seconds after each move starts, at half
    /// opacity. They fade over the last 0.5 seconds; for example, 3.25 seconds in gives 1 -
    /// 0.25/0.5 = 0.5, which makes alpha 64.
    /// </summary>
    protected void RenderPlayerPaths(HumanPlayer hp)
    {
        if (hp == null) return;

        Match ma = game.match;
        GraphicsDevice gd = game.GraphicsDevice;

        int scr_x, scr_y, scr_w, scr_h;
        GetGameViewport(out scr_x, out scr_y, out scr_w, out scr_h);
        Microsoft.Xna.Framework.Graphics.Viewport saved_viewport = SetupGameViewport(scr_x, scr_y, scr_w, scr_h); 

        FRectangle rect = new FRectangle(0,0,128,128);

        int view_x = (int)hp.ViewX;
        int view_y = (int)hp.ViewY;

        double move_duration = 3.5;
        double arrow_fade = 0.5;

        foreach (Player player in new ValidPlayers(game.match.Players))
        {
            if (player.MovementPath == null) continue;
            if (player.MovementIsFast == false) continue;

            double d = ma.t-player.MovementStart;
            if (d >= move_duration) continue;

            float alpha = 1;
            if (d > move_duration - arrow_fade)
            {
                alpha = (float)(1-(d - (move_duration - arrow_fade))/arrow_fade);
            }

            rect.Width  = 128;
            rect.Height = 128;
            Color col = new Color(255, 255, 255, (byte)(128*alpha));
            // Each segment places an arrow on its first tile pointing at the next. A path with
            // fewer than two points draws nothing.
            for (int i = 0 ; i < player.MovementPath.points.Count-1 ; i++)
            {
                MapPathPoint prv = player.MovementPath.points[i];
                MapPathPoint nxt = player.MovementPath.points[i+1];

                rect.X = scr_x + (prv.x+1)*128 - view_x;
                rect.Y = scr_y + (prv.y+1)*128 - view_y;

                int dx = nxt.x - prv.x;
                int dy = nxt.y - prv.y;
                string image;
                // Horizontal steps win over vertical ones, and a step that does not move falls
                // through to the down arrow.
                if (dx < 0) image = "arrow_left";
                else if (dx > 0) image = "arrow_right";
                else if (dy < 0) image = "arrow_up";
                else image = "arrow_down";

                game.DrawIcon(image, rect, col, SpriteEffect.Normal);
            }
        }

        gd.Viewport = saved_viewport;
    }

    /// <summary>
    /// For the human player moving slowly, draws the planned route and, on the player's turn, a
    /// flashing cursor over the target.
    /// </summary>
    protected void RenderHumanPlayerPaths(HumanPlayer hp)
    {
        if (hp == null)
        {
            return;
        }

        Match ma = game.match;
        GraphicsDevice gd = game.GraphicsDevice;
        bool may_control   = (game.match.GetCurrentPlayer() == hp);

        int scr_x, scr_y, scr_w, scr_h;
        GetGameViewport(out scr_x, out scr_y, out scr_w, out scr_h);
        Microsoft.Xna.Framework.Graphics.Viewport saved_viewport = SetupGameViewport(scr_x, scr_y, scr_w, scr_h); 

        FRectangle rect = new FRectangle(0,0,128,128);
        int view_x = (int)hp.ViewX;
        int view_y = (int)hp.ViewY;

        if (hp!=null && hp.MovementIsFast==false)
        {
          rect = new FRectangle(0,0,128,128);

          if (hp.CurrentPath != null)
          {
            rect.Width  = 128;
            rect.Height = 128;

            // draw path
            for (int i = 1 ; i < hp.CurrentPath.points.Count-1 ; i++)
            {
                MapPathPoint prv = hp.CurrentPath.points[i];
                if (prv.x == hp.ShipX && prv.y == hp.ShipY) continue;
                MapPathPoint nxt = hp.CurrentPath.points[i+1];

                rect.X = scr_x + (prv.x+1)*128 - view_x;
                rect.Y = scr_y + (prv.y+1)*128 - view_y;

                int dx = nxt.x - prv.x;
                int dy = nxt.y - prv.y;
                string image;
                if (dx < 0) image = "arrow_left";
                else if (dx > 0) image = "arrow_right";
                else if (dy < 0) image = "arrow_up";
                else image = "arrow_down";

                game.DrawIcon(image, rect, Color.White, SpriteEffect.Normal);
            }
          }

          // The cursor is drawn only when this player may act, has target tiles and has a cursor
          // icon set.
          if (may_control && hp.PossibleTargetTiles != null && hp.CurrentCursor != null)
          {
            rect.X = scr_x + (hp.CursorX+1)*128 - view_x;
            rect.Y = scr_y + (hp.CursorY+1)*128 - view_y;
            rect.Width  = 128;
            rect.Height = 128;

            {
                float t = 1;
                float attack_time = Global.Settings.CursorFlashingTimeAttack;
                float full_opacity_time = Global.Settings.CursorFlashingTimeOn;
                float decay_to_min_time = Global.Settings.CursorFlashingTimeDecay;
                float off_time = Global.Settings.CursorFlashingTimeOff;
                // One flash cycle has four parts: rise 0 to 1, hold 1, decay 1 to 0, then stay
                // off. It is keyed to match time modulo the sum of their lengths. For example, a
                // rise of 0.2 gives t 0.5 when the cycle is 0.1 seconds in.
                float c = attack_time + full_opacity_time + decay_to_min_time + off_time;
                float match_time = ((float)game.match.t % c);
                if (match_time < attack_time)
                {
                    t = match_time/attack_time;
                }
                else
                {
                    match_time -= attack_time;
                    if (match_time < full_opacity_time)
                    {
                        t = 1;
                    }
                    else
                    {
                        match_time -= full_opacity_time;
                        if (match_time < decay_to_min_time)
                        {
                            t = 1-match_time/decay_to_min_time;
                        }
                        else
                        {
                            match_time -= decay_to_min_time;
                            t = 0;
                        }
                    }
                }
                // Opacity is the minimum plus t times the rest of the range. For example, minimum
                // 64 and t 0.5 give 64 + 95 = 159.
                game.DrawIcon(hp.CurrentCursor, rect, new Color(255, 255, 255, (byte)(Global.Settings.CursorMinOpacity + (byte)(t * (255 - Global.Settings.CursorMinOpacity)))), SpriteEffect.Normal);
            }
          }
        }

        gd.Viewport = saved_viewport;
    }

    /// <summary>
    /// Marks the tiles the current player can move to. Draw calls it first for every target tile
    /// below the ships, then again after the fog with hidden_tiles_only set, redrawing just the
    /// hidden targets so they show through the clouds.
    /// </summary>
    protected void RenderHumanPlayerHighlights(HumanPlayer hp, bool hidden_tiles_only)
    {
        if (hp == null)
        {
            return;
        }

        Match ma = game.match;

        GraphicsDevice gd = game.GraphicsDevice;
        bool may_control   = (game.match.GetCurrentPlayer() == hp);
        if (!may_control) return;

        int scr_x, scr_y, scr_w, scr_h;
        GetGameViewport(out scr_x, out scr_y, out scr_w, out scr_h);
        Microsoft.Xna.Framework.Graphics.Viewport saved_viewport = SetupGameViewport(scr_x, scr_y, scr_w, scr_h); 

        FRectangle rect = new FRectangle(0,0,128,128);
        int view_x = (int)hp.ViewX;
        int view_y = (int)hp.ViewY;

        if (hp!=null && hp.MovementIsFast==false)
        {
          rect = new FRectangle(0,0,128,128);

          if (hp.PossibleTargetTiles != null)
          {
            Icon move_icon   = game.GetIcon("cursor_move_h");
            Icon trade_icon  = game.GetIcon("cursor_trade_h");
            Icon attack_icon = game.GetIcon("cursor_attack_h");
            Icon take_icon   = game.GetIcon("cursor_take_h"); 

            // Marks each path point except the last. The array has no border, so path points must
            // lie within MapWidth by MapHeight.
            bool[,] ownership_map = new bool[ma.MapWidth, ma.MapHeight];
            if (hp.CurrentPath != null)
            {
                for (int xx = 0 ; xx < hp.CurrentPath.points.Count-1 ; xx++)
                {
                    MapPathPoint pt = hp.CurrentPath.points[xx];
                    ownership_map[pt.x, pt.y] = true;
                }
            }

            Color white_color = new Color(255,255,255,255);
            foreach (MapPathPoint pt in hp.PossibleTargetTiles)
            {
                // The visibility bitmap includes the border, hence the +1 on map coordinates.
                if (hidden_tiles_only && hp.VisibleBitmap[1+pt.x, 1+pt.y])
                {
                    continue;
                }
                rect.X = scr_x + (pt.x+1)*128 - view_x;
                rect.Y = scr_y + (pt.y+1)*128 - view_y;
                rect.Width  = 128;
                rect.Height = 128;
                game.DrawIcon(
                    move_icon,
                    rect, 
                    white_color,
                    SpriteEffect.Normal
                );
            }
          }

        }

        gd.Viewport = saved_viewport;
    }

    /// <summary>
    /// One entry per ship or monster. sort_key is built in Draw from the tile row and column.
    /// </summary>
    public class PlayerSortItem
    {
        public int sort_key;
        public Player player;
    };

    /// <summary>
    /// Draws the ships in list order, so entries later in the sorted list overlap earlier ones.
    /// </summary>
    protected void RenderPlayers(HumanPlayer hp, List<PlayerSortItem> player_list)
    {
        if (hp == null)
        {
            return;
        }

        Match ma = game.match;

        GraphicsDevice gd = game.GraphicsDevice;

        FRectangle rect = new FRectangle(0,0,128,128);

        int scr_x, scr_y, scr_w, scr_h;
        GetGameViewport(out scr_x, out scr_y, out scr_w, out scr_h);
        Microsoft.Xna.Framework.Graphics.Viewport saved_viewport = SetupGameViewport(scr_x, scr_y, scr_w, scr_h); 

        int view_x = (int)hp.ViewX;
        int view_y = (int)hp.ViewY;

        int border_without_icons = 128;

        foreach (var item in player_list)
        {
            Player pi = item.player;

            // Each ship bobs by up to 2 pixels, phased by the low 16 bits of its Id.
            float wobble_y = 2.0f*(float)Math.Sin(game.match.t*2.2f + (pi.Id & 0xFFFF));

            {
                int tile_x, tile_y;
                pi.GetTilePosition(out tile_x, out tile_y);

                // A ship is hidden under fog unless its border-inclusive tile is visible or fog is
                // off.
                if (DebugDisableFog || hp == null || hp.VisibleBitmap[tile_x+1, tile_y+1])
                {
                    int icon_size = pi.GetIconSize();
                    Vector2 pos = 128f*pi.GetPosition();
                    // The position is in tiles. For example, position (2,3) with a 128-pixel icon
                    // gives X = scr_x + 256 - view_x + 128 + 128 - 64, which is scr_x + 448 -
                    // view_x.
                    rect.X = scr_x + (int)pos.X - view_x + border_without_icons + 128 - icon_size/2;
                    rect.Y = scr_y + (int)pos.Y - view_y + border_without_icons + 128 - icon_size/2 + wobble_y;

                    rect.Width = icon_size;
                    rect.Height = icon_size;

                    var icon = game.GetIcon(pi.MapIcon);
                    FRectangle r = icon.ComputeFRectangle(icon.TextureHandle.Width, icon.TextureHandle.Height);

                    game.SpriteDraw(icon.TextureHandle, rect, r, Color.White, SpriteEffect.Normal, 0);
                    if (!String.IsNullOrEmpty(pi.MapIconMask))
                    {
                        var icon2 = game.GetIcon(pi.MapIconMask);
                        FRectangle r2 = icon2.ComputeFRectangle(icon2.TextureHandle.Width, icon2.TextureHandle.Height);
                        game.SpriteDraw(icon2.TextureHandle, rect, r2, pi.MapIconMaskColor, SpriteEffect.Overlay, 0);
                    }

                    // Non-human ships that carry attacks get a quarter-size level badge, 5/8 of
                    // the icon width in and 1/4 down. It shows icon level_{DisplayLevel-1}.
                    if (pi.Attacks.Count > 0 && !(pi is HumanPlayer))
                    {
                        FRectangle xrect = new FRectangle(rect.X + rect.Width/8*5, rect.Y + rect.Width/4, rect.Width/4, rect.Height/4);
                        var icon3 = game.GetIcon(string.Format("level_{0}", pi.DisplayLevel-1));
                        FRectangle r3 = icon3.ComputeFRectangle(icon3.TextureHandle.Width, icon3.TextureHandle.Height);
                        game.SpriteDraw(icon3.TextureHandle, xrect, r3, Color.White, SpriteEffect.Normal, 0);
                    }

                    if (DebugShowAI && pi is HumanPlayer)
                    {
                        // ComputerPlayer derives from HumanPlayer here, so the cast gives the AI
                        // for computer ships and null for humans, whose goal and frame lines are
                        // then empty.
                        ComputerPlayer cp = pi as ComputerPlayer;
                        game.DrawTextToRectangle(
                            string.Format("{7}\n{8}\nWealth:{6}\nMoney:{0}\nGood0:{1}\nGood1:{2}\nGood2:{3}\nCargo:{4}\nSpeed:{5}",
                                pi.Money,
                                pi.Goods[0], 
                                pi.Goods[1], 
                                pi.Goods[2], 
                                pi.Cargo,
                                pi.Speed,
                                WealthWinnningCondition.ComputeWealth(pi as HumanPlayer),
                                cp == null ? "" : ((cp.TopLevelGoal).ToString() + (cp.PendingExplore > 0 ? " PE" : "")),
                                cp == null ? "" : cp.ControlFrameNoInit.ToString()
                            ),
                            rect,
                            game.debug_font, 
                            2, 2, 
                            Color.LightBlue, 
                            AlignFlags.Left | AlignFlags.Bottom,
                            0.75f
                        );
                    }
                }
            }
        }
        gd.Viewport = saved_viewport;
    }

    public Texture2D[] map_corners = null;
    public Texture2D[] map_borders = null;
    public Texture2D tex_white;
    public Texture2D map_cloud_mask;

    /// <summary>
    /// Created by CreateMinimap at 8 pixels per tile, border included; for example, a 20 by 15 map
    /// gives 176 by 136.
    /// </summary>
    protected RenderTarget2D rt_minimap = null;
    protected int minimap_w, minimap_h;
    protected void CreateMinimap()
    {
        minimap_w = 8 * (game.match.MapWidth+2);
        minimap_h = 8 * (game.match.MapHeight+2);
        rt_minimap = new RenderTarget2D(game.GraphicsDevice, minimap_w, minimap_h, 1, SurfaceFormat.Color);
    }

    /// <summary>
    /// Renders the minimap into its own target. It saves the current render target (null for the
    /// back buffer), draws islands and ship symbols, and then, unless fog is off, stamps a cloud
    /// mask over every hidden cell. The previous target and sprite size are restored at the end.
    /// </summary>
    protected void RenderMiniMap(HumanPlayer human_player)
    {
        GraphicsDevice gd = game.GraphicsDevice;
        SpriteBatch sb = game.spriteBatch;
        RenderTarget2D default_render_target = gd.GetRenderTarget(0) as RenderTarget2D; 

        gd.SetRenderTarget(0, rt_minimap);
        game.SetSpriteRenderTargetSize(rt_minimap.Width, rt_minimap.Height);
        gd.Clear(new Color(0,0,0,0));
        game.SpriteBegin();
        {
            int border = 1;
            FRectangle r = new FRectangle(0,0,0,0);
            Match ma = game.match;

            foreach (Island i in ma.Map.Islands)
            {
                // Islands use the main map's half-tile overhang at 1/16 scale: 4 pixels up-left
                // and (mask + 1) cells in size.
                r.X = (border + i.X)*8-4;
                r.Y = (border + i.Y)*8-4;
                r.Width = (i.Mask.Width+1)*8;
                r.Height = (i.Mask.Height+1)*8;
                game.DrawIcon(i.Icon, r, Color.White, SpriteEffect.Normal);
            }
            Icon ship_icon = game.GetIcon("ship_symbol");
            Icon pirate_icon = game.GetIcon("monster_symbol");

            r = new FRectangle(0,0,128,128);
            foreach (Player i in new ValidPlayers(ma.Players))
            {
                // Integer division: a 256-pixel icon gives 256/2/128×8 = 8 pixels wide, with
                // double the height.
                int sz = i.GetIconSize()/2/128*8;
                var pos = i.GetPosition()*8;
                r.Width = sz;
                r.Height = sz*2;
                r.X = (int)pos.X + border*8 + 8 - r.Width/2;
                r.Y = (int)pos.Y + border*8 + 8 - r.Height/2;
                Color c = Color.White;
                // Human ships take their mask colour at full alpha. Every other ship uses the
                // monster symbol in white.
                if (i is HumanPlayer)
                {
                    var q = i as HumanPlayer;
                    c = new Color(q.MapIconMaskColor.R, q.MapIconMaskColor.G, q.MapIconMaskColor.B, 255);
                    game.DrawIcon(ship_icon, r, c, SpriteEffect.Normal);
                }
                else
                {
                    game.DrawIcon(pirate_icon, r, c, SpriteEffect.Normal);
                }
            }
            // Closes the first batch before the effect parameters below are set.
            game.SpriteEnd();

            if (human_player != null && DebugDisableFog == false)
            {
                Icon i = game.GetIcon("minimap_clouds");
                FRectangle r2 = i.ComputeFRectangle(i.TextureHandle.Width, i.TextureHandle.Height);

                // The shader gets the cloud icon's atlas rect, plus the reciprocal target size as
                // its position scale.
                game.eff_sprites.Parameters["MinimapTextureRect" ].SetValue(new Vector4(
                                r2.X,
                                r2.Y,
                                r2.Width,
                                r2.Height
                                ));

                game.eff_sprites.Parameters["MinimapPos" ].SetValue(new Vector4(0, 0, 1.0f/rt_minimap.Width, 1.0f/rt_minimap.Height));
                game.eff_sprites.Parameters["MinimapTexture" ].SetValue(i.TextureHandle);

                game.SpriteBegin();
                {
                    Color white_color = new Color(255,255,255,255);
                    FRectangle uv = new FRectangle(0.0f,0.0f,1.0f,1.0f);
                    r = new FRectangle(0,0,8,8);
                    // Walks every cell including the border ring. The bitmap is border-inclusive,
                    // so xi and yi index it directly, and each mask is drawn 2 pixels up-left of
                    // its cell.
                    for (int yi=0, y=0 ; yi<ma.MapHeight+2*border ; yi++, y+=8)
                    {
                        r.Y = y-2; 
                        for (int xi=0, x=0 ; xi<ma.MapWidth+2*border ; xi++, x+=8)
                        {
                            if (!human_player.VisibleBitmap[xi,yi])
                            {
                                r.X = x-2; 
                                game.SpriteDraw(map_cloud_mask, r, uv, white_color, SpriteEffect.NormalText);
                            }
                        }
                    }
                }
                game.SpriteEnd();
            }
        }

        gd.SetRenderTarget(0, default_render_target);
        game.SetSpriteRenderTargetSize();
    }

    /// <summary>
    /// The play area is fixed: a 385-pixel panel on the left and the full 1080-pixel height. For
    /// example, a virtual width of 1920 leaves 1535 pixels.
    /// </summary>
    public void GetGameViewport(out int scr_x, out int scr_y, out int scr_w, out int scr_h)
    {
        scr_x = 385;
        scr_y = 0;
        scr_w = (int)game.GetVirtualScreenSize().X - scr_x;
        scr_h = 1080;
    }

    /// <summary>
    /// Scrolls the view to keep the focus tile's centre inside a safe band. In normal mode the band
    /// keeps a margin of a third of the height from each edge. In focus mode it shrinks to a strip
    /// half the height from each edge, forcing a recentre. Speed grows with how far the tile lies
    /// outside the band.
    /// </summary>
    public void MoveView(double dt, int focus_x, int focus_y, ref double view_x, ref double view_y, ref bool focus_view)
    {
        double prev_view_x = view_x, prev_view_y = view_y;
        int scr_x, scr_y, scr_w, scr_h;
        GetGameViewport(out scr_x, out scr_y, out scr_w, out scr_h);
        // The centre of the focus tile in viewport pixels, counting the border. For example,
        // focus_x 10 and view_x 0 give 11×128 + 64 = 1472.
        int pos_x = (focus_x+1)*128 - (int)(view_x) + 64;
        int pos_y = (focus_y+1)*128 - (int)(view_y) + 64;
        int x_overflow = 0, y_overflow = 0;
        int margin = scr_h / 3;
        {
            if (focus_view)
            {
                // With a height of 1080 the area is 540, so the vertical band shrinks to a single
                // line and any position other than 540 overflows.
                int area = scr_h/2;
                if (pos_x < area) x_overflow = pos_x - area;
                if (pos_x > scr_w - area) x_overflow = pos_x - (scr_w - area);
                if (pos_y < area) y_overflow = pos_y - area;
                if (pos_y > scr_h - area) y_overflow = pos_y - (scr_h - area);
            }
            else
            {
                if (pos_x < margin) x_overflow = pos_x - margin;
                if (pos_x > scr_w - margin) x_overflow = pos_x - (scr_w - margin);
                if (pos_y < margin) y_overflow = pos_y - margin;
                if (pos_y > scr_h - margin) y_overflow = pos_y - (scr_h - margin);
            }
        }

        double speed_per_pixel = 20.0;
        int max_speed          = 1200;
        const int hard_speed_per_pixel         = 10;
        int max_hard_speed    = 1500;
        const int dead_zone  = 10;
        const int hard_acceleration_threshold  = 200;

        // A 10-pixel dead zone stops jitter. Past it, speed is 20 pixels per second per pixel of
        // overflow, capped at 1200. Overflow above 200 adds 10 per pixel, capped at 1500. For
        // example, an overflow of 297 minus 10 gives 287, so 1200 plus (87×10) = 2070 pixels per
        // second.
        if (Math.Abs(x_overflow) > dead_zone)
        {
            x_overflow -= dead_zone * Math.Sign(x_overflow); 
            int dx_sp = Math.Sign(x_overflow) * Math.Min(max_speed, (int)(Math.Abs(x_overflow)*speed_per_pixel));
            if (Math.Abs(x_overflow) > hard_acceleration_threshold)
            {
                x_overflow -= hard_acceleration_threshold;
                dx_sp += Math.Sign(x_overflow) * Math.Min(max_hard_speed, Math.Abs(x_overflow) * hard_speed_per_pixel);
            }
            view_x += dt*dx_sp;
        }

        if (Math.Abs(y_overflow) > dead_zone)
        {
            y_overflow -= dead_zone * Math.Sign(y_overflow); 
            int dy_sp = Math.Sign(y_overflow) * Math.Min(max_speed, (int)(Math.Abs(y_overflow)*speed_per_pixel));
            if (Math.Abs(y_overflow) > hard_acceleration_threshold)
            {
                y_overflow -= hard_acceleration_threshold;
                dy_sp += Math.Sign(y_overflow) * Math.Min(max_hard_speed, Math.Abs(y_overflow) * hard_speed_per_pixel);
            }

            view_y += dt*dy_sp;
        }


        // Max is applied before Min, so on a level smaller than the viewport the view ends
        // negative.
        view_x = Math.Max(0, view_x);
        view_y = Math.Max(0, view_y);
        view_x = Math.Min(LevelW-scr_w, view_x);
        view_y = Math.Min(LevelH-scr_h, view_y);

        // Focus mode ends once a frame moves the view by less than one pixel on both axes.
        if (Math.Abs(prev_view_x - view_x) < 1.0 && Math.Abs(prev_view_y - view_y) < 1.0)
        {
            focus_view = false;
        }
    }

    /// <summary>
    /// A dialog message with a single button, normal size and no icon by default. DrawMessage
    /// renders it.
    /// </summary>
    public class Message
    {
        public Message(string m)
        {
            big = false;
            button_count = 1;
            msg = m;
            icon = "";
        }
        public bool big;
        public int button_count;
        public string msg;
        public string icon;
    }

    /// <summary>
    /// Throttle timestamps for the two snapshot senders. Enter resets them to 0, so the first
    /// Update sends at once.
    /// </summary>
    public double remote_player_info_last_check_time = 0.0f;
    public double remote_gamescreen_info_last_check_time = 0.0f;
    /// <summary>
    /// At most every half second, builds a snapshot for each living player. An unchanged snapshot
    /// keeps the old object, while a new or changed one counts as a change. Any change sends the
    /// whole new dictionary to every human player's server screen.
    /// </summary>
    private void SendRemotePlayerInfo(double t)
    {
        if (t - remote_player_info_last_check_time > 0.5)
        {
            remote_player_info_last_check_time = t;

            int change_count = 0;
            Dictionary<uint, RemotePlayerInfo> new_info = new Dictionary<uint, RemotePlayerInfo>();
            foreach (Player p in new AlivePlayers(game.match))
            {
                RemotePlayerInfo rpi = new RemotePlayerInfo(p);

                // Each matched entry is removed from the old dictionary as it is found. After the
                // loop, the old dictionary holds only players who are no longer alive. If any are
                // left, the check below counts that as a change, so a departure alone still triggers
                // PlayersChanged.
                if (remote_player_info.ContainsKey(p.Id))
                {
                    RemotePlayerInfo rpi_old = remote_player_info[p.Id];
                    remote_player_info.Remove(p.Id);
                    if (!rpi.IsEqual(rpi_old))
                    {
                        ++change_count;
                        new_info[p.Id] = rpi;
                    }
                    else
                    {
                        new_info[p.Id] = rpi_old;
                    }
                }
                else
                {
                    ++change_count;
                    new_info[p.Id] = rpi;
                }
            }

            if (remote_player_info.Count() > 0)
            {
                ++change_count;
            }

            remote_player_info = new_info;

            if (change_count > 0)
            {
                foreach (HumanPlayer hp in new ValidHumanPlayers(game.match))
                {
                    if (hp.sscr != null)
                    {
                        hp.sscr.PlayersChanged(remote_player_info);
                    }
                }
            }
        }
    }

    /// <summary>
    /// At most every quarter second, compares each human player's screen snapshot with the last one
    /// sent, and stores and sends it only when it differs. Players without a server screen are
    /// skipped.
    /// </summary>
    private void SendRemoteGameScreenInfo(double t)
    {
        if (t - remote_gamescreen_info_last_check_time > 0.25)
        {
            remote_gamescreen_info_last_check_time = t;
            
            foreach (HumanPlayer hp in new ValidHumanPlayers(game.match))
            {
                if (hp.sscr == null) continue;

                RemoteGameScreenInfo rgsi = new RemoteGameScreenInfo(hp);
                bool changed = false;
                if (gamescreen_info.ContainsKey(hp.Id))
                {
                    if (gamescreen_info[hp.Id].IsEqual(rgsi) == false)
                        changed = true;
                }
                else
                {
                    changed = true;
                }
                
                if (changed)
                {
                    gamescreen_info[hp.Id] = rgsi;
                    hp.sscr.GameScreenChanged(rgsi);
                }
            }
        }
    }

    /// <summary>
    /// Like the next two senders, this runs every Update with no throttle or change test.
    /// </summary>
    private void SendCurrentPlayer()
    {
        foreach (HumanPlayer hp in new ValidHumanPlayers(game.match))
        {
            if (hp.sscr != null)
            {
                hp.sscr.SetCurrentPlayer();
            }
        }
    }

    private void SendRemotePlayerInPort()
    {
        foreach (HumanPlayer hp in new ValidHumanPlayers(game.match))
        {
            if (hp.sscr != null)
            {
                hp.sscr.PlayerInPort();
            }
        }
    }

    private void SendRemotePlayerInFight()
    {
        foreach (HumanPlayer hp in new ValidHumanPlayers(game.match))
        {
            if (hp.sscr != null)
            {
                hp.sscr.PlayerInFight();
            }
        }
    }

    /// <summary>
    /// Per-frame driver. In a network game it first handles a lost session or missing local gamer
    /// and updates the client screen. The host then also runs the match and sends states; a client
    /// only feeds its gamepad. In a local game it sends snapshots, runs the match and moves the
    /// camera. Both paths choose music and toggle the menu on key release. The menu is updated
    /// last.
    /// </summary>
    public override void Update(Microsoft.Xna.Framework.GameTime gameTime)
    {
        double gt;

        if (IsNetworkGame)
        {
            // After the session ends it is disposed once, and the client screen is told every
            // frame from then on.
            if (NetworkSessionEnded == true)
            {
                if (game.ns != null)
                {
                    game.ns.Dispose();
                    game.ns = null;
                }
                LocalPlayerClientScreen.SignalNoNetworkSession();
            }
            gt = game.RealTime;
            if (game.ns!=null)
            {
                game.ns.Update();
                // An early return here skips the dt computation, so last_gt keeps its old value
                // and the next frame's dt spans the gap.
                if (game.ns.LocalGamers.Count == 0)
                {
                    LocalPlayerClientScreen.SignalNoLocalGamer();
                    return;
                }
            }
            LocalPlayerClientScreen.Update();
            // A disposed session ends the frame after the client screen has updated.
            if (game.ns==null) return;
        }
        else
        {
            gt = gameTime.TotalRealTime.TotalSeconds;
        }

        double dt;
        if (last_gt > 0)
        {
            // The first frame, with last_gt 0, uses a dt of 0 to avoid one huge step.
            dt = gt-last_gt;
        }
        else
        {
            dt = 0;
        }
        last_gt = gt;

        if (IsNetworkGame)
        {
            if (game.match != null)
            {
                SendRemotePlayerInfo(gt);
                SendRemoteGameScreenInfo(gt);
                SendCurrentPlayer();
                SendRemotePlayerInPort();
                SendRemotePlayerInFight();
            }

            ClientScreen client = LocalPlayerClientScreen;
            LocalNetworkGamer lng = game.ns.LocalGamers[0];
            client.ReceiveData(lng);

            // No match means this device is a client. Polling the recorder fires its change
            // callback, which sends input to the host.
            if (game.match == null)
            {
                ClientGamepad.Update();
            }

            if (game.match != null)
            {
                Match ma = game.match;
            
                ma.Update(dt);
                ma.Map.TileAnimationsFrame(ma.t);

                // In port and out of combat the music is Exploration. In an attack it becomes
                // Battle only when a human fights, otherwise the current track carries on.
                if (ma.state == Match.State.PlayerInPort)
                {
                    SetActiveMusic("Exploration");
                }
                else if (ma.state == Match.State.PlayerAttack)
                {
                    if (ma.combat != null && (Match.IsHumanPlayer(ma.combat.attacker) || Match.IsHumanPlayer(ma.combat.victim)))
                    {
                        SetActiveMusic("Battle");
                    }
                }
                else
                {
                    SetActiveMusic("Exploration");
                }

                // The host sends each gamer the server screen of the player in its Tag. A gamer
                // whose Tag is not a HumanPlayer throws.
                foreach (var gg in game.ns.AllGamers)
                {
                    HumanPlayer hp = gg.Tag as HumanPlayer;
                    if (hp == null)
                    {
                        throw new System.InvalidProgramException("network gamer is not HumanPlayer");
                    }

                    hp.sscr.SendTo(lng, gg);
                }
            }

            client.MoveView(dt, this);

            bool game_menu_key_released = game.gamepads.GameMenuKeyReleased();
            if (game_menu_key_released)
            {
                game.GameMenuActive = !game.GameMenuActive;
                if (game.GameMenuActive)
                {
                    game_menu.Enter(gameTime);
                }
                else
                {
                    game_menu.Leave(gameTime);
                }
            }
        }
        else
        {
            // single player
            SendRemotePlayerInfo(gt);
            SendRemoteGameScreenInfo(gt);

            SendCurrentPlayer();
            SendRemotePlayerInPort();
            SendRemotePlayerInFight();

            Match ma = game.match;
        
            ma.Update(dt);
            ma.Map.TileAnimationsFrame(ma.t);

            // The camera follows the local player's cursor using the match's own dt. Computer
            // players never drive it.
            HumanPlayer lp = GetLocalPlayer();

            if (lp != null && !(lp is ComputerPlayer))
            {
                MoveView(ma.dt, lp.CursorX, lp.CursorY, ref lp.ViewX, ref lp.ViewY, ref lp.ViewFocus);
            }

            if (ma.state == Match.State.PlayerInPort)
            {
                SetActiveMusic("Exploration");
            }
            else if (ma.state == Match.State.PlayerAttack)
            {
                if (ma.combat != null && (Match.IsHumanPlayer(ma.combat.attacker) || Match.IsHumanPlayer(ma.combat.victim)))
                {
                    SetActiveMusic("Battle");
                }
            }
            else
            {
                SetActiveMusic("Exploration");
            }

            // Each release of the menu key flips the menu, calling Enter or Leave to match the new
            // state.
            bool game_menu_key_released = game.gamepads.GameMenuKeyReleased();
            if (game_menu_key_released)
            {
                game.GameMenuActive = !game.GameMenuActive;
                if (game.GameMenuActive)
                {
                    game_menu.Enter(gameTime);
                }
                else
                {
                    game_menu.Leave(gameTime);
                }
            }
        }

        if (game.GameMenuActive)
        {
            game_menu.Update(gameTime);
        }
    }

    /// <summary>
    /// Port dialog for the current human player, with three tabs. Trade lists each good with price
    /// paid, buy value and state. Upgrade lists attack, cargo, speed and an optional artefact with
    /// prices. Quests lists the port's offers. Pointer icons flag tabs that have an artefact or
    /// quests.
    /// </summary>
    public void DrawPlayerInPort()
    {
        float dialog_opacity = game.GetDialogOpacity(game.match.ShowInPortStartTime);
        byte alpha = (byte)(dialog_opacity*255);
        Color font_color          = game.GetFontColor(alpha, TextColor.Normal);
        Color font_color_inactive = game.GetFontColor(alpha, TextColor.Grey);
        int text_scale = 2;

        SpriteBatch sb = game.spriteBatch;
        GraphicsDevice gd = game.GraphicsDevice;

        HumanPlayer p = game.match.GetCurrentHumanPlayer();

        FadeExistingGraphics(dialog_opacity);

        game.SpriteBegin();

        Screen scr = null;
        if (p.PortMenuTab == 0)
        {
            scr = game.GetScreen("GameInPortTrade");
            game.DrawScreen(game.GetVirtualScreenRectangle(), scr, dialog_opacity);
            game.DrawTextToRegion(scr, game.texts["Trade"],   "TradeLabel",   game.game_font, text_scale, text_scale, font_color,          AlignFlags.HCenter|AlignFlags.VCenter, 1.2f);
            game.DrawTextToRegion(scr, game.texts["Upgrade"], "UpgradeLabel", game.game_font, text_scale, text_scale, font_color_inactive, AlignFlags.HCenter|AlignFlags.VCenter, 1.2f);
            game.DrawTextToRegion(scr, game.texts["Quests"],  "QuestsLabel",  game.game_font, text_scale, text_scale, font_color_inactive, AlignFlags.HCenter|AlignFlags.VCenter, 1.2f);
            game.DrawTextToRegion(scr, game.texts["TradeBuy"],       "TradeBuyLabel",       game.game_font, text_scale, text_scale, font_color);
            game.DrawTextToRegion(scr, game.texts["TradeOnShip"],    "TradeOnShipLabel",    game.game_font, text_scale, text_scale, font_color);
            game.DrawTextToRegion(scr, game.texts["TradePaidPrice"], "TradePaidPriceLabel", game.game_font, text_scale, text_scale, font_color);

            // A missing text or menu key ends the table silently at that row, leaving the rows
            // before it drawn.
            try
            {
                for (int i = 0 ; i < (int)MatchGood.Count ; i++)
                {
                    Color row_color;
                    Color unable_color;
                    if (i == p.PortMenuRow)
                    {
                        row_color    = game.GetFontColor(TextColor.TradeActive);
                        unable_color = game.GetFontColor(TextColor.TradeUnable);
                    }
                    else
                    {
                        row_color    = font_color;
                        unable_color = game.GetFontColor(TextColor.TradeUnable);
                    }
                    // Both colours take the dialog alpha so the row fades with the screen.
                    row_color.A = unable_color.A = alpha;

                    PortTradeMenuRow row = p.PortTradeMenu[i];
                    game.DrawTextToRegion(scr, game.GetText(string.Format("Good{0}", i)), string.Format("TradeSellGood{0}", i), game.game_font, text_scale, text_scale, row_color);
                    game.DrawTextToRegion(scr, string.Format("{0}", row.paid_price), string.Format("TradePaidPriceGood{0}", i), game.game_font, text_scale, text_scale, row_color);
                    game.DrawTextToRegion(scr, string.Format("{0}", row.buy), string.Format("TradeBuyGood{0}", i), game.game_font, text_scale, text_scale, row.can_buy ? row_color : unable_color);
                    game.DrawTextToRegion(scr, string.Format("{0}", row.state), string.Format("TradeStateGood{0}", i), game.game_font, text_scale, text_scale, row_color);
                }
            }
            catch (KeyNotFoundException)
            {
            }
        }
        else if (p.PortMenuTab == 1)
        {
            Port port = p.CurrentPort;
            scr = game.GetScreen("GameInPortUpgrade");
            game.DrawScreen(game.GetVirtualScreenRectangle(), scr, dialog_opacity);
            game.DrawTextToRegion(scr, game.texts["Trade"],   "TradeLabel",   game.game_font, text_scale, text_scale, font_color_inactive, AlignFlags.HCenter|AlignFlags.VCenter, 1.2f);
            game.DrawTextToRegion(scr, game.texts["Upgrade"], "UpgradeLabel", game.game_font, text_scale, text_scale, font_color,          AlignFlags.HCenter|AlignFlags.VCenter, 1.2f);
            game.DrawTextToRegion(scr, game.texts["Quests"],  "QuestsLabel",  game.game_font, text_scale, text_scale, font_color_inactive, AlignFlags.HCenter|AlignFlags.VCenter, 1.2f);

            // attack upgrade
            Attack attack = p.GetAttackByType(port.UpgradeAttack);
            Color c = p.UpgradeMenuIndex == 0 ? font_color : font_color_inactive;
            c.A = alpha;
            game.DrawIconToRegion(scr, string.Format("upgrade_icon_{0}", Attack.GetInternalName(port.UpgradeAttack)), "UpgradeIcon0", c, AlignFlags.HCenter|AlignFlags.VCenter);
            // A negative price hides the arrow and price. A price above the player's money turns
            // the entry the unable colour. Upgrade codes 3, 4 and 5 are cargo, speed and artefact
            // here.
            int price = p.UpgradePrice((byte)port.UpgradeAttack);
            if (price >= 0 && price > p.Money)
            {
                c = game.GetFontColor(alpha, TextColor.TradeUnable);
            }
            if (price >= 0)
            {
                game.DrawIconToRegion(scr, "upgrade_icon_arrow", "Arrow0", c, AlignFlags.HCenter|AlignFlags.VCenter);
                game.DrawTextToRegion(scr, string.Format("{0}", price), "Price0", game.game_font, text_scale, text_scale, c);
            }
            game.DrawTextToRegion(scr, attack.level.ToString(), "Level0", game.menu_font, 1, 1, c, AlignFlags.HCenter|AlignFlags.VCenter, 0.8f);

            // cargo upgrade
            c = p.UpgradeMenuIndex == 1 ? font_color : font_color_inactive;
            c.A = alpha;
            game.DrawIconToRegion(scr, "upgrade_icon_cargo", "UpgradeIcon1", c, AlignFlags.HCenter|AlignFlags.VCenter);
            price = p.UpgradePrice(3);
            if (price >= 0 && price > p.Money)
            {
                c = game.GetFontColor(alpha, TextColor.TradeUnable);
            }
            if (price >= 0)
            {
                game.DrawIconToRegion(scr, "upgrade_icon_arrow", "Arrow1", c, AlignFlags.HCenter|AlignFlags.VCenter);
                game.DrawTextToRegion(scr, string.Format("{0}", price), "Price1", game.game_font, text_scale, text_scale, c);
            }
            game.DrawTextToRegion(scr, p.Cargo.ToString(), "Level1", game.menu_font, text_scale, text_scale, c, AlignFlags.HCenter|AlignFlags.VCenter, 0.8f);

            // speed upgrade
            c = p.UpgradeMenuIndex == 2 ? font_color : font_color_inactive;
            c.A = alpha;
            game.DrawIconToRegion(scr, "upgrade_icon_speed", "UpgradeIcon2", c, AlignFlags.HCenter|AlignFlags.VCenter);
            price = p.UpgradePrice(4);
            if (price >= 0 && price > p.Money)
            {
                c = game.GetFontColor(alpha, TextColor.TradeUnable);
            }
            if (price >= 0)
            {
                game.DrawIconToRegion(scr, "upgrade_icon_arrow", "Arrow2", c, AlignFlags.HCenter|AlignFlags.VCenter);
                game.DrawTextToRegion(scr, string.Format("{0}", price), "Price2", game.game_font, text_scale, text_scale, c);
            }
            game.DrawTextToRegion(scr, p.Speed.ToString(), "Level2", game.menu_font, text_scale, text_scale, c, AlignFlags.HCenter|AlignFlags.VCenter, 0.8f);

            // artefact
            price = p.UpgradePrice(5);
            // int.MaxValue means no artefact is offered, and the row is hidden. If the cursor was
            // on that row it moves back to speed, which is a state change made while drawing.
            if (price != int.MaxValue)
            {
                c = p.UpgradeMenuIndex == 3 ? font_color : font_color_inactive;
                c.A = alpha;
                string artefact_icon = string.Format("artefact_{0}", port.ArtefactInPort);
                // A price of 0 marks the artefact as owned: the icon is drawn at half alpha with
                // no arrow, and the level reads 1.
                game.DrawIconToRegion(scr, artefact_icon, "UpgradeIcon3", price == 0 ? new Color(c.R, c.G, c.B, 128) : c, AlignFlags.HCenter|AlignFlags.VCenter);
                if (price >= 0 && price > p.Money)
                {
                    c = game.GetFontColor(alpha, TextColor.TradeUnable);
                }
                if (price > 0)
                {
                    game.DrawIconToRegion(scr, "upgrade_icon_arrow", "Arrow3", c, AlignFlags.HCenter|AlignFlags.VCenter);
                    game.DrawTextToRegion(scr, string.Format("{0}", price), "Price3", game.game_font, text_scale, text_scale, c);
                }
                int owned = (price == 0) ? 1 : 0;
                game.DrawTextToRegion(scr, owned.ToString(), "Level3", game.menu_font, text_scale, text_scale, c, AlignFlags.HCenter|AlignFlags.VCenter, 0.8f);
            }
            else if (p.UpgradeMenuIndex == 3)
            {
                p.UpgradeMenuIndex = 2;
            }
        }
        else if (p.PortMenuTab == 2)
        {
            scr = game.GetScreen("GameInPortQuests");
            game.DrawScreen(game.GetVirtualScreenRectangle(), scr, dialog_opacity);
            game.DrawTextToRegion(scr, game.texts["Trade"],   "TradeLabel",   game.game_font, text_scale, text_scale, font_color_inactive, AlignFlags.HCenter|AlignFlags.VCenter, 1.2f);
            game.DrawTextToRegion(scr, game.texts["Upgrade"], "UpgradeLabel", game.game_font, text_scale, text_scale, font_color_inactive, AlignFlags.HCenter|AlignFlags.VCenter, 1.2f);
            game.DrawTextToRegion(scr, game.texts["Quests"],  "QuestsLabel",  game.game_font, text_scale, text_scale, font_color,          AlignFlags.HCenter|AlignFlags.VCenter, 1.2f);
            game.DrawTextToRegion(scr, game.texts["QuestType"],       "QuestLabelType",       game.game_font, text_scale, text_scale, font_color, AlignFlags.HCenter|AlignFlags.VCenter, 0.8f);
            game.DrawTextToRegion(scr, game.texts["QuestDifficulty"], "QuestLabelDifficulty", game.game_font, text_scale, text_scale, font_color, AlignFlags.HCenter|AlignFlags.VCenter, 0.8f);
            game.DrawTextToRegion(scr, game.texts["QuestExpire"],     "QuestLabelExpire",     game.game_font, text_scale, text_scale, font_color, AlignFlags.HCenter|AlignFlags.VCenter, 0.8f);

            for (int i = 0 ; i < p.CurrentPort.Quests.Count ; i++)
            {
                Color c = p.QuestMenuIndex == i ? font_color : font_color_inactive;
                c.A = alpha;
                Quest quest = p.CurrentPort.Quests[i];
                // Quests this player has already accepted use the accepted colours, highlighted or
                // grey.
                if (quest.Accepted.Count(pq => pq.PlayerId == p.Id) > 0)
                {
                    c = p.QuestMenuIndex == i ? game.GetFontColor(TextColor.AcceptedQuest) : game.GetFontColor(TextColor.AcceptedQuestGrey);
                }

                string destination = quest.GetDestination();
                game.DrawTextToRegion(scr, destination, "Type" + i, game.game_font, text_scale, text_scale, c, AlignFlags.HCenter|AlignFlags.VCenter, 0.8f);
                game.DrawIconToRegion(scr, "level_" + (quest.Level - 1), "Diff" + i, c, AlignFlags.HCenter|AlignFlags.VCenter);

                // Turns left is ExpireTurn minus the current turn; for example, 12 minus 10 gives
                // 2. A negative value shows the expired text, and 0 still uses the turns-left
                // format.
                int turns_left = quest.ExpireTurn - game.match.Turn;
                string expire;
                if (turns_left < 0)
                {
                    expire = game.texts["QuestExpired"];
                }
                else
                {
                    expire = string.Format(game.texts["QuestTurnsLeft"], turns_left);
                }
                game.DrawTextToRegion(scr, expire, "Expire" + i, game.game_font, text_scale, text_scale, c, AlignFlags.HCenter|AlignFlags.VCenter, 0.8f);

                int selected = p.QuestMenuIndex;
                // The description shows only when the index points at an existing quest, with its
                // reward appended.
                if (selected >= 0 && selected < p.CurrentPort.Quests.Count)
                {
                    Quest selected_quest = p.CurrentPort.Quests[selected];
                    string description = selected_quest.GetDescription() + " ($" + selected_quest.ComputeQuestReward() + ")";
                    game.DrawTextToRegion(scr, description, "QuestDescription", game.game_font, text_scale, text_scale, font_color, AlignFlags.HCenter|AlignFlags.Bottom|AlignFlags.WrapText, 0.8f);
                }
            }
        }

        if (scr != null)
        {
            if (p.CurrentPort.ArtefactInPort >= 0)
            {
                BaseRegion region = scr.GetRegion("UpgradeLabel");
                if (region != null)
                {
                    FRectangle r = region.GetRectangle(new Vector2(0,0), game.GetVirtualScreenSize(), scr);
                    // The pointer sits 52 by 52 at the label's lower-right. For example, a label
                    // at (100,50,200,60) puts it at (262,70).
                    r.X += r.Width - 38;
                    r.Y += r.Height - 40;
                    r.Width  = 52;
                    r.Height = 52;
                    game.DrawIconToRectangle("pointer", r, Color.White, AlignFlags.HCenter|AlignFlags.VCenter|AlignFlags.FillKeepRatio, SpriteEffect.Normal, 0);
                }
            }
            if (p.CurrentPort.Quests.Count > 0)
            {
                BaseRegion region = scr.GetRegion("QuestsLabel");
                if (region != null)
                {
                    FRectangle r = region.GetRectangle(new Vector2(0,0), game.GetVirtualScreenSize(), scr);
                    r.X += r.Width - 38;
                    r.Y += r.Height - 40;
                    r.Width  = 52;
                    r.Height = 52;
                    game.DrawIconToRectangle("pointer", r, Color.White, AlignFlags.HCenter|AlignFlags.VCenter|AlignFlags.FillKeepRatio, SpriteEffect.Normal, 0);
                }
            }
        }

        game.SpriteEnd();
    }

    /// <summary>
    /// Lists network gamers and per-player command and packet stats at the top-left. Each line is
    /// drawn twice, a black copy one pixel down-right and then the colour, and the position is
    /// shared through the closure.
    /// </summary>
    private void DrawNetDebugInfo()
    {
        Vector2 pos = new Vector2(16, 16);
        Color col = Color.Magenta;
        float dy = game.debug_font.DisplayLineSpacing;

        DrawStr draw_str = delegate(string s)
        {
            game.DebugString(game.debug_font, s, new Vector2(pos.X+1, pos.Y+1), Color.Black);
            game.DebugString(game.debug_font, s, pos, col);
            pos.Y += dy;
        };

        game.SpriteBegin();
        if (game.ns != null && !game.ns.IsDisposed)
        {
            draw_str("Network gamers");
            draw_str("");
            foreach (NetworkGamer gamer in game.ns.AllGamers)
            {
                Player gamer_player = gamer.Tag as Player;
                draw_str(string.Format("Gamertag:{0} Id:{1} Host:{2} Local:{3} PlayerId:{4}", gamer.Gamertag, gamer.Id, gamer.IsHost, gamer.IsLocal, gamer_player.Id));
            }
            draw_str("");
            draw_str("Players");
            draw_str("");
            foreach (Player pl in new ValidPlayers(game.match.Players))
            {
                draw_str(string.Format("Id:{0} {1} LocalCmds:{2} ServerCmds:{3} PktMax:{4} PktAvg:{5}", pl.Id, pl.ToString(), pl.stat_local_cmds, pl.stat_server_cmds, pl.stat_packet_max, pl.stat_packet_avg));
            }
        }
        else
        {
            draw_str("NetworkSession is not valid");
        }
        game.SpriteEnd();
    }

    /// <summary>
    /// Match state readout at the top-right, followed by name tags placed at island and port
    /// positions in the world. The closure moves pos, so setting pos before a call places that
    /// line.
    /// </summary>
    private void DrawDebugInfo(HumanPlayer hp)
    {
        GraphicsDevice gd = game.GraphicsDevice;
        SpriteBatch sb = game.spriteBatch;
        AtgFont font = game.menu_font;
        Match ma = game.match;

        Microsoft.Xna.Framework.Graphics.Viewport vp = game.GraphicsDevice.Viewport;
        Vector2 pos = new Vector2(vp.Width - 300, 16);
        Color col = Color.Magenta;
        float dy = game.debug_font.DisplayLineSpacing;

        DrawStr draw_str = delegate(string s)
        {
            game.DebugString(game.debug_font, s, new Vector2(pos.X+1, pos.Y+1), Color.Black);
            game.DebugString(game.debug_font, s, pos, col);
            pos.Y += dy;
        };

        game.SpriteBegin();
        draw_str(string.Format("Match.t:{0}", ma.t));
        draw_str(string.Format("Match.state:{0}", ma.state));
        draw_str(string.Format("Turn:{0}", ma.Turn));
        draw_str(string.Format("PlayersInTurn:{0}", ma.PlayersInTurn.Count));
        if (ma.PlayersInTurn.Count > 0)
        {
            draw_str(string.Format("CurrentPlayer:{0}", ma.PlayersInTurn[0].Id));
        }
        if (ma.combat != null)
        {
            draw_str(string.Format("CombatState:{0}", ma.combat.state));
        }

        draw_str("Players in turn:");
        foreach (Player pl in ma.PlayersInTurn)
        {
            draw_str(string.Format("{4} {0} {1} Alive={2} Died={3}", pl.Name, pl.ToString(), pl.Alive, pl.Died, pl.Id));
        }

        draw_str("All valid players:");
        foreach (Player pl in new ValidPlayers(ma.Players))
        {
            draw_str(string.Format("{4} {0} {1} Alive={2} Died={3}", pl.Name, pl.ToString(), pl.Alive, pl.Died, pl.Id));
        }

        int view_x = (int)hp.ViewX;
        int view_y = (int)hp.ViewY;
        foreach (Island island in ma.Map.Islands)
        {
            pos = new Vector2(island.X*128 - view_x + 64, island.Y*128 - view_y + 64);
            col = Color.DarkRed;
            draw_str(string.Format("Name:{0}", island.Name));

            foreach (Port port in ma.Map.Ports)
            {
                pos = new Vector2((1+port.X)*128 - view_x, (1+port.Y)*128 - view_y);
                col = Color.DarkViolet;
                draw_str(string.Format("Name:{0}", port.Name));
            }
        }
        game.SpriteEnd();
    }

    /// <summary>
    /// Draws one card through the vanish shader. It restarts the batch so the mask parameters apply
    /// only to this card, and restarts it again afterwards so the caller's batch stays open. The
    /// caller must already have a batch open.
    /// </summary>
    private void DrawVanishingCard(FRectangle dest_rect, Color col, Color number_color, string button_text, Attack attack, bool flip)
    {
        SpriteBatch sb = game.spriteBatch;

        game.SpriteEnd();
        game.SpriteBegin();

        Icon card_icon   = game.GetIcon(attack.card.Icon);
        Icon vanish_icon = game.GetIcon("card_vanish_0");
        FRectangle card_rect   = card_icon.ComputeFRectangle(card_icon.TextureHandle.Width, card_icon.TextureHandle.Height);
        FRectangle vanish_rect = vanish_icon.ComputeFRectangle(vanish_icon.TextureHandle.Width, vanish_icon.TextureHandle.Height);

        // The shader receives the atlas rects of the card art and the vanish pattern.
        game.eff_sprites.Parameters["CardMask"].SetValue(new Vector4(card_rect.X, card_rect.Y, card_rect.Width, card_rect.Height));
        game.eff_sprites.Parameters["VanishMask"].SetValue(new Vector4(vanish_rect.X, vanish_rect.Y, vanish_rect.Width, vanish_rect.Height));

        AlignFlags card_align = AlignFlags.FillKeepRatio;
        if (flip) card_align |= AlignFlags.HMirror;
        game.DrawIconToRectangle(card_icon, dest_rect, col, card_align, SpriteEffect.VanishCard, 0);

        game.SpriteEnd();
        game.SpriteBegin();
    }

    /// <summary>
    /// Draws a card's art, an optional button glyph and its level number. The glyph sits inside a
    /// 5% inset, right-aligned, or left-aligned when flipped. For example, a 200 by 300 card gives
    /// (10,15,180,270). The number is centred at half width and 15% down. Special-character
    /// animation is off for the number, and off for the glyph when both fighters are human, and is
    /// restored afterwards.
    /// </summary>
    private void DrawCard(FRectangle dest_rect, Color col, Color number_color, string button_text, Attack attack, bool flip, Player player)
    {
        SpriteBatch sb = game.spriteBatch;

        AlignFlags card_align = AlignFlags.FillKeepRatio;
        if (flip) card_align |= AlignFlags.HMirror;
        game.DrawIconToRectangle(attack.card.Icon, dest_rect, col, card_align, SpriteEffect.Normal, 0);

        string level_text = string.Format("{0}", attack.level);

        bool special_chars = game.SpecialCharsAnimationEnabled;
        if (Match.IsHumanPlayer(game.match.combat.attacker) && Match.IsHumanPlayer(game.match.combat.victim))
        {
            game.SpecialCharsAnimationEnabled = false;
        }
        if (button_text != null)
        {
            FRectangle button_rect = new FRectangle(
                dest_rect.X + dest_rect.Width*0.05f,
                dest_rect.Y + dest_rect.Height*0.05f,
                dest_rect.Width - dest_rect.Width*2*0.05f,
                dest_rect.Height - dest_rect.Height*2*0.05f);
            AlignFlags text_align = AlignFlags.VCenter | (flip ? AlignFlags.Left : AlignFlags.Right);
            game.DrawTextToRectangle(button_text, button_rect, game.game_font, 0, 0, new Color(255, 255, 255, col.A), text_align, 1);
        }
        game.SpecialCharsAnimationEnabled = special_chars;

        FRectangle number_rect = new FRectangle(dest_rect.X + dest_rect.Width/2, dest_rect.Y + dest_rect.Height*0.15f, 0, 0);
        special_chars = game.SpecialCharsAnimationEnabled;
        game.SpecialCharsAnimationEnabled = false;
        game.DrawTextToRectangle(level_text, number_rect, game.menu_font, 0, 0, number_color, AlignFlags.HCenter|AlignFlags.VCenter, 0.4f);
        game.SpecialCharsAnimationEnabled = special_chars;
    }

    /// <summary>
    /// Info dialog for the current player, with three tabs. Tab 0 lists the player's accepted
    /// quests, tab 1 compares up to four human players, and tab 2 shows the win condition. The
    /// current player must be a HumanPlayer.
    /// </summary>
    private void DrawPlayerInfoScreen()
    {
        int text_scale = 2;
        float dialog_opacity = game.GetDialogOpacity(game.match.ShowInfoStartTime);
        Color font_color          = game.GetFontColor((byte)(255*dialog_opacity), TextColor.Normal);
        Color font_color_inactive = game.GetFontColor((byte)(255*dialog_opacity), TextColor.Grey);

        FadeExistingGraphics(dialog_opacity);

        SpriteBatch sb = game.spriteBatch;
        GraphicsDevice gd = game.GraphicsDevice;

        HumanPlayer p = game.match.GetCurrentPlayer() as HumanPlayer;

        if (p.ShowInfoTab == 0)
        {
            Screen scr = game.GetScreen("QuestInfo");
            if (scr != null)
            {
                // Clamps the selection to the last quest. An empty list sets it to -1, so nothing
                // is selected.
                p.QuestsIndex = Math.Min(p.Quests.Count - 1, p.QuestsIndex);

                game.SpriteBegin();
                // The null is cast to pick the DrawScreen overload that takes an enable-region
                // callback.
                game.DrawScreen(game.GetVirtualScreenRectangle(), scr, (AtGame.EnableRegion)null, dialog_opacity);
                game.DrawTextToRegion(scr, game.texts["PlayerInfoQuests"], "QuestsLabel", game.game_font, text_scale, text_scale, font_color,          AlignFlags.HCenter|AlignFlags.VCenter, 1.2f);
                game.DrawTextToRegion(scr, game.texts["PlayerInfoInfo"],   "InfoLabel",   game.game_font, text_scale, text_scale, font_color_inactive, AlignFlags.HCenter|AlignFlags.VCenter, 1.2f);
                game.DrawTextToRegion(scr, game.texts["PlayerInfoGoal"],   "GoalLabel",   game.game_font, text_scale, text_scale, font_color_inactive, AlignFlags.HCenter|AlignFlags.VCenter, 1.2f);
                game.DrawTextToRegion(scr, game.texts["QuestType"],       "QuestLabelType",       game.game_font, text_scale, text_scale, font_color, AlignFlags.HCenter|AlignFlags.VCenter, 0.8f);
                game.DrawTextToRegion(scr, game.texts["QuestDifficulty"], "QuestLabelDifficulty", game.game_font, text_scale, text_scale, font_color, AlignFlags.HCenter|AlignFlags.VCenter, 0.8f);
                game.DrawTextToRegion(scr, game.texts["QuestEnd"],        "QuestLabelExpire",     game.game_font, text_scale, text_scale, font_color, AlignFlags.HCenter|AlignFlags.VCenter, 0.8f);

                for (int i = 0 ; i < p.Quests.Count ; i++)
                {
                    Color c = p.QuestsIndex == i ? font_color : font_color_inactive;
                    Quest quest = p.Quests[i];
                    Quest.PlayerQuest player_quest = quest.Accepted.Find(q => q.PlayerId == p.Id);
                    if (player_quest != null)
                    {
                        string destination = quest.GetDestination();
                        game.DrawTextToRegion(scr, destination, "Type" + i, game.game_font, text_scale, text_scale, c, AlignFlags.HCenter|AlignFlags.VCenter, 0.8f);
                        game.DrawIconToRegion(scr, "level_" + (quest.Level - 1), "Diff" + i, c, AlignFlags.HCenter|AlignFlags.VCenter);
                        // Turns left is StartTurn plus TurnsToFinish minus the current turn; for
                        // example, 4 + 10 - 9 gives 5. Quests this player has not accepted leave
                        // their row empty.
                        int turns_left = player_quest.StartTurn + quest.TurnsToFinish - game.match.Turn;
                        game.DrawTextToRegion(scr, string.Format(game.texts["QuestFinishTurnsLeft"], turns_left), "Expire" + i, game.game_font, text_scale, text_scale, c, AlignFlags.HCenter|AlignFlags.VCenter, 0.8f);
                    }
                }

                if (p.QuestsIndex >= 0 && p.QuestsIndex < p.Quests.Count)
                {
                    string description = p.Quests[p.QuestsIndex].GetDescription();
                    game.DrawTextToRegion(scr, description, "QuestDescription", game.game_font, text_scale, text_scale, font_color, AlignFlags.HCenter|AlignFlags.Bottom|AlignFlags.WrapText, 0.8f);
                }

                game.SpriteEnd();
                return;
            }
        }
        else if (p.ShowInfoTab == 1)
        {
            Screen scr = game.GetScreen("PlayerInfo");
            if (scr != null)
            {
                Vector2 reg_origin = new Vector2(0,0);
                Vector2 reg_scale  = game.GetVirtualScreenSize();

                FRectangle[] regions = new FRectangle[4];
                regions[0] = scr.GetRegion("Player0").GetRectangle(reg_origin, reg_scale, scr);
                regions[1] = scr.GetRegion("Player1").GetRectangle(reg_origin, reg_scale, scr);
                regions[2] = scr.GetRegion("Player2").GetRectangle(reg_origin, reg_scale, scr);
                regions[3] = scr.GetRegion("Player3").GetRectangle(reg_origin, reg_scale, scr);

                // Each field's rect is made relative to the Player0 row and then added to each
                // row's rect, so the screen defines only one row's fields.
                var number = scr.GetRegion("Number").GetRectangle(reg_origin, reg_scale, scr) - regions[0];
                var name   = scr.GetRegion("Name").GetRectangle(reg_origin, reg_scale, scr) - regions[0];
                var wealth = scr.GetRegion("Wealth").GetRectangle(reg_origin, reg_scale, scr) - regions[0];
                var icon   = scr.GetRegion("Ship").GetRectangle(reg_origin, reg_scale, scr) - regions[0];
                var a0     = scr.GetRegion("Artefact0").GetRectangle(reg_origin, reg_scale, scr) - regions[0];
                var a1     = scr.GetRegion("Artefact1").GetRectangle(reg_origin, reg_scale, scr) - regions[0];
                var a2     = scr.GetRegion("Artefact2").GetRectangle(reg_origin, reg_scale, scr) - regions[0];

                game.SpriteBegin();
                game.DrawScreen(game.GetVirtualScreenRectangle(), scr, (AtGame.EnableRegion)null, dialog_opacity);
                game.DrawTextToRegion(scr, game.texts["PlayerInfoQuests"], "QuestsLabel", game.game_font, text_scale, text_scale, font_color_inactive, AlignFlags.HCenter|AlignFlags.VCenter, 1.2f);
                game.DrawTextToRegion(scr, game.texts["PlayerInfoInfo"],   "InfoLabel",   game.game_font, text_scale, text_scale, font_color,          AlignFlags.HCenter|AlignFlags.VCenter, 1.2f);
                game.DrawTextToRegion(scr, game.texts["PlayerInfoGoal"],   "GoalLabel",   game.game_font, text_scale, text_scale, font_color_inactive, AlignFlags.HCenter|AlignFlags.VCenter, 1.2f);

                // Row text uses the plain normal colour without the dialog alpha, so the rows do
                // not fade with the dialog.
                Color color = game.GetFontColor(TextColor.Normal);
                int pi = 0;
                foreach (HumanPlayer hp in new ValidHumanPlayers(game.match))
                {
                    if (pi >= 4) break;

                    FRectangle ricon = icon + regions[pi];
                    var ship_icon = game.GetIcon(hp.MapIcon);
                    FRectangle ship_icon_rect = ship_icon.ComputeFRectangle(ship_icon.TextureHandle.Width, ship_icon.TextureHandle.Height);
                    game.SpriteDraw(ship_icon.TextureHandle, ricon, ship_icon_rect, Color.White, SpriteEffect.Normal, 0);
                    if (!String.IsNullOrEmpty(hp.MapIconMask))
                    {
                        var mask_icon = game.GetIcon(hp.MapIconMask);
                        FRectangle mask_icon_rect = mask_icon.ComputeFRectangle(mask_icon.TextureHandle.Width, mask_icon.TextureHandle.Height);
                        game.SpriteDraw(mask_icon.TextureHandle, ricon, mask_icon_rect, hp.MapIconMaskColor, SpriteEffect.Overlay, 0);
                    }
                    game.DrawTextToRectangle((pi+1).ToString(), number + regions[pi], game.game_font, 2, 2, color, AlignFlags.Left | AlignFlags.VCenter, 1.2f);
                    game.DrawTextToRectangle(hp.Name, name + regions[pi], game.game_font, 2, 2, color, AlignFlags.Left | AlignFlags.VCenter, 0.8f);
                    game.DrawTextToRectangle(hp.Wealth.ToString(), wealth + regions[pi], game.game_font, 2, 2, color, AlignFlags.Left | AlignFlags.VCenter, 0.8f);
                    game.DrawIconToRectangle((hp.ArtefactMask&1u)!=0 ? "artefact_0" : "artefact_0_nf", a0 + regions[pi], color, AlignFlags.HCenter | AlignFlags.VCenter | AlignFlags.FillKeepRatio);
                    game.DrawIconToRectangle((hp.ArtefactMask&2u)!=0 ? "artefact_1" : "artefact_1_nf", a1 + regions[pi], color, AlignFlags.HCenter | AlignFlags.VCenter | AlignFlags.FillKeepRatio);
                    game.DrawIconToRectangle((hp.ArtefactMask&4u)!=0 ? "artefact_2" : "artefact_2_nf", a2 + regions[pi], color, AlignFlags.HCenter | AlignFlags.VCenter | AlignFlags.FillKeepRatio);
                    ++pi;
                }

                game.SpriteEnd();
                return;
            }
        }
        else
        {
            Screen scr = game.GetScreen("GoalInfo");
            if (scr != null)
            {
                game.SpriteBegin();
                game.DrawScreen(game.GetVirtualScreenRectangle(), scr, (AtGame.EnableRegion)null, dialog_opacity);
                game.DrawTextToRegion(scr, game.texts["PlayerInfoQuests"], "QuestsLabel", game.game_font, text_scale, text_scale, font_color_inactive, AlignFlags.HCenter|AlignFlags.VCenter, 1.2f);
                game.DrawTextToRegion(scr, game.texts["PlayerInfoInfo"],   "InfoLabel",   game.game_font, text_scale, text_scale, font_color_inactive, AlignFlags.HCenter|AlignFlags.VCenter, 1.2f);
                game.DrawTextToRegion(scr, game.texts["PlayerInfoGoal"],   "GoalLabel",   game.game_font, text_scale, text_scale, font_color,          AlignFlags.HCenter|AlignFlags.VCenter, 1.2f);
                game.DrawTextToRegion(scr, game.match.WinCondition.GetGameStartMessageText(), "Goal", game.game_font, text_scale, text_scale, font_color, AlignFlags.HCenter|AlignFlags.VCenter|AlignFlags.WrapText, 1);
                game.SpriteEnd();
            }
        }
    }

    /// <summary>
    /// Draws the HUD over the world: the panel screen, then the minimap, wealth, money, cargo,
    /// remaining moves, goods, attack levels and artefacts of the local player.
    /// </summary>
    private void DrawGameScreen()
    {
        int text_scale = 2;
        SpriteBatch sb = game.spriteBatch;
        GraphicsDevice gd = game.GraphicsDevice;

        Screen scr = game.GetScreen("Game");
        HumanPlayer hp = GetLocalPlayer();

        game.SpriteBegin();
        game.DrawScreen(game.GetVirtualScreenRectangle(), scr);
        game.SpriteEnd();

        Color font_color = game.GetFontColor(TextColor.Normal);

        if (scr != null && hp != null)
        {
            BaseRegion minimap_region = scr.GetRegion("MiniMap");
            if (minimap_region != null)
            {
                FRectangle r = minimap_region.GetRectangle(new Vector2(0,0), game.GetVirtualScreenSize(), scr);
                game.SpriteBegin();
                // Draws the minimap target with UVs covering the whole target. CreateMinimap must
                // have run in Enter.
                game.SpriteDraw(rt_minimap.GetTexture(), r, new FRectangle(0,0,1,1), Color.White);
                game.SpriteEnd();
            }

            game.SpriteBegin();
            game.DrawTextToRegion(scr, hp.Wealth.ToString(), "Wealth", game.game_font, 2, 2, font_color, AlignFlags.Right|AlignFlags.VCenter, 1);
            game.DrawTextToRegion(scr, hp.Money.ToString(), "Money", game.game_font, 2, 2, font_color, AlignFlags.Right|AlignFlags.VCenter, 1);
            DrawNumberToRegion(scr, "Cargo", hp.Cargo);

            // One wind icon per move left this turn; a negative value draws none.
            int speed_left = hp.GetSpeed() - hp.TileMovesInThisTurn;
            for (int i = 0 ; i < speed_left ; i++)
            {
                game.DrawIconToRegion(scr, "wind_small", string.Format("Speed_{0}", i), Color.White, AlignFlags.Fill);
            }

            // Cargo slots are filled in order: good 0, then 1, then 2, then empty boxes up to
            // capacity. For example, capacity 5 with goods 2, 1, 0 gives two good0, one good1 and
            // two empty boxes.
            int cargo_slot = 0;
            for (int i = 0 ; i < hp.Goods[0] ; i++)
            {
                game.DrawIconToRegion(scr, "good0_small", string.Format("Cargo_{0}", cargo_slot++), Color.White, AlignFlags.Fill);
            }
            for (int i = 0 ; i < hp.Goods[1] ; i++)
            {
                game.DrawIconToRegion(scr, "good1_small", string.Format("Cargo_{0}", cargo_slot++), Color.White, AlignFlags.Fill);
            }
            for (int i = 0 ; i < hp.Goods[2] ; i++)
            {
                game.DrawIconToRegion(scr, "good2_small", string.Format("Cargo_{0}", cargo_slot++), Color.White, AlignFlags.Fill);
            }
            while (cargo_slot < hp.Cargo)
            {
                game.DrawIconToRegion(scr, "rect_small", string.Format("Cargo_{0}", cargo_slot++), Color.White, AlignFlags.Fill);
            }

            // Each attack's level is drawn in the region named after its type, for no more than
            // AttackType.COUNT attacks.
            for (int i = 0 ; i < Math.Min((int)AttackType.COUNT, hp.Attacks.Count) ; i++)
            {
                game.DrawTextToRegion(scr, string.Format("{0}", hp.Attacks[i].level), string.Format("Attack{0}", (int)hp.Attacks[i].type), game.game_font, text_scale, text_scale, font_color);
            }

            // Artefact bits 1, 2 and 4 choose the found or not-found icon for each of the three
            // slots.
            game.DrawIconToRegion(scr, (hp.ArtefactMask&1u)!=0 ? "artefact_0" : "artefact_0_nf", "Artefact0", Color.White, AlignFlags.Fill);
            game.DrawIconToRegion(scr, (hp.ArtefactMask&2u)!=0 ? "artefact_1" : "artefact_1_nf", "Artefact1", Color.White, AlignFlags.Fill);
            game.DrawIconToRegion(scr, (hp.ArtefactMask&4u)!=0 ? "artefact_2" : "artefact_2_nf", "Artefact2", Color.White, AlignFlags.Fill);
            game.SpriteEnd();
        }
    }

    /// <summary>
    /// The player this device shows the HUD for, in order of preference: the first local gamer's
    /// player in a working network game, the match's single human player, or the current player
    /// when human and not computer. Otherwise it returns null; a null current player also gives
    /// null, since null is not a ComputerPlayer.
    /// </summary>
    public HumanPlayer GetLocalPlayer()
    {
        Match ma = game.match;
        if (game.NetIsOk)
        {
            LocalNetworkGamer lng = game.ns.LocalGamers[0];
            return lng.Tag as HumanPlayer;
        }
        if (ma.single_human_player != null)
        {
            return ma.single_human_player;
        }
        HumanPlayer hp = ma.GetCurrentPlayer() as HumanPlayer;
        if (!(hp is ComputerPlayer))
        {
            return hp;
        }
        return null;
    }

    /// <summary>
    /// The player the camera follows. It tests game.ns rather than NetIsOk, and falls back to the
    /// current player of any kind, monsters and AI included.
    /// </summary>
    public Player GetFocusPlayer()
    {
        Match ma = game.match;
        Player p = ma.GetCurrentPlayer();
        if (game.ns != null)
        {
            LocalNetworkGamer lng = game.ns.LocalGamers[0];
            p = lng.Tag as Player;
        }
        else if (ma.single_human_player != null)
        {
            p = ma.single_human_player;
        }
        return p;
    }

    /// <summary>
    /// In a network game the client screen draws everything, and an open menu is drawn over it.
    /// Locally the world is drawn in layers inside one batch, then the HUD, any dialog, messages,
    /// game over and the menu. A computer focus player is treated as none, which hides
    /// player-specific layers.
    /// </summary>
    public override void Draw(Microsoft.Xna.Framework.GameTime gameTime)
    {
        double t  = gameTime.TotalRealTime.TotalSeconds;
        double dt = gameTime.ElapsedRealTime.TotalSeconds;

        if (IsNetworkGame)
        {
            LocalPlayerClientScreen.Draw(t, dt);
            if (game.GameMenuActive)
            {
                DrawGameMenu(gameTime);
                return;
            }
        }
        else
        {
            Match ma = game.match;
            last_fps_t = t;

            Player focus_player = GetFocusPlayer();
            HumanPlayer hp = focus_player as HumanPlayer;
            if (hp is ComputerPlayer)
            {
                hp = null;
            }

            // While in port the minimap is not re-rendered, so it keeps its last image.
            if (ma.state != Match.State.PlayerInPort)
            {
                RenderMiniMap(hp);
            }

            game.SpriteBegin();
            RenderMap(hp);
            RenderGraphicObjects(hp, ma.Map.Decorations);
            RenderIslands(hp);
            RenderAnimatedTiles(hp);
            RenderGraphicObjects(hp, ma.Map.Stains);
            RenderHumanPlayerHighlights(hp, false);
            RenderPorts(hp, true, false);

            List<PlayerSortItem> player_list = new List<PlayerSortItem>();
            foreach (Player p in new AlivePlayers(ma))
            {
                PlayerSortItem item = new PlayerSortItem();
                int tile_x, tile_y;
                p.GetTilePosition(out tile_x, out tile_y);
                // Rows sort first, then columns, and monsters get +2 so they draw over ships near
                // them. For example, a monster at (5,3) gets 3007 and sorts after a ship at (6,3)
                // with 3006.
                item.sort_key = tile_y*1000 + tile_x;
                if (p is Monster)
                {
                    item.sort_key += 2;
                }
                item.player = p;
                player_list.Add(item);
            }
            player_list.Sort((psi1, psi2) => psi1.sort_key - psi2.sort_key);

            RenderPlayers(hp, player_list);
            RenderPlayerPaths(hp);
            RenderPorts(hp, false, true);
            RenderNewClouds(t, hp);
            RenderHumanPlayerPaths(hp);
            RenderHumanPlayerHighlights(hp, true);

            // The enemy banner shows on a non-human turn, except during a visible fight.
            if (!Match.IsHumanPlayer(game.match.GetCurrentPlayer()))
            {
                if (ma.state != Match.State.PlayerAttack || ma.combat.Silent)
                {
                    RenderEnemyMove();
                }
            }
            game.SpriteEnd();

            if (game.GameMenuActive)
            {
                // Special character animation is turned off while the menu is open and turned back
                // on once the dialogs below are drawn.
                game.SpecialCharsAnimationEnabled = false;
            }

            DrawGameScreen();

            HumanPlayer lp = GetLocalPlayer();
            // The port dialog appears only on this device's own turn in port.
            if (lp == game.match.GetCurrentHumanPlayer() && ma.state == Match.State.PlayerInPort)
            {
                DrawPlayerInPort();
            }

            // Networked, the fight shows only to its participants. Locally the type test also
            // counts computer players, which derive from HumanPlayer. The info screen is drawn
            // only when no visible fight is running.
            if (ma.state == Match.State.PlayerAttack && !ma.combat.Silent)
            {
                if (game.NetIsOk)
                {
                    if (ma.combat.attacker == lp || ma.combat.victim == lp)
                    {
                        DrawAttackScreen();
                    }
                }
                else if (ma.combat.attacker is HumanPlayer || ma.combat.victim is HumanPlayer)
                {
                    DrawAttackScreen();
                }
            }
            else if (lp != null && lp.ShowInfo)
            {
                DrawPlayerInfoScreen();
            }

            if (game.match.PlayerMessages.Count > 0)
            {
                DrawPlayerControlMessage();
            }

            if (game.match.GameOver)
            {
                DrawGameOver();
            }

            // Special-character animation is turned back on after the dialogs.
            game.SpecialCharsAnimationEnabled = true;

            if (game.GameMenuActive)
            {
                DrawGameMenu(gameTime);
            }

            if (DebugShowAI)
            {
                int y = 600;
                game.SpriteBegin();
                // Reads attacks 0 to 2, so every listed player must hold at least three.
                foreach (HumanPlayer p in new ValidHumanPlayers(game.match))
                {
                    FRectangle r = new FRectangle(4, y, 500, 60);
                    y += 30;
                    game.DrawTextToRectangle(
                        string.Format("{0} Wealth:{1} Money:{2} Goods:{3}/{4}/{5} Cargo:{6} Speed:{7} Attacks:{8}/{9}/{10}",
                            p.Name, p.Wealth, p.Money, p.Goods[0], p.Goods[1], p.Goods[2], p.Cargo, p.Speed,
                            p.Attacks[0].level, p.Attacks[1].level, p.Attacks[2].level),
                        r,
                        game.debug_font,
                        2, 2,
                        Color.LightSkyBlue,
                        AlignFlags.Left | AlignFlags.Top,
                        0.75f);
                }
                game.SpriteEnd();
            }
        }
    }

    /// <summary>
    /// Renders a Message with the same layout as DrawPlayerControlMessage, faded from the given
    /// start time. The icon is drawn even when it is empty.
    /// </summary>
    private void DrawMessage(Message m, double start_time)
    {
        GameControlMode gamecontrolmode = game.GetGameControlMode();
        float dialog_opacity = game.GetDialogOpacity(start_time);

        Color dialog_color      = new Color(255,255,255,(byte)(dialog_opacity*255));
        Color font_color        = game.GetFontColor((byte)(dialog_opacity*255), TextColor.Normal);

        gamecontrolmode.FadeExistingGraphics(dialog_opacity);

        Screen scr = game.GetScreen(m.big ? "PlayerControlMessageBig" : "PlayerControlMessage");
        if (scr != null)
        {
            game.SpriteBegin();
            game.DrawScreen(game.GetVirtualScreenRectangle(), scr, m.button_count == 2 ? "ab" : "a", dialog_opacity);

            game.DrawIconToRegion(scr, "popup_back", "InfoDialog", dialog_color, AlignFlags.FillKeepRatio);
            game.DrawIconToRegion(scr, m.icon, "InfoDialogIcon", dialog_color, AlignFlags.FillKeepRatio);
            game.DrawTextToRegion(scr, "", "InfoDialogButton0", game.game_font, 0, 0, dialog_color);
            if (m.button_count > 1)
            {
                game.DrawTextToRegion(scr, "", "InfoDialogButton1", game.game_font, 0, 0, dialog_color);
            }
            game.DrawTextToRegion(scr, m.msg, "InfoDialogMsg", game.game_font, 2, 2, font_color, AlignFlags.VCenter|AlignFlags.HCenter |AlignFlags.WrapText);

            game.SpriteEnd();
        }
    }

    /// <summary>
    /// Dims the world under a dialog. Below full blend, the colour goes from transparent white
    /// toward the fade colour. For example, a blend of 0.5 toward (0,0,0,160) gives about
    /// (128,128,128,80). It fills a 3840 by 1080 rect in its own batch.
    /// </summary>
    public void FadeExistingGraphics(float blend)
    {
        Color col = Global.Settings.BackgroundFadeColor;
        if (blend < 1)
            col = Color.Lerp(new Color(255,255,255,0), col, blend);

        game.SpriteBegin();
        game.DrawIcon("white", new FRectangle(0,0,3840,1080), col, SpriteEffect.Overlay);
        game.SpriteEnd();
    }

    /// <summary>
    /// The menu backdrop always uses the full fade colour, with no ramp.
    /// </summary>
    public void DrawGameMenu(Microsoft.Xna.Framework.GameTime gt)
    {
        Color col = Global.Settings.BackgroundFadeColor;
        game.SpriteBegin();
        game.DrawIcon("white", new FRectangle(0,0,3840,1080), col, SpriteEffect.Overlay);
        game.SpriteEnd();

        game_menu.Draw(gt);
    }

    /// <summary>
    /// End-of-match dialog. It picks the victory screen only when the winner is a local human,
    /// chooses the text from whether there is a winner, whether this is a tutorial and whether the
    /// winner is local, and lists up to eight human players in the order
    /// GetWealthSortedHumanPlayers gives.
    /// </summary>
    public void DrawGameOver()
    {
        int text_scale = 2;
        float dialog_opacity = game.GetDialogOpacity(game.match.GameOverStartTime);

        Color dialog_color      = new Color(255,255,255,(byte)(dialog_opacity*255));
        Color font_color        = game.GetFontColor((byte)(dialog_opacity*255), TextColor.Normal);

        FadeExistingGraphics(dialog_opacity);

        Player p = game.match.GetPlayerById(game.match.WinnerId);
        bool local_player_is_winner = false;
        if (Match.IsHumanPlayer(p))
        {
            local_player_is_winner = game.IsLocalPlayer(p);
        }

        // A non-human or missing winner always gives the plain GameOver screen.
        Screen scr = game.GetScreen(local_player_is_winner ? "GameOverVictory" : "GameOver");

        if (scr != null)
        {
            game.SpriteBegin();
            game.DrawScreen(game.GetVirtualScreenRectangle(), scr, (AtGame.EnableRegion)null, dialog_opacity);

            game.DrawIconToRegion(scr, "popup_back", "InfoDialog", dialog_color, AlignFlags.FillKeepRatio);
            if (p != null)
            {
                game.DrawIconToRegion(scr, p.Icon, "InfoDialogIcon", dialog_color, AlignFlags.FillKeepRatio);
            }
            game.DrawTextToRegion(scr, "", "InfoDialogButton0", game.game_font, 0, 0, font_color);

            // No winner at all shows the tutorial-failed text with the turn count.
            if (p == null)
            {
                game.DrawTextToRegion(scr, String.Format(game.GetText("TutorialFailed"), game.match.Turn), "InfoDialogMsg", game.game_font, text_scale, text_scale, font_color, AlignFlags.HCenter|AlignFlags.VCenter);
            }
            else if (game.match.WinCondition.IsTutorial)
            {
                game.DrawTextToRegion(scr, String.Format(game.GetText("TutorialFinished"), p.Name, game.match.Turn), "InfoDialogMsg", game.game_font, text_scale, text_scale, font_color, AlignFlags.HCenter|AlignFlags.VCenter);
            }
            else if (local_player_is_winner)
            {
                game.DrawTextToRegion(scr, String.Format(game.GetText("PlayerWon"), p.Name, game.match.Turn), "InfoDialogMsg", game.game_font, text_scale, text_scale, font_color, AlignFlags.HCenter|AlignFlags.VCenter);
            }
            else
            {
                game.DrawTextToRegion(scr, String.Format(game.GetText("PlayerLost"), p.Name, game.match.Turn), "InfoDialogMsg", game.game_font, text_scale, text_scale, font_color, AlignFlags.HCenter|AlignFlags.VCenter);
            }

            Vector2 reg_origin = new Vector2(0,0);
            Vector2 reg_scale  = game.GetVirtualScreenSize();

            FRectangle[] regions = new FRectangle[8];

            for (int i = 0 ; i < 8 ; i++)
            {
                regions[i] = scr.GetRegion("Player"+i).GetRectangle(reg_origin,reg_scale, scr);
            }

            // Field rects are made relative to row 0 and added to each row, as in the player info
            // tab.
            var number = scr.GetRegion("Number").GetRectangle(reg_origin,reg_scale, scr) - regions[0];
            var name   = scr.GetRegion("Name").GetRectangle(reg_origin, reg_scale, scr) - regions[0];
            var wealth = scr.GetRegion("Wealth").GetRectangle(reg_origin,reg_scale, scr) - regions[0];
            var icon   = scr.GetRegion("Ship").GetRectangle(reg_origin,  reg_scale, scr) - regions[0];
            var a0     = scr.GetRegion("Artefact0").GetRectangle(reg_origin,  reg_scale, scr) - regions[0];
            var a1     = scr.GetRegion("Artefact1").GetRectangle(reg_origin,  reg_scale, scr) - regions[0];
            var a2     = scr.GetRegion("Artefact2").GetRectangle(reg_origin,  reg_scale, scr) - regions[0];

            var wealth_sort_players = game.match.GetWealthSortedHumanPlayers();
            int pi = 0;
            foreach (var hp in wealth_sort_players)
                {
                    if (pi >= 8) break;

                    FRectangle ricon = icon + regions[pi];
                    var ship_icon = game.GetIcon(hp.MapIcon);
                    FRectangle ship_icon_rect = ship_icon.ComputeFRectangle(ship_icon.TextureHandle.Width, ship_icon.TextureHandle.Height);
                    game.SpriteDraw(ship_icon.TextureHandle, ricon, ship_icon_rect, Color.White, SpriteEffect.Normal, 0);
                    if (!String.IsNullOrEmpty(hp.MapIconMask))
                    {
                        var mask_icon = game.GetIcon(hp.MapIconMask);
                        FRectangle mask_icon_rect = mask_icon.ComputeFRectangle(mask_icon.TextureHandle.Width, mask_icon.TextureHandle.Height);
                        game.SpriteDraw(mask_icon.TextureHandle, ricon, mask_icon_rect, hp.MapIconMaskColor, SpriteEffect.Overlay, 0);
                    }
                    game.DrawTextToRectangle(
                        (pi+1).ToString(),
                        number + regions[pi],
                        game.game_font,
                        2, 2,
                        font_color,
                        AlignFlags.Left | AlignFlags.VCenter,
                        1.2f
                    );
                    game.DrawTextToRectangle(
                        hp.Name,
                        name + regions[pi],
                        game.game_font,
                        2, 2,
                        font_color,
                        AlignFlags.Left | AlignFlags.VCenter,
                        0.8f
                    );
                    game.DrawTextToRectangle(
                        hp.Wealth.ToString(),
                        wealth + regions[pi],
                        game.game_font,
                        2, 2,
                        font_color,
                        AlignFlags.Left | AlignFlags.VCenter,
                        0.8f
                    );
                    game.DrawIconToRectangle((hp.ArtefactMask&1u)!=0 ? "artefact_0" : "artefact_0_nf",
                        a0 + regions[pi],
                        dialog_color,
                        AlignFlags.HCenter | AlignFlags.VCenter | AlignFlags.FillKeepRatio
                    );
                    game.DrawIconToRectangle((hp.ArtefactMask&2u)!=0 ? "artefact_1" : "artefact_1_nf",
                        a1 + regions[pi],
                        dialog_color,
                        AlignFlags.HCenter | AlignFlags.VCenter | AlignFlags.FillKeepRatio
                    );
                    game.DrawIconToRectangle((hp.ArtefactMask&4u)!=0 ? "artefact_2" : "artefact_2_nf",
                        a2 + regions[pi],
                        dialog_color,
                        AlignFlags.HCenter | AlignFlags.VCenter | AlignFlags.FillKeepRatio
                    );
                    ++pi;
                }



            game.SpriteEnd();
        }

    }

    /// <summary>
    /// Shorthand for the HUD: draws a number or text in the game font at scale 2 in the normal
    /// colour.
    /// </summary>
    public void DrawNumberToRegion(Screen scr, string region, int num)
    {
        DrawTextToRegion(scr, region, num.ToString());
    }

    public void DrawTextToRegion(Screen scr, string region, string text)
    {
        game.DrawTextToRegion(scr, text, region, game.game_font, 2, 2, game.GetFontColor(TextColor.Normal));
    }

    /// <summary>
    /// Switches to a local game. Any open session is disposed, and the client screen is dropped.
    /// </summary>
    public void SetupNormalGame()
    {
        if (game.ns != null)
        {
            game.ns.Dispose();
            game.ns = null;
        }
        IsNetworkGame = false;
        LocalPlayerClientScreen = null;
    }

    /// <summary>
    /// Switches to a network game. Whether a match exists at call time decides the role. The host
    /// routes received gamepad states into each player's playback gamepad. A client records its own
    /// pad and sends each change to the first gamer in the session. Both roles then store the
    /// session and subscribe to its leave and end events.
    /// </summary>
    public void SetupNetworkGame(NetworkSession n, PlayerIndex network_player_index)
    {
        IsNetworkGame = true;

        // network state receive setup
        {
            LocalPlayerClientScreen = new ClientScreen(game);

            if (game.match != null)
            {
                // server is here, we need to receive gamepad states

                LocalPlayerClientScreen.ServerGamepadReceiver = (PlayerId, gamepad_state) =>
                {
                    // The target player's gamepad must be a PlaybackGamepad for the state to be
                    // queued.
                    HumanPlayer hp = game.match.GetPlayerById(PlayerId) as HumanPlayer;
                    if (hp != null)
                    {
                        PlaybackGamepad pbg = hp.gamepad as PlaybackGamepad;
                        pbg.AddReceivedState(gamepad_state);
                    }
                };
            }
            else
            {
                // this device is a client, gamepad states are sent to the server

                NetworkGamer server = n.AllGamers[0];
                LocalNetworkGamer lng = n.LocalGamers[0];

                ClientGamepad = new RecorderGamepad(network_player_index);
                ClientGamepad.GamepadStateChanged = (RecorderGamepad.State old_state, RecorderGamepad.State new_state) =>
                {
                    // Input is not sent while the menu is open.
                    if (!game.GameMenuActive)
                    {
                        PacketWriter packetWriter = new PacketWriter();

                        // Packet layout is a leading marker, the PlayerGamepad op, the sending player id,
                        // the gamepad state, then a trailing marker. The server must read the
                        // fields in this order with the same widths (uint, ushort, id, state,
                        // uint).
                        packetWriter.Write(RemoteOps.MagicBegin);
                        packetWriter.Write(RemoteOps.PlayerGamepad);
                        packetWriter.Write(LocalPlayerClientScreen.PlayerId);
                        new_state.WriteTo(packetWriter);
                        packetWriter.Write(RemoteOps.MagicEnd);
                        // Reliable in-order delivery keeps gamepad changes in sequence on the
                        // host.
                        lng.SendData(packetWriter, SendDataOptions.ReliableInOrder, server);
                    }
                };
            }
        }

        game.ns = n;
        n.GamerLeft += GamerLeft;
        n.GameEnded += GameEnded;
        n.SessionEnded += SessionEnded;
    }

    /// <summary>
    /// On the host, destroys the departed gamer's player and posts a notice to every valid human
    /// player.
    /// </summary>
    private void GamerLeft(object sender, GamerLeftEventArgs e)
    {
        HumanPlayer hp = (e.Gamer.Tag as HumanPlayer);
        // A client has no match and its gamers carry no player: the host tells it.
        if (game.match == null || hp == null)
        {
            return;
        }
        hp.Destroy();
        
        string str = string.Format(game.GetText("PlayerLeftGame"), hp.Name);
        foreach (HumanPlayer hm in new ValidHumanPlayers(game.match))
        {
            game.match.ShowPlayerMessage(str, null, hm);
        }
    }

    private void GameEnded(object sender, GameEndedEventArgs e)
    {
        // Only records the event in a flag.
        NetworkGameEnded = true;
    }

    private void SessionEnded(object sender, NetworkSessionEndedEventArgs e)
    {
        // Update disposes the session and tells the client screen when it next runs.
        NetworkSessionEnded = true;
    }

    bool NetworkGameEnded;
    bool NetworkSessionEnded;

    /// <summary>
    /// Resets the end flags and send timers, starts the exploration music, and, when a match
    /// exists, builds the minimap and sets every human's camera to focus so it recentres on the
    /// first frames. Settings are applied in between.
    /// </summary>
    public override void Enter(Microsoft.Xna.Framework.GameTime gameTime)
    {
        NetworkGameEnded    = false;
        NetworkSessionEnded = false;
        remote_player_info_last_check_time = 0;
        remote_gamescreen_info_last_check_time = 0;
        SetActiveMusic("Exploration");

        if (game.match != null)
        {
            CreateMinimap();
        }

        game.ApplySettings();

        if (game.match != null)
        {
            foreach (HumanPlayer p in new ValidHumanPlayers(game.match))
            {
                p.ViewFocus = true;
            }
        }
    }

    /// <summary>
    /// Disposes any session and stops the music.
    /// </summary>
    public override void Leave(Microsoft.Xna.Framework.GameTime gameTime)
    {
        if (game.ns != null)
        {
            game.ns.Dispose();
            game.ns = null;
        }
        StopMusic();
    }

    /// <summary>
    /// When a match exists, sets its TrialTurns to -1 before the base handling runs.
    /// </summary>
    public override void Upsold()
    {
        if (game.match != null)
        {
            game.match.TrialTurns = -1;
        }

        base.Upsold();
    }
}

}
