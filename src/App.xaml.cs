/*
 * Starts the WPF application and defines the environment settings the rest of the program reads.
 * OnStartup pins the working directory to the executable folder and stops with a warning on
 * systems older than Windows 10. It then installs handlers that write crash.log next to the
 * executable and send reports through the API client; a third method handles exceptions raised on
 * the UI dispatcher. AppEnvironment is read once from appsettings.json in the executable folder,
 * on first use of Current, and fills a missing URL, data-folder name or registry name with
 * production or test values chosen by IsProduction.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Windows;

namespace evreto
{
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            // 1. 프로그램 시작 시 현재 작업 디렉토리를 실행 파일 디렉토리로 강제 설정 (Auto-start 등 경로 문제 방지)
            try
            {
                // Relative paths resolve against the current directory, which can differ from the
                // executable folder when another program, such as the Run registry entry, starts
                // the process; a failure is ignored and startup continues.
                System.IO.Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
            }
            catch { }

            // 2. Windows 버전 지원 체크 (Windows 10 / Windows 11 전용)
            if (!IsWindows10OrGreater())
            {
                // The check runs before the AppDomain and task handlers are installed, so nothing
                // below is reported if this code fails.
                System.Windows.MessageBox.Show("ZENVODOR POS Mini는 Windows 10 이상(Windows 10 / 11)에서만 지원됩니다.\n\n" +
                                               "현재 감지된 운영체제에서는 실행할 수 없습니다.\n" +
                                               "운영체제를 Windows 10 이상으로 업그레이드한 후 다시 실행해 주십시오.\n\n" +
                                               "(감지된 OS: " + Environment.OSVersion.VersionString + ")",
                                               "지원되지 않는 운영체제", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                Shutdown();
                // Returning skips base.OnStartup, so the Startup event is not raised and nothing
                // else is set up on this path.
                return;
            }

            // 2. 최상위 전역 예외 핸들러
            AppDomain.CurrentDomain.UnhandledException += (s, args) =>
            {
                try
                {
                    // ExceptionObject is typed object and may hold a value that is not an
                    // Exception; the as-cast then gives null, which selects the plain-text report
                    // below.
                    var ex = args.ExceptionObject as Exception;
                    string detail = args.ExceptionObject?.ToString() ?? "Unknown Unhandled Exception";
                    string crashPath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "crash.log");
                    // Overwrites any earlier crash.log, so only the latest crash is kept; the
                    // write comes before the network report so the record exists even if reporting
                    // hangs or throws.
                    System.IO.File.WriteAllText(crashPath, detail);
                    
                    if (ex != null)
                    {
                        // The synchronous variant is used here because the process may end as soon
                        // as the handler returns.
                        ZenvodorApiClient.ReportExceptionSync(ex, "AppDomainUnhandled", "CRITICAL");
                    }
                    else
                    {
                        // Waits at most 3 seconds so a stalled report cannot hold the dying
                        // process open indefinitely. Run on the pool, as in ReportExceptionSync.
                        System.Threading.Tasks.Task.Run(() => ZenvodorApiClient.ReportErrorAsync(null, "POS_01", "AppDomainUnhandled", detail, null, "CRITICAL")).Wait(3000);
                    }
                }
                catch { }
            };

            // Raised when a faulted task is collected without its exception having been read.
            System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (s, args) =>
            {
                try
                {
                    if (args.Exception != null)
                    {
                        // The returned task is not awaited, so the handler returns without waiting
                        // for the report.
                        ZenvodorApiClient.ReportExceptionAsync(args.Exception, "UnobservedTask", "ERROR");
                    }
                    // Marking the exception observed stops the runtime from escalating it into a
                    // process crash under the unobserved-exception policy.
                    args.SetObserved();
                }
                catch { }
            };

            base.OnStartup(e);
        }

        /// <summary>
        /// Handles exceptions thrown on the UI thread: it logs them, reports them, shows the full
        /// text to the user, then marks them handled so the application keeps running.
        /// </summary>
        private void Application_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            try
            {
                // Kept inside the try so that a failed log write or report still lets the message
                // box below appear.
                System.IO.File.WriteAllText(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "crash.log"), e.Exception.ToString());
                ZenvodorApiClient.ReportExceptionAsync(e.Exception, "DispatcherUnhandled", "FATAL");
            }
            catch { }

            System.Windows.MessageBox.Show($"오류가 발생했습니다:\n{e.Exception.Message}\n\n상세 정보:\n{e.Exception.ToString()}", "오류 알림", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            // Without this the exception stays unhandled and the application shuts down.
            e.Handled = true;
        }
        /// <summary>
        /// Prefers the registry, where CurrentMajorVersionNumber is a DWORD and comes back as int;
        /// when it is absent, the older CurrentVersion string is parsed with the invariant culture.
        /// </summary>
        private static bool IsWindows10OrGreater()
        {
            try
            {
                using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                {
                    if (key != null)
                    {
                        // Windows 10 (CurrentMajorVersionNumber >= 10)
                        object majorVer = key.GetValue("CurrentMajorVersionNumber");
                        if (majorVer is int major)
                        {
                            // A major number that is found decides the answer; a value below 10
                            // returns false without consulting the fallback.
                            return major >= 10;
                        }
                        else if (key.GetValue("CurrentVersion") is string verStr && double.TryParse(verStr, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double ver) && ver >= 10.0)
                        {
                            // Example: a CurrentVersion of "6.3" parses to 6.3, fails the test,
                            // and falls through to Environment.OSVersion.
                            return true;
                        }
                    }
                }
                // 폴백 (Environment.OSVersion)
                return Environment.OSVersion.Version.Major >= 10;
            }
            catch
            {
                // Any registry error, such as denied access, uses the same OSVersion comparison as
                // the fallback above.
                return Environment.OSVersion.Version.Major >= 10;
            }
        }
    }

    public enum EnvironmentMode
    {
        Test,
        Production
    }

    /// <summary>
    /// 환경 분기 설정 (테스트 / 운영)
    /// </summary>
    [DataContract]
    public class AppEnvironment
    {
        // --- 하드코딩 기본값 (단일 소스) ---
        public const string DefaultTestApiUrl = "https://test-pos-api.example";
        public const string DefaultProdApiUrl = "https://pos-api.example";
        /// <summary>
        /// OnDeserializing and Load read these values, but the property initializers below repeat
        /// several of them as literals, so changing a default means changing both places.
        /// </summary>
        public const EnvironmentMode BuiltInMode = EnvironmentMode.Production;
        public const bool BuiltInIsProduction = true;
        public const string BuiltInEnvironmentName = "Production";
        public const string BuiltInDefaultApiUrl = DefaultProdApiUrl;
        public const string BuiltInAppName = "ZENVODOR POS Mini";
        public const string BuiltInAppDataFolder = "ZENVODOR";                    // 테스트는 Load()에서 ZENVODOR_Test로 분리
        public const string BuiltInRegistryKey = "ZENVODOR_POS_Mini";             // 테스트는 Load()에서 ZENVODOR_POS_Mini_Test로 분리
        public const bool BuiltInShowTestBadge = false;
        // ------------------------------------

        private static AppEnvironment? _current;
        /// <summary>
        /// Loaded on first access and cached for the life of the process, so edits to
        /// appsettings.json take effect only after a restart; any static field that reads Current
        /// triggers the load.
        /// </summary>
        public static AppEnvironment Current => _current ?? (_current = Load());

        [DataMember(Name = "Environment")]
        public string Environment { get; set; } = "Production";


        [DataMember(Name = "IsProduction")]
        public bool IsProduction { get; set; } = true;

        [DataMember(Name = "ApiBaseUrl")]
        public string ApiBaseUrl { get; set; } = "https://pos-api.example";

        [DataMember(Name = "AppName")]
        public string AppName { get; set; } = "ZENVODOR POS Mini";

        [DataMember(Name = "AppDataFolder")]
        public string AppDataFolder { get; set; } = "ZENVODOR";

        [DataMember(Name = "RegistryKey")]
        public string RegistryKey { get; set; } = "ZENVODOR_POS_Mini";

        [DataMember(Name = "ShowTestBadge")]
        public bool ShowTestBadge { get; set; } = false;

        /// <summary>
        /// The serializer runs no initializers, so a file that leaves these out keeps the built-in
        /// production values. Absent paths stay null and are filled per environment in Load.
        /// </summary>
        [OnDeserializing]
        private void OnDeserializing(StreamingContext context)
        {
            IsProduction = BuiltInIsProduction;
            AppName = BuiltInAppName;
        }

        /// <summary>
        /// Production if the name matches case-insensitively or IsProduction is true; Test needs
        /// both checks to fail. Example: Environment "test" with IsProduction false gives Test,
        /// while "PRODUCTION" with IsProduction false still gives Production.
        /// </summary>
        public EnvironmentMode Mode => 
            string.Equals(Environment, BuiltInEnvironmentName, StringComparison.OrdinalIgnoreCase) || IsProduction 
                ? EnvironmentMode.Production 
                : EnvironmentMode.Test;

        /// <summary>
        /// Unlike Mode, this looks only at IsProduction.
        /// </summary>
        public string EnvironmentDisplayName =>
            IsProduction
                ? "운영 환경 (Production)"
                : "테스트 환경 (Test)";

        public static AppEnvironment Load()
        {
            try
            {
                // Read from the executable folder, not from the per-user data folder that holds
                // the settings and session files.
                string basePath = System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "appsettings.json");
                if (System.IO.File.Exists(basePath))
                {
                    string json = System.IO.File.ReadAllText(basePath, Encoding.UTF8);
                    // The text is re-encoded to UTF-8 bytes because the serializer reads from a
                    // stream.
                    using (var ms = new System.IO.MemoryStream(Encoding.UTF8.GetBytes(json)))
                    {
                        var ser = new DataContractJsonSerializer(typeof(AppEnvironment));
                        // Initializers do not run here: OnDeserializing restores IsProduction and
                        // AppName, and the other absent fields come back as null or false.
                        if (ser.ReadObject(ms) is AppEnvironment env)
                        {
                            if (string.IsNullOrWhiteSpace(env.ApiBaseUrl))
                            {
                                // Example: a file holding only IsProduction false gets the test
                                // URL, the test data folder and the test registry key, while
                                // Environment stays null.
                                env.ApiBaseUrl = env.IsProduction ? "https://pos-api.example" : DefaultTestApiUrl;
                            }
                            if (string.IsNullOrWhiteSpace(env.AppDataFolder))
                                env.AppDataFolder = env.IsProduction ? BuiltInAppDataFolder : "ZENVODOR_Test";
                            if (string.IsNullOrWhiteSpace(env.RegistryKey))
                                env.RegistryKey = env.IsProduction ? BuiltInRegistryKey : "ZENVODOR_POS_Mini_Test";
                            return env;
                        }
                    }
                }
            }
            catch (Exception) { }
            // A missing file, malformed JSON or a root of the wrong type all end here with the
            // built-in production values, and none of these failures is reported.
            return new AppEnvironment();
        }
    }
}
