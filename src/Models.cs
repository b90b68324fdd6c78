using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace GlassmorphismLogin
{
    // Dữ liệu launcher tự lưu (JSON trong LocalApplicationData) và phản hồi của máy chủ game.
    // Tệp này không dùng kiểu WPF nào để bộ kiểm thử biên dịch được trên mọi hệ điều hành.

    // ==================== DỮ LIỆU LƯU TRÊN MÁY ====================

    public class SavedAccount
    {
        public List<AccountEntry> Accounts { get; set; } = new List<AccountEntry>();
    }

    public class AccountEntry
    {
        public string Username { get; set; }
        public string Password { get; set; }
    }

    /// <summary>Máy chủ chơi gần đây, theo tên đăng nhập viết thường.</summary>
    public class RecentServerStore
    {
        public Dictionary<string, List<RecentServerEntry>> Users { get; set; } = new Dictionary<string, List<RecentServerEntry>>();
    }

    public class RecentServerEntry
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public DateTime LastPlayed { get; set; }
    }

    public class LauncherConfig
    {
        public string FlashMode { get; set; }
        public double GameScale { get; set; }
        public bool GameMuted { get; set; }
        public string GameQuality { get; set; }
    }

    // ==================== PHẢN HỒI CỦA MÁY CHỦ ====================

    // Đọc không kèm tùy chọn nên mọi tên đều phải khai báo.
    public class LoginResponse
    {
        [JsonPropertyName("success")] public bool Success { get; set; }
        [JsonPropertyName("message")] public string Message { get; set; }
        [JsonPropertyName("data")] public LoginData Data { get; set; }
    }

    public class LoginData
    {
        [JsonPropertyName("token")] public string Token { get; set; }
        [JsonPropertyName("user_info")] public UserInfo UserInfo { get; set; }
    }

    public class UserInfo
    {
        [JsonPropertyName("email")] public string Email { get; set; }
        [JsonPropertyName("full_name")] public string FullName { get; set; }
        [JsonPropertyName("phone")] public string Phone { get; set; }
        [JsonPropertyName("two_factor")] public int TwoFactor { get; set; }
        [JsonPropertyName("verified_email")] public int VerifiedEmail { get; set; }
    }

    // Các phản hồi dưới đây được đọc không phân biệt hoa thường.
    public class ApiResponse
    {
        public bool Status { get; set; }
        public string Message { get; set; }
        /// <summary>Tên trường -> các lỗi của trường đó.</summary>
        public Dictionary<string, List<string>> Errors { get; set; }
    }

    public class ServerListResponse
    {
        public bool Success { get; set; }
        public string Message { get; set; }
        public List<ServerInfo> Data { get; set; }
    }

    public class ServerInfo
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Status { get; set; }
    }

    public class FlashVarsResponse
    {
        public bool Success { get; set; }
        public string Message { get; set; }
        public string User { get; set; }
        public string Key { get; set; }
        public string Config { get; set; }
        public string V { get; set; }
        public string Rand { get; set; }
    }

    public class RankingEntry
    {
        public int Rank { get; set; }
        [JsonPropertyName("character_name")] public string CharacterName { get; set; }
        public long Power { get; set; }
    }

    public class VersionCheckResponse
    {
        public bool Success { get; set; }
        public VersionInfo Data { get; set; }
    }

    public class VersionInfo
    {
        public string Version { get; set; }
        [JsonPropertyName("download_url")] public string DownloadUrl { get; set; }
    }

    // ==================== VIEW MODEL CHO MAINWINDOW.XAML ====================

    public class ServerViewModel
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Status { get; set; }
    }

    // Kế thừa ServerViewModel vì nút "Chơi gần đây" gửi nó qua Tag tới SelectServer_Click.
    public class RecentServerViewModel : ServerViewModel
    {
        public DateTime LastPlayed { get; set; }
        public bool IsLatest { get; set; }
    }

    public class RankingServerViewModel
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }

    public class RankingViewModel
    {
        public int Rank { get; set; }
        public string CharacterName { get; set; }
        public long Power { get; set; }
        public string PowerLabel { get; set; }
        public int Position { get; set; }
        public bool IsLast { get; set; }
    }
}
