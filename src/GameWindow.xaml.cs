using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;

namespace GlassmorphismLogin
{
    /// <summary>
    /// Cửa sổ chơi game riêng: hiển thị flash player (đã ghim sẵn tỉ lệ của game) và cho chỉnh kích thước cửa sổ.
    /// </summary>
    public partial class GameWindow : Window
    {
        const int WM_GETMINMAXINFO = 0x0024;
        const uint MONITOR_DEFAULTTONEAREST = 2;
        const string InputGuardHash = "5EFFE17F73F93D041FC9DE03B5DE0575D8938292125056096F39C56593972197";

        string _swfUrl;
        readonly Func<Task<(string url, string reason)>> _requestSwfUrl;
        /// <summary>Đường dẫn Flash Player thuần – không còn launcher bọc quanh nó.</summary>
        readonly string _flashPath;
        Process _flash;
        bool _closing;
        double _scale;
        readonly Action<double> _onScaleChanged;
        bool _starting;

        // Tắt/bật âm (tiếng nền + hiệu ứng) – tái áp dụng vì game có thể tự bật lại.
        bool _muted;
        readonly DispatcherTimer _muteTimer;
        readonly Action<bool> _onMutedChanged;

        // Chất lượng hình: "best" | "high" | "medium" | "low" (bốn mức trong menu thiết lập).
        string _quality;
        readonly Action<string> _onQualityChanged;

        readonly Action<int> _onToolDetected;
        readonly DispatcherTimer _detectTimer;

        // Thời điểm popup thiết lập vừa đóng – tránh mở lại ngay khi bấm nút để đóng nó.
        DateTime _settingsPopupClosedAt;

        [DllImport("user32.dll")]
        static extern IntPtr MonitorFromWindow(IntPtr hWnd, uint flags);

        [DllImport("user32.dll")]
        static extern bool GetMonitorInfo(IntPtr monitor, ref MONITORINFO info);

        [DllImport("InputGuard.dll", CallingConvention = CallingConvention.StdCall)]
        static extern int GetDetectedTools();

        [DllImport("InputGuard.dll", CallingConvention = CallingConvention.StdCall)]
        static extern void ResetDetected();

