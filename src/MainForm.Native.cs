/*
 * Declares three nested structs of int fields, plus one IntPtr in WCA, whose fields keep
 * declaration order because C# structs default to sequential layout.
 */
using System;
using System.Windows.Forms;

namespace DiskSpace
{
    partial class MainForm : Form
    {
        struct ACCENT
        {
            public int State;
            public int Flags;
            public int Gradient;
            public int Anim;
        }
        struct RECT
        {
            public int L;
            public int T;
            public int R;
            public int B;
        }
        struct WCA
        {
            public int Attr;
            public IntPtr Data;
            public int Size;
        }
    }
}
