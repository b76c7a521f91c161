/*
 * Builds and runs the game's menus: a tree of Menu objects holding MenuItem rows, driven each
 * frame by a BaseMenu control mode through the shared gamepad group. BaseMenu.Update lets the
 * current menu update itself and moves the highlight past disabled rows. It passes left/right to
 * the active row (percent sliders and enumerations) and on A runs the row's handler or enters its
 * child menu. B or Back climbs the parent links set by operator+. Each Menu's Eval and Enter
 * delegates react to value changes and entry. GameMenu builds the pause menu, whose sliders write
 * into game settings.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Audio;

namespace At {

/// <summary>
/// One row of a menu. It holds the text drawn in its MenuItem region, an optional handler run on A,
/// an optional child menu entered on A, and a disabled state that navigation skips.
/// </summary>
public class MenuItem {

/// <summary>
/// Key used by Menu.GetItemById and the argument passed to Eval. Only the text-only constructor
/// sets it to ""; the other constructors leave it null.
/// </summary>
public string id;

// this flag used to represent an idea that flaged menu items
// are only enabled depending on weather the space core has been fixed
public bool flag;

public string text;
public double last_time_active;
public MenuActionHandler on_select;
public Menu child_menu;
public bool disabled;

/// <summary>
/// Used by the value-holding subclasses, which set id themselves after this constructor runs.
/// </summary>
public MenuItem(string t)
{
    flag = false;
    text = t;
    id = "";
    disabled = false;
}
public MenuItem( string t, MenuActionHandler h )
{
    flag = false;
    text = t;
    last_time_active = 0;
    on_select = h;
    disabled = false;
}
public MenuItem( string t, Menu child )
{
    flag = false;
    text = t;
    last_time_active = 0;
    child_menu = child;
    disabled = false;
}
/// <summary>
/// Variant that sets the initial disabled state. BaseMenu reads disabled every frame, so changing
/// the public field later takes effect at once.
/// </summary>
public MenuItem( string t, MenuActionHandler h, bool dis )
{
    flag = false;
    text = t;
    last_time_active = 0;
    on_select = h;
    disabled = dis;
}
public MenuItem( string t, Menu child, bool dis )
{
    flag = false;
    text = t;
    last_time_active = 0;
    child_menu = child;
    disabled = dis;
}
/// <summary>
/// Called every frame, but only for the highlighted row; the base row ignores left/right.
/// </summary>
public virtual void HandleInput( AtGame game, Menu cur_menu ) {}
/// <summary>
/// Draws the row's value widget into its MenuItemValue region; the base row draws nothing there.
/// </summary>
public virtual void Draw( AtGame game, FRectangle r, Color col, float scl ) {}
}

/// <summary>
/// Slider row holding a whole-number percentage that left/right change by a fixed step.
/// </summary>
public class MenuItemPercent : MenuItem {

public List<string> content;
public int cur_index;
private int step;
/// <summary>
/// SetValue rounds this up to a multiple of step, and HandleInput clamps its changes to 0..100.
/// SetValue itself does not clamp.
/// </summary>
private int value;

public int GetValue() {
    return value;
}
/// <summary>
/// Rounds up to the next multiple of step using integer division. For example, v = 37 with step =
/// 10 gives (46 / 10) * 10 = 40, and v = 40 stays 40. v = -5 gives (4 / 10) * 10 = 0, because
/// division truncates toward zero. v = 105 gives 110, and a step of 0 throws DivideByZeroException.
/// </summary>
public void SetValue( int v ) {
    value = ((v + step - 1) / step) * step;
}
public MenuItemPercent( string item_id, string s, int step, int value ) : base(s)
{
    this.id = item_id;
    this.step = step;
    // SetValue divides by step, so step must be assigned first.
    SetValue( value );
}
public override void HandleInput( AtGame game, Menu cur_menu ) {
    int cur          = value;
    bool left_pressed  = false;
    bool right_pressed = false;

    {
    left_pressed = game.gamepads.LeftThumbStickLeftPressed || game.gamepads.DPadLeftPressed;
    right_pressed = game.gamepads.LeftThumbStickRightPressed || game.gamepads.DPadRightPressed;
    }

    // If left and right arrive in the same frame, both apply. With step 10, 50 goes to 40 and back
    // to 50, a net no-change that fires nothing, while 0 stays 0 and then becomes 10.
    if( left_pressed ) {
        value -= step;
        value = Math.Max(0, value);
    }
    if( right_pressed ) {
        value += step;
        value = Math.Min(100, value);
    }

    // Eval receives this row's id and fires only on a real change, so pressing left at 0 plays no
    // sound.
    bool ch_occurred = (cur != value);
    if( ch_occurred ) {
        if( cur_menu.Eval != null ) {
            cur_menu.Eval( this.id );
        }
        game.PlaySoundCue("MenuMovement");
    }
}
/// <summary>
/// The arrows sit in squares of side r.Height at the two ends of r, and the percentage is centred
/// across the whole rectangle. The button ids are built from the row id.
/// </summary>
public override void Draw( AtGame game, FRectangle r, Color col, float scl ) {
    FRectangle lrect = new FRectangle( r.X, r.Y, r.Height, r.Height );
    FRectangle rrect = new FRectangle( r.X + r.Width - r.Height, r.Y, r.Height, r.Height );

    game.DrawButtonToRect( "left_arrow", "" + id + "_left", lrect, col, AlignFlags.HCenter | AlignFlags.VCenter );
    game.DrawButtonToRect( "right_arrow", "" + id + "_right", rrect, col, AlignFlags.HCenter | AlignFlags.VCenter );
    game.DrawTextToRectangle( value.ToString() + "%", r, game.menu_font, 2, 2, col, AlignFlags.HCenter | AlignFlags.VCenter, scl );
}
} // class MenuItemPercent

// like MenuItem, but contains enumerative values which can be switched between
public class MenuItemWithEnum : MenuItem {

/// <summary>
/// Machine values and display texts are parallel lists indexed by cur_index. The wrap-around count
/// comes from content, so content_texts needs at least as many entries.
/// </summary>
public List<string> content;
public List<string> content_texts;
public int cur_index;

public MenuItemWithEnum( string item_id, string s, List<string> enum_values, List<string> enum_texts, int default_index ) : base(s)
{
    this.id = item_id;
    content = enum_values;
    content_texts = enum_texts;
    // default_index is stored without a check; it must index both lists before Draw or
    // GetEnumValueById runs.
    cur_index = default_index;
}
public override void Draw( AtGame game, FRectangle r, Color col, float scl ) {
    FRectangle lrect = new FRectangle( r.X, r.Y, r.Height, r.Height );
    FRectangle rrect = new FRectangle( r.X + r.Width - r.Height, r.Y, r.Height, r.Height );

    game.DrawButtonToRect( "left_arrow", "" + id + "_left", lrect, col, AlignFlags.HCenter | AlignFlags.VCenter );
    game.DrawButtonToRect( "right_arrow", "" + id + "_right", rrect, col, AlignFlags.HCenter | AlignFlags.VCenter );
    game.DrawTextToRectangle( content_texts[cur_index], r, game.menu_font, 2, 2, col, AlignFlags.HCenter | AlignFlags.VCenter, scl );
}
public override void HandleInput( AtGame game, Menu cur_menu ) {
    int cur          = cur_index;
    int limit        = content.Count;
    bool left_pressed  = false;
    bool right_pressed = false;

    left_pressed = game.gamepads.LeftThumbStickLeftPressed || game.gamepads.DPadLeftPressed;
    right_pressed = game.gamepads.LeftThumbStickRightPressed || game.gamepads.DPadRightPressed;

    if( left_pressed ) {
        // Wraps in both directions. With three values, left from 0 gives (0 - 1 + 3) % 3 = 2, and
        // right from 2 gives 0. An empty content list makes the modulo throw DivideByZeroException
        // once left or right is pressed.
        cur = (cur - 1 + limit) % limit;
    }
    if( right_pressed ) {
        cur = (cur + 1) % limit;
    }

    // Left and right in the same frame cancel out, so neither Eval nor the sound fires.
    bool ch_occurred = (cur_index != cur);
    cur_index = cur;
    if( ch_occurred ) {
        if( cur_menu.Eval != null ) {
            cur_menu.Eval( this.id );
        }
        game.PlaySoundCue("MenuMovement");
    }
}
} // class MenuItemWithEnum

/// <summary>
/// A page of rows plus the delegates that react to it.
/// </summary>
public class Menu {

/// <summary>
/// Eval is called by a value row, with that row's id, after the row changes. Enter is called with
/// "enter" by BaseMenu when this menu is entered as a child.
/// </summary>
public MenuEvent Eval;
public MenuEvent Enter;

public List<MenuItem> menu_items;
/// <summary>
/// Index into menu_items of the highlighted row. While any row is enabled, BaseMenu keeps it in
/// range and off disabled rows.
/// </summary>
public int active_menu_item;
public string OverrideMenuTitle;
/// <summary>
/// Set by operator+ on each child menu. A null parent marks a root, where B or Back calls
/// OnMenuExit instead.
/// </summary>
public Menu parent;

public Menu()
{
    active_menu_item = 0;
    menu_items = new List<MenuItem>();
}
public virtual void OnEnter( PlayerIndex player_index) {}
public virtual void Update( GameTime gt ) {}
public virtual void Draw() {}

/// <summary>
/// Appends to m in place and returns the same object, so m += item grows the existing menu. Back
/// navigation relies on the parent link set here; a child added to two menus keeps only the last
/// parent.
/// </summary>
public static Menu operator+( Menu m, MenuItem mi ) {
    m.menu_items.Add(mi);
    if( mi.child_menu != null ) {
        mi.child_menu.parent = m;
    }
    return m;
}

/// <summary>
/// Returns 0 both for a missing id and for a row that is not an enumeration, so callers cannot tell
/// either case from a real index 0.
/// </summary>
public int GetEnumIndexById(string id) {
    MenuItemWithEnum it = (this.GetItemById(id) as MenuItemWithEnum);
    if (it != null) {
        return it.cur_index;
    } else {
        return 0;
    }
}
public string GetEnumValueById(string id) {
    MenuItemWithEnum it = (this.GetItemById(id) as MenuItemWithEnum);
    if (it != null) {
        return it.content[it.cur_index];
    } else {
        return "";
    }
}

/// <summary>
/// Linear search that returns the first row with that id. Rows built without an id hold null and
/// never match a non-null id.
/// </summary>
public MenuItem GetItemById(string id) {
    foreach (var it in this.menu_items) {
        if (it.id == id) {
            return it;
        }
    }
    return null;
}

/// <summary>
/// Draws a message box whose opacity follows the game's dialog fade from start_time. The opacity op
/// is scaled to an alpha byte, so op = 0.5 gives 127 for the icon and the text.
/// </summary>
public void DrawMessage(AtGame game, string msg, double start_time) {
    float op = game.GetDialogOpacity(start_time);
    Color icon_color = new Color(255, 255, 255, (byte)(op * 255));
    Color font_color = game.GetFontColor((byte)(op * 255), TextColor.Normal);
    Color back_color = Global.Settings.BackgroundFadeColor;

    // do smart fade
    if (op < 1.0f) {
        // Below full opacity, the backdrop blends from transparent white toward the configured
        // fade colour; op = 0.5 gives the halfway mix.
        back_color = Color.Lerp(new Color(255,255,255,0), back_color, op);
    }

    game.DrawIcon("white",
                  new FRectangle(0.0f,0.0f,
                                 3.0f * 1280.0f, 1080.0f),
                  back_color,
                  SpriteEffect.Overlay);

    // When the PlayerControlMessageBig screen is missing, only the backdrop is drawn.
    Screen scr = game.GetScreen("PlayerControlMessageBig");
    if (scr != null) {
        game.DrawScreen(game.GetVirtualScreenRectangle(),
                        scr,
                        "a", op);
        game.DrawTextToRegion(scr, "\uF000", "InfoDialogButton0",
                              game.game_font, 0, 0, icon_color);
        game.DrawTextToRegion(scr, msg, "InfoDialogMsg",
                              game.game_font, 2, 2, font_color,
                              AlignFlags.HCenter | AlignFlags.VCenter | AlignFlags.WrapText);
    }
}
} // class Menu

/// <summary>
/// Timed screen that fades in a bottom caption, scrolls a layout upward, and returns to the parent
/// menu once show_time has passed.
/// </summary>
public class ScrollingScreen : Menu  {

AtGame game;
string screen;
double start_time;
double show_time;
string bottom_text_id;

/// <summary>
/// Restarts the clock on every entry, so the fade, the scroll and the timeout all begin again.
/// </summary>
public override void OnEnter( PlayerIndex player_index )
{
    base.OnEnter(player_index);
    start_time = game.RealTime;
}
public ScrollingScreen( AtGame g, string scr, double st, string bt_id )
{
    game = g;
    screen = scr;
    show_time = st;
    bottom_text_id = bt_id;
}

public override void Draw() {
    Screen scr = game.GetScreen(screen);
    if (scr != null) {
        double delta = game.RealTime - start_time;
        // The caption alpha ramps up linearly over the first time unit: delta = 0.5 gives 127, and
        // from delta = 1 on it stays at 255.
        Byte col_ch = (Byte)Math.Min(255.0, (delta * 1.0f) * 255.0);
        Rectangle rc = game.GetVirtualScreenRectangle();
        int btn_width = rc.Width / 13;
        int btn_height = rc.Height / 13;
        int font_scale = rc.Height / 10;
        FRectangle fcancel = new FRectangle(rc.X + btn_width,
                                            rc.Y + rc.Height - btn_height - font_scale,
                                            font_scale * 2,
                                            font_scale);
        Color cancel_color = game.GetFontColor(col_ch, TextColor.Normal);
        game.DrawTextToRegion(scr, game.GetText(bottom_text_id), "CreditsBack",
                              game.game_font,
                              2, 2, cancel_color,AlignFlags.Right | AlignFlags.VCenter);
        // The layout moves up 60 virtual pixels per time unit, so at delta = 2 it is drawn 120
        // pixels higher.
        rc.Y -= (int)(delta*60.0);
        game.DrawScreen(rc, scr);
    }
}
public override void Update( GameTime gt )
{
    bool got_anything = false;

    // got_anything stays false, so only the timeout ends the screen.
    if (got_anything || game.RealTime - start_time > show_time) {
        game.PlaySoundCue("MenuCancelation");
        // Changes navigation on the control mode registered as MainMenu. The as-cast yields null,
        // and the next line throws, when that mode is not a MainMenu.
        MainMenu menu = (game.GetControlMode("MainMenu") as MainMenu);
        menu.cur_menu = menu.cur_menu.parent;
    }
}
} // class ScrollingScreen

/* MenuScreen: shows images which form a menu */
public class MenuScreen : Menu {

/// <summary>
/// screens holds the layout names shown one at a time, and cur_screen is the index of the one that
/// is visible.
/// </summary>
AtGame        game;
List<string>  screens;
int           cur_screen;

public override void OnEnter( PlayerIndex player_index)
{
    base.OnEnter(player_index);

    cur_screen = 0;
}
/// <summary>
/// Every argument must be a string, because the foreach casts each one. At least one is required,
/// so screens[cur_screen] is always valid.
/// </summary>
public MenuScreen( AtGame g, params Object[] args )
{
    screens = new List<string>();
    game = g;
    foreach (String s in args) {
        screens.Add(s);
    }
    cur_screen = 0;
    if (screens.Count == 0) {
        throw new InvalidOperationException();
    }
}
public override void Draw() {
    Screen scr = game.GetScreen(screens[cur_screen]);
    if (scr != null) {
        game.DrawScreen(game.GetVirtualScreenRectangle(), scr, "menu", 1);
    }
}
public override void Update( GameTime gt )
{
    bool next = false;
    bool prev = false;

    {
    next = game.gamepads.ButtonReleased(Buttons.A) ||
        game.gamepads.DPadRightPressed ||
        game.gamepads.LeftThumbStickRightPressed;
    prev = game.gamepads.DPadLeftPressed ||
        game.gamepads.LeftThumbStickLeftPressed;
    }

    // Releasing A or pressing right advances, and left goes back. The index is clamped at both
    // ends with no wrap, so no sound plays at the first or last page.
    if (next) {
        int tmp = cur_screen;
        cur_screen = Math.Min(cur_screen + 1, screens.Count - 1);
        if (tmp != cur_screen) {
            game.PlaySoundCue("MenuMovement");
        }
    }
    if (prev) {
        int tmp = cur_screen;
        cur_screen = Math.Max(cur_screen - 1, 0);
        if (tmp != cur_screen) {
            game.PlaySoundCue("MenuMovement");
        }
    }
}
} // class MenuScreen

