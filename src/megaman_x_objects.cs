/*
 * Declares the native types and imports for a sprite-based game and the helpers that manage its
 * objects, player, projectiles and animated sprites. Each game struct is declared empty, so every
 * field is reached by a raw byte offset from the struct pointer. An Object holds its position and
 * a Sprite at offset 28. A Player begins with an Object's fields and also holds a ProjectileList
 * at 88 and a sound DATAFILE pointer at 2920. A ProjectileList is 100 fixed 28-byte slots followed
 * by a Sprite at 2800. Sprite animation moves forward by comparing the shared ticks counter, which
 * tick increments, with the time of the sprite's last frame change.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;

/// <summary>
/// Opaque handle types are only passed by pointer to and from the alleg library; their contents are
/// never read from managed code.
/// </summary>
[StructLayout(LayoutKind.Explicit)]
unsafe struct RLE_SPRITE {}

[StructLayout(LayoutKind.Explicit)]
unsafe struct SAMPLE {}

[StructLayout(LayoutKind.Explicit)]
unsafe struct FONT {}

/// <summary>
/// A four-byte value; FixCopy moves it as a single int.
/// </summary>
[StructLayout(LayoutKind.Explicit)]
unsafe struct fix {
    [FieldOffset(0)]
    public fixed byte data[4];
}

unsafe struct anim_t {}

[StructLayout(LayoutKind.Explicit)]
unsafe struct BITMAP {}

[StructLayout(LayoutKind.Explicit)]
unsafe struct _iobuf {}

unsafe struct Sprite {}

unsafe struct Player {}

/// <summary>
/// Four one-byte fields make each entry 4 bytes, so an RGB* can point into a contiguous palette
/// array for set_palette or generate_332_palette.
/// </summary>
unsafe struct RGB {
    public byte r; // size: 1, align: 1
    public byte g; // size: 1, align: 1
    public byte b; // size: 1, align: 1
    public byte filler; // size: 1, align: 1
}

[StructLayout(LayoutKind.Explicit)]
unsafe struct DATAFILE {}

unsafe struct ProjectileList {}

unsafe struct Object {}

unsafe partial class Module
{
    [DllImport("alleg")]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern void clear_to_color(BITMAP* A, int C);

    [DllImport("alleg")]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern BITMAP* create_bitmap(int W, int H);

    [DllImport("alleg")]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern void set_palette(RGB* _An);

    [DllImport("alleg")]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern void generate_332_palette(RGB* _in);

    [DllImport("alleg")]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern int makecol(int R, int G, int B);

    [DllImport("alleg")]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern void textout(BITMAP* Bmp, FONT* F, sbyte* S, int X, int Y, int Color);

    [DllImport("alleg")]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern int set_gfx_mode(int Card, int W, int H, int VW, int VH);

    [DllImport("alleg")]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern void set_color_depth(int _Dep);

    [DllImport("alleg")]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern void packfile_password(sbyte* R);

    [DllImport("alleg")]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern int install_sound(int D, int M, sbyte* CA);

    [DllImport("alleg")]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern int install_timer();

    [DllImport("alleg")]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern int install_keyboard();

    /// <summary>
    /// Bound to __errno_location, which returns a pointer to the calling thread's errno; reading
    /// through the pointer gives the current error code.
    /// </summary>
    [DllImport("libc", EntryPoint = "__errno_location")]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern int* _errno();

    [DllImport("alleg")]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern int keypressed();

    [DllImport("alleg")]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern void clear_bitmap(BITMAP* _Bitmap);

    [DllImport("alleg")]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern void blit(BITMAP* source, BITMAP* dest, int source_x, int source_y, int dest_x, int dest_y, int width, int height);

    [DllImport("alleg")]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern void textout_centre(BITMAP* Bmp, FONT* F, sbyte* S, int X, int Y, int Color);

    /// <summary>
    /// Has no DllImport, so the binding for this entry point is not set by any attribute here.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern int _WinMain(void* _Hc, void* _Wc, void* _Wd, sbyte* _We, int _Wf);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern void cx();

    [DllImport("libc")]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern int atoi(sbyte* Str);

    [DllImport("alleg")]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern sbyte* ustrzcpy(sbyte* Dest, int PosL, sbyte* Src);

    [DllImport("alleg")]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern sbyte* get_datafile_property(DATAFILE* Data, int Type);

    [DllImport("alleg")]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern void destroy_bitmap(BITMAP* Bmp);

    [DllImport("alleg")]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern void stretch_blit(BITMAP* Source, BITMAP* Dest, int SourceX, int SourceY, int SourceWidth, int SourceHeight, int DestinationX, int DestinationY, int DestinationWidth, int DestinationHeight);

    [DllImport("alleg")]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern int play_sample(SAMPLE* S, int Vol, int Pan, int Freq, int Loop);

    [DllImport("alleg")]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern void stop_sample(SAMPLE* Spl);

    [DllImport("alleg")]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern int voice_get_position(int VoiceIndex);

    [DllImport("alleg")]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern void unload_datafile(DATAFILE* M);

    [DllImport("alleg")]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern DATAFILE* load_datafile(sbyte* FileName);

    [DllImport("libm.so.6")]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern double cos(double _X);

    [DllImport("libm.so.6")]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern double sin(double _X);

    [DllImport("libc")]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern int fclose(_iobuf* _File);

    [DllImport("libc")]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern _iobuf* fopen(sbyte* _Filename, sbyte* _Mode);

    [DllImport("libc")]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern void free(void* _Memory);

    [DllImport("libc")]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern void* malloc(uint Size);

    [DllImport("alleg")]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern void draw_sprite(BITMAP* Buffer, BITMAP* SpriteBmp, int X, int Y);

    [DllImport("alleg")]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern void draw_sprite_h_flip(BITMAP* Bmp, BITMAP* Sprite, int X, int Y);

    [DllImport("alleg")]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern void draw_rle_sprite(BITMAP* Bmp, RLE_SPRITE* Sprite, int X, int Y);

    [DllImport("alleg")]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern RLE_SPRITE* get_rle_sprite(BITMAP* Bmp);

    [DllImport("alleg")]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern int ustrcmp(sbyte* S1, sbyte* S2);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern uint _WinMainCRTStartup();

    /// <summary>
    /// Copies the four bytes of x into d as one int, which works only because fix is exactly 4
    /// bytes. Returns d so the call can be chained.
    /// </summary>
    public static unsafe fix* FixCopy(fix* d, fix* x) {
        *(int*)d = *(int*)x;
        return d;
    }
    

    /// <summary>
    /// Only the embedded Sprite after the 100 slots (100 × 28 = 2800 bytes) is set up here; the
    /// slots are not touched and are marked free later by ProjectileListRemove.
    /// </summary>
    public static unsafe ProjectileList* ProjectileListInit(ProjectileList* d) {
        SpriteInit((Sprite*)((nint)d + 2800));
        return d;
    }


    public static unsafe void ProjectileListFree(ProjectileList* d) {
        SpriteFree((Sprite*)((nint)d + 2800));
    }

    /// <summary>
    /// Returns -1 if engine setup reports a negative result, and then neither the main loop nor
    /// shutdown runs; otherwise it runs the loop, shuts down and returns 0.
    /// </summary>
    public static unsafe int _mangled_main(int argc, sbyte** argv) {
        int res;
        // The first int stored at argv is passed to InitializeGameEngine, not argc.
        if (InitializeGameEngine(*(int*)argv) < 0) {
            res = -1;
        }
        else {
            ProcessGameEngine();
            ShutdownGameEngine();
            res = 0;
        }
        return res;
    }

    public static unsafe int WinMain(void* hInst, void* hPrev, sbyte* Cmd, int nShow) {
        // Hands the address of _mangled_main, the instance handles, the command line and the show
        // flag on to _WinMain and returns its result unchanged.
        int res = _WinMain((void*)_mangled_main_address, hInst, hPrev, Cmd, nShow);
        return res;
    }

    public static unsafe Object* ObjectInit(Object* d) {
        SpriteInit((Sprite*)((nint)d + 28));
        return d;
    }


    public static unsafe void ObjectFree(Object* d) {
        SpriteFree((Sprite*)((nint)d + 28));
    }

    /// <summary>
    /// Moves the animation forward, then draws the current frame relative to the object's position
    /// at offsets 20 and 24. The flip value at 60 selects how the draw offset is found.
    /// </summary>
    public static unsafe int ObjectRender(Object* d, BITMAP* doublebuffer) {
        anim_t* baseAnim;
        SpriteFrame((Sprite*)((nint)d + 28));
        anim_t* anim = SpriteGetAnim((Sprite*)((nint)d + 28), *(int*)((nint)d + 64));
        int offsetY = 0;
        int offsetX = 0;
        int flip = *(int*)((nint)d + 60);
        // Example for flip 0: if the current animation's field at 36 is 40, its x offset at 28 is
        // 10 and the base animation's field at 36 is 30, then offsetX = 40 − (10 + 30) = 0. For
        // any flip other than 0 or 1, both offsets stay 0 and the sprite is drawn at the raw
        // position.
        switch (flip) {
        case 0:
            // The base animation index at offset 80 is set to 0 by PlayerLoad.
            baseAnim = SpriteGetAnim((Sprite*)((nint)d + 28), *(int*)((nint)d + 80));
            offsetX = *(int*)((nint)anim + 36) - (*(int*)((nint)anim + 28) + *(int*)((nint)baseAnim + 36));
            offsetY = *(int*)((nint)anim + 32);
            break;
        case 1:
            offsetX = *(int*)((nint)anim + 28);
            offsetY = *(int*)((nint)anim + 32);
            break;
        }
        // Subtracts the offsets so that the anchor point in the frame, not its top-left corner,
        // lands on the object's position.
        SpriteRender((Sprite*)((nint)d + 28), doublebuffer, *(int*)((nint)d + 20) - offsetX, *(int*)((nint)d + 24) - offsetY, false, *(int*)((nint)d + 60));
        return 0;
    }

    /// <summary>
    /// Releases the sprite's animation table and datafile first, then the object's own bitmap at
    /// offset 72.
    /// </summary>
    public static unsafe void ObjectShutdown(Object* d) {
        SpriteShutdown((Sprite*)((nint)d + 28));
        destroy_bitmap(*(BITMAP**)((nint)d + 72));
    }

    /// <summary>
    /// The index is stored at 64 before SpriteSetAnim runs, so ObjectRender reads this index even
    /// if the sprite refuses it.
    /// </summary>
    public static unsafe void ObjectSetAnim(Object* d, int s) {
        *(int*)((nint)d + 64) = s;
        SpriteSetAnim((Sprite*)((nint)d + 28), s);
    }

    public static unsafe void ObjectGetPosition(Object* d, int* x, int* y) {
        *x = *(int*)((nint)d + 20);
        *y = *(int*)((nint)d + 24);
    }

    /// <summary>
    /// Takes the coordinates through pointers to match ObjectGetPosition, but only reads them.
    /// </summary>
    public static unsafe void ObjectSetPosition(Object* d, int* x, int* y) {
        *(int*)((nint)d + 20) = *x;
        *(int*)((nint)d + 24) = *y;
    }

    public static unsafe int ObjectGetFlip(Object* d) {
        int t = *(int*)((nint)d + 60);
        return t;
    }

    public static unsafe int ObjectGetState(Object* d) {
        int t = *(int*)((nint)d + 68);
        return t;
    }

    public static unsafe void ObjectSetFlip(Object* d, int flip) {
        *(int*)((nint)d + 60) = flip;
    }

    /// <summary>
    /// Marks all 100 projectile slots free, then loads the sound datafile, the player sprite and
    /// the shot sprite. Returns -1 if any load fails and 0 otherwise.
    /// </summary>
    public static unsafe int PlayerLoad(Player* d, sbyte* filename) {
        int t = 0;
        for (int i = 0; i < 100; ++i) {
            ProjectileListRemove((ProjectileList*)((nint)d + 88), i);
        }
        *(DATAFILE**)((nint)d + 2920) = load_datafile((sbyte*)Marshal.StringToHGlobalAnsi("data/sound.dat"));
        // The || short-circuits: if SpriteLoad fails, the shot file is not loaded. The sound
        // datafile was loaded before this check, so it is already held even when this returns -1.
        if (SpriteLoad((Sprite*)((nint)d + 28), filename) < 0 || ProjectileListLoad((ProjectileList*)((nint)d + 88), (sbyte*)Marshal.StringToHGlobalAnsi("data/shot.dat")) < 0 || *(nint*)((nint)d + 2920) == 0) {
            t = -1;
        }
        *(int*)((nint)d + 80) = 0;
        return t;
    }

    /// <summary>
    /// Player is cast to Object because its first bytes use the Object layout, which ObjectShutdown
    /// then releases. The projectile sprite and the sound datafile are released after it.
    /// </summary>
    public static unsafe void PlayerShutdown(Player* d) {
        ObjectShutdown((Object*)d);
        ProjectileListShutdown((ProjectileList*)((nint)d + 88));
        unload_datafile(*(DATAFILE**)((nint)d + 2920));
    }



    /// <summary>
    /// Float overloads widen to double, call the libm functions and narrow the result back to
    /// float. The cos and sin overloads below forward here, and the double versions are chosen only
    /// for double arguments.
    /// </summary>
    public static float cosf(float _X) {
        float t = (float)cos((double)_X);
        return t;
    }

    public static float sinf(float _X) {
        float t = (float)sin((double)_X);
        return t;
    }

    public static float cos(float _X) {
        float t = cosf(_X);
        return t;
    }

    public static float sin(float _X) {
        float t = sinf(_X);
        return t;
    }

    public static unsafe int ProjectileListLoad(ProjectileList* d, sbyte* filename) {
        int t = SpriteLoad((Sprite*)((nint)d + 2800), filename);
        return t;
    }

    /// <summary>
    /// Finds the first free slot, meaning one whose type field at offset 20 is -1, fills it in and
    /// returns its index. Returns -1 when all 100 slots are in use. Example: slot 3 starts at byte
    /// 3 × 28 = 84, so its type is at 104.
    /// </summary>
    public static unsafe int ProjectileListAdd(ProjectileList* s, int speed, int x, int y, int direction, float angle, int type, int anim) {
        int i = 0;
        for ( ; i < 100 && *(int*)((nint)s + i * 28 + 20) != -1; ++i);
        if (i == 100) return -1;

        *(int*)((nint)s + i * 28 + 24) = anim;
        *(int*)((nint)s + i * 28 + 12) = direction;
        *(int*)((nint)s + i * 28 + 4) = x;
        *(int*)((nint)s + i * 28 + 8) = y;
        *(int*)((nint)s + i * 28 + 20) = type;
        *(float*)((nint)s + i * 28 + 16) = angle;
        *(int*)((nint)s + i * 28) = speed;
        return i;
    }

    /// <summary>
    /// Frees a slot by setting its type to -1. The index is not range-checked, so it must be 0–99.
    /// </summary>
    public static unsafe void ProjectileListRemove(ProjectileList* d, int index) {
        *(int*)((nint)d + index * 28 + 20) = -1;
    }

    public static unsafe void ProjectileListShutdown(ProjectileList* d) {
        SpriteShutdown((Sprite*)((nint)d + 2800));
    }

    /// <summary>
    /// Advances the shared counter that SpriteFrame compares against the frame delays.
    /// </summary>
    public static void tick() {
        ticks = ticks + 1;
    }

    /// <summary>
    /// Zeros only the last-frame tick at 16 and the current animation index at 4. The animation
    /// table pointer at 8 and the datafile field at 24 are left as they were.
    /// </summary>
    public static unsafe Sprite* SpriteInit(Sprite* d) {
        *(int*)((nint)d + 16) = 0;
        *(int*)((nint)d + 4) = 0;
        return d;
    }


    public static unsafe void SpriteFree(Sprite* d) {
    }

    /// <summary>
    /// The animation table at offset 8 holds 48-byte entries; index 2 is 96 bytes past the table
    /// start. No bounds check is made.
    /// </summary>
    public static unsafe anim_t* SpriteGetAnim(Sprite* d, int index) {
        anim_t* t = (anim_t*)(*(nint*)((nint)d + 8) + index * 48);
        return t;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    public static unsafe bool SpriteSetAnim(Sprite* d, int index) {
        int t;
        if (*(int*)((nint)d + 4) != index) {
            anim_t* anim = SpriteGetAnim(d, index);

            if (anim == null) {
                t = 0;
            }
            else {
                *(int*)((nint)d + 20) = 0;
                *(int*)((nint)d + 4) = index;

                t = 1;
            }
        } else {
            t = 1;
        }

        return t != 0;
    }

    /// <summary>
    /// Example: last change at tick 100 and a delay of 5 (anim offset 20) means no change until
    /// ticks reaches 105. With 4 frames (anim offset 24), frame 3 is the last, so it wraps to 0;
    /// other frames step up by 1.
    /// </summary>
    public static unsafe void SpriteFrame(Sprite* d) {
        anim_t* anim = SpriteGetAnim(d, *(int*)((nint)d + 4));
        int nextFrameTime;
        int frame;
        nextFrameTime = *(int*)((nint)d + 16) + *(int*)((nint)anim + 20);
        if (nextFrameTime <= ticks) {
            frame = *(int*)((nint)d + 20);
            int lastFrame = *(int*)((nint)anim + 24) - 1;

            *(int*)((nint)d + 20) = *(int*)((nint)d + 20) + 1;

            if (frame == lastFrame) {
                *(int*)((nint)d + 20) = 0;
            }

            *(int*)((nint)d + 16) = ticks;
        }
    }

    /// <summary>
    /// Frees the animation table at offset 8. The datafile is unloaded only if the field at 24 is
    /// nonzero, so a sprite without one shuts down without that call.
    /// </summary>
    public static unsafe void SpriteShutdown(Sprite* d) {
        free(*(void**)((nint)d + 8));
        if (*(int*)((nint)d + 24) != 0) {
            unload_datafile(*(DATAFILE**)((nint)d + 24));
        }
    }
}
