/*
 * Tests through the program's own start: Module.start makes the window, the callbacks and the
 * surface once, as Main does, and every test then drives the callbacks on the thread that made the
 * window, with the surface put back as the start left it.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Threading;
using Xunit;

public unsafe class ModuleTests {
    [DllImport("libGL.so.1")]
    static extern uint glGetError();
    [DllImport("libGL.so.1")]
    static extern void glReadPixels(int x, int y, int width, int height, uint format, uint type, byte* data);
    [DllImport("libglut.so.3.12")]
    static extern int glutGetWindow();

    static readonly BlockingCollection<Action> work = new BlockingCollection<Action>();
    static readonly byte[] started = new byte[44];
    static readonly float[] control = new float[36];
    static bool begun;
    static subdivSurface* surf => Module.surf;

    static ModuleTests() {
        new Thread(() => {
            foreach (Action action in work.GetConsumingEnumerable()) {
                action();
            }
        }) { IsBackground = true }.Start();
    }
    /// <summary>
    /// Runs body on the thread that made the window: it starts the program the first time, and each
    /// time puts back the control points, flags, selection and level that the start made.
    /// </summary>
    static void test(Action body) {
        ExceptionDispatchInfo failure = null;
        using (var done = new ManualResetEventSlim()) {
            work.Add(() => {
                try {
                    if (!begun) {
                        begun = true;
                        Module.start(new string[0]);
                        // GLUT reports the window's size before the first frame.
                        Module.reshape(800, 600);
                        Marshal.Copy((IntPtr)surf, started, 0, 44);
                        Marshal.Copy((IntPtr)Module.array(surf, 0), control, 0, 36);
                    }
                    Marshal.Copy(control, 0, (IntPtr)Module.array(surf, 0), 36);
                    Marshal.Copy(started, 36, (IntPtr)((byte*)surf+36), 8);
                    Module.setLevel(surf, BitConverter.ToInt32(started, 28));
                    Module.move = false;
                    body();
                }
                catch (Exception e) {
                    failure = ExceptionDispatchInfo.Capture(e);
                }
                done.Set();
            });
            done.Wait();
        }
        failure?.Throw();
    }
    /// <summary>Draws a frame through display, asserts that GL reported no error, and returns its pixels.</summary>
    static byte[] frame() {
        while (glGetError() != 0u) {
        }
        Module.display();
        Assert.Equal(0u, glGetError());
        byte[] pixels = new byte[800*600*3];
        fixed (byte* p = pixels) {
            glReadPixels(0, 0, 800, 600, 6407u, 5121u, p);
        }
        return pixels;
    }
    static int count(byte[] pixels, byte r, byte g, byte b) {
        int n = 0;
        for (int i = 0; i < pixels.Length; i += 3) {
            if (pixels[i] == r && pixels[i+1] == g && pixels[i+2] == b) {
                n++;
            }
        }
        return n;
    }
    static int field(int offset) {
        return *(int*)((byte*)surf+offset);
    }
    static bool flag(int offset) {
        return *(bool*)((byte*)surf+offset);
    }
    static void near(float[] expected, float* actual) {
        for (int c = 0; c < expected.Length; c++) {
            Assert.Equal(expected[c], actual[c], 3);
        }
    }
    static void press(char key) {
        Module.keyboard((byte)key, 0, 0);
    }

    [Fact]
    public void StartOpensTheWindowWithTheControlGridRefinedTwice() {
        test(() => {
            Assert.NotEqual(0, glutGetWindow());
            // rows and points of the control grid, of the refined grid, and the level
            Assert.Equal(new[] { 3, 4, 9, 13, 2 }, new[] { 12, 16, 20, 24, 28 }.Select(s => BitConverter.ToInt32(started, s)));
            fixed (float* p = control) {
                near(new[] { 0f, 0f, 0f, 100f/3, 0f, 0f }, p);
                near(new[] { 0f, 50f, 0f, 100f/3, 50f, 40f, 200f/3, 50f, 40f, 100f, 50f, 0f }, p+12);
                near(new[] { 100f, 100f, 0f }, p+33);
            }
            Assert.True(flag(37) && flag(38));
            Assert.Equal(0, field(40));
            Assert.True(count(frame(), 0, 0, 0) > 0);
        });
    }
    [Fact]
    public void LeftDragTurnsAndRightDragMovesTheCamera() {
        test(() => {
            double x = Module.angleX, y = Module.angleY, trans = Module.trans;
            Module.mouse(0, 0, 100, 100);
            Module.motion(90, 95);
            Module.mouse(0, 1, 90, 95);
            Assert.Equal(new[] { x+10, y+5, trans }, new[] { Module.angleX, Module.angleY, Module.trans });
            Module.mouse(2, 0, 100, 100);
            Module.motion(90, 95);
            Module.mouse(2, 1, 90, 95);
            Assert.Equal(new[] { x+10, y+5, trans+15 }, new[] { Module.angleX, Module.angleY, Module.trans });
            near(control, Module.array(surf, 0));
        });
    }
    [Fact]
    public void PlusAndMinusChangeTheLevelBetween0And5() {
        test(() => {
            press('+');
            Assert.Equal(new[] { 3, 17, 25 }, new[] { field(28), field(20), field(24) });
            press('-');
            press('-');
            press('-');
            Assert.Equal(new[] { 0, 3, 4 }, new[] { field(28), field(20), field(24) });
            near(control, Module.array(surf, 4));
            press('-');
            Assert.Equal(new[] { 0, 3, 4 }, new[] { field(28), field(20), field(24) });
            for (int i = 0; i < 6; i++) {
                press('+');
            }
            Assert.Equal(new[] { 5, 65, 97 }, new[] { field(28), field(20), field(24) });
        });
    }
    [Fact]
    public void OneStepKeepsEndsHalvesEdgesAndWeighsInnerPointsOneSixOne() {
        test(() => {
            Module.setLevel(surf, 1);
            Assert.Equal(new[] { 5, 7 }, new[] { field(20), field(24) });
            float* p = Module.array(surf, 4);
            float* m = Module.array(surf, 8);
            // The middle control row has z 0, 40, 40, 0 and the outer rows lie flat, so along that
            // row z becomes 0, 20, 35, 40, 35, 20, 0, then half of it on the edge row 1 and six
            // eighths of it on the inner row 2.
            near(new[] { 0f, 0f, 0f, 50f/3, 0f, 0f }, p);
            near(new[] { 50f, 25f, 20f }, p+(7+3)*3);
            near(new[] { 100f/3, 50f, 26.25f, 50f, 50f, 30f }, p+(14+2)*3);
            near(new[] { 100f, 100f, 0f }, p+34*3);
            // Flat at the corners; at (1, 3) the surface rises along y, so the normal leans to -y:
            // across (100/3, 0, 0) and (0, 50, 30) it is (0, -3, 5) / sqrt(34).
            near(new[] { 0f, 0f, 1f }, m);
            near(new[] { 0f, 0f, 1f }, m+34*3);
            near(new[] { 0f, -3f/(float)Math.Sqrt(34), 5f/(float)Math.Sqrt(34) }, m+(7+3)*3);
        });
    }
    [Fact]
    public void InMoveModeDragsMoveTheSelectedPointAndTheSurfaceFollows() {
        test(() => {
            press(' ');
            Module.mouse(0, 0, 100, 100);
            Module.motion(90, 95);
            Module.mouse(0, 1, 90, 95);
            near(new[] { -10f, 5f, 0f }, Module.array(surf, 0));
            near(new[] { -10f, 5f, 0f }, Module.array(surf, 4));
            Module.mouse(2, 0, 100, 100);
            Module.motion(100, 90);
            Module.mouse(2, 1, 100, 90);
            near(new[] { -10f, 5f, 10f }, Module.array(surf, 0));
            near(new[] { -10f, 5f, 10f }, Module.array(surf, 4));
            Assert.Equal(new[] { 9, 13 }, new[] { field(20), field(24) });
        });
    }
    [Fact]
    public void ArrowKeysMoveTheSelectionWithinTheGrid() {
        test(() => {
            // up, right, left and down, as GLUT numbers them
            int[] keys = { 101, 101, 101, 102, 102, 102, 102, 100, 103, 103, 103, 100, 100, 100 };
            int[] selected = { 4, 8, 8, 9, 10, 11, 11, 10, 6, 2, 2, 1, 0, 0 };
            for (int i = 0; i < keys.Length; i++) {
                Module.special(keys[i], 0, 0);
                Assert.Equal(selected[i], field(40));
            }
        });
    }
    [Fact]
    public void KeysHideAndShowTheMeshAndSwitchBetweenFacetsAndSmoothShading() {
        test(() => {
            press('h');
            Assert.False(flag(38));
            byte[] hidden = frame();
            Assert.Equal(0, count(hidden, 0, 0, 0));
            press('c');
            Assert.True(flag(38));
            byte[] shown = frame();
            // black lines and cubes, the selected cube red
            Assert.True(count(shown, 0, 0, 0) > 0);
            Assert.True(count(shown, 255, 0, 0) > count(hidden, 255, 0, 0));
            press('f');
            Assert.Equal(0u, glGetError());
            Assert.False(flag(37));
            Assert.False(frame().SequenceEqual(shown));
            press('s');
            Assert.Equal(0u, glGetError());
            Assert.True(flag(37));
            Assert.True(frame().SequenceEqual(shown));
        });
    }
}
