/*
 * Runs the launcher's single window. It logs a user in against the game web API and keeps
 * remembered accounts, per-user recent servers and launcher settings as JSON files under the local
 * application data folder. It moves between the login, register, forgot-password, profile, edit,
 * 2FA, server-list and ranking panels by toggling Visibility and animating the frame height. Every
 * API call goes through one shared static HttpClient, and each call resets its default headers and
 * adds the bearer token saved at login. Session fields set at login gate which profile edits are
 * allowed. Choosing a server builds a game URL and hands it, with settings callbacks, to
 * GameWindow, and the launcher stays hidden until that window closes.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Media;

namespace GlassmorphismLogin
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// One client is shared by every API call in this window. Its DefaultRequestHeaders are
        /// mutated per request, so each method clears them and re-adds Accept, plus Authorization
        /// where a token is needed, right before sending. The update check and the installer
        /// download create their own short-lived clients instead.
        /// </summary>
        private static readonly HttpClient client = new HttpClient();

        // Lưu trữ thông tin phiên đăng nhập
        private string _currentToken = string.Empty;
        /// <summary>
        /// Set together with the token when login succeeds and emptied by Logout_Click. The
        /// lowercased username is also the key for this user's recent-server list, and
        /// StartGame_Click shows it on the server panel.
        /// </summary>
        private string _currentUsername = string.Empty;
        private string _currentPassword = string.Empty;
        /// <summary>
        /// Email from the login response. It is not refreshed by SubmitChangeEmail_Click, which
        /// updates only the on-screen text.
        /// </summary>
        private string _webLoginEmail = string.Empty;
        /// <summary>
        /// Both flags copy the server's TwoFactor and VerifiedEmail values at login (1 means on).
        /// They are updated locally after a successful OTP or unverify call, and the
        /// change-password, change-email and change-phone handlers check them before opening their
        /// panels.
        /// </summary>
        private bool _is2FAEnabled = false;
        private bool _isEmailVerified = false;
        /// <summary>
        /// Guard set to true around every programmatic change of toggle2FA or toggleEmailVerify. It
        /// makes Toggle2FA_Click and ToggleEmailVerify_Click return at once, so a revert or a sync
        /// is not mistaken for a user action and does not trigger another confirmation or request.
        /// </summary>
        private bool _isUpdatingToggles = false;
        /// <summary>
        /// Username captured when the forgot-password OTP was sent successfully. The reset request
        /// uses this value rather than the text box, so editing the box afterwards cannot retarget
        /// the reset. It is cleared after a successful reset.
        /// </summary>
        private string _forgotPassUsername = string.Empty;
        /// <summary>
        /// Holds "activate" or "deactivate" while the 2FA OTP panel is open, and is empty
        /// otherwise. SubmitTFAOTP_Click uses it to pick the validate endpoint and the new flag
        /// value, and CancelTFAOTP_MouseDown resets it.
        /// </summary>
        private string _tfaOTPMode = "";

        /// <summary>
        /// Shown in the header and sent to the version check. An update is offered whenever the
        /// server's version string differs from this one, because the check compares for plain
        /// string equality, not ordering.
        /// </summary>
        private const string AppVersion = "1.0.1.3";

        /// <summary>
        /// All three files share one folder, and each save method creates that folder first.
        /// Loaders treat a missing or unreadable file as empty or default instead of failing.
        /// </summary>
        private static readonly string SavedAccountPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RenvaNorLauncher", "account.json");
        private static readonly string RecentServersPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RenvaNorLauncher", "recent_servers.json");
        private static readonly string LauncherConfigPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RenvaNorLauncher", "config.json");
        /// <summary>
        /// Base address for every API call and for the Loading.swf URL. ClearFlashCache_Click
        /// extracts its host name so the cache cleaner can match entries.
        /// </summary>
        private const string Host = "https://game.example/";

        /// <summary>
        /// Executable names, resolved against the application base directory when a game is
        /// launched and when the settings dialog opens.
        /// </summary>
        private const string FlashNormalExe = "flashplayer.exe";
        private const string FlashDebugExe = "flashplayer_debug.exe";
        /// <summary>
        /// Values stored in LauncherConfig.FlashMode. Any value other than the debug one, or the
        /// debug value with its executable missing, launches the normal player.
        /// </summary>
        private const string FlashModeNormal = "normal";
        private const string FlashModeDebug = "debug";

        private const int MaxRecentShown = 2; // số máy chủ gợi ý "Chơi gần đây"
        private const int MaxRecentStored = 5; // giữ tối đa 5, chỉ hiện 2
        /// <summary>
        /// Frame height for the server panel without the recent section. StartGame_Click,
        /// RenderRecentServers and ShowServerError switch between this and ServerListRecentHeight.
        /// </summary>
        private const double ServerListHeight = 560;
        private const double ServerListRecentHeight = 650;  // cao hơn khi có mục chơi gần đây
        /// <summary>
        /// Null unless the frame is being dragged. During a drag it holds the pointer position,
        /// relative to the window, at the last processed move, so each move applies only the
        /// increment since the previous one.
        /// </summary>
        private Point? _frameDragStart;

        // Bảng xếp hạng
        private int _rankingServerId = 0;
        /// <summary>
        /// _rankingServerId of 0 means no server is chosen yet, and LoadRankingAsync then does
        /// nothing. _rankingRequestId rises with every ranking load; each load keeps its own number
        /// and drops its response if a newer load has started since.
        /// </summary>
        private int _rankingRequestId = 0;
        private string _rankingType = "power"; // "power" = Lực Chiến, "level" = Cấp Độ
        /// <summary>
        /// Filled once from the server list the first time the ranking panel opens. While it is
        /// empty, InitRankingPanelAsync fetches servers instead of loading rankings.
        /// </summary>
        private List<RankingServerViewModel> _rankingServers = new List<RankingServerViewModel>();

        public MainWindow()
        {
            // InitializeComponent must run first because every following step reads or writes
            // named controls.
            InitializeComponent();
            txtVersionDisplay.Text = $"PHIÊN BẢN: {AppVersion}";
            // Seeds the register-panel captcha at startup; switching to the register panel draws a
            // new one as well.
            GenerateCaptcha();
            LoadSavedAccount();
            // Focus is set on Loaded because elements cannot take keyboard focus before the window
            // is shown. The password box gets focus when LoadSavedAccount has already filled the
            // username.
            this.Loaded += (_, _) => Keyboard.Focus(string.IsNullOrWhiteSpace(txtLogUsername.Text) ? txtLogUsername : (IInputElement)txtLogPassword);
            // Not awaited, so the window opens without waiting for the network. The method
            // swallows its own errors, and it only blocks the user if an update is found and a
            // prompt appears.
            CheckForUpdateAsync();
        }

        // ==================== CHỨC NĂNG GHI NHỚ TÀI KHOẢN ====================

        private void LoadSavedAccount()
        {
            // Any read, parse or decryption error leaves the login form as it was, with no
            // message.
            try
            {
                if (!File.Exists(SavedAccountPath)) return;
                var store = JsonSerializer.Deserialize<SavedAccount>(File.ReadAllText(SavedAccountPath));
                // A store with no accounts is treated like a missing file.
                if (store == null || store.Accounts.Count == 0) return;

                // The first entry is the most recent login, because SaveAccount inserts each login
                // at index 0.
                var first = store.Accounts[0];
                txtLogUsername.Text = first.Username;
                tbLogUsernameWatermark.Visibility = Visibility.Collapsed;
                // An empty result, from a blank or undecryptable password, leaves the password box
                // and its watermark untouched, so only the username is filled in.
                string password = UnprotectPassword(first.Password);
                if (!string.IsNullOrEmpty(password))
                {
                    txtLogPassword.Password = password;
                    tbLogPasswordWatermark.Visibility = Visibility.Collapsed;
                }
                // The checkbox is ticked whenever a stored account exists, so the next successful
                // login keeps saving unless the user unticks it, in which case Login_Click deletes
                // the file.
                chkRememberMe.IsChecked = true;
                RefreshSavedAccountsUI(store.Accounts);
            }
            catch { }
        }

        /// <summary>
        /// Read-modify-write of the account file. The current login moves to the front with a
        /// freshly protected password, and any older entry with the same username is dropped. For
        /// example, a stored list [a, b] becomes [b, a] after b logs in. Failures are ignored, so
        /// remembering an account cannot break a login.
        /// </summary>
        private void SaveAccount(string username, string password)
        {
            try
            {
                // The folder may not exist on first use. GetDirectoryName cannot be null here
                // because the path is built with Path.Combine under a folder.
                Directory.CreateDirectory(Path.GetDirectoryName(SavedAccountPath)!);
                var store = new SavedAccount();
                if (File.Exists(SavedAccountPath))
                {
                    var existing = JsonSerializer.Deserialize<SavedAccount>(File.ReadAllText(SavedAccountPath));
                    // A file that deserializes to null falls back to a new empty store, so the
                    // file is rebuilt rather than left broken.
                    if (existing != null) store = existing;
                }
                // Matching is exact and case-sensitive, so "Abc" and "abc" are kept as two
                // separate entries.
                store.Accounts.RemoveAll(a => a.Username == username);
                store.Accounts.Insert(0, new AccountEntry { Username = username, Password = ProtectPassword(password) });
                // The whole store is rewritten each time, so there is nothing partial to merge
                // later.
                File.WriteAllText(SavedAccountPath, JsonSerializer.Serialize(store));
                RefreshSavedAccountsUI(store.Accounts);
            }
            catch { }
        }

        // Mật khẩu ghi nhớ được mã hóa DPAPI theo người dùng Windows hiện tại, không lưu dạng rõ.
        private static string ProtectPassword(string password) =>
            Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(password), null, DataProtectionScope.CurrentUser));

        // Tệp cũ còn mật khẩu dạng rõ (hoặc của người dùng khác) không giải mã được: chỉ điền tên đăng nhập.
        private static string UnprotectPassword(string stored)
        {
            // A Base64 format error and a DPAPI decryption failure both end in the catch and
            // return an empty string, which callers treat as "no password saved".
            try { return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(stored), null, DataProtectionScope.CurrentUser)); }
            catch { return string.Empty; }
        }

        /// <summary>
        /// Removes the whole file, meaning every remembered account and not just the current one.
        /// Login_Click calls it when Remember is unticked, and DeleteSavedAccounts_Click calls it
        /// after confirmation.
        /// </summary>
        private void ClearSavedAccount()
        {
            try
            {
                if (File.Exists(SavedAccountPath)) File.Delete(SavedAccountPath);
                // Clears the list binding and hides the "choose saved" link so no stale entries
                // remain visible after the file is deleted.
                lstSavedAccounts.ItemsSource = null;
                tbSelectSaved.Visibility = Visibility.Collapsed;
                popAccounts.IsOpen = false;
            }
            catch { }
        }

        // Nút "Xóa" trong popup danh sách tài khoản đã lưu
        private void DeleteSavedAccounts_Click(object sender, RoutedEventArgs e)
        {
            // Marks the click handled so it does not continue to parent elements of the button
            // inside the popup.
            e.Handled = true;
            var confirm = MessageBox.Show("Bạn có chắc muốn xóa toàn bộ tài khoản đã lưu không?",
                "Xóa tài khoản đã lưu", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (confirm != MessageBoxResult.Yes) return;

            // Called only after the user answers Yes, since the deletion cannot be undone.
            ClearSavedAccount();
            MessageBox.Show("Đã xóa toàn bộ tài khoản đã lưu.", "Hoàn tất", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Shows the given account list in the popup and toggles the "choose saved" link.
        /// </summary>
        private void RefreshSavedAccountsUI(List<AccountEntry> accounts)
        {
            // Setting null first forces the list to rebind. Assigning the same List reference
            // again would not count as a property change, so entries added or reordered in place
            // would not appear.
            lstSavedAccounts.ItemsSource = null;
            lstSavedAccounts.ItemsSource = accounts;
            // The link that opens the saved-accounts popup appears only when there is at least one
            // account.
            tbSelectSaved.Visibility = accounts.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        // Ngăn click "Chọn" bubble lên cha
        private void SelectSaved_StopBubble(object sender, MouseButtonEventArgs e) => e.Handled = true;

        /// <summary>
        /// The popup is at least 320 wide and grows to match the username box when that box is
        /// wider.
        /// </summary>
        private void SelectSavedAccount_MouseDown(object sender, MouseButtonEventArgs e)
        {
            popAccounts.Width = Math.Max(320, txtLogUsername.ActualWidth);
            popAccounts.IsOpen = true;
        }

        /// <summary>
        /// Fills the login form from the chosen entry and closes the popup.
        /// </summary>
        private void lstSavedAccounts_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (lstSavedAccounts.SelectedItem is AccountEntry selected)
            {
                txtLogUsername.Text = selected.Username;
                tbLogUsernameWatermark.Visibility = Visibility.Collapsed;
                // The password may decrypt to empty, for example when it was saved under another
                // Windows user. The watermark below is then shown again instead of being hidden.
                txtLogPassword.Password = UnprotectPassword(selected.Password);
                tbLogPasswordWatermark.Visibility = string.IsNullOrEmpty(txtLogPassword.Password)
                    ? Visibility.Visible : Visibility.Collapsed;
                popAccounts.IsOpen = false;
                // Resetting the selection lets the same account be chosen again later. This
                // re-enters the handler with a null item, which the type pattern check ignores.
                lstSavedAccounts.SelectedItem = null;
            }
        }

        // ==================== CHỨC NĂNG TƯƠNG TÁC GIAO DIỆN ====================

        private void AnimateFrameHeight(double targetHeight)
        {
            // When the system turns client-area animations off, the height is set at once. Panels
            // switch in the same handler either way.
            if (!SystemParameters.ClientAreaAnimation)
            {
                MainFrame.Height = targetHeight;
                return;
            }

            // A 0.4 second quartic ease-in-out. Only To is set, so the animation starts from the
            // current height, even when a previous animation is interrupted.
            var animation = new DoubleAnimation
            {
                To = targetHeight,
                Duration = TimeSpan.FromSeconds(0.4),
                EasingFunction = new QuarticEase { EasingMode = EasingMode.EaseInOut }
            };
            // Animates MainFrame through Border.HeightProperty. The animation keeps holding its
            // final value after it completes.
            MainFrame.BeginAnimation(Border.HeightProperty, animation);
        }

        /// <summary>
        /// A left press on an uncaptured part of the window drags the whole window.
        /// </summary>
        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
                DragMove();
        }

        /// <summary>
        /// Starts moving the frame inside the window, but only when the press lands on MainFrame
        /// itself. Presses on its child controls pass through unchanged.
        /// </summary>
        private void MainFrame_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.OriginalSource != MainFrame) return;

            _frameDragStart = e.GetPosition(this);
            // Capturing the mouse keeps move and release events coming even when the pointer
            // leaves the frame. Handling the event stops Window_MouseDown from also starting a
            // window drag.
            MainFrame.CaptureMouse();
            e.Handled = true;
        }

        private void MainFrame_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            // Moves are ignored unless a frame drag is in progress.
            if (!_frameDragStart.HasValue) return;

            Point current = e.GetPosition(this);
            Vector delta = current - _frameDragStart.Value;
            // Storing the current point makes the next delta relative to this move, not to where
            // the drag began.
            _frameDragStart = current;

            Thickness m = MainFrame.Margin;
            // Shifts the frame by changing its margin. For example, a pointer move of +10 right
            // and +5 down gives Top +5, Bottom −5 and Right −10, with Left unchanged. How that
            // moves the frame on screen depends on its alignment in the XAML.
            MainFrame.Margin = new Thickness(m.Left, m.Top + delta.Y, m.Right - delta.X, m.Bottom - delta.Y);
        }

        private void MainFrame_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (!_frameDragStart.HasValue) return;

            // Clearing the start point ends the drag, and releasing capture returns mouse input to
            // normal hit-testing.
            _frameDragStart = null;
            MainFrame.ReleaseMouseCapture();
            e.Handled = true;
        }

        private void Exit_Click(object sender, RoutedEventArgs e) => Application.Current.Shutdown();

        private void Minimize_Click(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;

        private string MaskEmail(string email)
        {
            if (string.IsNullOrEmpty(email) || !email.Contains("@")) return email;
            string[] parts = email.Split('@');
            string user = parts[0];
            if (user.Length <= 1) return email;
            return user.Substring(0, 1) + "******" + "@" + parts[1];
        }

        /// <summary>
        /// Draws five characters from 26 uppercase letters and 10 digits, shows them in the label
        /// and empties the input. Callers compare the upper-cased input against the label text, so
        /// typing the code in lower case still matches.
        /// </summary>
        private void GenerateCaptcha()
        {
            const string chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
            Random rnd = new Random();
            string captcha = "";
            for (int i = 0; i < 5; i++)
                captcha += chars[rnd.Next(chars.Length)].ToString();

            lblCaptchaDisplay.Text = captcha;
            txtCaptcha.Clear();
        }

        private void OpenUrl(string url)
        {
            // UseShellExecute makes the operating system open the URL with the default browser.
            // Failures are shown rather than thrown.
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch (Exception ex) { MessageBox.Show("Không thể mở trình duyệt: " + ex.Message); }
        }

        // Chuyển đổi qua lại thông minh giữa Panel Đăng Nhập và Panel Đăng Ký bằng cách thay đổi Height khung
        private void SwitchToRegister_MouseDown(object sender, RoutedEventArgs e)
        {
            // 620 is the frame height for the register panel; the login panel uses 520 here and in
            // every other return to login or profile.
            AnimateFrameHeight(620);
            pnlLogin.Visibility = Visibility.Collapsed;
            pnlRegister.Visibility = Visibility.Visible;
            // A new captcha appears each time the register panel is opened.
            GenerateCaptcha();
        }

        private void SwitchToLogin_MouseDown(object sender, RoutedEventArgs e)
        {
            AnimateFrameHeight(520);
            pnlRegister.Visibility = Visibility.Collapsed;
            pnlLogin.Visibility = Visibility.Visible;
        }

        // Quản lý hiển thị Watermark chữ chìm cho ô Tên Tài Khoản Đăng Nhập
        private void txtLogUsername_TextChanged(object sender, TextChangedEventArgs e)
        {
            tbLogUsernameWatermark.Visibility = string.IsNullOrEmpty(txtLogUsername.Text) ? Visibility.Visible : Visibility.Collapsed;
        }

        // Quản lý hiển thị Watermark chữ chìm cho ô Mật Khẩu Đăng Nhập
        private void txtLogPassword_PasswordChanged(object sender, RoutedEventArgs e)
        {
            tbLogPasswordWatermark.Visibility = string.IsNullOrEmpty(txtLogPassword.Password) ? Visibility.Visible : Visibility.Collapsed;
        }

        private void LoginField_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter in a login field runs the login button handler, passing btnLogin as sender
            // because Login_Click casts the sender to Button.
            if (e.Key == Key.Return)
                Login_Click(btnLogin, new RoutedEventArgs());
        }


        /// <summary>
        /// Validates both fields, posts the credentials, and on success stores the token and
        /// session fields, fills the profile panel and swaps to it. A failure response shows the
        /// server message. Network or JSON errors show a connection error. The button and frame are
        /// re-enabled in every case.
        /// </summary>
        private async void Login_Click(object sender, RoutedEventArgs e)
        {
            string username = txtLogUsername.Text.Trim();
            string password = txtLogPassword.Password;

            if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
            {
                MessageBox.Show("Vui lòng nhập tài khoản và mật khẩu!", "Thông Báo");
                return;
            }

            // The sender must be a Button, both from the click and from LoginField_KeyDown,
            // because the finally block resets its label.
            var btn = sender as Button;
            btn.IsEnabled = false;
            btn.Content = "ĐANG XÁC THỰC...";

            try
            {
                // Clearing the headers removes any Authorization header left from an earlier
                // session before credentials are sent.
                client.DefaultRequestHeaders.Clear();
                client.DefaultRequestHeaders.Add("Accept", "application/json");

                var loginData = new { username = username, password = password };

                // The whole frame is disabled during the request so no other panel action can
                // start, and the finally block re-enables it.
                MainFrame.IsEnabled = false; // Khóa tương tác UI
                var response = await client.PostAsJsonAsync(Host + "/api/launchernew/login-panel", loginData);
                string jsonResult = await response.Content.ReadAsStringAsync();

                // Uses default serializer options, unlike the other calls here, which set
                // PropertyNameCaseInsensitive. The body is parsed whatever the HTTP status code
                // is.
                var loginResponse = JsonSerializer.Deserialize<LoginResponse>(jsonResult);

                // A login counts as successful only when the flag is true and a Data object is
                // present. Otherwise the server message, or a default one, is shown.
                if (loginResponse != null && loginResponse.Success && loginResponse.Data != null)
                {
                    _currentToken = loginResponse.Data.Token;
                    _currentUsername = username;
                    // The session fields are set before the profile is filled, so later requests
                    // from the profile panel carry this token.
                    _currentPassword = password;

                    // Xử lý nhớ tài khoản
                    if (chkRememberMe.IsChecked == true)
                        SaveAccount(username, password);
                    else
                        ClearSavedAccount();

                    var user = loginResponse.Data.UserInfo;
                    _webLoginEmail = user.Email;

                    txtUserEmail.Text = user.Email;
                    // The profile line runs FullName through MaskEmail. SubmitChangeEmail_Click
                    // later writes a masked new email into the same text block.
                    txtFullName.Text = MaskEmail(user.FullName);
                    txtUserPhone.Text = user.Phone ?? "Chưa cập nhật";

                    // A TwoFactor value of 1 means 2FA is on, and any other value is treated as
                    // off. VerifiedEmail below follows the same rule.
                    _is2FAEnabled = user.TwoFactor == 1;
                    txtUser2FA.Text = user.TwoFactor == 1 ? "Đang Bật ✅" : "Đang Tắt ❌";
                    txtUser2FA.Foreground = user.TwoFactor == 1 ? Brushes.Lime : Brushes.Red;

                    _isEmailVerified = user.VerifiedEmail == 1;
                    txtVerifiedStatus.Text = _isEmailVerified ? "Đã xác thực ✅" : "Chưa xác thực ⚠️";
                    txtVerifiedStatus.Foreground = _isEmailVerified ? Brushes.Lime : Brushes.Orange;

                    // Hides login and register and shows the profile. The frame height is left as
                    // it is.
                    pnlLogin.Visibility = Visibility.Collapsed;
                    UserPanel.Visibility = Visibility.Visible;
                    pnlRegister.Visibility = Visibility.Collapsed;
                }
                else
                    MessageBox.Show(loginResponse?.Message ?? "Tài khoản hoặc mật khẩu không đúng!", "Lỗi");
            }
            catch (Exception ex) { MessageBox.Show("Lỗi kết nối: " + ex.Message); }
            finally
            {
                MainFrame.IsEnabled = true;
                btn.IsEnabled = true;
                btn.Content = "Xác Nhận";
            }
        }

        // Quản lý hiển thị Watermark chữ chìm cho ô Mật Khẩu Đăng Ký
        private void txtRegPassword_PasswordChanged(object sender, RoutedEventArgs e)
        {
            tbRegPasswordWatermark.Visibility = string.IsNullOrEmpty(txtRegPassword.Password) ? Visibility.Visible : Visibility.Collapsed;
        }

        // Quản lý hiển thị Watermark chữ chìm cho ô Xác nhận Mật Khẩu Đăng Ký
        private void txtRegConfirmPassword_PasswordChanged(object sender, RoutedEventArgs e)
        {
            tbRegConfirmPasswordWatermark.Visibility = string.IsNullOrEmpty(txtRegConfirmPassword.Password) ? Visibility.Visible : Visibility.Collapsed;
        }

        private void RefreshCaptcha_Click(object sender, RoutedEventArgs e) => GenerateCaptcha();

        /// <summary>
        /// Validates the form in a fixed order, and the first failing check shows a message,
        /// focuses that field and stops. Only after the captcha matches is the request sent. A
        /// success message returns the user to login with cleared fields, and a failure shows the
        /// most specific server error and draws a new captcha.
        /// </summary>
        private async void Register_Click(object sender, RoutedEventArgs e)
        {
            string username = txtRegUsername.Text.Trim();
            // The email is trimmed and lower-cased before validation and sending, so the domain
            // check below is case-insensitive.
            string email = txtRegEmail.Text.Trim().ToLower();
            string phone = txtRegPhone.Text.Trim();
            string password = txtRegPassword.Password;
            string confirmPassword = txtRegConfirmPassword.Password;
            string captchaInput = txtCaptcha.Text.Trim();

            if (string.IsNullOrEmpty(username)) { MessageBox.Show("Vui lòng nhập Tên tài khoản!", "Thông Báo"); txtRegUsername.Focus(); return; }
            if (string.IsNullOrEmpty(email)) { MessageBox.Show("Vui lòng nhập Email liên kết!", "Thông Báo"); txtRegEmail.Focus(); return; }
            if (string.IsNullOrEmpty(phone)) { MessageBox.Show("Vui lòng nhập Số điện thoại!", "Thông Báo"); txtRegPhone.Focus(); return; }
            if (string.IsNullOrEmpty(password)) { MessageBox.Show("Vui lòng nhập Mật khẩu!", "Thông Báo"); txtRegPassword.Focus(); return; }
            if (string.IsNullOrEmpty(confirmPassword)) { MessageBox.Show("Vui lòng xác nhận lại Mật khẩu!", "Thông Báo"); txtRegConfirmPassword.Focus(); return; }
            if (string.IsNullOrEmpty(captchaInput)) { MessageBox.Show("Vui lòng nhập mã Captcha!", "Thông Báo"); txtCaptcha.Focus(); return; }

            if (!email.EndsWith("@gmail.com") || email.Length <= 10)
            {
                MessageBox.Show("Email phải có đuôi @gmail.com!", "Lỗi định dạng");
                txtRegEmail.Focus(); return;
            }

            // The phone must be one of the listed prefixes followed by exactly eight digits, with
            // nothing after them. For example, "0912345678" passes as "09" plus "12345678".
            if (!Regex.IsMatch(phone, @"^(03|05|07|08|09|01[2|6|8|9])+([0-9]{8})$"))
            {
                MessageBox.Show("Số điện thoại Việt Nam không hợp lệ (phải đủ 10 số)!", "Lỗi định dạng");
                txtRegPhone.Focus(); return;
            }

            if (username.Length < 6 || username.Length > 32)
            {
                MessageBox.Show("Tên tài khoản phải từ 6 đến 32 ký tự!", "Lỗi bảo mật");
                txtRegUsername.Focus(); return;
            }

            if (password.Length < 6)
            {
                MessageBox.Show("Mật khẩu quá ngắn! Vui lòng nhập tối thiểu 6 ký tự.", "Lỗi bảo mật");
                txtRegPassword.Focus(); return;
            }

            if (password != confirmPassword)
            {
                MessageBox.Show("Mật khẩu nhập lại không chính xác!", "Lỗi xác thực");
                txtRegConfirmPassword.Focus(); return;
            }

            // On a mismatch a new captcha is drawn, so a retry must match the new code, not the
            // old one.
            if (captchaInput.ToUpper() != lblCaptchaDisplay.Text)
            {
                MessageBox.Show("Mã Captcha sai rồi, thử lại nhé!", "Lỗi Captcha");
                GenerateCaptcha(); return;
            }

            var btn = sender as Button;
            btn.IsEnabled = false;
            btn.Content = "ĐANG XỬ LÝ...";

            try
            {
                client.DefaultRequestHeaders.Clear();
                client.DefaultRequestHeaders.Add("Accept", "application/json");

                // Sends both password fields, so the server can repeat the match check.
                var registerRequest = new { username = username, email = email, phone = phone, password = password, repassword = confirmPassword };
                using var response = await client.PostAsJsonAsync(Host + "/api/launchernew/register", registerRequest);

                string resultMsg = await response.Content.ReadAsStringAsync();
                var jsonOptions = new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                var apiRes = System.Text.Json.JsonSerializer.Deserialize<ApiResponse>(resultMsg, jsonOptions);

                // This endpoint reports success through Status, unlike the login response.
                if (apiRes != null && apiRes.Status)
                {
                    MessageBox.Show(apiRes.Message, "Thành Công");
                    ClearRegisterFields();
                    SwitchToLogin_MouseDown(null, null);
                }
                else
                {
                    string errorMessage = apiRes?.Message ?? "Đăng ký thất bại, vui lòng kiểm tra lại!";

                    // Shows the first message of the first field's error list when one exists. For
                    // example, {"email": ["already used"]} displays "already used" instead of the
                    // general message.
                    if (apiRes?.Errors != null && apiRes.Errors.Count > 0)
                    {
                        var firstErrorList = apiRes.Errors.Values.FirstOrDefault();
                        var firstErrorMsg = firstErrorList?.FirstOrDefault();
                        if (!string.IsNullOrEmpty(firstErrorMsg))
                        {
                            errorMessage = firstErrorMsg;
                        }
                    }

                    MessageBox.Show(errorMessage, "Thông Báo");
                    GenerateCaptcha();
                }
            }
            catch (Exception) { MessageBox.Show("Không thể kết nối tới máy chủ!", "Lỗi Kết Nối"); }
            finally
            {
                btn.IsEnabled = true;
                btn.Content = "TẠO TÀI KHOẢN";
            }
        }

        /// <summary>
        /// Empties every register field and draws a new captcha, which also clears the captcha box
        /// again.
        /// </summary>
        private void ClearRegisterFields()
        {
            txtRegUsername.Clear(); txtRegEmail.Clear(); txtRegPhone.Clear(); txtRegPassword.Clear(); txtRegConfirmPassword.Clear(); txtCaptcha.Clear();
            GenerateCaptcha();
        }

        /// <summary>
        /// Drops the in-memory session and returns to login. The remembered-account file and the
        /// username text are left as they are, so the same user can log in again by typing only the
        /// password.
        /// </summary>
        private void Logout_Click(object sender, RoutedEventArgs e)
        {
            _currentToken = string.Empty;
            _currentUsername = string.Empty;
            _currentPassword = string.Empty;
            _webLoginEmail = string.Empty;
            _is2FAEnabled = false;
            _isEmailVerified = false;

            // Dọn dẹp sạch sẽ mật khẩu tạm thời trên giao diện nhưng KHÔNG XÓA file nhớ máy
            txtLogPassword.Password = "";

            UserPanel.Visibility = Visibility.Collapsed;
            pnlLogin.Visibility = Visibility.Visible;
        }

        private void ChangePass_Click(object sender, RoutedEventArgs e)
        {
            // Changing the password is refused while 2FA is on; the user has to turn 2FA off in
            // the config panel first.
            if (_is2FAEnabled)
            {
                MessageBox.Show("Tính năng bị khóa để bảo vệ tài khoản!\nVui lòng tắt Bảo mật 2FA trước khi đổi Mật Khẩu.", "Bảo Mật 2FA", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            UserPanel.Visibility = Visibility.Collapsed;
            pnlChangePassword.Visibility = Visibility.Visible;
            GenerateChangePassCaptcha();
        }

        /// <summary>
        /// Same generator as GenerateCaptcha, but writing to the change-password label and box so
        /// each panel's code is independent.
        /// </summary>
        private void GenerateChangePassCaptcha()
        {
            const string chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
            Random rnd = new Random();
            string captcha = "";
            for (int i = 0; i < 5; i++)
                captcha += chars[rnd.Next(chars.Length)].ToString();

            lblChangePassCaptchaDisplay.Text = captcha;
            txtChangePassCaptcha.Clear();
        }

        private void RefreshChangePassCaptcha_Click(object sender, RoutedEventArgs e) => GenerateChangePassCaptcha();

        private void txtCurrentPass_PasswordChanged(object sender, RoutedEventArgs e)
        {
            tbCurrentPassWatermark.Visibility = string.IsNullOrEmpty(txtCurrentPass.Password) ? Visibility.Visible : Visibility.Collapsed;
        }

        private void txtNewPass_PasswordChanged(object sender, RoutedEventArgs e)
        {
            tbNewPassWatermark.Visibility = string.IsNullOrEmpty(txtNewPass.Password) ? Visibility.Visible : Visibility.Collapsed;
        }

        private void txtConfirmNewPass_PasswordChanged(object sender, RoutedEventArgs e)
        {
            tbConfirmNewPassWatermark.Visibility = string.IsNullOrEmpty(txtConfirmNewPass.Password) ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Also called with null arguments after a successful change, which returns to the profile
        /// with every field emptied.
        /// </summary>
        private void CancelChangePass_MouseDown(object sender, RoutedEventArgs e)
        {
            pnlChangePassword.Visibility = Visibility.Collapsed;
            UserPanel.Visibility = Visibility.Visible;
            txtCurrentPass.Clear(); txtNewPass.Clear(); txtConfirmNewPass.Clear(); txtChangePassCaptcha.Clear();
        }

        /// <summary>
        /// Checks the fields in a fixed order: all filled, new differs from current, new matches
        /// confirmation, then captcha. Only then does it post with the bearer token. Password
        /// length is not checked here. On a server failure the same captcha stays valid for a
        /// retry.
        /// </summary>
        private async void SubmitChangePass_Click(object sender, RoutedEventArgs e)
        {
            string oldPass = txtCurrentPass.Password;
            string newPass = txtNewPass.Password;
            string confirmNewPass = txtConfirmNewPass.Password;
            string captchaInput = txtChangePassCaptcha.Text.Trim();

            if (string.IsNullOrEmpty(oldPass) || string.IsNullOrEmpty(newPass) || string.IsNullOrEmpty(confirmNewPass) || string.IsNullOrEmpty(captchaInput))
            {
                MessageBox.Show("Vui lòng điền đầy đủ thông tin!", "Thông báo", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (newPass == oldPass)
            {
                MessageBox.Show("Mật khẩu mới không được giống hệt mật khẩu hiện tại!", "Lỗi nhập liệu", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (newPass != confirmNewPass)
            {
                MessageBox.Show("Mật khẩu mới không khớp, vui lòng kiểm tra lại!", "Lỗi nhập liệu", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (captchaInput.ToUpper() != lblChangePassCaptchaDisplay.Text)
            {
                MessageBox.Show("Mã Captcha sai rồi, thử lại nhé!", "Lỗi Captcha", MessageBoxButton.OK, MessageBoxImage.Warning);
                GenerateChangePassCaptcha();
                return;
            }

            var btn = sender as Button;
            btn.IsEnabled = false;
            btn.Content = "ĐANG XỬ LÝ...";

            try
            {
                client.DefaultRequestHeaders.Clear();
                client.DefaultRequestHeaders.Add("Accept", "application/json");
                // The change endpoints need the token saved by Login_Click, and it is re-added
                // here because the headers were just cleared.
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", _currentToken);

                // The field names here are the request keys the endpoint expects.
                var reqData = new { current_password = oldPass, new_password = newPass, re_new_password = confirmNewPass };
                using var response = await client.PostAsJsonAsync(Host + "/api/launchernew/changePassword", reqData);
                string jsonResult = await response.Content.ReadAsStringAsync();
                var jsonOptions = new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                var apiRes = System.Text.Json.JsonSerializer.Deserialize<ApiResponse>(jsonResult, jsonOptions);

                if (apiRes != null && apiRes.Status)
                {
                    MessageBox.Show(apiRes.Message, "Thành Công", MessageBoxButton.OK, MessageBoxImage.Information);
                    // Success and return to profile dashboard
                    CancelChangePass_MouseDown(null, null);
                }
                else
                    MessageBox.Show(apiRes?.Message ?? "Đổi mật khẩu thất bại!", "Lỗi", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            catch (Exception ex) { MessageBox.Show("Không thể kết nối tới máy chủ!\n" + ex.Message, "Lỗi Kết Nối", MessageBoxButton.OK, MessageBoxImage.Error); }
            finally
            {
                btn.IsEnabled = true;
                btn.Content = "XÁC NHẬN ĐỔI";
            }
        }

        private void ChangeEmail_Click(object sender, RoutedEventArgs e)
        {
            // The verified-email check comes first, so its message wins when the email is verified
            // and 2FA is on at the same time.
            if (_isEmailVerified)
            {
                MessageBox.Show("Email đã được xác thực, không thể đổi!\nVui lòng tắt xác thực tại Cấu Hình 2FA để tiếp tục.", "Thông Báo", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (_is2FAEnabled)
            {
                MessageBox.Show("Tính năng bị khóa để bảo vệ tài khoản!\nVui lòng tắt Bảo mật 2FA trước khi đổi Email.", "Bảo Mật 2FA", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            UserPanel.Visibility = Visibility.Collapsed;
            pnlChangeEmail.Visibility = Visibility.Visible;
            GenerateChangeEmailCaptcha();
        }

        /// <summary>
        /// Captcha generator for the change-email panel; it works like GenerateCaptcha.
        /// </summary>
        private void GenerateChangeEmailCaptcha()
        {
            const string chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
            Random rnd = new Random();
            string captcha = "";
            for (int i = 0; i < 5; i++)
                captcha += chars[rnd.Next(chars.Length)].ToString();

            lblChangeEmailCaptchaDisplay.Text = captcha;
            txtChangeEmailCaptcha.Clear();
        }

        private void RefreshChangeEmailCaptcha_Click(object sender, RoutedEventArgs e) => GenerateChangeEmailCaptcha();

        private void CancelChangeEmail_MouseDown(object sender, RoutedEventArgs e)
        {
            pnlChangeEmail.Visibility = Visibility.Collapsed;
            UserPanel.Visibility = Visibility.Visible;
            txtNewEmail.Clear();
            txtChangeEmailCaptcha.Clear();
        }

        private async void SubmitChangeEmail_Click(object sender, RoutedEventArgs e)
        {
            string newEmail = txtNewEmail.Text.Trim().ToLower();
            string captchaInput = txtChangeEmailCaptcha.Text.Trim();

            if (string.IsNullOrEmpty(newEmail))
            {
                MessageBox.Show("Vui lòng nhập Email mới!", "Thông Báo", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (!newEmail.EndsWith("@gmail.com") || newEmail.Length <= 10)
            {
                MessageBox.Show("Email phải có đuôi @gmail.com!", "Lỗi định dạng", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (string.IsNullOrEmpty(captchaInput))
            {
                MessageBox.Show("Vui lòng nhập mã Captcha!", "Thông Báo", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (captchaInput.ToUpper() != lblChangeEmailCaptchaDisplay.Text)
            {
                MessageBox.Show("Mã Captcha sai rồi, thử lại nhé!", "Lỗi Captcha", MessageBoxButton.OK, MessageBoxImage.Warning);
                GenerateChangeEmailCaptcha();
                return;
            }

            var btn = sender as Button;
            btn.IsEnabled = false;
            btn.Content = "ĐANG XỬ LÝ...";

            try
            {
                client.DefaultRequestHeaders.Clear();
                client.DefaultRequestHeaders.Add("Accept", "application/json");
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", _currentToken);

                using var res = await client.PostAsJsonAsync(Host + "/api/launchernew/changeEmail", new { new_email = newEmail });
                string jsonResult = await res.Content.ReadAsStringAsync();
                var jsonOptions = new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                var apiRes = System.Text.Json.JsonSerializer.Deserialize<ApiResponse>(jsonResult, jsonOptions);
                if (apiRes != null && apiRes.Status)
                {
                    MessageBox.Show(apiRes.Message, "Thành Công", MessageBoxButton.OK, MessageBoxImage.Information);
                    // On success the profile line shows the masked new address; txtUserEmail and
                    // _webLoginEmail keep the value from login.
                    txtFullName.Text = MaskEmail(newEmail);
                    CancelChangeEmail_MouseDown(null, null);
                }
                else
                {
                    MessageBox.Show(apiRes?.Message ?? "Đổi email thất bại!", "Lỗi", MessageBoxButton.OK, MessageBoxImage.Error);
                    GenerateChangeEmailCaptcha();
                }
            }
            catch (Exception ex) { MessageBox.Show("Không thể kết nối tới máy chủ!\n" + ex.Message, "Lỗi Kết Nối", MessageBoxButton.OK, MessageBoxImage.Error); }
            finally
            {
                btn.IsEnabled = true;
                btn.Content = "XÁC NHẬN ĐỔI";
            }
        }

        /// <summary>
        /// Changing the phone is blocked only by 2FA; email verification does not affect it.
        /// </summary>
        private void ChangePhone_Click(object sender, RoutedEventArgs e)
        {
            if (_is2FAEnabled)
            {
                MessageBox.Show("Tính năng bị khóa để bảo vệ tài khoản!\nVui lòng tắt Bảo mật 2FA trước khi đổi Số Điện Thoại.", "Bảo Mật 2FA", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            UserPanel.Visibility = Visibility.Collapsed;
            pnlChangePhone.Visibility = Visibility.Visible;
            GenerateChangePhoneCaptcha();
        }

        /// <summary>
        /// Captcha generator for the change-phone panel; it works like GenerateCaptcha.
        /// </summary>
        private void GenerateChangePhoneCaptcha()
        {
            const string chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
            Random rnd = new Random();
            string captcha = "";
            for (int i = 0; i < 5; i++)
                captcha += chars[rnd.Next(chars.Length)].ToString();

            lblChangePhoneCaptchaDisplay.Text = captcha;
            txtChangePhoneCaptcha.Clear();
        }

        private void RefreshChangePhoneCaptcha_Click(object sender, RoutedEventArgs e) => GenerateChangePhoneCaptcha();

        private void CancelChangePhone_MouseDown(object sender, RoutedEventArgs e)
        {
            pnlChangePhone.Visibility = Visibility.Collapsed;
            UserPanel.Visibility = Visibility.Visible;
            txtNewPhone.Clear();
            txtChangePhoneCaptcha.Clear();
        }

        private async void SubmitChangePhone_Click(object sender, RoutedEventArgs e)
        {
            string newPhone = txtNewPhone.Text.Trim();
            string captchaInput = txtChangePhoneCaptcha.Text.Trim();

            if (string.IsNullOrEmpty(newPhone))
            {
                MessageBox.Show("Vui lòng nhập Số điện thoại mới!", "Thông Báo", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Same pattern as in Register_Click: one of the listed prefixes followed by exactly
            // eight digits.
            if (!Regex.IsMatch(newPhone, @"^(03|05|07|08|09|01[2|6|8|9])+([0-9]{8})$"))
            {
                MessageBox.Show("Số điện thoại Việt Nam không hợp lệ (phải đủ 10 số)!", "Lỗi định dạng", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (string.IsNullOrEmpty(captchaInput))
            {
                MessageBox.Show("Vui lòng nhập mã Captcha!", "Thông Báo", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (captchaInput.ToUpper() != lblChangePhoneCaptchaDisplay.Text)
            {
                MessageBox.Show("Mã Captcha sai rồi, thử lại nhé!", "Lỗi Captcha", MessageBoxButton.OK, MessageBoxImage.Warning);
                GenerateChangePhoneCaptcha();
                return;
            }

            var btn = sender as Button;
            btn.IsEnabled = false;
            btn.Content = "ĐANG XỬ LÝ...";

            try
            {
                client.DefaultRequestHeaders.Clear();
                client.DefaultRequestHeaders.Add("Accept", "application/json");
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", _currentToken);

                using var res = await client.PostAsJsonAsync(Host + "/api/launchernew/changePhone", new { new_phone = newPhone });
                string jsonResult = await res.Content.ReadAsStringAsync();
                var jsonOptions = new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                var apiRes = System.Text.Json.JsonSerializer.Deserialize<ApiResponse>(jsonResult, jsonOptions);
                if (apiRes != null && apiRes.Status)
                {
                    MessageBox.Show(apiRes.Message, "Thành Công", MessageBoxButton.OK, MessageBoxImage.Information);
                    // Updates the displayed phone at once, without reloading the profile from the
                    // server.
                    txtUserPhone.Text = newPhone;
                    CancelChangePhone_MouseDown(null, null);
                }
                else
                {
                    MessageBox.Show(apiRes?.Message ?? "Đổi số điện thoại thất bại!", "Lỗi", MessageBoxButton.OK, MessageBoxImage.Error);
                    GenerateChangePhoneCaptcha();
                }
            }
            catch (Exception ex) { MessageBox.Show("Không thể kết nối tới máy chủ!\n" + ex.Message, "Lỗi Kết Nối", MessageBoxButton.OK, MessageBoxImage.Error); }
            finally
            {
                btn.IsEnabled = true;
                btn.Content = "XÁC NHẬN ĐỔI";
            }
        }

        /// <summary>
        /// Asks the server to email a verification code and opens the OTP panel.
        /// ToggleEmailVerify_Click also calls it with null arguments, which is why every use of the
        /// button is null-checked.
        /// </summary>
        private async void VerifyEmail_Click(object sender, RoutedEventArgs e)
        {
            if (_isEmailVerified)
            {
                MessageBox.Show("Tài khoản của bạn đã được xác thực rồi.", "Thông Báo");
                return;
            }
            // Verification changes are refused while 2FA is on, the same rule ChangeEmail_Click
            // applies.
            if (_is2FAEnabled)
            {
                MessageBox.Show("Vui lòng tắt 2FA trước khi thực hiện thay đổi xác thực!", "Bảo Mật", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var btn = sender as Button;
            if (btn != null)
            {
                btn.IsEnabled = false;
                btn.Content = "ĐANG GỬI MÃ...";
            }

            try
            {
                client.DefaultRequestHeaders.Clear();
                client.DefaultRequestHeaders.Add("Accept", "application/json");
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", _currentToken);

                // An empty POST body; the server identifies the account from the bearer token.
                using var response = await client.PostAsync(Host + "/api/launchernew/send-verify-email", null);
                string jsonResult = await response.Content.ReadAsStringAsync();
                var jsonOptions = new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                var apiRes = System.Text.Json.JsonSerializer.Deserialize<ApiResponse>(jsonResult, jsonOptions);

                if (apiRes != null && apiRes.Status)
                {
                    // Hides both the profile and the 2FA config panel, because this method can be
                    // started from either. The OTP box is emptied and focused for typing.
                    AnimateFrameHeight(520);
                    UserPanel.Visibility = Visibility.Collapsed;
                    pnlConfig2FA.Visibility = Visibility.Collapsed;
                    pnlVerifyEmailOTP.Visibility = Visibility.Visible;
                    txtVerifyOTP.Clear();
                    txtVerifyOTP.Focus();
                }
                else
                    MessageBox.Show(apiRes?.Message ?? "Gửi mã thất bại, thử lại sau nhé!", "Lỗi");
            }
            catch (Exception ex) { MessageBox.Show("Lỗi kết nối Server: " + ex.Message, "Lỗi"); }
            finally
            {
                if (btn != null)
                {
                    btn.IsEnabled = true;
                    btn.Content = "Xác Thực Email";
                }
            }
        }

        private async void SubmitVerifyOTP_Click(object sender, RoutedEventArgs e)
        {
            string otp = txtVerifyOTP.Text.Trim();
            // Only the length is checked, so any six characters are sent and the server decides
            // whether they are a valid code.
            if (string.IsNullOrEmpty(otp) || otp.Length != 6)
            {
                MessageBox.Show("Vui lòng nhập đủ mã OTP 6 số!", "Thông Báo");
                return;
            }

            var btn = sender as Button;
            btn.IsEnabled = false;
            btn.Content = "ĐANG KIỂM TRA...";

            try
            {
                client.DefaultRequestHeaders.Clear();
                client.DefaultRequestHeaders.Add("Accept", "application/json");
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", _currentToken);

                using var response = await client.PostAsJsonAsync(Host + "/api/launchernew/submit-verify-otp", new { otp = otp });
                string jsonResult = await response.Content.ReadAsStringAsync();
                var jsonOptions = new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                var apiRes = System.Text.Json.JsonSerializer.Deserialize<ApiResponse>(jsonResult, jsonOptions);

                if (apiRes != null && apiRes.Status)
                {
                    MessageBox.Show("Xác thực Email thành công!", "Thành Công!!!", MessageBoxButton.OK, MessageBoxImage.Information);
                    // Marks the email verified locally so ChangeEmail_Click and the config panel
                    // see the new state without another login.
                    _isEmailVerified = true;
                    txtVerifiedStatus.Text = "Đã xác thực ✅";
                    txtVerifiedStatus.Foreground = Brushes.Lime;
                    pnlVerifyEmailOTP.Visibility = Visibility.Collapsed;
                    UserPanel.Visibility = Visibility.Visible;
                }
                else
                    MessageBox.Show(apiRes?.Message ?? "Mã OTP không hợp lệ hoặc đã hết hạn!", "Lỗi", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            catch (Exception ex) { MessageBox.Show("Lỗi kết nối tới máy chủ!\n" + ex.Message, "Lỗi", MessageBoxButton.OK, MessageBoxImage.Error); }
            finally
            {
                btn.IsEnabled = true;
                btn.Content = "XÁC NHẬN MÃ";
            }
        }

        /// <summary>
        /// Returns to the profile panel even when verification was started from the config panel.
        /// </summary>
        private void CancelVerifyOTP_MouseDown(object sender, RoutedEventArgs e)
        {
            pnlVerifyEmailOTP.Visibility = Visibility.Collapsed;
            UserPanel.Visibility = Visibility.Visible;
            txtVerifyOTP.Clear();
        }

        // ==================== 2FA CONFIGURATION ====================

        private void OpenConfig2FA_Click(object sender, RoutedEventArgs e)
        {
            // Syncs both toggles to the current flags under the guard, so this does not count as a
            // user click.
            _isUpdatingToggles = true;
            toggle2FA.IsChecked = _is2FAEnabled;
            toggleEmailVerify.IsChecked = _isEmailVerified;
            _isUpdatingToggles = false;
            // The email-verify row is shown only for a verified email; in the config panel it
            // offers only unverifying.
            borderEmailVerify.Visibility = _isEmailVerified ? Visibility.Visible : Visibility.Collapsed;
            UserPanel.Visibility = Visibility.Collapsed;
            pnlConfig2FA.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Runs when the 2FA switch is clicked. IsChecked already holds the new state, so isEnable
        /// is the state the user asked for. Declining the confirmation puts the switch back under
        /// the guard.
        /// </summary>
        private void Toggle2FA_Click(object sender, RoutedEventArgs e)
        {
            if (_isUpdatingToggles) return;
            bool isEnable = toggle2FA.IsChecked == true;
            var result = MessageBox.Show($"Bạn có chắc muốn {(isEnable ? "BẬT" : "TẮT")} Bảo Mật 2FA không?",
                                         "Xác Nhận", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (result != MessageBoxResult.Yes)
            {
                _isUpdatingToggles = true;
                toggle2FA.IsChecked = !isEnable; // revert
                _isUpdatingToggles = false;
                return;
            }
            // These async void methods are started without awaiting; each one handles its own
            // errors and re-enables the switch.
            if (isEnable)
                Enable2FAAsync();
            else
                Disable2FAAsync();
        }

        /// <summary>
        /// Asks the server to send a 2FA activation code. On success it sets the OTP mode to
        /// "activate" and opens the OTP panel, using the server message as the destination shown to
        /// the user. On failure or exception the switch is set back to off.
        /// </summary>
        private async void Enable2FAAsync()
        {
            // Disabling the switch until the request ends stops a second click from starting
            // another request.
            toggle2FA.IsEnabled = false;
            try
            {
                client.DefaultRequestHeaders.Clear();
                client.DefaultRequestHeaders.Add("Accept", "application/json");
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", _currentToken);
                using var response = await client.PostAsync(Host + "/api/launchernew/active2fa", null);
                string json = await response.Content.ReadAsStringAsync();
                var res = JsonSerializer.Deserialize<ApiResponse>(json, new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                if (res != null && res.Status)
                {
                    _tfaOTPMode = "activate";
                    tbTFAOTPTitle.Text = "BẬT BẢO MẬT 2FA";
                    // The success message holds where the code was sent, and it is placed into the
                    // prompt text.
                    tbTFAOTPMessage.Text = $"Mã xác thực đã được gửi tới {res.Message}.\nNhập mã để hoàn tất.";
                    txtTFAOTP.Clear();
                    pnlConfig2FA.Visibility = Visibility.Collapsed;
                    pnlTFAOTP.Visibility = Visibility.Visible;
                }
                else
                {
                    _isUpdatingToggles = true;
                    toggle2FA.IsChecked = false;
                    _isUpdatingToggles = false;
                    MessageBox.Show(res?.Message ?? "Không thể bật 2FA!", "Lỗi", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                _isUpdatingToggles = true;
                toggle2FA.IsChecked = false;
                _isUpdatingToggles = false;
                MessageBox.Show("Lỗi kết nối: " + ex.Message, "Lỗi");
            }
            finally { toggle2FA.IsEnabled = true; }
        }

        /// <summary>
        /// Mirror of Enable2FAAsync for turning 2FA off. It sets the mode to "deactivate", and on
        /// failure or exception sets the switch back to on.
        /// </summary>
        private async void Disable2FAAsync()
        {
            toggle2FA.IsEnabled = false;
            try
            {
                client.DefaultRequestHeaders.Clear();
                client.DefaultRequestHeaders.Add("Accept", "application/json");
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", _currentToken);
                using var response = await client.PostAsync(Host + "/api/launchernew/deactive2fa", null);
                string json = await response.Content.ReadAsStringAsync();
                var res = JsonSerializer.Deserialize<ApiResponse>(json, new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                if (res != null && res.Status)
                {
                    _tfaOTPMode = "deactivate";
                    tbTFAOTPTitle.Text = "TẮT BẢO MẬT 2FA";
                    tbTFAOTPMessage.Text = $"Mã xác thực đã được gửi tới {res.Message}.\nNhập mã để hoàn tất.";
                    txtTFAOTP.Clear();
                    pnlConfig2FA.Visibility = Visibility.Collapsed;
                    pnlTFAOTP.Visibility = Visibility.Visible;
                }
                else
                {
                    _isUpdatingToggles = true;
                    toggle2FA.IsChecked = true;
                    _isUpdatingToggles = false;
                    MessageBox.Show(res?.Message ?? "Không thể tắt 2FA!", "Lỗi", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                _isUpdatingToggles = true;
                toggle2FA.IsChecked = true;
                _isUpdatingToggles = false;
                MessageBox.Show("Lỗi kết nối: " + ex.Message, "Lỗi");
            }
            finally { toggle2FA.IsEnabled = true; }
        }

        /// <summary>
        /// Sends the 2FA code to the validate endpoint that matches the current mode. On success it
        /// updates the flag and the profile label, then closes the OTP panel back to the profile.
        /// </summary>
        private async void SubmitTFAOTP_Click(object sender, RoutedEventArgs e)
        {
            string otp = txtTFAOTP.Text.Trim();
            if (string.IsNullOrEmpty(otp) || otp.Length != 6)
            {
                MessageBox.Show("Vui lòng nhập đủ mã OTP 6 số!", "Thông Báo");
                return;
            }
            // Any mode other than "activate", including an empty one, uses the deactivation
            // endpoint.
            string endpoint = _tfaOTPMode == "activate"
                ? Host + "/api/launchernew/validate2fa"
                : Host + "/api/launchernew/validatedeactive2fa";

            var btn = sender as Button;
            btn.IsEnabled = false;
            btn.Content = "ĐANG KIỂM TRA...";
            try
            {
                client.DefaultRequestHeaders.Clear();
                client.DefaultRequestHeaders.Add("Accept", "application/json");
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", _currentToken);
                // This endpoint expects the code under the key "code", unlike the email OTP call,
                // which sends "otp".
                using var response = await client.PostAsJsonAsync(endpoint, new { code = otp });
                string json = await response.Content.ReadAsStringAsync();
                var res = JsonSerializer.Deserialize<ApiResponse>(json, new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                if (res != null && res.Status)
                {
                    // The new 2FA state follows from the mode: activating turns the flag on and
                    // deactivating turns it off.
                    bool isNowEnabled = _tfaOTPMode == "activate";
                    _is2FAEnabled = isNowEnabled;
                    txtUser2FA.Text = isNowEnabled ? "Đang Bật ✅" : "Đang Tắt ❌";
                    txtUser2FA.Foreground = isNowEnabled ? Brushes.Lime : Brushes.Red;
                    MessageBox.Show(res.Message, "Thành Công", MessageBoxButton.OK, MessageBoxImage.Information);
                    // A null sender tells CancelTFAOTP_MouseDown this is a completed flow, so it
                    // goes to the profile instead of the config panel.
                    CancelTFAOTP_MouseDown(null, null);
                }
                else
                    MessageBox.Show(res?.Message ?? "Mã OTP không hợp lệ!", "Lỗi", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Lỗi kết nối: " + ex.Message, "Lỗi");
            }
            finally
            {
                btn.IsEnabled = true;
                btn.Content = "XÁC NHẬN MÃ";
            }
        }

        /// <summary>
        /// Closes the 2FA OTP panel. A null sender means the flow finished and returns to the
        /// profile. A real sender means the user cancelled, so the switch is reset to the unchanged
        /// flag and the config panel is shown again. The mode is cleared either way.
        /// </summary>
        private void CancelTFAOTP_MouseDown(object sender, RoutedEventArgs e)
        {
            pnlTFAOTP.Visibility = Visibility.Collapsed;
            if (sender != null)
            {
                _isUpdatingToggles = true;
                toggle2FA.IsChecked = _is2FAEnabled;
                _isUpdatingToggles = false;
                pnlConfig2FA.Visibility = Visibility.Visible;
            }
            else
                UserPanel.Visibility = Visibility.Visible;
            txtTFAOTP.Clear();
            _tfaOTPMode = "";
        }

        /// <summary>
        /// Runs when the email-verify switch is clicked. Turning it on is undone at once and sent
        /// to VerifyEmail_Click. Turning it off needs 2FA off and a confirmation, then calls the
        /// unverify endpoint. Every failing path puts the switch back to checked under the guard.
        /// </summary>
        private async void ToggleEmailVerify_Click(object sender, RoutedEventArgs e)
        {
            if (_isUpdatingToggles) return;

            if (toggleEmailVerify.IsChecked == true)
            {
                // Tick vào để xác thực: quay về UI nhập OTP
                _isUpdatingToggles = true;
                toggleEmailVerify.IsChecked = false;
                _isUpdatingToggles = false;
                // Called with null arguments, so VerifyEmail_Click skips its button handling. If
                // the email is already verified, it only shows a message.
                VerifyEmail_Click(null, null);
                return;
            }

            // Unverifying is refused while 2FA is on, and the switch goes back to checked.
            if (_is2FAEnabled)
            {
                _isUpdatingToggles = true;
                toggleEmailVerify.IsChecked = true;
                _isUpdatingToggles = false;
                MessageBox.Show("Vui lòng tắt Bảo Mật 2FA trước khi hủy xác thực Email!", "Bảo Mật 2FA", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            var confirm = MessageBox.Show(
                "Bạn có chắc muốn HỦY xác thực Email không?\nSau khi hủy bạn có thể đổi Email mới.",
                "Xác Nhận", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (confirm != MessageBoxResult.Yes)
            {
                _isUpdatingToggles = true;
                toggleEmailVerify.IsChecked = true; // re-check if user cancels
                _isUpdatingToggles = false;
                return;
            }

            // Disabled for the duration of the request so the switch cannot be clicked again
            // meanwhile.
            toggleEmailVerify.IsEnabled = false;
            try
            {
                client.DefaultRequestHeaders.Clear();
                client.DefaultRequestHeaders.Add("Accept", "application/json");
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", _currentToken);
                using var response = await client.PostAsync(Host + "/api/launchernew/unverify-email", null);
                string json = await response.Content.ReadAsStringAsync();
                var res = JsonSerializer.Deserialize<ApiResponse>(json, new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                if (res != null && res.Status)
                {
                    // On success only the local flag and profile label change. The switch stays
                    // off, and the row stays visible until the config panel is reopened.
                    _isEmailVerified = false;
                    txtVerifiedStatus.Text = "Chưa xác thực ⚠️";
                    txtVerifiedStatus.Foreground = Brushes.Orange;
                    MessageBox.Show(res.Message, "Thành Công", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                {
                    _isUpdatingToggles = true;
                    toggleEmailVerify.IsChecked = true; // revert
                    _isUpdatingToggles = false;
                    MessageBox.Show(res?.Message ?? "Không thể hủy xác thực!", "Lỗi", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                _isUpdatingToggles = true;
                toggleEmailVerify.IsChecked = true; // revert
                _isUpdatingToggles = false;
                MessageBox.Show("Lỗi kết nối: " + ex.Message, "Lỗi");
            }
            finally { toggleEmailVerify.IsEnabled = true; }
        }

        private void CancelConfig2FA_MouseDown(object sender, RoutedEventArgs e)
        {
            pnlConfig2FA.Visibility = Visibility.Collapsed;
            UserPanel.Visibility = Visibility.Visible;
        }

        // ==================== QUÊN MẬT KHẨU ====================

        private void ForgotPassword_Click(object sender, RoutedEventArgs e)
        {
            // 420 is the frame height for the username step of password recovery. The username
            // typed on the login panel is copied over as a starting value.
            AnimateFrameHeight(420);
            pnlLogin.Visibility = Visibility.Collapsed;
            pnlForgotPass.Visibility = Visibility.Visible;
            txtForgotUsername.Text = txtLogUsername.Text;
            txtForgotUsername.Focus();
        }

        private void txtForgotNewPass_PasswordChanged(object sender, RoutedEventArgs e)
        {
            tbForgotNewPassWatermark.Visibility = string.IsNullOrEmpty(txtForgotNewPass.Password) ? Visibility.Visible : Visibility.Collapsed;
        }

        private void txtForgotConfirmPass_PasswordChanged(object sender, RoutedEventArgs e)
        {
            tbForgotConfirmPassWatermark.Visibility = string.IsNullOrEmpty(txtForgotConfirmPass.Password) ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Asks the server to send a reset code for the typed username. On success it remembers
        /// that username and moves to the reset panel with its fields emptied. The server message
        /// is shown when the account is unknown or not eligible.
        /// </summary>
        private async void SendForgotOTP_Click(object sender, RoutedEventArgs e)
        {
            string username = txtForgotUsername.Text.Trim();
            if (string.IsNullOrEmpty(username))
            {
                MessageBox.Show("Vui lòng nhập tên tài khoản!", "Thông Báo");
                return;
            }
            var btn = sender as Button;
            btn.IsEnabled = false;
            btn.Content = "ĐANG GỬI...";
            try
            {
                client.DefaultRequestHeaders.Clear();
                client.DefaultRequestHeaders.Add("Accept", "application/json");
                using var response = await client.PostAsJsonAsync(Host + "/api/launchernew/forgot-otp", new { username = username });
                string json = await response.Content.ReadAsStringAsync();
                var res = JsonSerializer.Deserialize<ApiResponse>(json, new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                if (res != null && res.Status)
                {
                    _forgotPassUsername = username;
                    // 500 is the frame height for the reset panel, which is taller than the
                    // username step.
                    AnimateFrameHeight(500);
                    pnlForgotPass.Visibility = Visibility.Collapsed;
                    pnlForgotPassReset.Visibility = Visibility.Visible;
                    txtForgotOTP.Clear();
                    txtForgotNewPass.Clear();
                    txtForgotConfirmPass.Clear();
                    txtForgotOTP.Focus();
                }
                else
                    MessageBox.Show(res?.Message ?? "Tài khoản không tồn tại hoặc Email chưa được xác thực!", "Lỗi", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            catch (Exception ex) { MessageBox.Show("Lỗi kết nối Server: " + ex.Message, "Lỗi"); }
            finally
            {
                btn.IsEnabled = true;
                btn.Content = "GỬI MÃ OTP";
            }
        }

        /// <summary>
        /// Checks for a six-character code, a new password of at least six characters and a
        /// matching confirmation. It then posts them with the username captured in
        /// SendForgotOTP_Click, and on success returns to login.
        /// </summary>
        private async void SubmitForgotPassReset_Click(object sender, RoutedEventArgs e)
        {
            string otp = txtForgotOTP.Text.Trim();
            string newPass = txtForgotNewPass.Password;
            string confirmPass = txtForgotConfirmPass.Password;

            if (string.IsNullOrEmpty(otp) || otp.Length != 6)
            {
                MessageBox.Show("Vui lòng nhập đủ mã OTP 6 số!", "Thông Báo");
                return;
            }
            if (string.IsNullOrEmpty(newPass) || newPass.Length < 6)
            {
                MessageBox.Show("Mật khẩu mới phải có ít nhất 6 ký tự!", "Thông Báo");
                return;
            }
            if (newPass != confirmPass)
            {
                MessageBox.Show("Mật khẩu xác nhận không khớp!", "Thông Báo");
                return;
            }

            var btn = sender as Button;
            btn.IsEnabled = false;
            btn.Content = "ĐANG XỬ LÝ...";
            try
            {
                client.DefaultRequestHeaders.Clear();
                client.DefaultRequestHeaders.Add("Accept", "application/json");
                // Uses _forgotPassUsername instead of the text box, so the reset applies to the
                // account the code was sent for.
                var req = new { username = _forgotPassUsername, otp = otp, password = newPass, password_confirmation = confirmPass };
                using var response = await client.PostAsJsonAsync(Host + "/api/launchernew/reset-password", req);
                string json = await response.Content.ReadAsStringAsync();
                var res = JsonSerializer.Deserialize<ApiResponse>(json, new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                if (res != null && res.Status)
                {
                    MessageBox.Show("Đặt lại mật khẩu thành công! Vui lòng đăng nhập lại.", "Thành Công", MessageBoxButton.OK, MessageBoxImage.Information);
                    _forgotPassUsername = string.Empty;
                    AnimateFrameHeight(520);
                    pnlForgotPassReset.Visibility = Visibility.Collapsed;
                    pnlLogin.Visibility = Visibility.Visible;
                }
                else
                    MessageBox.Show(res?.Message ?? "Mã OTP không hợp lệ hoặc đã hết hạn!", "Lỗi", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            catch (Exception ex) { MessageBox.Show("Lỗi kết nối Server: " + ex.Message, "Lỗi"); }
            finally
            {
                btn.IsEnabled = true;
                btn.Content = "ĐẶT LẠI MẬT KHẨU";
            }
        }

        private void CancelForgotPass_Click(object sender, RoutedEventArgs e)
        {
            AnimateFrameHeight(520);
            pnlForgotPass.Visibility = Visibility.Collapsed;
            pnlLogin.Visibility = Visibility.Visible;
        }

        private void CancelForgotPassReset_Click(object sender, RoutedEventArgs e)
        {
            // Going back one step restores the 420 height used by the username step.
            AnimateFrameHeight(420);
            pnlForgotPassReset.Visibility = Visibility.Collapsed;
            pnlForgotPass.Visibility = Visibility.Visible;
        }

        // ==================== DANH SÁCH MÁY CHỦ ====================

        private void StartGame_Click(object sender, RoutedEventArgs e)
        {
            // The height is chosen from the stored recent list before the server list arrives.
            // RenderRecentServers later corrects it if none of those servers are listed.
            AnimateFrameHeight(LoadRecentServers().Count > 0 ? ServerListRecentHeight : ServerListHeight);
            txtServerAccount.Text = _currentUsername;
            UserPanel.Visibility = Visibility.Collapsed;
            pnlServerList.Visibility = Visibility.Visible;
            // Not awaited; LoadServerList catches its own errors and shows them on the panel.
            LoadServerList();
        }

        /// <summary>
        /// Shows the loading text, fetches the server list without a token, and binds it as view
        /// models. It then builds the recent section from the same list, or shows an error on
        /// failure.
        /// </summary>
        private async Task LoadServerList()
        {
            txtServerLoading.Visibility = Visibility.Visible;
            txtServerError.Visibility = Visibility.Collapsed;
            scrollServers.Visibility = Visibility.Collapsed;
            // The recent section is hidden while loading, so it never shows servers from an older
            // list.
            pnlRecentServers.Visibility = Visibility.Collapsed;

            try
            {
                client.DefaultRequestHeaders.Clear();
                client.DefaultRequestHeaders.Add("Accept", "application/json");
                using var response = await client.PostAsync(Host + "/api/launchernew/serverlist", null);
                string json = await response.Content.ReadAsStringAsync();
                var result = JsonSerializer.Deserialize<ServerListResponse>(json,
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

                if (result != null && result.Success && result.Data != null)
                {
                    // Copies only Id, Name and Status into view models for binding.
                    var serverVms = result.Data.Select(s => new ServerViewModel
                    {
                        Id = s.Id,
                        Name = s.Name,
                        Status = s.Status
                    }).ToList();

                    listServers.ItemsSource = serverVms;
                    txtServerLoading.Visibility = Visibility.Collapsed;
                    scrollServers.Visibility = Visibility.Visible;
                    // Must run after the list is bound, because the recent entries are matched
                    // against these servers.
                    RenderRecentServers(serverVms);
                }
                else
                    ShowServerError(result?.Message ?? "Không thể tải danh sách máy chủ!");
            }
            catch (Exception ex)
            {
                ShowServerError("Lỗi kết nối: " + ex.Message);
            }
        }

        /// <summary>
        /// Replaces every part of the server panel with the message.
        /// </summary>
        private void ShowServerError(string msg)
        {
            txtServerLoading.Visibility = Visibility.Collapsed;
            scrollServers.Visibility = Visibility.Collapsed;
            pnlRecentServers.Visibility = Visibility.Collapsed;
            txtServerError.Text = msg;
            txtServerError.Visibility = Visibility.Visible;
            // The height changes only while the server panel is visible, so a late failure does
            // not resize the frame after the user has left.
            if (pnlServerList.Visibility == Visibility.Visible)
                AnimateFrameHeight(ServerListHeight); // không có mục chơi gần đây để tính thêm chiều cao
        }

        private void RenderRecentServers(List<ServerViewModel> servers)
        {
            // Grouping by Id before ToDictionary keeps the first server when the list has
            // duplicate ids, instead of throwing.
            var byId = servers.GroupBy(s => s.Id).ToDictionary(g => g.Key, g => g.First());
            // Stored entries arrive newest first. The filter drops servers no longer listed, then
            // the first two are taken, and IsLatest marks the first. For example, stored ids [7,
            // 3, 9] with 3 missing from the list shows 7 as latest, then 9.
            var recent = LoadRecentServers().Where(r => byId.ContainsKey(r.Id)).Take(MaxRecentShown)
                .Select((r, i) => new RecentServerViewModel
                {
                    Id = r.Id,
                    Name = byId[r.Id].Name,
                    Status = byId[r.Id].Status,
                    LastPlayed = r.LastPlayed,
                    IsLatest = i == 0
                }).ToList();

            bool hasRecent = recent.Count > 0;
            listRecentServers.ItemsSource = recent;
            pnlRecentServers.Visibility = hasRecent ? Visibility.Visible : Visibility.Collapsed;
            // The scroll area shrinks when the recent section is shown, so both fit inside the
            // taller frame.
            scrollServers.MaxHeight = hasRecent ? 250 : 310; // thu danh sách lại khi có mục chơi gần đây

            if (pnlServerList.Visibility == Visibility.Visible)
                AnimateFrameHeight(hasRecent ? ServerListRecentHeight : ServerListHeight);
        }

        // "Chơi gần đây" tách riêng theo từng tên đăng nhập, mỗi attempt được lưu mọi máy chủ
        // từng chơi (tới tối đa MaxRecentStored), nhưng UI chỉ hiện MaxRecentShown cái mới nhất

        private List<RecentServerEntry> LoadRecentServers()
        {
            // Any read or parse error gives an empty list, which hides the recent section.
            try
            {
                // With no logged-in user there is no key to look up, so nothing is loaded.
                if (string.IsNullOrEmpty(_currentUsername) || !File.Exists(RecentServersPath))
                    return new List<RecentServerEntry>();
                var store = JsonSerializer.Deserialize<RecentServerStore>(File.ReadAllText(RecentServersPath));
                // Entries are looked up under the lowercased username and returned newest first by
                // LastPlayed.
                return store != null && store.Users.TryGetValue(_currentUsername.ToLowerInvariant(), out var entries)
                    ? entries.OrderByDescending(r => r.LastPlayed).ToList()
                    : new List<RecentServerEntry>();
            }
            catch { return new List<RecentServerEntry>(); }
        }

        /// <summary>
        /// Moves the chosen server to the front of the current user's list, stamped with the
        /// current time, and keeps at most MaxRecentStored entries. For example, five entries plus
        /// a new server become six, and RemoveRange(5, 1) drops the oldest. Errors are ignored.
        /// </summary>
        private void SaveRecentServer(ServerViewModel server)
        {
            if (string.IsNullOrEmpty(_currentUsername)) return;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(RecentServersPath)!);
                var store = new RecentServerStore();
                if (File.Exists(RecentServersPath))
                    store = JsonSerializer.Deserialize<RecentServerStore>(File.ReadAllText(RecentServersPath)) ?? new RecentServerStore();

                string userKey = _currentUsername.ToLowerInvariant();
                if (!store.Users.TryGetValue(userKey, out var entries))
                    store.Users[userKey] = entries = new List<RecentServerEntry>();

                // Removing the same id first keeps one entry per server, so replaying a server
                // moves it instead of duplicating it.
                entries.RemoveAll(r => r.Id == server.Id);
                entries.Insert(0, new RecentServerEntry { Id = server.Id, Name = server.Name, LastPlayed = DateTime.Now });
                if (entries.Count > MaxRecentStored)
                    entries.RemoveRange(MaxRecentStored, entries.Count - MaxRecentStored);

                File.WriteAllText(RecentServersPath, JsonSerializer.Serialize(store));
            }
            catch { }
        }

        private void RefreshServers_Click(object sender, RoutedEventArgs e)
        {
            // Not awaited; loading errors appear on the panel itself.
            LoadServerList();
        }

        /// <summary>
        /// Launches the game for the server stored in the clicked button's Tag. It fetches launch
        /// parameters, opens GameWindow and hides the launcher, then records the server as recently
        /// played and redraws the recent section. The button is disabled during the request and
        /// gets its original content back afterwards.
        /// </summary>
        private async void SelectServer_Click(object sender, RoutedEventArgs e)
        {
            var server = (sender as Button)?.Tag as ServerViewModel;
            if (server == null) return;

            if (!GameWindow.IsGenuineInputGuard())
                return;

            var btn = (Button)sender;
            // The original content is saved because it may not be text, and the finally block puts
            // it back.
            object originalLabel = btn.Content;
            btn.IsEnabled = false;
            btn.Content = "...";

            try
            {
                // A failed response returns a null URL and a message. Network or JSON errors throw
                // here and reach the outer catch.
                var (gameUrl, gameTitle, errorMsg) = await RequestGameUrlAsync(server);

                if (gameUrl != null)
                {
                    // The player executable is resolved at launch time, so the latest saved Flash
                    // mode applies.
                    var (flashPath, useDebug) = ResolveFlashPlayer();
                    // GameWindow receives the first URL and a function that fetches a fresh one.
                    // It also gets the window title, the player path, and the saved scale, mute
                    // and quality, each with a callback that stores later changes.
                    var gameWindow = new GameWindow(
                        gameUrl,
                        async () =>
                        {
                            try
                            {
                                // Requests a new URL for the same server whenever GameWindow calls
                                // this function. Exceptions become an error string instead of
                                // escaping into the game window.
                                var (url, _, error) = await RequestGameUrlAsync(server);
                                return (url, error);
                            }
                            catch (Exception ex)
                            {
                                return (null, "Lỗi kết nối: " + ex.Message);
                            }
                        },
                        $"{gameTitle} - {server.Name}" + (useDebug ? "  [DEBUG]" : ""),
                        flashPath,
                        LoadLauncherConfig().GameScale,
                        scale =>
                        {
                            // Each callback reloads the config before changing one field, so
                            // values saved by other callbacks or the settings dialog are not
                            // overwritten.
                            var cfg = LoadLauncherConfig();
                            cfg.GameScale = scale;
                            SaveLauncherConfig(cfg);
                        },
                        LoadLauncherConfig().GameMuted,
                        muted =>
                        {
                            var cfg = LoadLauncherConfig();
                            cfg.GameMuted = muted;
                            SaveLauncherConfig(cfg);
                        },
                        LoadLauncherConfig().GameQuality,
                        q =>
                        {
                            var cfg = LoadLauncherConfig();
                            cfg.GameQuality = q;
                            SaveLauncherConfig(cfg);
                        },
                        tools =>
                        {
                            // Reporting is not awaited, so the game window is not held up.
                            _ = ReportToolDetectedAsync(server, tools);
                        }
                    );

                    // The launcher window reappears and is brought to the front when the game
                    // window closes.
                    gameWindow.Closed += (s, ev) =>
                    {
                        this.Show();
                        this.Activate();
                    };

                    this.Hide();
                    gameWindow.Show();

                    // The server is recorded only after the game window opens. The recent section
                    // is redrawn from the bound list, whose pattern check fails harmlessly if
                    // nothing is bound.
                    SaveRecentServer(server);
                    if (listServers.ItemsSource is List<ServerViewModel> allServers)
                        RenderRecentServers(allServers);
                }
                else
                {
                    MessageBox.Show(errorMsg, "Lỗi", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Lỗi kết nối: " + ex.Message, "Lỗi");
            }
            finally
            {
                btn.IsEnabled = true;
                btn.Content = originalLabel;
            }
        }

        /// <summary>
        /// Posts the server id with the bearer token and turns the reply into a Loading.swf URL. It
        /// returns (url, title, null) on success and (null, null, message) on failure; network and
        /// JSON errors are thrown to the caller.
        /// </summary>
        private async Task<(string? url, string? title, string? error)> RequestGameUrlAsync(ServerViewModel server)
        {
            client.DefaultRequestHeaders.Clear();
            client.DefaultRequestHeaders.Add("Accept", "application/json");
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", _currentToken);
            using var response = await client.PostAsJsonAsync(Host + "/api/launchernew/get-flashvars",
                new { server_id = server.Id });
            string json = await response.Content.ReadAsStringAsync();
            var result = JsonSerializer.Deserialize<FlashVarsResponse>(json,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

            if (result == null || !result.Success)
                return (null, null, result?.Message ?? "Không thể lấy thông tin vào game!");

            // Every value from the server is URL-escaped, and missing ones become empty strings,
            // except v, which falls back to "104". Quality comes from the saved config, passed
            // through GameWindow.NormalizeQuality.
            string url = Host + "/flash/Loading.swf"
                + "?user=" + Uri.EscapeDataString(result.User ?? "")
                + "&key=" + Uri.EscapeDataString(result.Key ?? "")
                + "&config=" + Uri.EscapeDataString(result.Config ?? "")
                + "&v=" + Uri.EscapeDataString(result.V ?? "104")
                + "&rand=" + Uri.EscapeDataString(result.Rand ?? "")
                + "&quality=" + GameWindow.NormalizeQuality(LoadLauncherConfig().GameQuality);

            // The User field doubles as the title prefix that SelectServer_Click puts before the
            // server name.
            return (url, result.User, null);
        }

        private async Task ReportToolDetectedAsync(ServerViewModel server, int tools)
        {
            try
            {
                // Sends the server id and the tools value from GameWindow's callback. The response
                // is disposed without being read.
                client.DefaultRequestHeaders.Clear();
                client.DefaultRequestHeaders.Add("Accept", "application/json");
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", _currentToken);
                using var _ = await client.PostAsJsonAsync(
                    Host + "/api/launchernew/report-detect",
                    new { server_id = server.Id, tools = tools });
            }
            catch { } // best-effort
        }

        private void CancelServerList_MouseDown(object sender, RoutedEventArgs e)
        {
            // Returns to the profile at the standard 520 height.
            AnimateFrameHeight(520);
            pnlServerList.Visibility = Visibility.Collapsed;
            UserPanel.Visibility = Visibility.Visible;
        }

        // ==================== BẢNG XẾP HẠNG ====================

        private void OpenRanking_Click(object sender, RoutedEventArgs e)
        {
            // The same button opens and closes the ranking overlay.
            if (RankingFrame.Visibility == Visibility.Visible)
            {
                RankingFrame.Visibility = Visibility.Collapsed;
            }
            else
            {
                RankingFrame.Visibility = Visibility.Visible;
                // Not awaited; the ranking methods show their own errors on the panel.
                InitRankingPanelAsync();
            }
        }

        /// <summary>
        /// Updates the tab styling, then either fetches the server list on the first open or
        /// reloads the ranking for the remembered server and type.
        /// </summary>
        private async Task InitRankingPanelAsync()
        {
            UpdateRankTypeUI();
            // On the first open, choosing the first server in LoadRankingServersAsync starts the
            // ranking load through RankingServer_SelectionChanged.
            if (_rankingServers.Count == 0)
                await LoadRankingServersAsync();
            else
                await LoadRankingAsync();
        }

        /// <summary>
        /// Fetches the same server list as the server panel, but keeps only ids and names for the
        /// ranking combo box. An empty list is shown as an error.
        /// </summary>
        private async Task LoadRankingServersAsync()
        {
            txtRankingLoading.Visibility = Visibility.Visible;
            txtRankingLoading.Text = "⏳  Đang tải danh sách máy chủ...";
            txtRankingError.Visibility = Visibility.Collapsed;
            scrollRanking.Visibility = Visibility.Collapsed;
            try
            {
                client.DefaultRequestHeaders.Clear();
                client.DefaultRequestHeaders.Add("Accept", "application/json");
                using var response = await client.PostAsync(Host + "/api/launchernew/serverlist", null);
                string json = await response.Content.ReadAsStringAsync();
                var result = JsonSerializer.Deserialize<ServerListResponse>(json,
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

                if (result != null && result.Success && result.Data != null && result.Data.Count > 0)
                {
                    _rankingServers = result.Data.Select(s => new RankingServerViewModel
                    {
                        Id = s.Id,
                        Name = s.Name
                    }).ToList();
                    cmbRankingServer.ItemsSource = _rankingServers;
                    // Choosing index 0 fires RankingServer_SelectionChanged, which sets
                    // _rankingServerId and loads that server's ranking.
                    cmbRankingServer.SelectedIndex = 0;
                }
                else
                    ShowRankingError(result?.Message ?? "Không thể tải danh sách máy chủ!");
            }
            catch (Exception ex)
            {
                ShowRankingError("Lỗi kết nối: " + ex.Message);
            }
        }

        /// <summary>
        /// Loads the ranking for the selected server and type. When a table is already shown, it
        /// stays visible but dimmed while loading; otherwise the loading text appears. A response
        /// that arrives after a newer load started is dropped, so switching tabs quickly cannot
        /// show an older result.
        /// </summary>
        private async Task LoadRankingAsync()
        {
            if (_rankingServerId == 0) return;

            // The pre-increment gives this load a number larger than any earlier one, and any
            // later load raises the counter past it.
            int requestId = ++_rankingRequestId;
            bool hasContent = scrollRanking.Visibility == Visibility.Visible;
            txtRankingError.Visibility = Visibility.Collapsed;

            if (hasContent)
            {
                // Ẩn bảng cũ mờ (không đổi kích thước khung) trong lúc chờ
                scrollRanking.Opacity = 0.4;
            }
            else
            {
                txtRankingLoading.Text = "⏳  Đang tải bảng xếp hạng...";
                txtRankingLoading.Visibility = Visibility.Visible;
            }

            try
            {
                client.DefaultRequestHeaders.Clear();
                client.DefaultRequestHeaders.Add("Accept", "application/json");
                // The ranking endpoint takes the server id and the type string ("power" or
                // "level") as path segments.
                using var response = await client.GetAsync(
                    $"{Host}/api/ranking/{_rankingServerId}/{_rankingType}");
                string rankingJson = await response.Content.ReadAsStringAsync();

                // Bỏ qua nếu đã có request mới hơn (ví dụ đổi tab liên tục)
                if (requestId != _rankingRequestId) return;

                // The HTTP status is checked only after the staleness check, so an outdated error
                // does not replace a newer table.
                if (!response.IsSuccessStatusCode)
                {
                    ShowRankingError($"Lỗi tải dữ liệu ({(int)response.StatusCode})!");
                    return;
                }

                var opts = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                // The body is expected to be a bare JSON array of entries.
                var data = JsonSerializer.Deserialize<List<RankingEntry>>(rankingJson, opts);

                if (data != null && data.Count > 0)
                {
                    string powerLabel = _rankingType == "level" ? "Cấp Độ" : "Lực Chiến";
                    // Rows are sorted by Rank, and Position is the 1-based index after sorting.
                    // IsLast marks the final row. For example, ranks [3, 1, 2] give positions 1,
                    // 2, 3 for ranks 1, 2, 3, and rank 3 is last.
                    listRanking.ItemsSource = data
                        .OrderBy(r => r.Rank)
                        .Select((r, index) => new RankingViewModel
                        {
                            Rank = r.Rank,
                            CharacterName = r.CharacterName,
                            Power = r.Power,
                            PowerLabel = powerLabel,
                            Position = index + 1,
                            IsLast = index == data.Count - 1
                        })
                        .ToList();
                    txtRankingLoading.Visibility = Visibility.Collapsed;
                    scrollRanking.Visibility = Visibility.Visible;
                    // Restores full opacity after a dimmed reload and scrolls back to the top for
                    // the new list.
                    scrollRanking.Opacity = 1;
                    scrollRanking.ScrollToTop();
                }
                else
                    ShowRankingError("Chưa có dữ liệu xếp hạng cho máy chủ này!");
            }
            catch (Exception ex)
            {
                // Errors from outdated requests are ignored, the same way as their responses.
                if (requestId == _rankingRequestId)
                    ShowRankingError("Lỗi kết nối: " + ex.Message);
            }
        }

        /// <summary>
        /// Replaces the ranking table with the message. Opacity is reset so a later successful load
        /// does not start dimmed.
        /// </summary>
        private void ShowRankingError(string msg)
        {
            txtRankingLoading.Visibility = Visibility.Collapsed;
            scrollRanking.Visibility = Visibility.Collapsed;
            scrollRanking.Opacity = 1;
            txtRankingError.Text = msg;
            txtRankingError.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// The selection can be null while the source is being replaced, and the type pattern check
        /// skips that case.
        /// </summary>
        private async void RankingServer_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (cmbRankingServer.SelectedItem is RankingServerViewModel selected)
            {
                _rankingServerId = selected.Id;
                await LoadRankingAsync();
            }
        }

        private void RankTypePower_Click(object sender, MouseButtonEventArgs e)
        {
            // Handled first so the click does not reach RankingPanel_StopBubble or the overlay
            // behind it.
            e.Handled = true;
            // Ignores buttons other than the left one and clicks on the tab that is already
            // active, so nothing reloads.
            if (e.ChangedButton != MouseButton.Left || _rankingType == "power") return;
            _rankingType = "power";
            // The tab styling moves before the request starts, so the switch shows at once; the
            // load is not awaited.
            UpdateRankTypeUI();
            _ = LoadRankingAsync();
        }

        private void RankTypeLevel_Click(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            if (e.ChangedButton != MouseButton.Left || _rankingType == "level") return;
            _rankingType = "level";
            UpdateRankTypeUI();
            _ = LoadRankingAsync();
        }

        /// <summary>
        /// Sets the active and inactive text brushes for the two tabs and slides the thumb behind
        /// the active one. New brushes are created on each call.
        /// </summary>
        private void UpdateRankTypeUI()
        {
            bool isPower = _rankingType == "power";
            var activeText = new SolidColorBrush(Color.FromRgb(0x3A, 0x1E, 0x00));
            var inactiveText = new SolidColorBrush(Color.FromArgb(170, 255, 255, 255));
            txtRankPower.Foreground = isPower ? activeText : inactiveText;
            txtRankLevel.Foreground = isPower ? inactiveText : activeText;

            MoveRankTabThumb(animate: true);
        }

        /// <summary>
        /// Places the tab thumb at X = 0 for "power" and one thumb width to the right for "level".
        /// For example, with a 120-wide thumb, "level" moves it to X = 120. It requires the thumb's
        /// RenderTransform to be a TranslateTransform.
        /// </summary>
        private void MoveRankTabThumb(bool animate)
        {
            var thumbTransform = (TranslateTransform)rankTabThumb.RenderTransform;
            double to = _rankingType == "power" ? 0 : rankTabThumb.ActualWidth;

            // Jumps straight to the target when no animation is wanted, when the thumb has no
            // width yet, or when system animations are off.
            if (!animate || rankTabThumb.ActualWidth == 0 || !SystemParameters.ClientAreaAnimation)
            {
                // Clearing the animation is needed first: a held animation value would otherwise
                // override the direct assignment to X.
                thumbTransform.BeginAnimation(TranslateTransform.XProperty, null);
                thumbTransform.X = to;
                return;
            }

            var anim = new DoubleAnimation
            {
                To = to,
                Duration = TimeSpan.FromSeconds(0.25),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };
            thumbTransform.BeginAnimation(TranslateTransform.XProperty, anim);
        }

        /// <summary>
        /// The target offset depends on the thumb width, so the thumb is snapped again whenever the
        /// width changes, for example on first layout when the width was still 0.
        /// </summary>
        private void RankTabThumb_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            MoveRankTabThumb(animate: false);
        }

        private void RankingPanel_StopBubble(object sender, MouseButtonEventArgs e)
        {
            // Stops clicks inside the ranking panel from reaching elements behind it.
            e.Handled = true;
        }

        private void CloseRanking_MouseDown(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            RankingFrame.Visibility = Visibility.Collapsed;
        }

        private void Settings_Click(object sender, RoutedEventArgs e)
        {
            // Sets PlacementTarget before opening, so the menu is placed relative to the settings
            // button even though it was opened from code rather than by a right-click.
            btnSettings.ContextMenu.PlacementTarget = btnSettings;
            btnSettings.ContextMenu.IsOpen = true;
        }

        private void ClearFlashCache_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Only the host name of Host is passed, so FlashCacheCleaner.Clear works on that
                // site's entries.
                string host = new Uri(Host).Host;
                var (dataDeleted, cacheDeleted) = FlashCacheCleaner.Clear(host);
                // The two counts returned by the cleaner are added up to choose between the
                // "nothing to delete" message and a breakdown of both counts.
                MessageBox.Show(dataDeleted + cacheDeleted == 0
                    ? $"Không có cache nào của {host} để xóa."
                    : $"Đã xóa cache của {host}:\n• {dataDeleted} tệp dữ liệu Flash\n• {cacheDeleted} tệp tải về (bộ đệm Internet)\n\nGame sẽ tải lại tài nguyên từ đầu.",
                    "Thông Báo", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Lỗi khi xóa cache: " + ex.Message, "Lỗi", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void OpenGameFolder_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Opens Explorer in the application's base directory, the same folder the player
                // executables are resolved from.
                Process.Start("explorer.exe", AppDomain.CurrentDomain.BaseDirectory);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Không thể mở thư mục: " + ex.Message);
            }
        }

        /// <summary>
        /// Opens the settings overlay with the Flash mode radio buttons reflecting both the saved
        /// choice and which executables exist.
        /// </summary>
        private void LauncherConfig_Click(object sender, RoutedEventArgs e)
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            // Debug mode can be chosen only when its executable is present, and a note appears
            // when it is missing.
            bool hasDebug = File.Exists(Path.Combine(dir, FlashDebugExe));
            rbFlashDebug.IsEnabled = hasDebug;
            txtFlashDebugMissing.Visibility = hasDebug ? Visibility.Collapsed : Visibility.Visible;

            var cfg = LoadLauncherConfig();
            ((cfg.FlashMode == FlashModeDebug && hasDebug) ? rbFlashDebug : rbFlashNormal).IsChecked = true;

            pnlConfigOverlay.Visibility = Visibility.Visible;
        }

        private void SaveConfig_Click(object sender, RoutedEventArgs e)
        {
            // Reloads the config so the game scale, mute and quality values are kept; only
            // FlashMode is replaced.
            var cfg = LoadLauncherConfig();
            cfg.FlashMode = rbFlashDebug.IsChecked == true ? FlashModeDebug : FlashModeNormal;
            // The overlay stays open when saving fails, after SaveLauncherConfig has shown the
            // error.
            if (SaveLauncherConfig(cfg))
                pnlConfigOverlay.Visibility = Visibility.Collapsed;
        }

        private void CancelConfig_Click(object sender, RoutedEventArgs e)
            => pnlConfigOverlay.Visibility = Visibility.Collapsed;

        /// <summary>
        /// A click on the dimmed backdrop closes the overlay. ConfigCard_StopBubble keeps clicks
        /// inside the card from reaching this handler.
        /// </summary>
        private void ConfigOverlay_MouseDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            pnlConfigOverlay.Visibility = Visibility.Collapsed;
        }

        private void ConfigCard_StopBubble(object sender, MouseButtonEventArgs e) => e.Handled = true;

        /// <summary>
        /// Reads the config from disk on every call, with no cache. A missing, unreadable or null
        /// file gives a default LauncherConfig, and errors are swallowed.
        /// </summary>
        private LauncherConfig LoadLauncherConfig()
        {
            try
            {
                if (File.Exists(LauncherConfigPath))
                    return JsonSerializer.Deserialize<LauncherConfig>(File.ReadAllText(LauncherConfigPath)) ?? new LauncherConfig();
            }
            catch { }
            return new LauncherConfig();
        }

        /// <summary>
        /// Creates the folder if needed and overwrites the file. On failure it shows the error and
        /// returns false, which SaveConfig_Click uses to keep its dialog open.
        /// </summary>
        private bool SaveLauncherConfig(LauncherConfig config)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(LauncherConfigPath)!);
                File.WriteAllText(LauncherConfigPath, JsonSerializer.Serialize(config));
                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show("Không lưu được cấu hình: " + ex.Message, "Lỗi", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
        }

        // Nếu chỉ muốn flash_debug mode nhưng file không tồn tại -> fallback normal
        private (string flashPath, bool usedDebug) ResolveFlashPlayer()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            string debugPath = Path.Combine(dir, FlashDebugExe);
            // The debug executable's existence is checked again at launch, so a saved debug choice
            // falls back to the normal player if that file has since been removed.
            if (LoadLauncherConfig().FlashMode == FlashModeDebug && File.Exists(debugPath))
                return (debugPath, true);
            return (Path.Combine(dir, FlashNormalExe), false);
        }

        /// <summary>
        /// These handlers open fixed pages through OpenUrl, which shows a message if no browser can
        /// be started.
        /// </summary>
        private void OpenHome_Click(object sender, RoutedEventArgs e) => OpenUrl("https://game.example");
        private void OpenZalo_Click(object sender, RoutedEventArgs e) => OpenUrl("https://zalo.me/g/examplegroup");
        private void OpenFanpage_Click(object sender, RoutedEventArgs e) => OpenUrl("https://www.facebook.com/profile.php?id=000000000000000");

        /// <summary>
        /// Sends the current version to the check endpoint and, when the server reports a different
        /// version, asks whether to update. It then downloads and starts the installer. Any error
        /// is swallowed, so a failed check leaves the launcher running normally.
        /// </summary>
        private async Task CheckForUpdateAsync()
        {
            try
            {
                // Uses a separate client, so the header resets that other methods make on the
                // shared client cannot affect this request during startup.
                using var http = new HttpClient();
                var req = new { version = AppVersion, platform = "windows" };
                using var resp = await http.PostAsJsonAsync(Host + "/api/launchernew/checkversion", req);
                string json = await resp.Content.ReadAsStringAsync();
                var result = System.Text.Json.JsonSerializer.Deserialize<VersionCheckResponse>(json,
                    new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true });

                if (result == null || !result.Success || result.Data == null) return;
                // Plain string equality: any different version string, older or newer, leads to
                // the prompt.
                if (result.Data.Version == AppVersion) return;

                var confirm = MessageBox.Show(
                    $"Có phiên bản mới: v{result.Data.Version}\nPhiên bản hiện tại: v{AppVersion}\n\nBạn có muốn cập nhật ngay không?",
                    "Cập Nhật Mới", MessageBoxButton.YesNo, MessageBoxImage.Information);
                if (confirm != MessageBoxResult.Yes) return;

                await DownloadAndInstallUpdateAsync(result.Data.DownloadUrl, result.Data.Version);
            }
            catch { }
        }

        /// <summary>
        /// Shows the update overlay, streams the installer to a uniquely named temp file while
        /// reporting progress, then starts it and shuts the launcher down. A failure hides the
        /// overlay and shows the error instead.
        /// </summary>
        private async Task DownloadAndInstallUpdateAsync(string downloadUrl, string newVersion)
        {
            pnlUpdateOverlay.Visibility = Visibility.Visible;
            txtUpdateProgress.Text = "Đang kết nối...";

            // A new GUID in the file name keeps repeated downloads from colliding with a file
            // still in use.
            string tempFile = Path.Combine(Path.GetTempPath(), $"RenvaNorLauncherSetup_{Guid.NewGuid():N}.exe");

            try
            {
                using var http = new HttpClient();
                // ResponseHeadersRead returns once the headers arrive, so the body can be read in
                // chunks and progress shown while downloading.
                using var response = await http.GetAsync(downloadUrl, HttpCompletionOption.ResponseHeadersRead);
                // A non-success status throws here and reaches the catch before any file is
                // written.
                response.EnsureSuccessStatusCode();

                // -1 means the server sent no Content-Length; the progress text then shows only
                // the megabytes received.
                long totalBytes = response.Content.Headers.ContentLength ?? -1L;

                using (var stream = await response.Content.ReadAsStreamAsync())
                using (var file = new FileStream(tempFile, FileMode.Create, FileAccess.Write, FileShare.None, 8192, true))
                {
                    byte[] buffer = new byte[81920];
                    long downloaded = 0;
                    int bytesRead;

                    while ((bytesRead = await stream.ReadAsync(buffer, 0, buffer.Length)) > 0)
                    {
                        await file.WriteAsync(buffer, 0, bytesRead);
                        downloaded += bytesRead;

                        double mb = downloaded / 1024.0 / 1024.0;
                        // Percent uses integer division on byte counts. For example, 5,242,880 of
                        // 20,971,520 bytes gives 25 and shows "25%  —  5.0 / 20.0 MB".
                        txtUpdateProgress.Text = totalBytes > 0
                            ? $"{downloaded * 100 / totalBytes}%  —  {mb:F1} / {totalBytes / 1024.0 / 1024.0:F1} MB"
                            : $"Đã tải {mb:F1} MB...";
                    }
                }

                txtUpdateProgress.Text = "Hoàn tất! Đang khởi động trình cài đặt...";
                // A short pause so the completion message can be read before the installer starts.
                await Task.Delay(800);

                // UseShellExecute starts the downloaded executable as its own process with the
                // silent and close-applications switches, and the launcher then exits so the
                // installer can replace its files.
                var psi = new ProcessStartInfo { FileName = tempFile, Arguments = "/SILENT /CLOSEAPPLICATIONS", UseShellExecute = true };
                Process.Start(psi);
                Application.Current.Shutdown();
            }
            catch (Exception ex)
            {
                // The overlay is hidden again so the launcher stays usable after a failed
                // download.
                pnlUpdateOverlay.Visibility = Visibility.Collapsed;
                MessageBox.Show("Không thể tải bản cập nhật!\n" + ex.Message, "Lỗi Cập Nhật", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
