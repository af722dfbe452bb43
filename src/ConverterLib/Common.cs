/*
 * Gives per-user folders under the application data folder and creates each one when it is
 * missing, so callers get an existing directory; TempSdfPath only names a file inside the temp
 * subfolder.
 */
using System;
using System.IO;

namespace ConverterLib
{
    public static class Common
    {
        public static string GetUserDataDir()
        {
            var dir = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            dir = Path.Combine(dir, "Converter");
            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
            return dir;
        }

        public static string GetTempDir()
        {
            var dir = Path.Combine(GetUserDataDir(), "temp");
            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
            return dir;
        }

        public static string TempSdfPath
        {
            get { return Path.Combine(GetTempDir(), "temp.sdf"); }
        }
    }
}
