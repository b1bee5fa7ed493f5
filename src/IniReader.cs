/*
 * Reads and writes settings in the INI file at IniFilePath through the Windows kernel32 profile
 * functions. Every call passes the current path, so changing IniFilePath redirects later reads and
 * writes, and nothing is cached between calls.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace AutoVantage
{
    public class IniReader
    {
        public string IniFilePath { get; set; }

        public IniReader(string iniFilePath)
        {
            IniFilePath = iniFilePath;
        }

        [DllImport("kernel32", CharSet = CharSet.Unicode)]
        private static extern int GetPrivateProfileString(string section, string key, string defaultValue, StringBuilder retVal, int size, string filePath);

        [DllImport("kernel32", CharSet = CharSet.Unicode)]
        private static extern bool WritePrivateProfileString(string section, string key, string value, string filePath);

        [DllImport("kernel32", CharSet = CharSet.Unicode)]
        private static extern int GetPrivateProfileSection(string section, char[] buffer, int size, string filePath);

        public string ReadValue(string section, string key, string defaultValue = "")
        {
            StringBuilder result = new StringBuilder(1024);
            // The return count is ignored: ToString stops at the null the API writes, so a value
            // over 1023 characters comes back cut short. A missing key or section yields
            // defaultValue.
            GetPrivateProfileString(section, key, defaultValue, result, result.Capacity, IniFilePath);
            return result.ToString();
        }

        public bool WriteValue(string section, string key, string value)
        {
            return WritePrivateProfileString(section, key, value, IniFilePath);
        }

        public Dictionary<string, string> ReadSection(string section)
        {
            // Reads a whole section as key-value map
            const int bufferSize = 32767;
            char[] buffer = new char[bufferSize];
            // The buffer receives null-terminated key=value strings; a missing or empty section
            // returns 0, giving an empty map.
            int charsReturned = GetPrivateProfileSection(section, buffer, bufferSize, IniFilePath);

            Dictionary<string, string> entries = new Dictionary<string, string>();
            string data = new string(buffer, 0, charsReturned);

            string[] parts = data.Split(new char[1] { '\0' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string p in parts)
            {
                int idx = p.IndexOf('=');
                // idx > 0 skips entries without '=' or with an empty key. Only the first '='
                // splits, so "a=b=c" gives key "a" and value "b=c"; a repeated key keeps its last
                // value.
                if (idx > 0)
                {
                    string key = p.Substring(0, idx);
                    string val = p.Substring(idx + 1);
                    entries[key] = val;
                }
            }
            return entries;
        }
    }
}
