using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;

namespace WelmeVik.PrintQueue.Agent.Config
{
    /// <summary>
    /// Lee y guarda la configuración en %APPDATA%\WelmeVik\PrintQueue\config.json
    /// (bajo Mono: ~/.config/WelmeVik/PrintQueue). La contraseña de cada impresora
    /// se guarda cifrada con DPAPI para el usuario actual.
    /// </summary>
    public static class ConfigService
    {
        private static string ConfigDir => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "WelmeVik", "PrintQueue");

        private static string ConfigPath => Path.Combine(ConfigDir, "config.json");

        public static AppConfig Load()
        {
            // Primer arranque: todavía no hay archivo.
            if (!File.Exists(ConfigPath)) return new AppConfig();
            return JsonConvert.DeserializeObject<AppConfig>(File.ReadAllText(ConfigPath)) ?? new AppConfig();
        }

        public static void Save(AppConfig config)
        {
            Directory.CreateDirectory(ConfigDir);
            File.WriteAllText(ConfigPath, JsonConvert.SerializeObject(config, Formatting.Indented));
        }

        public static string ProtectPassword(string passwd)
        {
            byte[] cipher = ProtectedData.Protect(Encoding.UTF8.GetBytes(passwd), null, DataProtectionScope.CurrentUser);
            return Convert.ToBase64String(cipher);
        }

        /// <summary>La contraseña en texto plano, o "" si no se puede descifrar (otro usuario u otra PC).</summary>
        public static string UnprotectPassword(string protectedPasswd)
        {
            try
            {
                byte[] plain = ProtectedData.Unprotect(Convert.FromBase64String(protectedPasswd), null, DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(plain);
            }
            catch (Exception)
            {
                return "";
            }
        }
    }
}
