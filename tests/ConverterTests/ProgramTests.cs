/*
 * These tests run Converter.exe as a separate Mono process in a fresh folder, with its two DLLs
 * copied beside it, and judge each run by its converter.log and by which files are left. The exe
 * gets no arguments and the working directory is not changed, so the tests rely on it finding
 * input.xml and input.sdf in its own folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace ConverterTests
{
    /// <summary>
    /// Starts the built Converter.exe under Mono as its users do, from a folder of the test's own,
    /// with the per-user folder (and so converter.log) moved into that folder.
    /// </summary>
    public class ProgramTests
    {
        /// <summary>
        /// One T_STROM row with ID 1 and INSPECTOR Jan. It serves both as an input file and as a
        /// stale output file.
        /// </summary>
        private const string Xml = "<TABLES><T_STROM><ROW ID=\"1\" INSPECTOR=\"Jan\" /></T_STROM></TABLES>";

        private static string Run(string dir)
        {
            foreach (var file in new[] { "Converter.exe", "ConverterLib.dll", "System.Data.SqlServerCe.dll" })
            {
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file), Path.Combine(dir, file));
            }
            var start = new ProcessStartInfo("mono", "\"" + Path.Combine(dir, "Converter.exe") + "\"") { UseShellExecute = false };
            // Mono on Linux resolves the per-user application data folder from XDG_CONFIG_HOME, so
            // the log lands under dir/config/Converter.
            start.EnvironmentVariables["XDG_CONFIG_HOME"] = Path.Combine(dir, "config");
            // Makes Mono match file paths regardless of case and of backslashes, as on Windows.
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            using (var process = Process.Start(start))
            {
                // The wait has no timeout and the exit code is not checked; the outcome is read
                // only from the log and the files.
                process.WaitForExit();
            }
            // The run must leave no file matching sqlce*.dll in the exe's folder.
            Assert.Empty(Directory.GetFiles(dir, "sqlce*.dll"));
            return File.ReadAllText(Path.Combine(dir, "config", "Converter", "converter.log"));
        }

        [Fact]
        public void ConvertsBothInputsAndRemovesThem()
        {
            var dir = Db.NewDir();
            File.WriteAllText(Path.Combine(dir, "input.xml"), Xml);
            Db.Exec(Path.Combine(dir, "input.sdf"), "CREATE TABLE C_TECHNOL (ID int NOT NULL PRIMARY KEY, TEXT nvarchar(50))");

            var log = Run(dir);

            Assert.Contains("Conversion of input.xml finished.", log);
            Assert.Contains("Conversion of input.sdf finished.", log);
            Assert.Contains("Conversion finished.", log);
            Assert.Equal("1,Jan", Db.Rows(Path.Combine(dir, "output.sdf"), "SELECT ID, INSPECTOR FROM T_STROM"));
            Assert.Contains("<C_TECHNOL />", File.ReadAllText(Path.Combine(dir, "output.xml")));
            // A successfully converted input is deleted, so the next run does not convert it
            // again.
            Assert.False(File.Exists(Path.Combine(dir, "input.xml")));
            Assert.False(File.Exists(Path.Combine(dir, "input.sdf")));
        }

        [Fact]
        public void DeletesOldOutputsAndLogsMissingInput()
        {
            var dir = Db.NewDir();
            File.WriteAllText(Path.Combine(dir, "output.xml"), Xml);
            // This file is not a database, yet it is still removed. Old outputs therefore go even
            // when there is no input to convert.
            File.WriteAllText(Path.Combine(dir, "output.sdf"), "old");

            Assert.Contains("No input file was found.", Run(dir));
            Assert.False(File.Exists(Path.Combine(dir, "output.xml")));
            Assert.False(File.Exists(Path.Combine(dir, "output.sdf")));
        }

        [Fact]
        public void FailedInputIsLoggedAndKeptAndTheOtherConverts()
        {
            var dir = Db.NewDir();
            File.WriteAllText(Path.Combine(dir, "input.xml"), Xml);
            File.WriteAllText(Path.Combine(dir, "input.sdf"), "this is not a database, only some text that is long enough to be read as a header");

            var log = Run(dir);

            Assert.Contains("Conversion of input.sdf failed", log);
            Assert.True(File.Exists(Path.Combine(dir, "output.sdf")));
            Assert.False(File.Exists(Path.Combine(dir, "input.xml")));
            Assert.True(File.Exists(Path.Combine(dir, "input.sdf")));
        }
    }
}
