using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;

namespace evreto
{
    /// <summary>
    /// Asks the server for the latest Windows release and downloads and starts its installer.
    /// MainWindow runs the checks only while expanded and idle (CanPerformUpdate).
    /// </summary>
    public static class UpdateManager
    {
        /// <summary>
        /// The running assembly's version as major.minor.build; the project's Version sets it.
        /// </summary>
        private static Version CurrentVersion
        {
            get
            {
                Version v = typeof(UpdateManager).Assembly.GetName().Version;
                return new Version(v.Major, v.Minor, Math.Max(0, v.Build));
            }
        }

        /// <summary>Shown as is in the title bar and the update prompt, e.g. "v1.0.0".</summary>
        public static string CurrentVersionString => "v" + CurrentVersion;

        /// <summary>
        /// Failures propagate; CheckAutoUpdateAsync swallows them so a dead update server never
        /// disturbs a payment.
        /// </summary>
        public static async Task<AppVersionInfo> CheckForUpdateAsync()
        {
            string url = $"{ZenvodorApiClient.BaseUrl}/api/v1/app/version?platform=windows&currentVersion={Uri.EscapeDataString(CurrentVersion.ToString())}";
            string responseJson = await ZenvodorApiClient.SendHttpRequestAsync(url, "GET", null, null);
            var info = ZenvodorApiClient.DeserializeJson<AppVersionInfo>(responseJson);
            if (info == null) throw new Exception("업데이트 정보 응답을 해석할 수 없습니다.");

            // A leading "v" is ignored, so "v1.2.0" and "1.2.0" compare alike; an unreadable
            // version never counts as newer.
            info.HasUpdate = Version.TryParse((info.LatestVersion ?? string.Empty).TrimStart('v', 'V'), out var latest) && latest > CurrentVersion;
            return info;
        }

        /// <summary>
        /// Saves downloadUrl (absolute, or relative to BaseUrl) into the temp folder and returns the
        /// file's path. Progress is reported in whole percents when the size is known, and 100 at
        /// the end.
        /// </summary>
        public static async Task<string> DownloadUpdateAsync(AppVersionInfo info, Action<int> onProgress)
        {
            if (string.IsNullOrWhiteSpace(info?.DownloadUrl)) throw new Exception("업데이트 다운로드 주소가 없습니다.");
            var uri = new Uri(new Uri(ZenvodorApiClient.BaseUrl + "/"), info.DownloadUrl);
            string fileName = Path.GetFileName(uri.LocalPath);
            string filePath = Path.Combine(Path.GetTempPath(), string.IsNullOrEmpty(fileName) ? "zenvodor-floating-setup.exe" : fileName);

            var request = (HttpWebRequest)WebRequest.Create(uri);
            request.Method = "GET";
            using (WebResponse response = await request.GetResponseAsync())
            using (Stream resStream = response.GetResponseStream())
            using (FileStream file = File.Create(filePath))
            {
                long total = response.ContentLength;
                long received = 0;
                int lastPercent = -1;
                byte[] buffer = new byte[81920];
                int read;
                while ((read = await resStream.ReadAsync(buffer, 0, buffer.Length)) > 0)
                {
                    await file.WriteAsync(buffer, 0, read);
                    received += read;
                    if (total > 0)
                    {
                        int percent = (int)(received * 100 / total);
                        if (percent != lastPercent && percent < 100)
                        {
                            lastPercent = percent;
                            onProgress?.Invoke(percent);
                        }
                    }
                }
            }
            onProgress?.Invoke(100);
            return filePath;
        }

        /// <summary>
        /// Downloads, starts the installer and shuts the app down, so the installer can replace
        /// the running files.
        /// </summary>
        public static async Task DownloadAndApplyUpdateAsync(AppVersionInfo info, Action<int> onProgress)
        {
            string installerPath = await DownloadUpdateAsync(info, onProgress);
            System.Diagnostics.Process.Start(installerPath);
            System.Windows.Application.Current?.Shutdown();
        }
    }
}