/// <summary>
/// Control mode that runs a Menu tree. Enter starts music and builds the tree once, Update
/// navigates, Draw lays the rows into numbered regions of a screen layout, and Leave stops the
/// music.
/// </summary>
public class BaseMenu : ControlMode
{
/// <summary>
/// Music cue played while this mode is active; null when there is none.
/// </summary>
private Cue music;
public Menu root_menu;
public Menu cur_menu;

public virtual string GetMusicName()
{
    return "";
}
/// <summary>
/// Throws if a cue is already held, so Enter and Leave must alternate. An empty name from
/// GetMusicName plays nothing.
/// </summary>
protected void StartMusic()
{
    string music_name = this.GetMusicName();
    if (this.music != null) throw new InvalidOperationException();
    if (string.IsNullOrEmpty(music_name)) return;

    this.music = game.GetMusicCue(music_name);
    this.music.Play();
}
/// <summary>
/// Does nothing when no cue is held. It clears the field so that StartMusic can run again.
/// </summary>
protected void StopMusic()
{
    if (this.music != null) {
        this.music.Stop(AudioStopOptions.AsAuthored);
        this.music = null;
    }
}
public BaseMenu( AtGame g, string control_mode_name ) : base( g, control_mode_name )
{
}

public virtual string GetTitle()
{
    return "";
}
/// <summary>
/// The order matters: the current menu updates first, then up/down navigation, then the highlighted
/// row's own input, then A, and B/Back last. B and Back are checked even for menus without rows,
/// which is how MenuScreen and ScrollingScreen pages are left.
/// </summary>
public override void Update( GameTime gameTime )
{
    cur_menu.Update(gameTime);

    if( cur_menu.menu_items.Count > 0 ) {
        int          cur   = cur_menu.active_menu_item;
        int          limit = cur_menu.menu_items.Count;

        if( game.gamepads.LeftThumbStickUpPressed || game.gamepads.DPadUpPressed ) {
            int tmp = cur;
            // Steps backward until it reaches an enabled row or returns to the start. With four
            // rows, cur = 0 and row 3 disabled, it visits 3 and stops at 2.
            do {
                cur = (cur - 1 + limit) % limit;
            } while (cur_menu.menu_items[cur].disabled && (tmp != cur)); // two items are disabled.. game lock up
        }
        if( game.gamepads.LeftThumbStickDownPressed || game.gamepads.DPadDownPressed ) {
            int tmp = cur;
            do {
                cur = (cur + 1) % limit;
            } while (cur_menu.menu_items[cur].disabled && (tmp != cur));
        }

        if( cur_menu.active_menu_item != cur ) {
            game.PlaySoundCue("MenuMovement");
        }

        // Handles a highlight that rests on a disabled row, for example one disabled while active.
        // It scans forward for the first enabled row and keeps cur when none exists.
        if (cur_menu.menu_items[cur].disabled) {
            for (int i = 0; i < limit; ++i) {
                int x = (cur + i) % limit;
                if (!cur_menu.menu_items[x].disabled) {
                    cur = x;
                    break;
                }
            }
        }

        cur_menu.active_menu_item = cur;
        cur_menu.menu_items[cur_menu.active_menu_item].HandleInput( game, cur_menu );

        /* Figure out which menu items the player selected and which player selected it */
        int newly_selected_index = game.gamepads.GetButtonReleased(Buttons.A);
        // The lowest player index that released A is passed on as the PlayerIndex. For a row with
        // both a handler and a child, the handler runs before the menu descends.
        if (newly_selected_index >= 0) {
            MenuItem mm = cur_menu.menu_items[cur];
            if( mm.on_select != null ) {
                game.PlaySoundCue("MenuConfirmation");
                mm.on_select( (PlayerIndex)newly_selected_index );
            }
            if( mm.child_menu != null ) {
                game.PlaySoundCue("MenuConfirmation");
                // OnEnter runs before the switch and the Enter delegate runs after it, so Enter
                // sees the child as the current menu.
                mm.child_menu.OnEnter( (PlayerIndex)newly_selected_index );
                cur_menu = mm.child_menu;
                if( cur_menu.Enter != null ) {
                    cur_menu.Enter( "enter" );
                }
            }
        }
    }
    if( game.gamepads.ButtonReleased( Buttons.B ) || game.gamepads.ButtonReleased( Buttons.Back ) ) {
        if( cur_menu.parent != null ) {
            game.PlaySoundCue("MenuCancelation");
            cur_menu = cur_menu.parent;
        }
        else {
            OnMenuExit();
        }
    }
}
public virtual void OnMenuExit() {}
public virtual string GetScreenName()
{
    return "MainMenu";
}
public virtual AlignFlags GetTextAlignFlags()
{
    return AlignFlags.Left | AlignFlags.VCenter;
}

/// <summary>
/// Everything is drawn between SpriteBegin and SpriteEnd. The current menu's own Draw comes first,
/// so the rows are drawn above it.
/// </summary>
public override void Draw( GameTime gameTime )
{
    GraphicsDevice device       = game.GraphicsDevice;
    SpriteBatch    sprite_batch = game.spriteBatch;
    AtgFont        font         = game.menu_font;
    int            sh_offset    = 2;

    game.SpriteBegin();
    cur_menu.Draw();
    Color english_color      = game.GetFontColor( TextColor.Normal );
    Color description_color  = game.GetFontColor( TextColor.Grey );
    Color disabled_color     = game.GetFontColor( TextColor.Disabled );

    // When rows exist, the layout named by GetScreenName is required, because the loop
    // dereferences scr even when the check above found null.
    if( cur_menu.menu_items.Count > 0 ) {
        Screen scr       = game.GetScreen(GetScreenName());
        Rectangle vrect           = game.GetVirtualScreenRectangle();

        if (scr != null) {
            game.DrawScreen(vrect, scr);
            string title     = GetTitle();
            game.DrawTextToRegion(scr, title, "Title", game.menu_font, sh_offset, sh_offset, english_color, GetTextAlignFlags());
        }

        for (int i = 0; i < cur_menu.menu_items.Count; ++i) {
            MenuItem mi        = cur_menu.menu_items [i];
            Color    color;

            // Judge the color
            if (mi.disabled) {
                // Disabled takes priority over selected, so a highlighted disabled row is still
                // drawn in the disabled colour.
                color = disabled_color;
            }
            else if (i == cur_menu.active_menu_item) {
                // selected
                color = english_color;
            }
            else {
                // not selected
                color = description_color;
            }

            // Lookup the coordinates and pass them
            BaseRegion region = scr.GetRegion("MenuItem" + i);
            // Row i is drawn only if the layout has a region named MenuItem plus i; a row without
            // one is invisible but still selectable.
            if (region != null) {
                FRectangle r = region.GetRectangle(new Vector2(0f,0f), game.GetVirtualScreenSize(), scr);
                game.DrawTextToRectangle(mi.text, r, font, sh_offset, sh_offset, color, GetTextAlignFlags(), 1);

                if (mi.flag) {
                    // The flag icon is a square of three quarters of the row height, placed just
                    // left of the text and centred vertically. With a height of 40, w is 30, drawn
                    // at r.X - 30 and r.Y + 5.
                    float w = r.Height * 0.75f;
                    FRectangle flagr = new FRectangle(r.X - w, r.Y + ((r.Height - w) / 2.0f), w, w);
                    game.DrawIconToRectangle("flag", flagr, color, AlignFlags.FillKeepRatio);
                }
            }

            BaseRegion value_region = scr.GetRegion("MenuItemValue" + i);
            if (value_region != null) {
                FRectangle value_r = value_region.GetRectangle(new Vector2(0f,0f), game.GetVirtualScreenSize(), scr);
                mi.Draw(game, value_r, color, 1.0f);
            }
        }
    }

    game.SpriteEnd();
}
/// <summary>
/// BuildMenu runs only while root_menu is null, so the tree is built on first entry and reused
/// afterwards.
/// </summary>
public override void Enter( GameTime gameTime )
{
    StartMusic();

    // Build the menu
    if( root_menu == null ) {
        BuildMenu();
    }
}
public override void Leave( GameTime gameTime )
{
    StopMusic();
}

public virtual void BuildMenu() {}
} // BaseMenu

