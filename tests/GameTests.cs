/*
 * Tests the engine against data/x.dat through one shared Engine fixture, checking raw fields at
 * the same byte offsets that the engine uses. Play feeds held keys to the real game loop and stops
 * it from a second thread by pressing Escape.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using Xunit;

public class Engine : IDisposable
{
    /// <summary>
    /// Stores the result instead of throwing, so a failed start shows up as an assertion.
    /// </summary>
    public int Started = Module.InitializeGameEngine(0);

    public void Dispose() => Module.ShutdownGameEngine();
}

public unsafe class GameTests : IClassFixture<Engine>
{
    [DllImport("alleg")]
    static extern int getpixel(BITMAP* Bmp, int X, int Y);

    readonly Engine engine;

    public GameTests(Engine engine) => this.engine = engine;

    /// <summary>
    /// Gives native calls a null-terminated ANSI copy of s.
    /// </summary>
    static sbyte* S(string s) => (sbyte*)Marshal.StringToHGlobalAnsi(s);

    static int At(void* d, int offset) => *(int*)((nint)d + offset);

    static int[] Fields(void* d, params int[] offsets) => Array.ConvertAll(offsets, o => At(d, o));

    [Fact]
    public void StartLoadsXHisShotsAndSounds()
    {
        Assert.Equal(0, engine.Started);
        // data/x.dat holds two player animations; the shot sprite holds one.
        Assert.Equal(new[] { 2, 1 }, Fields(Module.player, 28, 88 + 2800));
        Assert.NotEqual(0, *(nint*)((nint)Module.player + 2920));
    }

    [Fact]
    public void LoadReadsAnimsFromProperties()
    {
        byte* mem = stackalloc byte[32];
        Sprite* sprite = (Sprite*)mem;
        Assert.Equal(-1, Module.SpriteLoad(sprite, S("data/missing.dat")));
        Assert.Equal(0, Module.SpriteLoad(sprite, S("data/x.dat")));
        Assert.Equal(2, At(sprite, 0));
        // Anim 0 starts at entry 0 with one frame; anim 1 starts at entry 1 with two frames, and
        // both are 30 px wide.
        Assert.Equal(new[] { 10, 1, 0, 0, 30, 0 }, Fields(Module.SpriteGetAnim(sprite, 0), 20, 24, 28, 32, 36, 40));
        Assert.Equal(new[] { 8, 2, -2, 0, 30, 1 }, Fields(Module.SpriteGetAnim(sprite, 1), 20, 24, 28, 32, 36, 40));
        Module.SpriteShutdown(sprite);
    }

    [Fact]
    public void FrameAdvancesOnceItsDelayHasPassed()
    {
        byte* mem = stackalloc byte[32];
        Sprite* sprite = Module.SpriteInit((Sprite*)mem);
        Module.SpriteLoad(sprite, S("data/x.dat"));
        Module.SpriteSetAnim(sprite, 1);
        // Setting the sprite's last-advance tick (offset 16) to now means no delay has passed, so
        // frame 0 stays.
        Module.ticks = 40000;
        *(int*)((nint)sprite + 16) = Module.ticks;
        Module.SpriteFrame(sprite);
        Assert.Equal(0, At(sprite, 20));
        *(int*)((nint)sprite + 16) = Module.ticks - 8;
        // Anim 1's delay is 8, so a tick stamp 8 behind advances it to frame 1.
        Module.SpriteFrame(sprite);
        Assert.Equal(1, At(sprite, 20));
        *(int*)((nint)sprite + 16) = Module.ticks - 8;
        // A second advance wraps back to frame 0, since the animation has two frames.
        Module.SpriteFrame(sprite);
        Assert.Equal(0, At(sprite, 20));
        Module.SpriteShutdown(sprite);
    }

    [Fact]
    public void RenderPlacesTheFrameByItsOffsetsForEitherFlip()
    {
        // An object takes 88 bytes, with its sprite at offset 28.
        byte* mem = stackalloc byte[88];
        Object* x = Module.ObjectInit((Object*)mem);
        Module.SpriteLoad((Sprite*)((nint)x + 28), S("data/x.dat"));
        BITMAP* bmp = Module.create_bitmap(80, 60);
        int px = 20, py = 10;
        Module.ObjectSetPosition(x, &px, &py);
        Module.ObjectSetAnim(x, 1);
        foreach (int flip in new[] { 1, 0 }) {
            Module.ObjectSetFlip(x, flip);
            Module.clear_bitmap(bmp);
            Module.ObjectRender(x, bmp);
            // Unmirrored, 20 minus the -2 offset gives 22; mirrored, the frame starts at 18.
            int left = flip == 1 ? 22 : 18;
            Assert.Equal(0, getpixel(bmp, left - 1, 10));
            Assert.NotEqual(0, getpixel(bmp, left, 10));
            // The frame covers 30 columns and rows 10 to 43.
            Assert.NotEqual(0, getpixel(bmp, left + 29, 43));
            Assert.Equal(0, getpixel(bmp, left + 30, 43));
            Assert.Equal(0, getpixel(bmp, left, 9));
            Assert.Equal(0, getpixel(bmp, left, 44));
        }
        Module.destroy_bitmap(bmp);
        Module.SpriteShutdown((Sprite*)((nint)x + 28));
    }

    static void Play(int milliseconds, params int[] keys)
    {
        foreach (int k in keys) Module.key[k] = 1;
        // ProcessGameEngine blocks this thread until the timer thread sets Escape.
        new Thread(() => { Thread.Sleep(milliseconds); Module.key[59] = 1; }).Start();
        Module.ProcessGameEngine();
        // Clears every key these tests use, so the next Play starts with nothing held.
        foreach (int k in new[] { 24, 59, 82, 83 }) Module.key[k] = 0;
    }

    [Fact]
    public void ArrowsRunXAndLettingGoStandsHim()
    {
        int x = At(Module.player, 20);
        // About 200 ms at 60 ticks a second gives roughly 12 steps of 2 px.
        Play(200, 83);
        Assert.True(At(Module.player, 20) > x);
        // Offsets 60, 68 and 64 are flip, moving and state.
        Assert.Equal(new[] { 1, 1, 1 }, Fields(Module.player, 60, 68, 64));
        x = At(Module.player, 20);
        Play(200, 82);
        Assert.True(At(Module.player, 20) < x);
        Assert.Equal(new[] { 0, 1, 1 }, Fields(Module.player, 60, 68, 64));
        Play(100);
        Assert.Equal(new[] { 0, 0 }, Fields(Module.player, 68, 64));
    }

    [Fact]
    public void XFiresOneShotAPressThatFliesTheWayXFaces()
    {
        ProjectileList* shots = (ProjectileList*)((nint)Module.player + 88);
        // Facing right, so the shot spawns ahead and flies with direction +1.
        Module.ObjectSetFlip((Object*)Module.player, 1);
        // Holding X for 300 ms fires exactly one shot: slot 0 is taken and slot 1 stays free.
        Play(300, 24);
        Assert.Equal(new[] { 0, -1 }, Fields(shots, 20, 48));
        Assert.Equal(1, At(shots, 12));
        Assert.True(At(shots, 4) > At(Module.player, 20) + 30);
        // About 96 ticks at 4 px each carries the shot past x 320.
        Play(1600);
        Assert.Equal(-1, At(shots, 20));
        // A fresh press reuses the freed slot 0.
        Play(100, 24);
        Assert.Equal(new[] { 0, -1 }, Fields(shots, 20, 48));
        byte* full = stackalloc byte[2832];
        for (int i = 0; i < 100; ++i) Module.ProjectileListRemove((ProjectileList*)full, i);
        // Once every slot is marked free, adds fill slots in order and the 101st returns -1.
        for (int i = 0; i < 100; ++i) Assert.Equal(i, Module.ProjectileListAdd((ProjectileList*)full, 4, 0, 0, 1, 0, 0, 0));
        Assert.Equal(-1, Module.ProjectileListAdd((ProjectileList*)full, 4, 0, 0, 1, 0, 0, 0));
        // The word just past the last slot stays zero, so adds write only inside the 100 slots.
        Assert.Equal(0, At(full, 2800));
    }
}
