// Stand-in for the maker's HAUtility library (not to be had): the client configuration, a plain
// ini file (key=value lines; sections are not told apart) in the HA home.
using System;
using System.IO;

namespace HAUtility.Configuration
{
    public class ClientConfigurations
    {
        private static ClientConfigurations instance;

        public bool IsActive;
        public string ServerAddress = string.Empty;
        public int ServerPort;
        public string ClientAddress = string.Empty;
        public string TargetAddress1 = string.Empty;

        public static ClientConfigurations GetInstance()
        {
            if (instance == null)
            {
                instance = new ClientConfigurations();
                instance.LoadConfiguration(false);
            }
            return instance;
        }

        /// <summary>Reads the file again; the flag is not used by this stand-in.</summary>
        public void LoadConfiguration(bool flag)
        {
            string path = Path.Combine(HAEnvironment.HA_HOME_PATH, HAEnvironment.CLIENT_CONFIGURATION_FILE_NAME);
            string[] lines;
            try { lines = File.ReadAllLines(path); }
            catch (IOException) { return; }

            foreach (string line in lines)
            {
                int eq = line.IndexOf('=');
                if (eq <= 0 || line.TrimStart().StartsWith(";")) continue;
                string key = line.Substring(0, eq).Trim();
                string value = line.Substring(eq + 1).Trim();
                if (key.Equals("IsActive", StringComparison.OrdinalIgnoreCase)) IsActive = value.Equals("true", StringComparison.OrdinalIgnoreCase);
                else if (key.Equals("ServerAddress", StringComparison.OrdinalIgnoreCase)) ServerAddress = value;
                else if (key.Equals("ServerPort", StringComparison.OrdinalIgnoreCase)) int.TryParse(value, out ServerPort);
                else if (key.Equals("ClientAddress", StringComparison.OrdinalIgnoreCase)) ClientAddress = value;
                else if (key.Equals("TargetAddress1", StringComparison.OrdinalIgnoreCase)) TargetAddress1 = value;
            }
        }
    }
}
