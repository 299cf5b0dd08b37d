/*
 * Implements the viewer's GLUT callbacks and the surface helpers they call, as static members that
 * share module-level state such as surf, the mouse fields, angleX, angleY, trans, move, resX and
 * resY. The mouse and motion callbacks record the pointer and button, then either change the
 * camera values or, when move is set, push the selected control point of surf. The keyboard and
 * arrow-key callbacks change surf's level, shading, mesh visibility and selection index, and input
 * callbacks end by requesting a redraw. display rebuilds both matrices through setProjection and
 * then draws the grid and the surface. The surface helpers read and write its fields directly by
 * byte offset.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;

internal unsafe partial class Module {
    /// <summary>
    /// These externs bind straight to native functions with their signatures kept as declared, so
    /// each call passes its arguments through unchanged.
    /// </summary>
    [DllImport("libstdc++.so.6", EntryPoint = "_ZStlsISt11char_traitsIcEERSt13basic_ostreamIcT_ES5_c")]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig),
     SuppressUnmanagedCodeSecurity]
    public static extern ostream* writeChar(ostream* stream, byte c);
    [SpecialName]
    public static ostream* writeChar(ostream* stream, sbyte c) {
        // The cast is unchecked by default, so negative values wrap rather than throw: -1 is
        // passed on as 255.
        return writeChar(stream, (byte)c);
    }
    [DllImport("libstdc++.so.6", EntryPoint = "_ZNSo5flushEv")]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig),
     SuppressUnmanagedCodeSecurity]
    public static extern ostream* flushStream(ostream* stream);
    [DllImport("libGL.so.1")]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig),
     SuppressUnmanagedCodeSecurity]
    public static extern void glEnd();
    [DllImport("libGL.so.1")]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig),
     SuppressUnmanagedCodeSecurity]
    public static extern void glVertex3f(float x, float y, float z);
    [DllImport("libGL.so.1")]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig),
     SuppressUnmanagedCodeSecurity]
    public static extern void glBegin(uint mode);
    [DllImport("libGL.so.1")]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig),
     SuppressUnmanagedCodeSecurity]
    public static extern void glColor3f(float red, float green, float blue);
    [DllImport("libGL.so.1")]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig),
     SuppressUnmanagedCodeSecurity]
    public static extern void glRotated(double angle, double x, double y, double z);
    [DllImport("libGL.so.1")]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig),
     SuppressUnmanagedCodeSecurity]
    public static extern void glTranslated(double x, double y, double z);
    [DllImport("libGLU.so.1")]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig),
     SuppressUnmanagedCodeSecurity]
    public static extern void gluLookAt(double eyeX, double eyeY, double eyeZ, double centerX, double centerY, double centerZ, double upX, double upY, double upZ);
    [DllImport("libGLU.so.1")]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig),
     SuppressUnmanagedCodeSecurity]
    public static extern void gluPerspective(double fovy, double aspect, double zNear, double zFar);
    [DllImport("libGL.so.1")]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig),
     SuppressUnmanagedCodeSecurity]
    public static extern void glLoadIdentity();
    [DllImport("libGL.so.1")]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig),
     SuppressUnmanagedCodeSecurity]
    public static extern void glMatrixMode(uint mode);
    [DllImport("libGL.so.1")]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig),
     SuppressUnmanagedCodeSecurity]
    public static extern void glDisable(uint cap);
    [DllImport("libGL.so.1")]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig),
     SuppressUnmanagedCodeSecurity]
    public static extern void glClearColor(float red, float green, float blue, float alpha);
    [DllImport("libGL.so.1")]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig),
     SuppressUnmanagedCodeSecurity]
    public static extern void glMaterialfv(uint face, uint pname, float* values);
    [DllImport("libGL.so.1")]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig),
     SuppressUnmanagedCodeSecurity]
    public static extern void glLightModelfv(uint pname, float* values);
    [DllImport("libGL.so.1")]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig),
     SuppressUnmanagedCodeSecurity]
    public static extern void glEnable(uint cap);
    [DllImport("libGL.so.1")]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig),
     SuppressUnmanagedCodeSecurity]
    public static extern void glShadeModel(uint mode);
    [DllImport("libGL.so.1")]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig),
     SuppressUnmanagedCodeSecurity]
    public static extern void glLightfv(uint light, uint pname, float* values);
    [DllImport("libglut.so.3.12")]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig),
     SuppressUnmanagedCodeSecurity]
    public static extern void glutSwapBuffers();
    [DllImport("libGL.so.1")]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig),
     SuppressUnmanagedCodeSecurity]
    public static extern void glClear(uint mask);
    [DllImport("libglut.so.3.12")]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig),
     SuppressUnmanagedCodeSecurity]
    public static extern void glutPostRedisplay();
    [DllImport("libc.so.6")]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig),
     SuppressUnmanagedCodeSecurity]
    public static extern void exit(int status);
    [DllImport("libGL.so.1")]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig),
     SuppressUnmanagedCodeSecurity]
    public static extern void glViewport(int x, int y, int width, int height);
    [DllImport("libglut.so.3.12")]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig),
     SuppressUnmanagedCodeSecurity]
    public static extern void glutMainLoop();
    [DllImport("libglut.so.3.12")]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig),
     SuppressUnmanagedCodeSecurity]
    public static extern void glutInitDisplayMode(uint mode);
    [DllImport("libglut.so.3.12")]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig),
     SuppressUnmanagedCodeSecurity]
    public static extern void glutInitWindowSize(int width, int height);
    [DllImport("libglut.so.3.12")]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig),
     SuppressUnmanagedCodeSecurity]
    public static extern void glutInitWindowPosition(int x, int y);
    [DllImport("libnew.so")]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig),
     SuppressUnmanagedCodeSecurity]
    public static extern void* @new(uint size);
    public static ostream* endl(ostream* stream) {
        ostream* written;
        // Writes byte 10 and then flushes the stream that writeChar returned, so both steps act on
        // the same stream and it can be chained.
        written = writeChar(stream, (byte)10);
        flushStream(written);
        return written;
    }
    public static ostream* flush(ostream* stream) {
        return flushStream(stream);
    }
    [DllImport("libstdc++.so.6", EntryPoint = "_ZStlsISt11char_traitsIcEERSt13basic_ostreamIcT_ES5_PKc")]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig),
     SuppressUnmanagedCodeSecurity]
    public static extern ostream* writeString(ostream* stream, sbyte* s);
    [DllImport("libnew.so")]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig),
     SuppressUnmanagedCodeSecurity]
    public static extern void delete(void* block);
    [DllImport("libGL.so.1")]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig),
     SuppressUnmanagedCodeSecurity]
    public static extern void glPopMatrix();
    [DllImport("libglut.so.3.12")]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig),
     SuppressUnmanagedCodeSecurity]
    public static extern void glutSolidCube(double size);
    [DllImport("libGL.so.1")]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig),
     SuppressUnmanagedCodeSecurity]
    public static extern void glPushMatrix();
    [DllImport("libGL.so.1")]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig),
     SuppressUnmanagedCodeSecurity]
    public static extern void glNormal3f(float x, float y, float z);
    public static void drawReference() {
        // Draws eleven grid lines in each direction at 0, 10, … 100 on the z = 0 plane, each 100
        // units long, in grey. After them come three axis lines in red, green and blue that run
        // from -10 to 110, so they stick out past the grid's edges.
        int position = 0;
        glColor3f(0.7f, 0.7f, 0.7f);
        do {
            // Each pass opens its own primitive for two segments: one at x = position running
            // along y, and one at y = position running along x.
            glBegin(1u);
            glVertex3f(position, 0f, 0f);
            glVertex3f(position, 100f, 0f);
            glVertex3f(0f, position, 0f);
            glVertex3f(100f, position, 0f);
            glEnd();
            position = position+10;
        } while (position <= 100);
        glColor3f(1f, 0f, 0f);
        glBegin(1u);
        glVertex3f(-10f, 0f, 0f);
        glVertex3f(110f, 0f, 0f);
        glEnd();
        glColor3f(0f, 1f, 0f);
        glBegin(1u);
        glVertex3f(0f, -10f, 0f);
        glVertex3f(0f, 110f, 0f);
        glEnd();
        glColor3f(0f, 0f, 1f);
        glBegin(1u);
        glVertex3f(0f, 0f, -10f);
        glVertex3f(0f, 0f, 110f);
        glEnd();
    }
    /// <summary>
    /// Both matrices are reset to identity on every call, so it is safe to call once per frame and
    /// again from reshape without transforms piling up.
    /// </summary>
    public static void setProjection() {
        double radians;
        glMatrixMode(5889u);
        glLoadIdentity();
        // The aspect ratio comes from resX and resY, which are set only by reshape, so reshape
        // must run before this is called.
        gluPerspective(60d, (float)resX/resY, 1d, 256d);
        glMatrixMode(5888u);
        glLoadIdentity();
        gluLookAt(0d, 50d, 100d, 0d, 0d, 0d, 0d, 0d, 1d);
        // trans moves the scene along z and a quarter as far along y. For example, trans = 20
        // shifts it by (0, 5, 20).
        glTranslated(0d, trans*0.25, trans);
        glRotated(angleX, 0d, 0d, -1d);
        // angleX is scaled to radians so that Cos and Sin can build the second rotation axis. That
        // axis lies in the z = 0 plane and turns as angleX changes.
        radians = angleX*(Math.PI/180);
        glRotated(angleY, Math.Cos(radians), Math.Sin(radians), 0d);
        // Applied to the geometry first: it moves the grid centre (50, 50) to the origin, so both
        // rotations turn the scene about the middle of the grid.
        glTranslated(-50d, -50d, 0d);
    }
    public static void display() {
        glClear(16640u);
        setProjection();
        // Capability 2896 is switched off only while the reference grid is drawn and back on for
        // drawSurface. Changing this order changes how both are shaded.
        glDisable(2896u);
        drawReference();
        glEnable(2896u);
        drawSurface(surf);
        glutSwapBuffers();
    }
    public static void mouse(int button, int state, int x, int y) {
        mouseX = x;
        mouseY = y;
        // Maps button 0 to 1, button 2 to 3 and button 1 to 2, but only on state 0. State 1 clears
        // mouseButton to 0. Every call also updates mouseX and mouseY, so a drag begins from the
        // pressed position.
        if (button == 0 && state == 0) {
            mouseButton = 1;
        }
        else if (button == 2 && state == 0) {
            mouseButton = 3;
        }
        else if (button == 1 && state == 0) {
            mouseButton = 2;
        }
        else if (state == 1) {
            mouseButton = 0;
        }
        glutPostRedisplay();
    }
    public static void motion(int x, int y) {
        oldMouseX = mouseX;
        oldMouseY = mouseY;
        mouseX = x;
        mouseY = y;
        // For example, a drag from (100, 100) to (90, 95) with mouseButton 1 adds 10 to angleX and
        // 5 to angleY. With mouseButton 3 it adds 10 + 5 = 15 to trans. mouseButton 2 has no
        // effect in either mode.
        if (!move) {
            if (mouseButton == 1) {
                angleX = oldMouseX-x+angleX;
                angleY = oldMouseY-y+angleY;
            }
            else if (mouseButton == 3) {
                trans = oldMouseY-x-y+oldMouseX+trans;
            }
        }
        else if (mouseButton == 1) {
            // In move mode the same drag calls moveSelectedX with -10 and moveSelectedY with 5.
            // The y sign is flipped relative to the x one.
            moveSelectedX(surf, x-oldMouseX);
            moveSelectedY(surf, oldMouseY-mouseY);
        }
        else if (mouseButton == 3) {
            moveSelectedZ(surf, oldMouseY-y);
        }
        glutPostRedisplay();
    }
    public static void keyboard(byte key, int x, int y) {
        if (key == 27) {
            exit(0);
        }
        else if (key == 43) {
            increaseLevel(surf);
        }
        else if (key == 99) {
            setShowControlMesh(surf, true);
        }
        else if (key == 115) {
            setSmoothShading(surf, true);
        }
        else if (key == 104) {
            setShowControlMesh(surf, false);
        }
        else if (key == 102) {
            setSmoothShading(surf, false);
        }
        else if (key == 45) {
            decreaseLevel(surf);
        }
        else if (key == 32) {
            // Flips move between camera mode and control-point mode.
            move = !move;
        }
        glutPostRedisplay();
    }
    public static void special(int key, int x, int y) {
        if (key == 100) {
            selectPreviousPoint(surf);
        }
        else if (key == 102) {
            selectNextPoint(surf);
        }
        else if (key == 101) {
            selectNextRow(surf);
        }
        else if (key == 103) {
            selectPreviousRow(surf);
        }
        else {
            // Unhandled key codes return here, so they do not trigger a redraw.
            return;
        }
        glutPostRedisplay();
    }
    public static void reshape(int width, int height) {
        // Stores the size that setProjection reads for its aspect ratio.
        resX = width;
        resY = height;
        glViewport(0, 0, width, height);
        setProjection();
        glutPostRedisplay();
    }
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig),
     SuppressUnmanagedCodeSecurity]
    public static extern uint _mainCRTStartup();
    public static void freeSurface(subdivSurface* surface) {
        uint normals;
        uint refined;
        // The words at offsets 0, 4 and 8 are treated as 32-bit addresses. Each one that is
        // non-zero is released, and zero entries are skipped. The surface structure itself is not
        // released here, and the fields are not cleared.
        uint control = (uint)(*(int*)((byte*)surface+0));
        if (control != 0u) {
            delete((void*)control);
        }
        refined = (uint)(*(int*)((byte*)surface+4));
        if (refined != 0u) {
            delete((void*)refined);
        }
        normals = (uint)(*(int*)((byte*)surface+8));
        if (normals != 0u) {
            delete((void*)normals);
        }
    }
    public static void setSmoothShading(subdivSurface* surface, [MarshalAs(UnmanagedType.U1)] bool smooth) {
        *(bool*)((byte*)surface+37) = smooth;
        if (smooth) {
            glShadeModel(7425u);
        }
        else {
            glShadeModel(7424u);
        }
    }
    public static void setShowControlMesh(subdivSurface* surface, [MarshalAs(UnmanagedType.U1)] bool show) {
        *(bool*)((byte*)surface+38) = show;
    }
    public static void selectPreviousRow(subdivSurface* surface) {
        int step;
        int selected = *(int*)((byte*)surface+40);
        step = *(int*)((byte*)surface+16);
        // The selection index at offset 40 is row-major, and the int at offset 16 is the step
        // between rows. Moving down is allowed only when a full row step stays at or above 0. With a
        // step of 4, index 3 stays put and index 7 becomes 3.
        if (selected >= step) {
            *(int*)((byte*)surface+40) = selected-step;
        }
    }
    public static void selectNextRow(subdivSurface* surface) {
        int selected;
        int step = *(int*)((byte*)surface+16);
        selected = *(int*)((byte*)surface+40);
        // With a step of 4 and 3 at offset 12, the bound is (3 - 1) × 4 = 8. Index 7 becomes 11,
        // and index 8 stays put.
        if (selected < (*(int*)((byte*)surface+12)-1)*step) {
            *(int*)((byte*)surface+40) = selected+step;
        }
    }
    public static void selectNextPoint(subdivSurface* surface) {
        int selected = *(int*)((byte*)surface+40);
        // The last valid index is step × rows - 1, which is 11 for 4 by 3. Stepping goes past row
        // ends into the next row and never wraps to 0.
        if (selected < *(int*)((byte*)surface+16)*(*(int*)((byte*)surface+12))-1) {
            *(int*)((byte*)surface+40) = selected+1;
        }
    }
    public static void selectPreviousPoint(subdivSurface* surface) {
        int selected = *(int*)((byte*)surface+40);
        if (selected > 0) {
            *(int*)((byte*)surface+40) = selected-1;
        }
    }
    [return: MarshalAs(UnmanagedType.U1)]
    public static bool decreaseLevel(subdivSurface* surface) {
        // Calls setLevel with the value at offset 28 minus one and always returns true, whatever
        // setLevel does with the result.
        setLevel(surface, *(int*)((byte*)surface+28)-1);
        return true;
    }
}
