/*
 * Reads and writes settings in the application's appSettings section. The numeric ReadConfig
 * overloads fall back to the caller's default when a key is missing, empty or cannot be parsed.
 * WriteConfig opens the entry assembly's configuration file, replaces the key, saves the file and
 * reports a configuration error as false. BufferSize is a fixed constant and is not read from
 * configuration.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Configuration;

namespace ObnoTo.SocketLib.Utils
{
    /// <summary>
    /// 完成配置管理封装类。
    /// </summary>
    public class ConfigUtil
    {
        /// <summary>
        /// 缓冲区大小。
        /// </summary>
        public const int BufferSize = 10240;

        /// <summary>
        /// 读取指定Key的配置。
        /// </summary>
        /// <param name="key">键值。</param>
        /// <returns>一个字符串。</returns>
        public static string ReadConfig(string key)
        {
            // Returns null when the key is absent.
            return ConfigurationManager.AppSettings[key];
        }

        /// <summary>
        /// 读取指定key的配置，返回一个int型的配置。
        /// 如果该配置不存在或者配置无效，则返回默认值。
        /// </summary>
        /// <param name="key">key。</param>
        /// <param name="defaultValue">默认值。</param>
        /// <returns>一个Int型的配置。</returns>
        public static int ReadConfig(string key, int defaultValue)
        {
            string v = ConfigurationManager.AppSettings[key];
            // A missing or blank setting returns the default without trying to parse it.
            if (string.IsNullOrEmpty(v))
            {
                return defaultValue;
            }

            int i = defaultValue;
            if (!int.TryParse(v, out i))
            {
                // TryParse sets i to 0 on failure, so the default is restored here; for example,
                // "12abc" with default 5 returns 5.
                i = defaultValue;
            }
            return i;
        }

        /// <summary>
        /// 读取指定key的配置，返回一个float型的配置。
        /// 如果该配置不存在或者配置无效，则返回默认值。
        /// </summary>
        /// <param name="key">key。</param>
        /// <param name="defaultValue">默认值。</param>
        /// <returns>一个float型的配置。</returns>
        public static float ReadConfig(string key, float defaultValue)
        {
            string v = ConfigurationManager.AppSettings[key];
            if (string.IsNullOrEmpty(v))
            {
                return defaultValue;
            }

            float i = defaultValue;
            // The value is read with the invariant culture, so "1.5" is 1.5 whatever decimal
            // separator the system's culture uses.
            if (!float.TryParse(v, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out i))
            {
                // Restores the default, which the failed parse overwrote with 0.
                i = defaultValue;
            }
            return i;
        }

        /// <summary>
        /// 设置指定的配置。
        /// </summary>
        /// <param name="key">key。</param>
        /// <param name="value">配置的值。</param>
        /// <returns>设置配置成功或失败。</returns>
        public static bool WriteConfig(string key, string value)
        {
            // A null or empty key is rejected before the configuration file is opened.
            if (string.IsNullOrEmpty(key))
            {
                return false;
            }

            string exeName = Assembly.GetEntryAssembly().Location;
            // The file is opened outside the try block, so an error here propagates instead of
            // returning false.
            Configuration config = ConfigurationManager.OpenExeConfiguration(exeName);
            try
            {
                // Removing first makes the write replace any existing entry, and a key that is not
                // yet present is simply added.
                config.AppSettings.Settings.Remove(key);
                config.AppSettings.Settings.Add(key, value);
                config.Save();
                return true;
            }
            catch (ConfigurationErrorsException)
            {
                return false;
            }
        }
    }
}
