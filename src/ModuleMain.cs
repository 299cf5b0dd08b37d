/*
 * The other half of Module: the types that Module.cs points to, the module-level state that its
 * callbacks share, the GLUT calls that only the start needs, the surface helpers that the callbacks
 * call, and Main. A subdivSurface is 44 bytes reached by byte offset: 0, 4 and 8 hold the 32-bit
 * addresses of the control points, the refined points and their normals, each an array of float
 * x, y, z; 12 and 16 the rows and points per row of the control grid; 20 and 24 those of the
 * refined grid; 28 the level; 37 smooth shading; 38 control mesh shown; 40 the selected point.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;

/// <summary>The C++ runtime's output stream, only ever handled by address.</summary>
internal struct ostream {
}
[StructLayout(LayoutKind.Sequential, Size = 44)]
internal struct subdivSurface {
}

internal unsafe partial class Module {
    public static subdivSurface* surf;
    public static int mouseX;
    public static int mouseY;
    public static int oldMouseX;
    public static int oldMouseY;
    public static int mouseButton;
    public static double angleX;
    public static double angleY;
    public static double trans;
    public static bool move;
    public static int resX;
    public static int resY;

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void displayCallback();
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void pointCallback(int x, int y);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void mouseCallback(int button, int state, int x, int y);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void keyboardCallback(byte key, int x, int y);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void specialCallback(int key, int x, int y);
    // GLUT keeps only the function pointers, so the delegates behind them must stay reachable.
    static readonly displayCallback displayFunc = display;
    static readonly pointCallback reshapeFunc = reshape;
    static readonly mouseCallback mouseFunc = mouse;
    static readonly pointCallback motionFunc = motion;
    static readonly keyboardCallback keyboardFunc = keyboard;
    static readonly specialCallback specialFunc = special;

    [DllImport("libglut.so.3.12")]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig),
     SuppressUnmanagedCodeSecurity]
    public static extern void glutInit(int* argcp, sbyte** argv);
    [DllImport("libglut.so.3.12")]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig),
     SuppressUnmanagedCodeSecurity]
    public static extern int glutCreateWindow(sbyte* title);
    [DllImport("libglut.so.3.12")]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig),
     SuppressUnmanagedCodeSecurity]
    public static extern void glutDisplayFunc(displayCallback func);
    [DllImport("libglut.so.3.12")]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig),
     SuppressUnmanagedCodeSecurity]
    public static extern void glutReshapeFunc(pointCallback func);
    [DllImport("libglut.so.3.12")]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig),
     SuppressUnmanagedCodeSecurity]
    public static extern void glutMouseFunc(mouseCallback func);
    [DllImport("libglut.so.3.12")]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig),
     SuppressUnmanagedCodeSecurity]
    public static extern void glutMotionFunc(pointCallback func);
    [DllImport("libglut.so.3.12")]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig),
     SuppressUnmanagedCodeSecurity]
    public static extern void glutKeyboardFunc(keyboardCallback func);
    [DllImport("libglut.so.3.12")]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig),
     SuppressUnmanagedCodeSecurity]
    public static extern void glutSpecialFunc(specialCallback func);
    // std::cout is a data symbol, so its address comes from the dynamic loader; ios_base::Init's
    // constructor builds the standard streams before the first write.
    [DllImport("libdl.so.2")]
    static extern void* dlopen(string file, int mode);
    [DllImport("libdl.so.2")]
    static extern void* dlsym(void* handle, string name);
    [DllImport("libstdc++.so.6", EntryPoint = "_ZNSt8ios_base4InitC1Ev")]
    static extern void initStreams(byte* init);

    public static void Main(string[] args) {
        start(args);
        glutMainLoop();
        freeSurface(surf);
    }
    /// <summary>
    /// Everything that Main does before glutMainLoop: GLUT and its window, the callbacks, the
    /// lighting, the surface of 3 rows of 4 control points, and the key help on std::cout.
    /// </summary>
    public static void start(string[] args) {
        byte streams;
        int argc = args.Length+1;
        sbyte** argv = (sbyte**)Marshal.AllocHGlobal((argc+1)*sizeof(sbyte*));
        float* v = stackalloc float[4];
        float* p;
        argv[0] = (sbyte*)Marshal.StringToHGlobalAnsi(Environment.GetCommandLineArgs()[0]);
        for (int i = 1; i < argc; i++) {
            argv[i] = (sbyte*)Marshal.StringToHGlobalAnsi(args[i-1]);
        }
        argv[argc] = null;
        glutInit(&argc, argv);
        // Double-buffered RGB with a depth buffer.
        glutInitDisplayMode(18u);
        glutInitWindowSize(800, 600);
        glutInitWindowPosition(100, 100);
        glutCreateWindow((sbyte*)Marshal.StringToHGlobalAnsi("Subdivision surface"));
        glutDisplayFunc(displayFunc);
        glutReshapeFunc(reshapeFunc);
        glutMouseFunc(mouseFunc);
        glutMotionFunc(motionFunc);
        glutKeyboardFunc(keyboardFunc);
        glutSpecialFunc(specialFunc);
        glClearColor(1f, 1f, 1f, 1f);
        glEnable(2929u);
        // Light 0 shines from the viewer: its position is set while the modelview is identity.
        v[0] = 0f; v[1] = 0f; v[2] = 1f; v[3] = 0f;
        glLightfv(16384u, 4611u, v);
        glEnable(16384u);
        v[0] = 0.3f; v[1] = 0.3f; v[2] = 0.3f; v[3] = 1f;
        glLightModelfv(2899u, v);
        v[0] = 0.3f; v[1] = 0.6f; v[2] = 0.9f;
        glMaterialfv(1032u, 5634u, v);
        // Rows run along x from 0 to 100 and lie from y = 0 to 100; the two inner points stand at 40.
        surf = (subdivSurface*)@new((uint)sizeof(subdivSurface));
        p = (float*)@new(3u*4u*12u);
        *(int*)((byte*)surf+0) = (int)p;
        *(int*)((byte*)surf+12) = 3;
        *(int*)((byte*)surf+16) = 4;
        for (int i = 0; i < 12; i++) {
            p[i*3] = i%4*100f/3f;
            p[i*3+1] = i/4*50f;
            p[i*3+2] = i/4 == 1 && i%4%3 != 0 ? 40f : 0f;
        }
        setLevel(surf, 2);
        setShowControlMesh(surf, true);
        setSmoothShading(surf, true);
        *(int*)((byte*)surf+40) = 0;
        initStreams(&streams);
        writeHelp((ostream*)dlsym(dlopen("libstdc++.so.6", 2), "_ZSt4cout"));
    }
    public static void writeHelp(ostream* stream) {
        string[] lines = {
            "Keys:",
            "  + / -         finer / coarser surface (levels 0 to 5)",
            "  s / f         smooth / faceted shading",
            "  c / h         show / hide the control mesh",
            "  Up / Down     select the control point a row forward / back",
            "  Right / Left  select the next / previous control point",
            "  space         switch the mouse between the camera and the selected point",
            "  Esc           quit",
            "Mouse:",
            "  left drag     turn the view; when moving a point, move it in x and y",
            "  right drag    move the view; when moving a point, move it in z",
        };
        foreach (string line in lines) {
            IntPtr s = Marshal.StringToHGlobalAnsi(line);
            endl(writeString(stream, (sbyte*)s));
            Marshal.FreeHGlobal(s);
        }
    }
    /// <summary>The float array whose 32-bit address is kept at that offset of the surface.</summary>
    public static float* array(subdivSurface* surface, int offset) {
        return (float*)(uint)(*(int*)((byte*)surface+offset));
    }
    /// <summary>
    /// Sets the level and rebuilds the refined points and normals from the control points; false,
    /// with nothing changed, for a level outside 0 to 5.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    public static bool setLevel(subdivSurface* surface, int level) {
        int rows = *(int*)((byte*)surface+12);
        int points = *(int*)((byte*)surface+16);
        float* c;
        float* p;
        float* m;
        if (level < 0 || level > 5) {
            return false;
        }
        *(int*)((byte*)surface+28) = level;
        delete(array(surface, 4));
        delete(array(surface, 8));
        p = (float*)@new((uint)(rows*points*12));
        c = array(surface, 0);
        for (int i = 0; i < rows*points*3; i++) {
            p[i] = c[i];
        }
        for (int l = 0; l < level; l++) {
            // Every row first, then every column of the widened grid.
            int wide = 2*points-1;
            float* r = (float*)@new((uint)(rows*wide*12));
            for (int i = 0; i < rows; i++) {
                refine(p+i*points*3, points, 3, r+i*wide*3);
            }
            delete(p);
            p = (float*)@new((uint)((2*rows-1)*wide*12));
            for (int j = 0; j < wide; j++) {
                refine(r+j*3, rows, wide*3, p+j*3);
            }
            delete(r);
            rows = 2*rows-1;
            points = wide;
        }
        // Each normal crosses the difference across the point along its row with the one down its
        // column, one-sided at the borders.
        m = (float*)@new((uint)(rows*points*12));
        for (int i = 0; i < rows; i++) {
            for (int j = 0; j < points; j++) {
                unitNormal(p+(i*points+Math.Max(j-1, 0))*3, p+(i*points+Math.Min(j+1, points-1))*3,
                           p+(Math.Max(i-1, 0)*points+j)*3, p+(Math.Min(i+1, rows-1)*points+j)*3,
                           m+(i*points+j)*3);
            }
        }
        *(int*)((byte*)surface+4) = (int)p;
        *(int*)((byte*)surface+8) = (int)m;
        *(int*)((byte*)surface+20) = rows;
        *(int*)((byte*)surface+24) = points;
        return true;
    }
    /// <summary>
    /// One step of cubic B-spline subdivision on count points lying step floats apart from p: the
    /// 2 count - 1 new points go step floats apart from q, the end points stay where they are.
    /// </summary>
    public static void refine(float* p, int count, int step, float* q) {
        for (int c = 0; c < 3; c++) {
            q[c] = p[c];
            q[(2*count-2)*step+c] = p[(count-1)*step+c];
            for (int i = 0; i < count-1; i++) {
                q[(2*i+1)*step+c] = (p[i*step+c]+p[(i+1)*step+c])/2f;
            }
            for (int i = 1; i < count-1; i++) {
                q[2*i*step+c] = (p[(i-1)*step+c]+6f*p[i*step+c]+p[(i+1)*step+c])/8f;
            }
        }
    }
    /// <summary>Writes the unit cross product of b - a and d - c to m.</summary>
    public static void unitNormal(float* a, float* b, float* c, float* d, float* m) {
        float ux = b[0]-a[0], uy = b[1]-a[1], uz = b[2]-a[2];
        float vx = d[0]-c[0], vy = d[1]-c[1], vz = d[2]-c[2];
        float x = uy*vz-uz*vy, y = uz*vx-ux*vz, z = ux*vy-uy*vx;
        float s = (float)Math.Sqrt(x*x+y*y+z*z);
        m[0] = x/s;
        m[1] = y/s;
        m[2] = z/s;
    }
    [return: MarshalAs(UnmanagedType.U1)]
    public static bool increaseLevel(subdivSurface* surface) {
        setLevel(surface, *(int*)((byte*)surface+28)+1);
        return true;
    }
    public static void moveSelectedX(subdivSurface* surface, int delta) {
        moveSelected(surface, 0, delta);
    }
    public static void moveSelectedY(subdivSurface* surface, int delta) {
        moveSelected(surface, 1, delta);
    }
    public static void moveSelectedZ(subdivSurface* surface, int delta) {
        moveSelected(surface, 2, delta);
    }
    /// <summary>Adds delta to coordinate c of the selected control point and rebuilds the surface.</summary>
    public static void moveSelected(subdivSurface* surface, int c, int delta) {
        array(surface, 0)[*(int*)((byte*)surface+40)*3+c] += delta;
        setLevel(surface, *(int*)((byte*)surface+28));
    }
    public static void drawSurface(subdivSurface* surface) {
        float* p = array(surface, 4);
        float* c = array(surface, 0);
        float* facet = stackalloc float[3];
        int points = *(int*)((byte*)surface+24);
        int rows;
        int columns;
        glBegin(7u);
        for (int k = 0; k < (*(int*)((byte*)surface+20)-1)*points; k++) {
            if (k%points == points-1) {
                continue;
            }
            // Without smooth shading the quad gets one normal across its diagonals.
            if (!*(bool*)((byte*)surface+37)) {
                unitNormal(p+k*3, p+(k+points+1)*3, p+(k+1)*3, p+(k+points)*3, facet);
                glNormal3f(facet[0], facet[1], facet[2]);
            }
            drawVertex(surface, k);
            drawVertex(surface, k+1);
            drawVertex(surface, k+points+1);
            drawVertex(surface, k+points);
        }
        glEnd();
        if (!*(bool*)((byte*)surface+38)) {
            return;
        }
        rows = *(int*)((byte*)surface+12);
        columns = *(int*)((byte*)surface+16);
        glDisable(2896u);
        glColor3f(0f, 0f, 0f);
        for (int i = 0; i < rows; i++) {
            drawLine(c+i*columns*3, columns, 3);
        }
        for (int j = 0; j < columns; j++) {
            drawLine(c+j*3, rows, columns*3);
        }
        for (int k = 0; k < rows*columns; k++) {
            if (k == *(int*)((byte*)surface+40)) {
                glColor3f(1f, 0f, 0f);
            }
            else {
                glColor3f(0f, 0f, 0f);
            }
            glPushMatrix();
            glTranslated(c[k*3], c[k*3+1], c[k*3+2]);
            glutSolidCube(2d);
            glPopMatrix();
        }
        glEnable(2896u);
    }
    /// <summary>Refined point k, with its own normal under smooth shading.</summary>
    public static void drawVertex(subdivSurface* surface, int k) {
        float* p = array(surface, 4)+k*3;
        float* m = array(surface, 8)+k*3;
        if (*(bool*)((byte*)surface+37)) {
            glNormal3f(m[0], m[1], m[2]);
        }
        glVertex3f(p[0], p[1], p[2]);
    }
    /// <summary>A line strip through count points lying step floats apart from p.</summary>
    public static void drawLine(float* p, int count, int step) {
        glBegin(3u);
        for (int i = 0; i < count; i++) {
            glVertex3f(p[i*step], p[i*step+1], p[i*step+2]);
        }
        glEnd();
    }
}
