/*
 * Checks how AppEnvironment builds its settings from an appsettings.json in the test's base
 * directory, and that AuthSession and AppSettings read back what they saved. LoadFrom writes the
 * file, or removes it for a null argument, then calls the static AppEnvironment.Load and deletes
 * the file again. The session and settings tests save through one instance and read back through
 * the static Load. That read-back checks what state survives auto-login, logout and the save-id
 * choice.
 */
using System;
using System.IO;
using evreto;
using Xunit;

namespace ZenvodorFloating.Tests
{
    public class SettingsTests
    {
        /// <summary>
        /// The finally block removes the file even when Load throws, so a later test never reads a
        /// leftover file.
        /// </summary>
        private static AppEnvironment LoadFrom(string json)
        {
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "appsettings.json");
            // A null argument tests the no-file case; File.Delete does not throw when the file is
            // already gone.
            if (json == null) File.Delete(path);
            else File.WriteAllText(path, json);
            try { return AppEnvironment.Load(); }
            finally { File.Delete(path); }
        }

        [Fact]
        public void AppEnvironment_fills_blank_fields_per_environment()
        {
            // An empty ApiBaseUrl and a whitespace-only AppDataFolder both count as blank and take
            // the test defaults.
            var test = LoadFrom("{\"Environment\":\"Test\",\"IsProduction\":false,\"ApiBaseUrl\":\"\",\"AppDataFolder\":\" \",\"ShowTestBadge\":true}");
            Assert.Equal(EnvironmentMode.Test, test.Mode);
            Assert.Equal(AppEnvironment.DefaultTestApiUrl, test.ApiBaseUrl);
            Assert.Equal("ZENVODOR_Test", test.AppDataFolder);
            Assert.Equal("ZENVODOR_POS_Mini_Test", test.RegistryKey);
            Assert.True(test.ShowTestBadge);

            var prod = LoadFrom("{\"Environment\":\"Production\",\"IsProduction\":true}");
            Assert.Equal(EnvironmentMode.Production, prod.Mode);
            Assert.Equal(AppEnvironment.DefaultProdApiUrl, prod.ApiBaseUrl);
            Assert.Equal(AppEnvironment.BuiltInAppDataFolder, prod.AppDataFolder);
            Assert.Equal(AppEnvironment.BuiltInRegistryKey, prod.RegistryKey);

            // The name alone makes it production, though IsProduction (and so the fill) says test.
            var named = LoadFrom("{\"Environment\":\"production\",\"IsProduction\":false,\"ApiBaseUrl\":\"http://127.0.0.1:5080\"}");
            Assert.Equal(EnvironmentMode.Production, named.Mode);
            Assert.Equal("http://127.0.0.1:5080", named.ApiBaseUrl);
            Assert.Equal("ZENVODOR_Test", named.AppDataFolder);

            // A file that gives only some fields keeps the built-in values for the rest.
            var partial = LoadFrom("{\"ApiBaseUrl\":\"http://127.0.0.1:5080\"}");
            // With no Environment field, Mode stays at its built-in Production value.
            Assert.Equal(EnvironmentMode.Production, partial.Mode);
            Assert.Equal(AppEnvironment.BuiltInAppDataFolder, partial.AppDataFolder);
            Assert.Equal(AppEnvironment.BuiltInAppName, partial.AppName);
        }

        [Fact]
        public void AppEnvironment_without_a_file_or_with_a_broken_one_is_production()
        {
            // A missing file and one that fails to parse must give the same production defaults
            // and no test badge.
            foreach (var env in new[] { LoadFrom(null), LoadFrom("{not json") })
            {
                Assert.Equal(EnvironmentMode.Production, env.Mode);
                Assert.Equal(AppEnvironment.DefaultProdApiUrl, env.ApiBaseUrl);
                Assert.Equal(AppEnvironment.BuiltInAppDataFolder, env.AppDataFolder);
                Assert.False(env.ShowTestBadge);
            }
        }

        [Fact]
        public void AuthSession_keeps_the_login_only_with_auto_login()
        {
            // With autoLogin true, a fresh Load restores the logged-in state and the merchant and
            // terminal ids.
            new AuthSession().SetLoggedIn("staff01", "", "ADMIN", "M1", "T1", "가게", "tok", saveId: true, autoLogin: true);
            var restored = AuthSession.Load();
            Assert.True(restored.IsLoggedIn);
            Assert.Equal("staff01", restored.UserName);
            Assert.Equal("M1", restored.MID);
            Assert.Equal("T1", restored.TID);

            new AuthSession().SetLoggedIn("staff01", "홍길동", "ADMIN", "M1", "T1", "가게", "tok", saveId: true, autoLogin: false);
            // With autoLogin false, the login is not restored even though saveId is true.
            Assert.False(AuthSession.Load().IsLoggedIn);
        }

        [Fact]
        public void AuthSession_logout_keeps_the_saved_id_only_with_save_id()
        {
            var session = new AuthSession();
            session.SetLoggedIn("staff01", "홍길동", "ADMIN", "M1", "T1", "가게", "tok", saveId: true, autoLogin: true);
            // Logout clears the token and MID but keeps the login id, because saveId was true.
            session.Logout();
            var after = AuthSession.Load();
            Assert.False(after.IsLoggedIn);
            Assert.Equal("staff01", after.SavedLoginId);
            Assert.Equal(string.Empty, after.SessionToken);
            Assert.Equal(string.Empty, after.MID);

            session.SetLoggedIn("staff02", "홍길동", "ADMIN", "M1", "T1", "가게", "tok", saveId: false, autoLogin: true);
            session.Logout();
            // With saveId false, logout leaves no saved login id.
            Assert.Equal(string.Empty, AuthSession.Load().SavedLoginId);
        }

        [Fact]
        public void AppSettings_save_then_load_round_trip()
        {
            var settings = new AppSettings { AutoStart = true, Topmost = false };
            Assert.True(settings.Save());
            var loaded = AppSettings.Load();
            Assert.True(loaded.AutoStart);
            Assert.False(loaded.Topmost);
            // Matching LastUpdated shows the timestamp held on the instance is the one written to
            // disk.
            Assert.Equal(settings.LastUpdated, loaded.LastUpdated);
        }
    }
}
