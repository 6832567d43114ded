/*
 * Runs a small side-scrolling game on Allegro 4 through native calls, reading the player, its shot
 * list and sprites as raw memory at fixed byte offsets. InitializeGameEngine finds Allegro's key
 * and screen variables, starts a timer that drives the ticks clock, sets up graphics, and
 * allocates and loads the player. ProcessGameEngine then runs one logic step per elapsed tick and
 * draws once per outer pass, until Escape is down. ShutdownGameEngine releases everything in
 * reverse. SpriteLoad and SpriteRender build and draw animations from a datafile.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;

unsafe partial class Module
{
    public delegate void TimerProc();

    [DllImport("alleg")]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern int _install_allegro_version_check(int SystemId, int* ErrnoPtr, void* AtexitPtr, int Version);

    [DllImport("alleg")]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern void allegro_exit();

    [DllImport("alleg")]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern int install_int_ex(TimerProc Proc, nint Speed);

    [DllImport("libc")]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern void* calloc(uint Count, uint Size);

    [DllImport("libc")]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern void* dlopen(sbyte* File, int Mode);

    [DllImport("libc")]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern void* dlsym(void* Handle, sbyte* Name);

    public static volatile int ticks;
    public static nint _mangled_main_address = (nint)(delegate*<int, sbyte**, int>)&_mangled_main;
    /// <summary>
    /// Kept in a static field so the delegate handed to install_int_ex stays reachable while native
    /// code still calls it.
    /// </summary>
    public static TimerProc tickProc = tick;
    /// <summary>
    /// Set by InitializeGameEngine to Allegro's key array, indexed by Allegro scancode, nonzero
    /// while that key is held.
    /// </summary>
    public static byte* key;
    /// <summary>
    /// Address of Allegro's screen variable, so *screen reads whichever bitmap set_gfx_mode
    /// installed.
    /// </summary>
    public static BITMAP** screen;
    public static BITMAP* doublebuffer;
    /// <summary>
    /// 2928 zeroed bytes: object fields first, the shot list at 88 (100 slots of 28 bytes), the
    /// shot sprite at 88 + 2800, and a sound pointer at 2920.
    /// </summary>
    public static Player* player;
    public static int fireHeld;

    public static unsafe int Main(string[] args) {
        string[] argl = Environment.GetCommandLineArgs();
        // One extra entry holds the null terminator that a C argv needs.
        sbyte** argv = stackalloc sbyte*[argl.Length + 1];
        for (int i = 0; i < argl.Length; ++i) {
            argv[i] = (sbyte*)Marshal.StringToHGlobalAnsi(argl[i]);
        }
        argv[argl.Length] = null;
        return _mangled_main(argl.Length, argv);
    }

    public static unsafe int InitializeGameEngine(int argv0) {
        if (_install_allegro_version_check(0, _errno(), null, 0x040403) != 0) {
            return -1;
        }
        void* alleg = dlopen((sbyte*)Marshal.StringToHGlobalAnsi("liballeg.so.4.4"), 1);
        // key and screen are data variables rather than functions, so their addresses come from
        // dlsym on the loaded library.
        key = (byte*)dlsym(alleg, (sbyte*)Marshal.StringToHGlobalAnsi("key"));
        screen = (BITMAP**)dlsym(alleg, (sbyte*)Marshal.StringToHGlobalAnsi("screen"));
        RGB* palette = stackalloc RGB[256];
        // Allegro timer speeds count 1193181 hardware ticks per second, so 1193181 / 60 = 19886
        // calls tick about 60 times a second.
        if (install_keyboard() != 0 || install_timer() != 0 || install_int_ex(tickProc, 1193181 / 60) != 0) {
            allegro_exit();
            return -1;
        }
        // The result is not checked, so the game still starts when sound cannot be installed.
        install_sound(-1, 0, null);
        set_color_depth(8);
        if (set_gfx_mode(2, 640, 480, 0, 0) != 0) {
            allegro_exit();
            return -1;
        }
        // In 8-bit mode, a 3-3-2 palette lets makecol turn RGB values into palette entries.
        generate_332_palette(palette);
        set_palette(palette);
        doublebuffer = create_bitmap(320, 240);
        player = (Player*)calloc(1, 2928);
        ObjectInit((Object*)player);
        ProjectileListInit((ProjectileList*)((nint)player + 88));
        int x = 145, y = 170;
        ObjectSetPosition((Object*)player, &x, &y);
        if (PlayerLoad(player, (sbyte*)Marshal.StringToHGlobalAnsi("data/x.dat")) < 0) {
            allegro_exit();
            return -1;
        }
        return 0;
    }

    public static unsafe void ProcessGameEngine() {
        ProjectileList* shots = (ProjectileList*)((nint)player + 88);
        Sprite* shotSprite = (Sprite*)((nint)shots + 2800);
        // t trails ticks, so a slow frame is followed by several logic steps to catch up, and a
        // fast one by none.
        int t = ticks;
        // Scancode 59 is Allegro's KEY_ESC.
        while (key[59] == 0) {
            for ( ; t < ticks; ++t) {
                int x, y;
                ObjectGetPosition((Object*)player, &x, &y);
                *(int*)((nint)player + 68) = 0;
                // KEY_LEFT (82) is checked first, so it wins when both arrows are held.
                if (key[82] != 0) {
                    x -= 2;
                    ObjectSetFlip((Object*)player, 0);
                    *(int*)((nint)player + 68) = 1;
                }
                else if (key[83] != 0) {
                    x += 2;
                    ObjectSetFlip((Object*)player, 1);
                    *(int*)((nint)player + 68) = 1;
                }
                ObjectSetPosition((Object*)player, &x, &y);
                // The animation follows the state, so the moving flag must already be set for this
                // step.
                ObjectSetAnim((Object*)player, ObjectGetState((Object*)player));
                int flip = ObjectGetFlip((Object*)player);
                // KEY_X (24) fires only on the step it goes down, because fireHeld still holds the
                // previous step's value.
                if (key[24] != 0 && fireHeld == 0) {
                    // Facing right (flip 1), the shot starts 30 px ahead with direction +1; facing
                    // left (flip 0), it starts at x with direction -1.
                    ProjectileListAdd(shots, 4, x + flip * 30, y + 14, flip * 2 - 1, 0, 0, 0);
                    // Plays at volume 255, centre pan 128, unchanged frequency 1000 and no loop.
                    play_sample(*(SAMPLE**)*(nint*)((nint)player + 2920), 255, 128, 1000, 0);
                }
                fireHeld = key[24];
                for (int i = 0; i < 100; ++i) {
                    nint p = (nint)shots + i * 28;
                    // A slot holds speed at 0, x at 4, y at 8, direction at 12, angle at 16, -1 at
                    // 20 when free, and anim at 24.
                    if (*(int*)(p + 20) != -1) {
                        *(int*)(p + 4) += (int)(*(int*)p * cos(*(float*)(p + 16)) * *(int*)(p + 12));
                        *(int*)(p + 8) += (int)(*(int*)p * sin(*(float*)(p + 16)));
                        // Leaving the 320-pixel backbuffer on either side frees the slot.
                        if (*(int*)(p + 4) < 0 || *(int*)(p + 4) > 320) {
                            ProjectileListRemove(shots, i);
                        }
                    }
                }
            }
            clear_to_color(doublebuffer, makecol(0, 0, 0));
            ObjectRender((Object*)player, doublebuffer);
            // All shots share one sprite, advanced once per drawn frame.
            SpriteFrame(shotSprite);
            for (int i = 0; i < 100; ++i) {
                nint p = (nint)shots + i * 28;
                if (*(int*)(p + 20) != -1) {
                    SpriteSetAnim(shotSprite, *(int*)(p + 24));
                    SpriteRender(shotSprite, doublebuffer, *(int*)(p + 4), *(int*)(p + 8), true, *(int*)(p + 12) > 0 ? 1 : 0);
                }
            }
            // Doubles the 320x240 backbuffer to fill the 640x480 screen.
            stretch_blit(doublebuffer, *screen, 0, 0, 320, 240, 0, 0, 640, 480);
        }
    }

    public static unsafe void ShutdownGameEngine() {
        // Parts inside the player block are released before the block itself, and Allegro is shut
        // down last.
        PlayerShutdown(player);
        ProjectileListFree((ProjectileList*)((nint)player + 88));
        ObjectFree((Object*)player);
        free(player);
        destroy_bitmap(doublebuffer);
        allegro_exit();
    }

    public static unsafe int SpriteLoad(Sprite* d, sbyte* filename) {
        DATAFILE* data = load_datafile(filename);
        if (data == null) {
            return -1;
        }
        int n = 0;
        // Allegro datafile entries are 32 bytes each; the list ends at an entry whose type, at
        // offset 8, is -1.
        for ( ; *(int*)((nint)data + n * 32 + 8) != -1; ++n);

        // n is an upper bound; only entries that start an animation fill a 48-byte record.
        anim_t* table = (anim_t*)malloc((uint)(n * 48));
        int count = 0;
        for (int i = 0; i < n; ++i) {
            DATAFILE* frame = (DATAFILE*)((nint)data + i * 32);
            sbyte* frames = get_datafile_property(frame, 0x46524D53);
            // An entry with an empty frames property is a later frame of the animation before it.
            if (*frames != 0) {
                // Record fields are delay at 20, frame count at 24, x and y offsets at 28 and 32,
                // the first bitmap's width at 36, and the first datafile index at 40.
                anim_t* anim = (anim_t*)((nint)table + count * 48);
                *(int*)((nint)anim + 20) = atoi(get_datafile_property(frame, 0x44454C59));
                *(int*)((nint)anim + 24) = atoi(frames);
                *(int*)((nint)anim + 28) = atoi(get_datafile_property(frame, 0x584F4653));
                *(int*)((nint)anim + 32) = atoi(get_datafile_property(frame, 0x594F4653));
                *(int*)((nint)anim + 36) = *(int*)*(nint*)frame;
                *(int*)((nint)anim + 40) = i;
                ++count;
            }
        }
        *(int*)d = count;
        *(nint*)((nint)d + 8) = (nint)table;
        *(nint*)((nint)d + 24) = (nint)data;
        return 0;
    }

    public static unsafe void SpriteRender(Sprite* d, BITMAP* bmp, int x, int y, bool offset, int flip) {
        anim_t* anim = SpriteGetAnim(d, *(int*)((nint)d + 4));
        // Frames of one animation are consecutive entries, so frame 1 of an animation starting at
        // entry 1 is entry 2.
        int index = *(int*)((nint)anim + 40) + *(int*)((nint)d + 20);
        BITMAP* frame = *(BITMAP**)(*(nint*)((nint)d + 24) + index * 32);
        // With x 20 and an x offset of -2, the frame is drawn at 22.
        if (offset) {
            x -= *(int*)((nint)anim + 28);
            y -= *(int*)((nint)anim + 32);
        }
        // Flip 0 draws mirrored; any other value draws as stored.
        if (flip == 0) {
            draw_sprite_h_flip(bmp, frame, x, y);
        }
        else {
            draw_sprite(bmp, frame, x, y);
        }
    }
}
