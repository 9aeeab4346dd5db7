// Stand-in for the shell's Win32 window wrapper. A window of this process is handled through
// WinForms; a window of another process through the X server of the display (Xlib). What X has
// no counterpart for (thread input, enabling another program's window) does nothing.
using System;
using System.Collections;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Sage.UI.WindowsAPI
{
    public static class Win32Const
    {
        public const int SW_RESTORE = 9;
        public const int SWP_NOSIZE = 0x0001;
        public const int SWP_NOMOVE = 0x0002;
    }

    public class Win32Window
    {
        private readonly IntPtr _handle;

        public Win32Window(IntPtr handle)
        {
            _handle = handle;
        }

        public IntPtr Handle
        {
            get { return _handle; }
        }

        public bool IsNull
        {
            get { return _handle == IntPtr.Zero; }
        }

        private Control Own
        {
            get { return IsNull ? null : Control.FromHandle(_handle); }
        }

        public bool IsWindow()
        {
            return Own != null || X.Exists(_handle);
        }

        public bool IsWindowVisible()
        {
            Control own = Own;
            return own != null ? own.Visible : X.IsViewable(_handle);
        }

        public bool Minimized
        {
            get
            {
                Form form = Own as Form;
                return form != null ? form.WindowState == FormWindowState.Minimized : X.Exists(_handle) && !X.IsViewable(_handle);
            }
        }

        /// <summary>
        /// For a form of this process the command is ignored and the form is always set to Normal,
        /// and for other windows anything but SW_RESTORE does nothing; Win32's ShowWindow applies
        /// whichever show command it is given.
        /// </summary>
        public void ShowWindow(int command)
        {
            Form form = Own as Form;
            if (form != null)
            {
                form.WindowState = FormWindowState.Normal;
            }
            else if (command == Win32Const.SW_RESTORE)
            {
                X.Call(_handle, X.XMapRaised);
            }
        }

        public void SetForegroundWindow()
        {
            Form form = Own as Form;
            if (form != null)
            {
                form.Activate();
            }
            else
            {
                X.Raise(_handle, true);
            }
        }

        public void SetActiveWindow()
        {
            SetForegroundWindow();
        }

        /// <summary>
        /// Position, size, flags and insertAfter are ignored and the window is only raised, whereas
        /// Win32's SetWindowPos moves, sizes and orders the window as the flags direct.
        /// </summary>
        public void SetWindowPos(IntPtr insertAfter, int x, int y, int cx, int cy, int flags)
        {
            Control own = Own;
            if (own != null)
            {
                own.BringToFront();
            }
            else
            {
                X.Raise(_handle, false);
            }
        }

        /// <summary>
        /// For a window of this process this gives a null window, whereas Win32's GetTopWindow
        /// returns the top child of any window.
        /// </summary>
        public Win32Window GetTopWindow()
        {
            return new Win32Window(Own != null ? IntPtr.Zero : X.TopChild(_handle));
        }

        public static Win32Window ForegroundWindow
        {
            get { return new Win32Window(X.Focus()); }
        }

        /// <summary>This process for its own windows; 0 where X does not know the owner.</summary>
        public int ProcessId
        {
            get { return Own != null ? System.Diagnostics.Process.GetCurrentProcess().Id : 0; }
        }

        public int ThreadId
        {
            // Always 0 in this stub, whereas Win32 reports the thread that created a window.
            get { return 0; }
        }

        public static ArrayList GetThreadWindows(int threadId)
        {
            return new ArrayList();
        }

        public void AttachThreadInput(int threadId)
        {
        }

        public void DetachThreadInput(int threadId)
        {
        }

        public void EnableWindow(bool enable)
        {
            Control own = Own;
            if (own != null)
            {
                own.Enabled = enable;
            }
        }

        /// <summary>
        /// Another process's window always counts as enabled here, whereas Win32's IsWindowEnabled
        /// reports its real state.
        /// </summary>
        public bool IsWindowEnabled()
        {
            Control own = Own;
            return own == null || own.Enabled;
        }

        /// <summary>Calls into Xlib on a display connection of its own.</summary>
        private static class X
        {
            private const string Lib = "libX11.so.6";
            private const int IsViewableState = 2;

            [StructLayout(LayoutKind.Sequential)]
            private struct XWindowAttributes
            {
                public int x, y, width, height, border_width, depth;
                public IntPtr visual, root;
                public int c_class, bit_gravity, win_gravity, backing_store;
                public IntPtr backing_planes, backing_pixel;
                public int save_under;
                public IntPtr colormap;
                public int map_installed, map_state;
                public IntPtr all_event_masks, your_event_mask, do_not_propagate_mask;
                public int override_redirect;
                public IntPtr screen;
            }

            [DllImport(Lib)] private static extern IntPtr XOpenDisplay(IntPtr name);
            [DllImport(Lib)] private static extern IntPtr XDefaultRootWindow(IntPtr display);
            [DllImport(Lib)] private static extern int XQueryTree(IntPtr display, IntPtr window, out IntPtr root, out IntPtr parent, out IntPtr children, out int count);
            [DllImport(Lib)] private static extern int XFree(IntPtr data);
            [DllImport(Lib)] private static extern int XGetWindowAttributes(IntPtr display, IntPtr window, ref XWindowAttributes attributes);
            [DllImport(Lib)] internal static extern int XMapRaised(IntPtr display, IntPtr window);
            [DllImport(Lib)] private static extern int XRaiseWindow(IntPtr display, IntPtr window);
            [DllImport(Lib)] private static extern int XSetInputFocus(IntPtr display, IntPtr window, int revertTo, IntPtr time);
            [DllImport(Lib)] private static extern int XGetInputFocus(IntPtr display, out IntPtr window, out int revertTo);
            [DllImport(Lib)] private static extern int XSync(IntPtr display, bool discard);

            private static IntPtr _display;

            private static IntPtr Display
            {
                get
                {
                    if (_display == IntPtr.Zero)
                    {
                        _display = XOpenDisplay(IntPtr.Zero);
                    }
                    return _display;
                }
            }

            private static IntPtr[] Children(IntPtr window, out IntPtr parent)
            {
                IntPtr root, children;
                int count;
                parent = IntPtr.Zero;
                if (XQueryTree(Display, window, out root, out parent, out children, out count) == 0)
                {
                    return new IntPtr[0];
                }
                IntPtr[] result = new IntPtr[count];
                if (count > 0)
                {
                    Marshal.Copy(children, result, 0, count);
                    XFree(children);
                }
                return result;
            }

            private static bool Contains(IntPtr under, IntPtr window)
            {
                IntPtr parent;
                foreach (IntPtr child in Children(under, out parent))
                {
                    if (child == window || Contains(child, window))
                    {
                        return true;
                    }
                }
                return false;
            }

            /// <summary>Looks the window up in the tree, so no call is made on a window that is gone.</summary>
            internal static bool Exists(IntPtr window)
            {
                lock (typeof(X))
                {
                    return window != IntPtr.Zero && Display != IntPtr.Zero && Contains(XDefaultRootWindow(Display), window);
                }
            }

            /// <summary>The top-level window (a child of the root) that holds this one.</summary>
            private static IntPtr TopLevel(IntPtr window)
            {
                IntPtr root = XDefaultRootWindow(Display);
                IntPtr parent;
                while (window != root && Children(window, out parent) != null && parent != root && parent != IntPtr.Zero)
                {
                    window = parent;
                }
                return window;
            }

            internal static bool IsViewable(IntPtr window)
            {
                lock (typeof(X))
                {
                    XWindowAttributes attributes = new XWindowAttributes();
                    return Exists(window) && XGetWindowAttributes(Display, TopLevel(window), ref attributes) != 0 && attributes.map_state == IsViewableState;
                }
            }

            internal static void Call(IntPtr window, Func<IntPtr, IntPtr, int> call)
            {
                lock (typeof(X))
                {
                    if (Exists(window))
                    {
                        call(Display, TopLevel(window));
                        XSync(Display, false);
                    }
                }
            }

            internal static void Raise(IntPtr window, bool focus)
            {
                lock (typeof(X))
                {
                    Call(window, XRaiseWindow);
                    if (focus && IsViewable(window))
                    {
                        XSetInputFocus(Display, TopLevel(window), 2, IntPtr.Zero);
                        XSync(Display, false);
                    }
                }
            }

            internal static IntPtr TopChild(IntPtr window)
            {
                lock (typeof(X))
                {
                    IntPtr parent;
                    IntPtr[] children = Exists(window) ? Children(window, out parent) : new IntPtr[0];
                    return children.Length == 0 ? IntPtr.Zero : children[children.Length - 1];
                }
            }

            internal static IntPtr Focus()
            {
                lock (typeof(X))
                {
                    IntPtr window = IntPtr.Zero;
                    int revertTo;
                    if (Display != IntPtr.Zero)
                    {
                        XGetInputFocus(Display, out window, out revertTo);
                    }
                    return window;
                }
            }
        }
    }
}
