/*
 * Persists per-user application settings and the login session as JSON files in a folder under
 * roaming application data, named by AppEnvironment, so test and production keep separate copies.
 * Both classes follow one pattern: Current loads once and is cached, Load falls back to a fresh
 * default instance on any failure, and Save creates the folder, stamps the time and rewrites the
 * whole file. AppSettings also adds or removes the executable under the current user's Run key.
 * AuthSession records login details and, on load, drops the logged-in state unless auto-login was
 * chosen.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using Microsoft.Win32;

namespace evreto
{
    [DataContract]
    public class AppSettings
    {
        /// <summary>
        /// Static initializers run in text order, so this field must stay above ConfigFilePath; the
        /// first use of the class also loads AppEnvironment.
        /// </summary>
        private static readonly string ConfigDirectory = System.IO.Path.Combine(
            System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData),
            AppEnvironment.Current.AppDataFolder);
        
        private static readonly string ConfigFilePath = System.IO.Path.Combine(ConfigDirectory, "config.json");

        private static AppSettings? _current;
        /// <summary>
        /// Cached after the first Load; calling Load directly returns a separate instance that
        /// Current does not see.
        /// </summary>
        public static AppSettings Current => _current ?? (_current = Load());

        [DataMember]
        public bool AutoStart { get; set; }
        
        [DataMember]
        public bool Topmost { get; set; } = true;
        
        [DataMember]
        public bool IsProduction { get; set; } = AppEnvironment.Current.IsProduction;

        [DataMember]
        public string LastUpdated { get; set; } = string.Empty;

        /// <summary>
        /// Windows 레지스트리 자동 시작 등록 키 이름 (테스트 환경 분리 대응)
        /// </summary>
        private static string AutoStartRegistryKeyName => AppEnvironment.Current.RegistryKey;

        /// <summary>
        /// Windows 레지스트리에 자동 시작 실행 옵션 등록/해제
        /// </summary>
        public static bool SetAutoStart(bool enable)
        {
            try
            {
                // Opened writable; a null key leads to a false result instead of an exception.
                using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true))
                {
                    if (key != null)
                    {
                        if (enable)
                        {
                            // 현재 실행 파일 경로 (따옴표 포함하여 스페이스 경로 대응)
                            string exePath = System.Diagnostics.Process.GetCurrentProcess().MainModule?.FileName 
                                             ?? System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "zenvodor-floating.exe");
                            key.SetValue(AutoStartRegistryKeyName, $"\"{exePath}\"");
                        }
                        else
                        {
                            // Passing false makes removing a missing value do nothing, so
                            // disabling twice still returns true.
                            key.DeleteValue(AutoStartRegistryKeyName, false);
                        }
                        return true;
                    }
                }
            }
            catch (Exception) { }
            // Reached when the key cannot be opened or any registry call throws.
            return false;
        }

        /// <summary>
        /// 현재 윈도우 레지스트리에 자동 시작 등록이 되어 있는지 여부 확인
        /// </summary>
        public static bool IsAutoStartRegistered()
        {
            try
            {
                using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", false))
                {
                    // Checks only that the value exists, not that it points to the current
                    // executable.
                    return key?.GetValue(AutoStartRegistryKeyName) != null;
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// Any failure, including a missing file or malformed JSON, silently returns defaults; the
        /// next Save then overwrites the file that could not be read.
        /// </summary>
        public static AppSettings Load()
        {
            try
            {
                if (System.IO.File.Exists(ConfigFilePath))
                {
                    string json = System.IO.File.ReadAllText(ConfigFilePath, Encoding.UTF8);
                    // Save writes with Encoding.UTF8, which adds a byte-order mark; ReadAllText
                    // removes it before the text is re-encoded for the serializer.
                    using (var ms = new System.IO.MemoryStream(Encoding.UTF8.GetBytes(json)))
                    {
                        var serializer = new DataContractJsonSerializer(typeof(AppSettings));
                        if (serializer.ReadObject(ms) is AppSettings settings)
                        {
                            return settings;
                        }
                    }
                }
            }
            catch { }

            return new AppSettings();
        }

        public bool Save()
        {
            try
            {
                if (!System.IO.Directory.Exists(ConfigDirectory))
                {
                    System.IO.Directory.CreateDirectory(ConfigDirectory);
                }

                // Stamped in local time before the write, so the value in memory changes even when
                // the write fails.
                LastUpdated = System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

                using (var ms = new System.IO.MemoryStream())
                {
                    var serializer = new DataContractJsonSerializer(typeof(AppSettings));
                    serializer.WriteObject(ms, this);
                    string json = Encoding.UTF8.GetString(ms.ToArray());
                    
                    // Replaces the whole file; a failure returns false instead of throwing.
                    System.IO.File.WriteAllText(ConfigFilePath, json, Encoding.UTF8);
                }
                return true;
            }
            catch { return false; }
        }
    }

    [DataContract]
    public class AuthSession
    {
        /// <summary>
        /// Same folder as AppSettings, so the session file sits next to config.json.
        /// </summary>
        private static readonly string SessionDirectory = System.IO.Path.Combine(
            System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData),
            AppEnvironment.Current.AppDataFolder);
        private static readonly string SessionFilePath = System.IO.Path.Combine(SessionDirectory, "session.json");

        private static AuthSession? _current;

        public static AuthSession Current
        {
            get
            {
                if (_current == null)
                {
                    // Loads once; later reads return the same instance that SetLoggedIn and Logout
                    // change.
                    _current = Load();
                }
                return _current;
            }
        }

        [DataMember]
        public bool IsLoggedIn { get; set; } = false;

        [DataMember]
        public string LoginId { get; set; } = string.Empty;

        [DataMember]
        public string UserName { get; set; } = string.Empty;

        /// <summary>
        /// ADMIN applies only to a fresh instance; a loaded file keeps its stored role, or null if
        /// the field is absent.
        /// </summary>
        [DataMember]
        public string Role { get; set; } = "ADMIN";

        [DataMember]
        public string MerchantNo { get; set; } = string.Empty;

        /// <summary>가맹점번호(MID) — 레거시 호환(MerchantNo와 동일 값)</summary>
        public string MID
        {
            // Not a data member, so the file holds this value only under MerchantNo.
            get => MerchantNo;
            set => MerchantNo = value;
        }

        [DataMember]
        public string TerminalId { get; set; } = string.Empty;

        /// <summary>단말기번호(TID) — 레거시 호환(TerminalId와 동일 값)</summary>
        public string TID
        {
            // Aliased the same way as MID: the value is stored only under TerminalId.
            get => TerminalId;
            set => TerminalId = value;
        }

        [DataMember]
        public string MerchantName { get; set; } = string.Empty;

        [DataMember]
        public string SessionToken { get; set; } = string.Empty;

        [DataMember]
        public bool SaveId { get; set; } = false;

        [DataMember]
        public string SavedLoginId { get; set; } = string.Empty;

        [DataMember]
        public bool AutoLogin { get; set; } = false;

        [DataMember]
        public string LastLoginTime { get; set; } = string.Empty;

        /// <summary>
        /// Falls back to a logged-out default instance when the file is missing or unreadable;
        /// every field except IsLoggedIn comes back as stored, the token included.
        /// </summary>
        public static AuthSession Load()
        {
            try
            {
                if (System.IO.File.Exists(SessionFilePath))
                {
                    string json = System.IO.File.ReadAllText(SessionFilePath, Encoding.UTF8);
                    using (var ms = new System.IO.MemoryStream(Encoding.UTF8.GetBytes(json)))
                    {
                        var serializer = new DataContractJsonSerializer(typeof(AuthSession));
                        if (serializer.ReadObject(ms) is AuthSession session)
                        {
                            // 자동로그인 꺼져 있으면 로그인 상태 강제 해제
                            if (!session.AutoLogin)
                            {
                                session.IsLoggedIn = false;
                            }
                            return session;
                        }
                    }
                }
            }
            catch (Exception) { }

            return new AuthSession();
        }

        public bool Save()
        {
            try
            {
                if (!System.IO.Directory.Exists(SessionDirectory))
                {
                    System.IO.Directory.CreateDirectory(SessionDirectory);
                }

                // Stamped on every save, Logout included, so it records the last save rather than
                // only the last login.
                LastLoginTime = System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

                using (var ms = new System.IO.MemoryStream())
                {
                    var serializer = new DataContractJsonSerializer(typeof(AuthSession));
                    serializer.WriteObject(ms, this);
                    string json = Encoding.UTF8.GetString(ms.ToArray());
                    
                    System.IO.File.WriteAllText(SessionFilePath, json, Encoding.UTF8);
                }
                return true;
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Sets every login field and writes the file at once; the result of Save is ignored, so a
        /// failed write leaves the session logged in only in memory.
        /// </summary>
        public void SetLoggedIn(string loginId, string userName, string role, string mid, string tid, string merchantName, string token, bool saveId, bool autoLogin)
        {
            IsLoggedIn = true;
            LoginId = loginId;
            // Example: an empty or whitespace userName makes loginId the display name.
            UserName = string.IsNullOrWhiteSpace(userName) ? loginId : userName;
            Role = role;
            MerchantNo = mid ?? string.Empty;
            TerminalId = tid ?? string.Empty;
            MerchantName = merchantName ?? string.Empty;
            SessionToken = token;
            SaveId = saveId;
            // The remembered ID is cleared whenever saveId is false, so turning the option off
            // forgets an earlier ID.
            SavedLoginId = saveId ? loginId : string.Empty;
            AutoLogin = autoLogin;
            Save();
        }

        /// <summary>
        /// Clears the token, auto-login and merchant data but keeps LoginId, UserName and Role; the
        /// remembered ID survives only when SaveId is on.
        /// </summary>
        public void Logout()
        {
            IsLoggedIn = false;
            SessionToken = string.Empty;
            AutoLogin = false;
            MerchantNo = string.Empty;
            TerminalId = string.Empty;
            MerchantName = string.Empty;
            
            if (!SaveId)
            {
                SavedLoginId = string.Empty;
            }
            Save();
        }
    }
}
