using System;
using System.Runtime.InteropServices;
using System.Windows.Interop;

namespace GlassmorphismLogin
{
    /// <summary>
    /// Gắn cửa sổ của Flash Player projector (một tiến trình riêng) vào vùng game của GameWindow:
    /// cửa sổ đó thành cửa sổ con không viền, luôn phủ kín host và đổi kích thước theo host.
    /// </summary>
    public class FlashHost : HwndHost
    {
        const int GWL_STYLE = -16;
        const int WS_CHILD = 0x40000000;
        const int WS_VISIBLE = 0x10000000;
        const int WS_CLIPCHILDREN = 0x02000000;
        const int WS_POPUP = unchecked((int)0x80000000);
        const int WS_CAPTION = 0x00C00000;
        const int WS_THICKFRAME = 0x00040000;
        const int WS_SYSMENU = 0x00080000;
        const int WS_MINIMIZEBOX = 0x00020000;
        const int WS_MAXIMIZEBOX = 0x00010000;
        const int SW_SHOW = 5;

        IntPtr _container;
        IntPtr _flash;

        public bool IsAttached => _flash != IntPtr.Zero;

        delegate bool EnumWindowsProc(IntPtr hwnd, IntPtr lParam);

        [DllImport("user32.dll")]
        static extern bool EnumWindows(EnumWindowsProc callback, IntPtr lParam);

        [DllImport("user32.dll")]
        static extern uint GetWindowThreadProcessId(IntPtr hwnd, out uint processId);

        [DllImport("user32.dll")]
        static extern bool GetClientRect(IntPtr hwnd, out RECT rect);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        static extern IntPtr CreateWindowEx(int exStyle, string className, string windowName, int style,
            int x, int y, int width, int height, IntPtr parent, IntPtr menu, IntPtr instance, IntPtr param);

        [DllImport("user32.dll")]
        static extern bool DestroyWindow(IntPtr hwnd);

        [DllImport("user32.dll")]
        static extern int GetWindowLong(IntPtr hwnd, int index);

        [DllImport("user32.dll")]
        static extern int SetWindowLong(IntPtr hwnd, int index, int value);

        [DllImport("user32.dll")]
        static extern IntPtr SetParent(IntPtr child, IntPtr parent);

        [DllImport("user32.dll")]
        static extern bool SetMenu(IntPtr hwnd, IntPtr menu);

        [DllImport("user32.dll")]
        static extern bool MoveWindow(IntPtr hwnd, int x, int y, int width, int height, bool repaint);

        [DllImport("user32.dll")]
        static extern bool ShowWindow(IntPtr hwnd, int cmdShow);

        [DllImport("user32.dll")]
        static extern IntPtr SetFocus(IntPtr hwnd);

        [DllImport("InputGuard.dll", CallingConvention = CallingConvention.StdCall)]
        static extern void StartGuard(IntPtr hwnd);

        /// <summary>
        /// Cửa sổ cấp cao nhất có thanh tiêu đề (WS_CAPTION) của tiến trình, hiện hay ẩn
        /// (GameWindow chạy projector ẩn), hoặc IntPtr.Zero khi chưa có.
        /// </summary>
        public static IntPtr FindProjectorWindow(int pid)
        {
            IntPtr found = IntPtr.Zero;
            EnumWindows((hwnd, _) =>
            {
                GetWindowThreadProcessId(hwnd, out uint owner);
                if (owner != pid || (GetWindowLong(hwnd, GWL_STYLE) & WS_CAPTION) != WS_CAPTION) return true;
                found = hwnd;
                return false;
            }, IntPtr.Zero);
            return found;
        }

        /// <summary>Kích thước vùng client (pixel thực).</summary>
        public static (int W, int H) GetClientSize(IntPtr hwnd)
        {
            GetClientRect(hwnd, out RECT r);
            return (r.Right - r.Left, r.Bottom - r.Top);
        }

        /// <summary>Biến cửa sổ projector của tiến trình pid thành cửa sổ con không viền, phủ kín host.</summary>
        public void Attach(IntPtr hwnd, uint pid)
        {
            GetWindowThreadProcessId(hwnd, out uint owner);
            if (owner != pid) return;   // cửa sổ đã đóng, handle không còn thuộc projector
            _flash = hwnd;
            int style = GetWindowLong(hwnd, GWL_STYLE);
            style &= ~(WS_POPUP | WS_CAPTION | WS_THICKFRAME | WS_SYSMENU | WS_MINIMIZEBOX | WS_MAXIMIZEBOX);
            SetMenu(hwnd, IntPtr.Zero);   // trước WS_CHILD: Windows không đổi menu của cửa sổ con
            SetWindowLong(hwnd, GWL_STYLE, style | WS_CHILD);
            SetParent(hwnd, _container);
            FillContainer();
            ShowWindow(hwnd, SW_SHOW);
        }

        public void Detach() => _flash = IntPtr.Zero;

        public void FocusFlash()
        {
            if (IsAttached) SetFocus(_flash);
        }

        /// <summary>Giao cửa sổ projector cho InputGuard.dll; lỗi giao diện DLL chỉ bỏ qua.</summary>
        public void StartInputGuard(IntPtr hwnd)
        {
            try { StartGuard(hwnd); } catch { }
        }

        protected override HandleRef BuildWindowCore(HandleRef hwndParent)
        {
            _container = CreateWindowEx(0, "static", "", WS_CHILD | WS_VISIBLE | WS_CLIPCHILDREN,
                0, 0, 0, 0, hwndParent.Handle, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
            return new HandleRef(this, _container);
        }

        protected override void DestroyWindowCore(HandleRef hwnd)
        {
            Detach();
            DestroyWindow(hwnd.Handle);
            _container = IntPtr.Zero;
        }

        // GameWindow đặt Width/Height của host trong FitGameArea; cửa sổ flash đi theo.
        protected override void OnWindowPositionChanged(System.Windows.Rect rcBoundingBox)
        {
            base.OnWindowPositionChanged(rcBoundingBox);
            FillContainer();
        }

        void FillContainer()
        {
            if (!IsAttached) return;
            var (w, h) = GetClientSize(_container);
            MoveWindow(_flash, 0, 0, w, h, true);
        }

        struct RECT
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }
    }
}
