using System.Runtime.InteropServices;
using NAudio.CoreAudioApi;

namespace GlassmorphismLogin
{
    /// <summary>Tắt/bật tiếng riêng tiến trình Flash Player trên thiết bị phát mặc định.</summary>
    public static class FlashAudio
    {
        public static void SetMute(int pid, bool muted)
        {
            // Máy không có thiết bị âm thanh (hoặc dịch vụ âm thanh lỗi) thì bỏ qua lần này.
            try
            {
                using var enumerator = new MMDeviceEnumerator();
                if (!enumerator.TryGetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia, out var device))
                    return;
                using (device)
                {
                    var sessions = device.AudioSessionManager.Sessions;
                    for (int i = 0; i < sessions.Count; i++)
                    {
                        using var session = sessions[i];
                        if (session.GetProcessID == pid)
                            session.SimpleAudioVolume.Mute = muted;
                    }
                }
            }
            catch (COMException) { }
        }
    }
}
