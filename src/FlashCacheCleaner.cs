using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace GlassmorphismLogin
{
    /// <summary>
    /// Xóa cache của một máy chủ game: dữ liệu Flash (shared objects) và các tệp tải về trong
    /// bộ đệm Internet (WinINet) có địa chỉ thuộc máy chủ đó.
    /// </summary>
    public static class FlashCacheCleaner
    {
        const int ERROR_INSUFFICIENT_BUFFER = 122;

        [DllImport("wininet.dll", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "FindFirstUrlCacheEntryW")]
        static extern IntPtr FindFirstUrlCacheEntry(string searchPattern, IntPtr entryInfo, ref int entryInfoSize);

        [DllImport("wininet.dll", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "FindNextUrlCacheEntryW")]
        static extern bool FindNextUrlCacheEntry(IntPtr find, IntPtr entryInfo, ref int entryInfoSize);

        [DllImport("wininet.dll")]
        static extern bool FindCloseUrlCache(IntPtr find);

        [DllImport("wininet.dll", CharSet = CharSet.Unicode, EntryPoint = "DeleteUrlCacheEntryW")]
        static extern bool DeleteUrlCacheEntry(string url);

        /// <returns>(số tệp dữ liệu Flash đã xóa, số mục bộ đệm Internet đã xóa)</returns>
        public static (int, int) Clear(string host) => (ClearFlashData(host), ClearInternetCache(host));

        static int ClearFlashData(string host)
        {
            string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                                       "Macromedia", "Flash Player");
            var dirs = new List<string> { Path.Combine(root, "macromedia.com", "support", "flashplayer", "sys", "#" + host) };
            string sharedObjects = Path.Combine(root, "#SharedObjects");
            if (Directory.Exists(sharedObjects))
                foreach (var dir in Directory.GetDirectories(sharedObjects))
                    dirs.Add(Path.Combine(dir, host));

            int deleted = 0;
            foreach (var dir in dirs)
            {
                if (!Directory.Exists(dir)) continue;
                deleted += Directory.GetFiles(dir, "*", SearchOption.AllDirectories).Length;
                Directory.Delete(dir, true);
            }
            return deleted;
        }

        static int ClearInternetCache(string host)
        {
            var urls = new List<string>();
            IntPtr find = IntPtr.Zero, entry = IntPtr.Zero;
            int size = 0;
            try
            {
                while (true)
                {
                    bool ok = find == IntPtr.Zero
                        ? (find = FindFirstUrlCacheEntry(null, entry, ref size)) != IntPtr.Zero
                        : FindNextUrlCacheEntry(find, entry, ref size);
                    if (!ok)
                    {
                        // Bộ đệm nhỏ quá: cấp lại đúng cỡ rồi đọc lại mục đó; lỗi khác là hết mục.
                        if (Marshal.GetLastWin32Error() != ERROR_INSUFFICIENT_BUFFER) break;
                        entry = entry == IntPtr.Zero ? Marshal.AllocHGlobal(size) : Marshal.ReAllocHGlobal(entry, size);
                        continue;
                    }
                    // INTERNET_CACHE_ENTRY_INFO: DWORD dwStructSize rồi con trỏ lpszSourceUrlName (căn theo IntPtr.Size).
                    string url = Marshal.PtrToStringUni(Marshal.ReadIntPtr(entry, IntPtr.Size));
                    if (Uri.TryCreate(url, UriKind.Absolute, out var uri) &&
                        string.Equals(uri.Host, host, StringComparison.OrdinalIgnoreCase))
                        urls.Add(url);
                }
            }
            finally
            {
                if (find != IntPtr.Zero) FindCloseUrlCache(find);
                Marshal.FreeHGlobal(entry);
            }

            int deleted = 0;
            foreach (var url in urls)
                if (DeleteUrlCacheEntry(url)) deleted++;
            return deleted;
        }
    }
}