        /// <summary>
        /// Reads InputGuard.dll from the application folder and compares its SHA-256 with
        /// InputGuardHash. Any failure (missing file, locked file, I/O error) counts as not
        /// genuine.
        /// </summary>
        internal static bool IsGenuineInputGuard()
        {
            try
            {
                using var sha = System.Security.Cryptography.SHA256.Create();
                using var fs = System.IO.File.OpenRead(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "InputGuard.dll"));
                // BitConverter gives uppercase pairs such as "5E-FF"; with the dashes removed this
                // is 64 uppercase hex characters, the form of the constant. The == comparison is
                // case-sensitive.
                return BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "") == InputGuardHash;
            }
            catch { return false; }
        }

        // Mọi giá trị lạ (ví dụ thiết lập cũ hoặc hỏng) đều quy về "high".
        public static string NormalizeQuality(string quality)
            => quality is "best" or "medium" or "low" ? quality : "high";

        // Tỉ lệ gốc của vùng game, cập nhật theo kích thước thật của cửa sổ Flash.
        double _gameAspect = 1000.0 / 600.0;

        // Tỉ lệ ghim: game gốc rộng 1000px, chọn tỉ lệ = % so với gốc.

        public static readonly double[] Scales = { 0.50, 0.75, 1.00, 1.25, 1.50 };

        // Bốn mức chất lượng hình trong menu thiết lập.
        public static readonly (string key, string label, string sub)[] Qualities =
        {
            ("best", "Rất cao", "Mịn nhất khi phóng to"),
            ("high", "Cao", "Nét nhất ở 100%"),
            ("medium", "Vừa", "Cân bằng"),
            ("low", "Thấp", "Mượt nhất, máy yếu"),
        };

        const double BaseGameWidth = 1000;
        const double TopBarHeight = 38;

        public GameWindow(string swfUrl, Func<Task<(string url, string reason)>> requestSwfUrl, string title,
                          string flashPath, double scale = 1, Action<double> onScaleChanged = null,
                          bool muted = false, Action<bool> onMutedChanged = null,
                          string quality = null, Action<string> onQualityChanged = null, Action<int> onToolDetected = null)
        {
            InitializeComponent();

            _quality = NormalizeQuality(quality);
            _onQualityChanged = onQualityChanged;

            _swfUrl = swfUrl;
            _requestSwfUrl = requestSwfUrl;
            _flashPath = flashPath;
            // Only an exact entry of Scales is kept. Anything else, such as 0.8 from an old
            // setting, falls back to 1.
            _scale = Array.IndexOf(Scales, scale) >= 0 ? scale : 1;
            _onScaleChanged = onScaleChanged;
            Title = title;
            txtGameTitle.Text = title;

            // This runs before Flash reports its size, so it uses the default 1000:600 aspect.
            // LaunchAndAttachAsync later corrects _gameAspect.
            var (gw, gh) = FitToArea(_scale, SystemParameters.WorkArea);
            Width = gw;
            Height = gh;

            // Game có thể tự bật lại tiếng sau khi load – ép lại định kỳ để giữ im lặng.
            _muteTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _muteTimer.Tick += (_, _) => ApplyMute();
            _onMutedChanged = onMutedChanged;
            SetMuted(muted);

            _onToolDetected = onToolDetected;
            _detectTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(60) };
            _detectTimer.Tick += (_, _) => PollToolDetection();

            Loaded += async (_, _) => { await StartFlashAsync(); };

            // Trả tiêu điểm bàn phím về flash player khi cửa sổ được kích hoạt lại.
            Activated += (_, _) => flashHost.FocusFlash();
            StateChanged += (_, _) => UpdateMaximizeUI();

            Deactivated += (_, _) => popSettings.IsOpen = false;
            LocationChanged += (_, _) => popSettings.IsOpen = false;

            SourceInitialized += (_, _) =>
            {
                var source = HwndSource.FromHwnd(new WindowInteropHelper(this).Handle);
                source.AddHook(WindowProc);
            };
        }

        /// <summary>
        /// WindowStyle=None would let a maximized window cover the taskbar. This limits the
        /// maximized size to the monitor's work area. handled stays false, so the normal processing
        /// still runs on the adjusted struct.
        /// </summary>
        nint WindowProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
        {
            if (msg != WM_GETMINMAXINFO)
                return IntPtr.Zero;

            var monitorInfo = new MONITORINFO { Size = Marshal.SizeOf(typeof(MONITORINFO)) };
            // If the monitor cannot be queried, the struct is left as Windows filled it.
            if (!GetMonitorInfo(MonitorFromWindow(hwnd, MONITOR_DEFAULTTONEAREST), ref monitorInfo))
                return IntPtr.Zero;

            var minMaxInfo = (MINMAXINFO)Marshal.PtrToStructure(lParam, typeof(MINMAXINFO));
            // MaxPosition is relative to the monitor's origin, not the virtual screen, so the work
            // area is offset by the monitor's top-left. All values here are device pixels.
            minMaxInfo.MaxPosition = new POINT
            {
                X = monitorInfo.Work.Left - monitorInfo.Monitor.Left,
                Y = monitorInfo.Work.Top - monitorInfo.Monitor.Top
            };
            minMaxInfo.MaxSize = new POINT
            {
                X = monitorInfo.Work.Right - monitorInfo.Work.Left,
                Y = monitorInfo.Work.Bottom - monitorInfo.Work.Top
            };

            Marshal.StructureToPtr(minMaxInfo, lParam, true);
            return IntPtr.Zero;
        }

        // ---------------- Thông số trò chơi ----------------

        void SettingsButton_Click(object sender, RoutedEventArgs e)
        {
            // With StaysOpen=False, pressing the button first closes the popup and Closed fires,
            // then Click arrives. Without this 250 ms window, that click would reopen the popup at
            // once.
            if ((DateTime.Now - _settingsPopupClosedAt).TotalMilliseconds < 250)
                return;
            var gold = new SolidColorBrush(Color.FromRgb(255, 215, 0));
            listScaleOptions.ItemsSource = Scales.Select(s => new ScaleOption
            {
                Scale = s,
                Label = string.Format("{0:0}%", s * 100),
                SizeText = string.Format("{0:0} × {1:0}", BaseGameWidth * s, BaseGameWidth * s / _gameAspect),
                AutomationName = $"Kích thước {s * 100:0}%",
                CheckVisibility = s == _scale ? Visibility.Visible : Visibility.Hidden,
                LabelBrush = s == _scale ? gold : Brushes.White
            }).ToList();
            listQualityOptions.ItemsSource = Qualities.Select(q => new ScaleOption
            {
                Key = q.key,
                Label = q.label,
                SizeText = q.sub,
                AutomationName = "Chất lượng " + q.label,
                CheckVisibility = q.key == _quality ? Visibility.Visible : Visibility.Hidden,
                LabelBrush = q.key == _quality ? gold : Brushes.White
            }).ToList();
            popSettings.IsOpen = true;
        }

        void ScaleOption_Click(object sender, RoutedEventArgs e)
        {
            popSettings.IsOpen = false;
            // Tag holds the boxed double from Scales. Picking the scale already in use does
            // nothing.
            if ((sender as FrameworkElement)?.Tag is double scale && scale != _scale)
                ApplyScale(scale);
        }

        async void QualityOption_Click(object sender, RoutedEventArgs e)
        {
            popSettings.IsOpen = false;
            if ((sender as FrameworkElement)?.Tag is not string q || q == _quality)
                return;
            _quality = q;
            _onQualityChanged?.Invoke(q);
            // While a start is running, the new quality is saved without prompting.
            if (!_starting && ConfirmRestart("Đổi chất lượng hình cần tải lại game (thoát khỏi trận đang chơi).\n" +
                                              "Tải lại ngay? Chọn No để áp dụng ở lần vào game sau."))
                await RestartFlashAsync(clearCache: false);
            // Chọn No: thiết lập đã lưu, áp dụng ở lần vào game sau.
        }

        void SettingsPopup_Closed(object sender, EventArgs e) => _settingsPopupClosedAt = DateTime.Now;

        async void ClearCache_Click(object sender, RoutedEventArgs e)
        {
            popSettings.IsOpen = false;
            if (_starting || !ConfirmRestart("Xóa cache sẽ tải lại game (thoát khỏi trận đang chơi). Tiếp tục?"))
                return;
            await RestartFlashAsync(clearCache: true);
        }

        async void ReloadGame_Click(object sender, RoutedEventArgs e)
        {
            popSettings.IsOpen = false;
            if (_starting || !ConfirmRestart("Tải lại game (thoát khỏi trận đang chơi)?"))
                return;
            await RestartFlashAsync(clearCache: false);
        }

        bool ConfirmRestart(string msg)
            => MessageBox.Show(this, msg, "Thiết lập",
                   MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;

        /// <summary>
        /// Tắt flash player (nếu đang chạy) rồi tải lại game. Có thể xóa cache flash
        /// của riêng máy chủ game trước khi tải lại.
        /// </summary>
        async Task RestartFlashAsync(bool clearCache)
        {
            // Set before anything else so the settings actions refuse to start a second restart
            // meanwhile.
            _starting = true;
            StopFlash();
            flashHost.Detach();
            // Nulling _flash makes the old process's Exited handler see s != _flash and leave the
            // window open.
            _flash?.Dispose();
            _flash = null;

            var note = "Vui lòng chờ trong giây lát";
            if (clearCache)
            {
                try
                {
                    // A null or malformed _swfUrl throws here; the message ends up in the loading
                    // hint instead.
                    var (objects, files) = FlashCacheCleaner.Clear(new Uri(_swfUrl).Host);
                    note = $"Đã xóa {objects} tệp dữ liệu Flash, {files} tệp tải về";
                }
                catch (Exception ex)
                {
                    note = "Lỗi khi xóa cache: " + ex.Message;
                }
            }

            txtGameLoading.Text = "Đang tải lại game...";
            txtGameLoading.Foreground = new SolidColorBrush(Color.FromRgb(255, 215, 0));
            txtGameLoadingHint.Text = note;
            pnlGameLoading.Visibility = Visibility.Visible;
            flashHost.Visibility = Visibility.Hidden;

            var (url, reason) = await _requestSwfUrl();
            // The window may have closed while the new URL was being requested.
            if (_closing) return;
            if (url == null)
            {
                // Cleared here because StartFlashAsync, which would clear it, is never reached on
                // this path.
                _starting = false;
                ShowGameError(reason ?? "Không thể lấy thông tin vào game!");
                txtGameLoadingHint.Text = "Thử Thiết lập → Tải lại game, hoặc bấm ✕ để quay lại launcher";
                return;
            }
            _swfUrl = url;
            await StartFlashAsync();
        }

        void MuteButton_Click(object sender, RoutedEventArgs e)
        {
            SetMuted(!_muted);
            // Reported only for user clicks; the constructor's SetMuted call does not notify.
            _onMutedChanged?.Invoke(_muted);
        }

        void SetMuted(bool muted)
        {
            _muted = muted;
            ApplyMute();
            // Mute is re-applied every second only while muted. Unmuting is applied once.
            if (_muted) _muteTimer.Start(); else _muteTimer.Stop();
            string tip = _muted ? "Bật âm thanh" : "Tắt âm thanh";
            btnMute.ToolTip = tip;
            AutomationProperties.SetName(btnMute, tip);
            icoSoundOn.Visibility = _muted ? Visibility.Collapsed : Visibility.Visible;
            icoSoundOff.Visibility = _muted ? Visibility.Visible : Visibility.Collapsed;
        }

        void ApplyMute()
        {
            // HasExited throws InvalidOperationException when no process is associated. A failed
            // attempt is just skipped.
            try { if (_flash != null && !_flash.HasExited) FlashAudio.SetMute(_flash.Id, _muted); }
            catch (InvalidOperationException) { }
        }

        // ---------------- Tỉ lệ cửa sổ ----------------

        /// <summary>
        /// Đổi tỉ lệ vùng game: đưa cửa sổ về Normal, đặt kích thước mới và giữ tâm cửa sổ trong vùng làm việc.
        /// </summary>
        void ApplyScale(double scale)
        {
            _scale = scale;
            // The window is restored first; otherwise the new size would not be visible while it
            // stays maximized.
            if (WindowState != WindowState.Normal)
                WindowState = WindowState.Normal;
            var area = CurrentWorkArea();
            var (gw, gh) = FitToArea(scale, area);
            // The centre is taken from the current size, before Width and Height change.
            var centerX = Left + ActualWidth / 2;
            var centerY = Top + ActualHeight / 2;
            Width = gw;
            Height = gh;
            // Math.Max is applied last, so when the window is wider than the work area its left
            // edge stays on screen.
            Left = Math.Max(area.Left, Math.Min(centerX - gw / 2, area.Right - gw));
            Top = Math.Max(area.Top, Math.Min(centerY - gh / 2, area.Bottom - gh));
            _onScaleChanged?.Invoke(scale);
        }

        /// <summary>Kích thước cửa sổ cho một tỉ lệ, thu nhỏ cho vừa khi lớn hơn vùng làm việc.</summary>
        (double w, double h) FitToArea(double scale, Rect area)
        {
            double targetW = BaseGameWidth * scale;
            double targetH = targetW / _gameAspect;   // vùng game khít theo tỉ lệ của game, không lộ nền tối
            // Capped at 1, so a window never grows beyond the chosen scale. Example: scale 1.5 on
            // a 1366×728 area wants 1500×900. fit = min(1366/1500, (728-38)/900) ≈ 0.7667, giving
            // 1150 × (690+38=728).
            double fit = Math.Min(1,
                Math.Min(area.Width / targetW, (area.Height - TopBarHeight) / targetH));
            // Làm tròn xuống.
            return (Math.Floor(targetW * fit), Math.Floor(targetH * fit) + TopBarHeight);
        }

        /// <summary>Vùng làm việc của màn hình hiện tại (tránh khoảng tối hai bên trên màn rộng).</summary>
        Rect CurrentWorkArea()
        {
            var hwnd = new WindowInteropHelper(this).Handle;
            var info = new MONITORINFO { Size = Marshal.SizeOf(typeof(MONITORINFO)) };
            var source = PresentationSource.FromVisual(this);
            // Falls back to the primary work area before the window has a handle or composition
            // target.
            if (hwnd == IntPtr.Zero || source?.CompositionTarget == null ||
                !GetMonitorInfo(MonitorFromWindow(hwnd, MONITOR_DEFAULTTONEAREST), ref info))
                return SystemParameters.WorkArea;
            // Win32 trả pixel thực; đổi về đơn vị độc lập (WPF WorkArea / Width / Height) để tính theo DPI.
            var toDip = source.CompositionTarget.TransformFromDevice;
            return new Rect(toDip.Transform(new Point(info.Work.Left, info.Work.Top)),
                            toDip.Transform(new Point(info.Work.Right, info.Work.Bottom)));
        }

        // ---------------- Tỉ lệ vùng game: giữ đúng tỉ lệ gốc của game ----------------

        void GameArea_SizeChanged(object sender, SizeChangedEventArgs e)
            => FitGameArea();

        /// <summary>Flash vẽ tỉ lệ ngang/dọc độc lập theo vùng nên vùng chơi phải khớp chính xác tỉ lệ của game.</summary>
        void FitGameArea()
        {
            double w = gameArea.ActualWidth;
            double h = gameArea.ActualHeight;
            if (w <= 0 || h <= 0) return;

            // Letterboxing. Example: a 1200×600 area with aspect 1000:600 is too wide, so the
            // width becomes 600×1.667 = 1000.
            if (w / h > _gameAspect)
                w = h * _gameAspect;
            else
                h = w / _gameAspect;

            flashHost.Width = Math.Floor(w);
            flashHost.Height = Math.Floor(h);
        }

        async Task StartFlashAsync()
        {
            _starting = true;
            try { await LaunchAndAttachAsync(); }
            finally { _starting = false; }
        }

        async Task LaunchAndAttachAsync()
        {
            if (!File.Exists(_flashPath))
            {
                ShowGameError("Không tìm thấy " + Path.GetFileName(_flashPath) + "!");
                return;
            }
            // On a hash mismatch the window closes without a message. _closing skips the exit
            // confirmation in OnClosing.
            if (!IsGenuineInputGuard())
            {
                _closing = true;
                Dispatcher.BeginInvoke(new Action(Close));
                return;
            }
            try
            {
                _flash = new Process
                {
                    StartInfo = new ProcessStartInfo
                    {
                        FileName = _flashPath,
                        Arguments = "\"" + _swfUrl?.Replace("\"", "%22") + "\"",
                        UseShellExecute = true,
                        WindowStyle = ProcessWindowStyle.Hidden
                    },
                    EnableRaisingEvents = true
                };
                // Exited is raised off the UI thread, so it is marshalled to the dispatcher. The
                // window closes when the current player exits on its own.
                _flash.Exited += (s, _) => Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (_closing || s != _flash) return;   // bỏ qua tiến trình flash cũ trước khi đổi chất lượng hình
                    _closing = true;
                    Close();
                }));
                _flash.Start();
            }
            catch (Exception ex)
            {
                ShowGameError("Không chạy được Flash Player: " + ex.Message);
                return;
            }

            IntPtr hwnd = IntPtr.Zero;
            (int W, int H) first = default;
            long foundAt = 0;
            var clock = Stopwatch.StartNew();
            // The projector window gets up to 15 s in total to appear.
            while (clock.ElapsedMilliseconds < 15_000)
            {
                // Stops waiting if the window is closing or the player died before its window was
                // found.
                if (_closing || _flash.HasExited) return;
                if (hwnd == IntPtr.Zero)
                {
                    hwnd = FlashHost.FindProjectorWindow(_flash.Id);
                    if (hwnd != IntPtr.Zero)
                    {
                        first = FlashHost.GetClientSize(hwnd);
                        foundAt = clock.ElapsedMilliseconds;
                        // Clears earlier detections so counts from a previous player do not carry
                        // over.
                        try { ResetDetected(); } catch { }
                        flashHost.StartInputGuard(hwnd);
                    }
                }
                else
                {
                    // Chờ projector đổi kích thước theo SWF (hoặc tối đa 5 s sau khi thấy cửa sổ).
                    (int W, int H) now = FlashHost.GetClientSize(hwnd);
                    // Ends the wait once the client size changes from the first reading, or 5 s
                    // after the window was found.
                    if (now.W != first.W || now.H != first.H || clock.ElapsedMilliseconds - foundAt > 5000) break;
                }
                await Task.Delay(30);
            }

            // No window appeared in time. The process is killed so it does not run on unseen, and
            // let go like a restart does so its Exited handler leaves the error on screen.
            if (hwnd == IntPtr.Zero)
            {
                StopFlash();
                _flash.Dispose();
                _flash = null;
                ShowGameError("Flash Player không phản hồi. Hãy thử vào lại game.");
                return;
            }

            (int W, int H) size = FlashHost.GetClientSize(hwnd);
            // A zero dimension would give a zero, infinite or NaN aspect, so the default is kept.
            if (size.W > 0 && size.H > 0)
            {
                // Example: an 800×480 client area gives about 1.667.
                _gameAspect = (double)size.W / size.H;
                FitGameArea();
            }

            flashHost.Visibility = Visibility.Visible;   // phải visible trước khi gắn HWND
            flashHost.UpdateLayout();
            flashHost.Attach(hwnd, (uint)_flash.Id);
            flashHost.StartInputGuard(hwnd);
            _detectTimer.Start();
            pnlGameLoading.Visibility = Visibility.Collapsed;
            flashHost.FocusFlash();
        }

        void PollToolDetection()
        {
            int t;
            try { t = GetDetectedTools(); } catch { return; }   // giao diện InputGuard hỏng/vắng – chỉ bỏ qua lần này
            // Zero means nothing detected. Exceptions from the callback are swallowed so the 60 s
            // timer keeps running.
            if (t == 0) return;
            try { _onToolDetected?.Invoke(t); }
            catch { }
        }

        void ShowGameError(string msg)
        {
            txtGameLoading.Text = msg;
            txtGameLoading.Foreground = new SolidColorBrush(Color.FromRgb(255, 102, 102));
            txtGameLoadingHint.Text = "Bấm ✕ để quay lại launcher";
            pnlGameLoading.Visibility = Visibility.Visible;
            flashHost.Visibility = Visibility.Hidden;
        }

        void StopFlash()
        {
            try
            {
                if (_flash != null && !_flash.HasExited)
                {
                    _flash.Kill();
                    // Waits at most 2 s. Any failure to kill is ignored so closing or restarting
                    // still goes on.
                    _flash.WaitForExit(2000);
                }
            }
            catch { }
        }

        void UpdateMaximizeUI()
        {
            bool max = WindowState == WindowState.Maximized;
            icoMaximize.Visibility = max ? Visibility.Collapsed : Visibility.Visible;
            icoRestore.Visibility = max ? Visibility.Visible : Visibility.Collapsed;
        }

        void MinimizeGame_Click(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;

        void MaximizeGame_Click(object sender, RoutedEventArgs e)
            => WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;

        void CloseGame_Click(object sender, RoutedEventArgs e) => Close();

        protected override void OnClosing(CancelEventArgs e)
        {
            // The confirmation only appears when the user closes an attached game. Programmatic
            // closes set _closing first and skip it.
            if (!_closing && flashHost.IsAttached &&
                MessageBox.Show(this, "Bạn có chắc muốn thoát game?", "Thoát game",
                    MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                e.Cancel = true;
                return;
            }
            _closing = true;
            // The player is a separate process and would outlive the window if not killed here.
            StopFlash();
            base.OnClosing(e);
        }

        protected override void OnClosed(EventArgs e)
        {
            _muteTimer.Stop();
            _detectTimer.Stop();
            _flash?.Dispose();
            base.OnClosed(e);
        }

        /// <summary>Một dòng trong menu thiết lập (kích thước hoặc chất lượng hình).</summary>
        public sealed class ScaleOption
        {
            public double Scale { get; set; }
            public Visibility CheckVisibility { get; set; }
            public string Key { get; set; } = string.Empty;
            public string Label { get; set; } = string.Empty;
            public string SizeText { get; set; } = string.Empty;
            public string AutomationName { get; set; } = string.Empty;
            public Brush LabelBrush { get; set; } = Brushes.White;
        }

        /// <summary>
        /// Field order must match the Win32 MINMAXINFO layout for PtrToStructure and
        /// StructureToPtr.
        /// </summary>
        struct MINMAXINFO
        {
            public POINT Reserved;
            public POINT MaxSize;
            public POINT MaxPosition;
            public POINT MinTrackSize;
            public POINT MaxTrackSize;
        }

        struct MONITORINFO
        {
            /// <summary>
            /// Must be set to the struct size before calling GetMonitorInfo.
            /// </summary>
            public int Size;
            public RECT Monitor;
            public RECT Work;
            public int Flags;
        }

        struct POINT
        {
            public int X;
            public int Y;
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
