using System.Collections.Generic;
using System.IO;

namespace ISP
{
    /// <summary>
    /// The settings in Setting.ini in SystemConfig.SearchPath: one Key=Value a line, a key repeated
    /// for each further value. Where the file is missing there are no settings.
    /// </summary>
    public class Setting
    {
        public const string strSettingKeyCheckVersion = "CheckVersion";
        public const string strSettingKeyDeleteFile = "DeleteFile";

        private static Setting _instance = new Setting();

        private Setting()
        {
        }

        public static Setting GetInstance()
        {
            return _instance;
        }

        /// <summary>
        /// The key's values in file order, empty where the key has none.
        /// </summary>
        public List<string> GetSetting(string key)
        {
            List<string> values = new List<string>();
            string fileName = Path.Combine(SystemConfig.SearchPath, "Setting.ini");
            if (!File.Exists(fileName))
            {
                return values;
            }

            foreach (string line in File.ReadAllLines(fileName))
            {
                int separator = line.IndexOf('=');
                if (separator > 0 && line.Substring(0, separator).Trim() == key)
                {
                    values.Add(line.Substring(separator + 1).Trim());
                }
            }
            return values;
        }
    }
}
