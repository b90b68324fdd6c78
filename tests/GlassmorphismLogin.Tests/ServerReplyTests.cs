/*
 * Checks that the launcher's JSON data types read server replies and its own saved files the way
 * MainWindow reads them. Login replies and saved files go through the serializer with default
 * options, which match names exactly, so those types must map snake_case names like user_info
 * themselves. Every other reply uses the shared case-insensitive options. The last test checks
 * that a recent-server entry can be used wherever a server entry is expected.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using GlassmorphismLogin;
using Xunit;

// Each reply is read as MainWindow reads it: LoginResponse and the files the launcher saves
// with no options, every other reply case-insensitively.
public class ServerReplyTests
{
    /// <summary>
    /// One shared instance with only case-insensitive matching set, used for every reply type
    /// except LoginResponse.
    /// </summary>
    static readonly JsonSerializerOptions CaseInsensitive = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };

    [Fact]
    public void Login_reply_fills_the_account_panel_and_a_refusal_keeps_its_message()
    {
        // Deserialized with no options, so "success", "data" and "user_info" only land on Success,
        // Data and UserInfo if LoginResponse maps those names itself; null phone and the numeric
        // 1/0 flags check nullable and int fields.
        var ok = JsonSerializer.Deserialize<LoginResponse>(
            "{\"success\":true,\"message\":\"OK\",\"data\":{\"token\":\"tok-1\",\"user_info\":{\"email\":\"a@gmail.com\"," +
            "\"full_name\":\"abc@gmail.com\",\"phone\":null,\"two_factor\":1,\"verified_email\":0}}}");
        Assert.True(ok.Success);
        Assert.Equal("tok-1", ok.Data.Token);
        Assert.Equal("a@gmail.com", ok.Data.UserInfo.Email);
        Assert.Equal("abc@gmail.com", ok.Data.UserInfo.FullName);
        Assert.Null(ok.Data.UserInfo.Phone);
        Assert.Equal(1, ok.Data.UserInfo.TwoFactor);
        Assert.Equal(0, ok.Data.UserInfo.VerifiedEmail);

        // A refusal carries no "data", so Data stays null and callers must check Success before
        // reading Data.
        var refused = JsonSerializer.Deserialize<LoginResponse>("{\"success\":false,\"message\":\"Sai mật khẩu\"}");
        Assert.False(refused.Success);
        Assert.Null(refused.Data);
        Assert.Equal("Sai mật khẩu", refused.Message);
    }

    [Fact]
    public void Register_reply_gives_the_first_field_error()
    {
        var res = JsonSerializer.Deserialize<ApiResponse>(
            "{\"status\":false,\"message\":\"Dữ liệu không hợp lệ\",\"errors\":{\"username\":[\"Tên tài khoản đã tồn tại\"],\"email\":[\"Email đã được dùng\"]}}",
            CaseInsensitive);
        Assert.False(res.Status);
        // Errors maps field names to message lists; the expected message is the first entry under
        // the first key in the reply, "username".
        Assert.Equal("Tên tài khoản đã tồn tại", res.Errors.Values.FirstOrDefault()?.FirstOrDefault());

        // With no "errors" key, Errors stays null rather than empty, so readers need the
        // null-conditional path used above.
        var done = JsonSerializer.Deserialize<ApiResponse>("{\"status\":true,\"message\":\"Đăng ký thành công\"}", CaseInsensitive);
        Assert.True(done.Status);
        Assert.Null(done.Errors);
    }

    [Fact]
    public void Server_list_flashvars_ranking_and_version_replies_give_what_their_jobs_read()
    {
        var servers = JsonSerializer.Deserialize<ServerListResponse>(
            "{\"success\":true,\"data\":[{\"id\":3,\"name\":\"S3 - Hỏa Long\",\"status\":\"Online\"}]}", CaseInsensitive);
        Assert.True(servers.Success);
        var s = Assert.Single(servers.Data);
        Assert.Equal((3, "S3 - Hỏa Long", "Online"), (s.Id, s.Name, s.Status));

        var vars = JsonSerializer.Deserialize<FlashVarsResponse>(
            "{\"success\":true,\"user\":\"u1\",\"key\":\"k1\",\"config\":\"c.xml\",\"v\":\"105\",\"rand\":\"42\"}", CaseInsensitive);
        Assert.True(vars.Success);
        Assert.Equal(("u1", "k1", "c.xml", "105", "42"), (vars.User, vars.Key, vars.Config, vars.V, vars.Rand));

        var ranking = JsonSerializer.Deserialize<List<RankingEntry>>(
            "[{\"rank\":2,\"character_name\":\"Bảo\",\"power\":9876543210}]", CaseInsensitive);
        // 9876543210 is above Int32.MaxValue (2147483647), so this passes only if Power is a
        // 64-bit type.
        Assert.Equal((2, "Bảo", 9876543210L), (ranking[0].Rank, ranking[0].CharacterName, ranking[0].Power));

        // download_url reaches DownloadUrl, which case-insensitive matching alone cannot do, so
        // the name mapping must come from the type.
        var version = JsonSerializer.Deserialize<VersionCheckResponse>(
            "{\"success\":true,\"data\":{\"version\":\"1.0.1.4\",\"download_url\":\"https://game.example/setup.exe\"}}", CaseInsensitive);
        Assert.True(version.Success);
        Assert.Equal("1.0.1.4", version.Data.Version);
        Assert.Equal("https://game.example/setup.exe", version.Data.DownloadUrl);
    }

    [Fact]
    public void Saved_files_come_back_as_written_and_an_empty_file_gives_empty_lists()
    {
        var store = new RecentServerStore();
        var played = new DateTime(2026, 12, 1, 20, 30, 0);
        store.Users["player"] = new List<RecentServerEntry> { new RecentServerEntry { Id = 3, Name = "S3", LastPlayed = played } };
        // Both directions use default options, so this checks that RecentServerStore survives its
        // own save and load; the DateTime is compared by value.
        var back = JsonSerializer.Deserialize<RecentServerStore>(JsonSerializer.Serialize(store));
        Assert.Equal((3, "S3", played), (back.Users["player"][0].Id, back.Users["player"][0].Name, back.Users["player"][0].LastPlayed));

        var accounts = new SavedAccount();
        accounts.Accounts.Add(new AccountEntry { Username = "player", Password = "secret" });
        var saved = JsonSerializer.Deserialize<SavedAccount>(JsonSerializer.Serialize(accounts));
        Assert.Equal(("player", "secret"), (saved.Accounts[0].Username, saved.Accounts[0].Password));

        // Checks that every LauncherConfig setting, including the double scale and bool mute,
        // survives a save and load.
        var config = JsonSerializer.Deserialize<LauncherConfig>(JsonSerializer.Serialize(
            new LauncherConfig { FlashMode = "debug", GameScale = 1.25, GameMuted = true, GameQuality = "low" }));
        Assert.Equal(("debug", 1.25, true, "low"), (config.FlashMode, config.GameScale, config.GameMuted, config.GameQuality));

        // MainWindow reads Accounts.Count and Users.TryGetValue straight after reading a file.
        Assert.Empty(JsonSerializer.Deserialize<SavedAccount>("{}").Accounts);
        // An empty object must give empty collections, not null, so Accounts and Users must be
        // created by the types themselves.
        Assert.Empty(JsonSerializer.Deserialize<RecentServerStore>("{}").Users);
    }

    [Fact]
    public void A_recent_server_reaches_SelectServer_Click_as_a_server()
    {
        // listRecentServers hands the view model as Tag; SelectServer_Click reads Tag as ServerViewModel.
        object tag = new RecentServerViewModel { Id = 3, Name = "S3" };
        // The as cast yields 3 only if RecentServerViewModel derives from ServerViewModel;
        // otherwise it gives null and the assertion fails.
        Assert.Equal(3, (tag as ServerViewModel)?.Id);
    }
}