/// <summary>
/// In-game pause menu with return-to-game, help pages, settings sliders and a confirmed return to
/// the main menu.
/// </summary>
public class GameMenu : BaseMenu
{
public override string GetScreenName() {
    return "GameMenu";
}
/// <summary>
/// A submenu's OverrideMenuTitle, when set, replaces the default title.
/// </summary>
public override string GetTitle()
{
    if( string.IsNullOrEmpty( cur_menu.OverrideMenuTitle ) ) {
        return game.GetText("GameMenu");
    }
    return cur_menu.OverrideMenuTitle; 
}
public override AlignFlags GetTextAlignFlags() {
    return AlignFlags.Left | AlignFlags.VCenter;
}

public GameMenu( AtGame g ) : base(g, "GameMenu") {}

public override void BuildMenu()
{
    Menu settings_menu = new Menu();
    {
    /* Settings menu */
    // sliders
    MenuItemPercent mvol_slider = new MenuItemPercent( "mvol", game.GetText("SettingsMusicVolume"), 10, (int)(game.CurrentSettings.MusicVolume * 50.0f) );
    MenuItemPercent svol_slider = new MenuItemPercent( "svol", game.GetText("SettingsSoundsVolume"), 10, (int)(game.CurrentSettings.SoundVolume * 50.0f) );
    MenuItemPercent saturation_slider = new MenuItemPercent("sat", game.GetText("SettingsSaturation"), 5, (int)(game.CurrentSettings.Saturation * 50.0f));

    settings_menu += mvol_slider;
    settings_menu += svol_slider;
    settings_menu += saturation_slider;
    // Each time the settings submenu is entered, the sliders are reset from the current settings
    // scaled by 100. For example, a volume of 0.37 becomes 37 and rounds up to 40.
    settings_menu.Enter = delegate(string id) {
        mvol_slider.SetValue((int)(game.CurrentSettings.MusicVolume * 100.0f));
        svol_slider.SetValue((int)(game.CurrentSettings.SoundVolume * 100.0f));
        saturation_slider.SetValue((int)(game.CurrentSettings.Saturation * 100.0f));
    };
    // Whichever slider changed, all three values are written back (40 becomes 0.4), then applied
    // and saved.
    settings_menu.Eval = delegate(string id) {
        game.CurrentSettings.MusicVolume = mvol_slider.GetValue() * 0.01f;
        game.CurrentSettings.SoundVolume = svol_slider.GetValue() * 0.01f;
        game.CurrentSettings.Saturation = saturation_slider.GetValue() * 0.01f;
        game.ApplySettings();
        game.SaveSettings();
    };
    }
    Menu how_to_play = new MenuScreen(game,
        "Explore",
        "Trading",
        "Fighting",
        "Quests");
    Menu controls_menu = new MenuScreen(game,
        "Controls");
    Menu return_to_main_master = new Menu();
    return_to_main_master.OverrideMenuTitle = game.GetText("MenuAreYouSure");
    // Yes leaves the game. No goes back to the parent, which operator+ sets when this menu is
    // attached below the root.
    return_to_main_master += new MenuItem( game.GetText("MenuQuitYes"), new MenuActionHandler(OnReturnToMenu) );
    return_to_main_master += new MenuItem( game.GetText("MenuQuitNo"), new MenuActionHandler(OnBack) );

    // items
    Menu tmp = new Menu();
    tmp += new MenuItem( game.GetText("GameMenuReturnToGame"), new MenuActionHandler(OnReturnToGame) );
    tmp += new MenuItem( game.GetText("HelpHowToPlay"), how_to_play );
    tmp += new MenuItem( game.GetText("HelpControls"), controls_menu );
    tmp += new MenuItem( game.GetText("HelpSettings"), settings_menu );
    tmp += new MenuItem( game.GetText("GameMenuReturnToMain"), return_to_main_master );

    // Sets both fields, so cur_menu is non-null before the first Update or Draw.
    this.cur_menu = this.root_menu = tmp;
}
/// <summary>
/// Every entry restarts at the first row of the root, whichever submenu was open when the mode was
/// left.
/// </summary>
public override void Enter(GameTime gameTime)
{
    base.Enter(gameTime);
    this.cur_menu = this.root_menu;
    this.cur_menu.active_menu_item = 0;
    game.ApplySettings();
}
public override void Leave(GameTime gameTime)
{
    base.Leave(gameTime);
    game.ApplySettings();
}
public void OnBack( PlayerIndex unused)
{
    this.cur_menu = this.cur_menu.parent;
}
/// <summary>
/// Backing out of the root menu resumes the game.
/// </summary>
public override void OnMenuExit()
{
    OnReturnToGame( PlayerIndex.One );
}
/// <summary>
/// In trial mode the exit goes through the Upsell mode. Its callbacks either end the match and
/// return to the main menu, or only return to it. Otherwise the menu closes itself, switches to the
/// main menu and ends the match if one exists.
/// </summary>
public void OnReturnToMenu( PlayerIndex player_index)
{
    if (AtGame.IsTrialMode()) {
        Upsell unlock_cm = (game.GetControlMode("Upsell") as Upsell);
        unlock_cm.player_index = player_index;
        unlock_cm.LeaveRestore = delegate() {
            game.GameMenuActive = false;
            Leave(new GameTime());
            game.SwitchToMainMenu();
            game.match.End();

        };
        unlock_cm.BuyRestore = delegate() {
            game.SwitchToMainMenu();
        };
        game.SwitchControlMode("Upsell");
    }
    else {
        game.GameMenuActive = false;
        // Calling Leave here stops this menu's music and reapplies settings before the main menu
        // takes over.
        Leave(new GameTime());
        game.SwitchToMainMenu();
        if( game.match != null ) {
            game.match.End();
        }
    }
}
/// <summary>
/// Closes the menu by clearing the game's menu-active flag and running Leave; the player index is
/// ignored.
/// </summary>
public void OnReturnToGame( PlayerIndex unused)
{
    game.GameMenuActive = false;
    Leave(new GameTime());
}
} // GameMenu class
} // namespace
