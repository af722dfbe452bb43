/*
 * Runs a one-shot conversion in the executable's own folder. It unpacks the embedded SQL CE native
 * libraries there and clears old outputs. It then converts input.xml to output.sdf and input.sdf
 * to output.xml, each on its own, and finally deletes the converted inputs and the unpacked
 * libraries. A failed conversion sets its keep flag, which DelIn reads, and does not stop the
 * other conversion. Every helper builds its paths from the static dir, so Main sets it before
 * anything else.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;
using ConverterLib;

namespace Converter
{
    /// <summary>
    /// Console entry point. Converts input.xml and/or input.sdf found next to the executable,
    /// writing output.sdf and output.xml, then removes the converted inputs and the unpacked SQL CE
    /// native libraries.
    /// </summary>
    class Program
    {
        /// <summary>
        /// CheckLibs writes each name from an embedded resource of the same name, and DelLibs
        /// removes the same list; a name here without a matching resource makes CheckLibs throw.
        /// </summary>
        private static string[] sqlCElibs =
        {
            "sqlceca35.dll",
            "sqlcecompact35.dll",
            "sqlceer35EN.dll",
            "sqlceoledb35.dll",
            "sqlceqp35.dll",
            "sqlcese35.dll",
            "sqlceme35.dll"
        };
        
        private static string dir;
        // Inputs whose conversion failed; DelIn keeps them.
        private static bool keepXml, keepSdf;
        
        static void Main(string[] args)
        {
            try
            {
                Log("Conversion started.");
                // CodeBase is a file URI, so its path is taken through UriBuilder and unescaped;
                // without that a folder containing a space would come out with %20 in its name.
                dir = Path.GetDirectoryName(Uri.UnescapeDataString(new UriBuilder(Assembly.GetExecutingAssembly().CodeBase).Path));
                Log("Working folder: " + dir);
                CheckLibs();
                // Old outputs are removed first, so a failed conversion does not leave an earlier
                // output that looks like its result.
                DelOut();

                if (!File.Exists(Path.Combine(dir, "input.xml")) && !File.Exists(Path.Combine(dir, "input.sdf")))
                {
                    Log("No input file was found.");
                    DelLibs();
                    return;
                }

                if (File.Exists(Path.Combine(dir, "input.xml")))
                {
                    Log("   - Conversion of input.xml started.");
                    try
                    {
                        ConverterLib.Converter.ToSDF(Path.Combine(dir, "input.xml"), Path.Combine(dir, "output.sdf"));
                        Log("   - Conversion of input.xml finished.");
                    }
                    catch (Exception ex)
                    {
                        Log("   - Conversion of input.xml failed: " + ex.Message);
                        // Recording the failure keeps input.xml for DelIn; the SDF conversion
                        // below still runs.
                        keepXml = true;
                    }
                }

                if (File.Exists(Path.Combine(dir, "input.sdf")))
                {
                    Log("   - Conversion of input.sdf started.");
                    try
                    {
                        ConverterLib.Converter.ToXML(Path.Combine(dir, "input.sdf"), Path.Combine(dir, "output.xml"));
                        Log("   - Conversion of input.sdf finished.");
                    }
                    catch (Exception ex)
                    {
                        Log("   - Conversion of input.sdf failed: " + ex.Message);
                        keepSdf = true;
                    }
                }

                // Only the converted inputs are deleted. An input whose conversion failed stays,
                // and the log tells why.
                DelIn();
                DelLibs();
                Log("Conversion finished.");
            }
            catch (Exception ex)
            {
                DelLibs();
                Log("Conversion failed. " + ex.Message);
            }
        }

        public static void Log(string message)
        {
            // The file is opened in append mode and closed on every call, so no handle stays open
            // between messages. The stamp is day.month.year, then 24-hour time with milliseconds.
            var log = new StreamWriter(Path.Combine(Common.GetUserDataDir(), "converter.log"), true, Encoding.UTF8);
            log.WriteLine("[" + DateTime.Now.ToString("d.M.yyyy HH:mm:ss.fff") + "] " + message);
            log.Close();
        }

        private static void DelOut()
        {
            if (File.Exists(Path.Combine(dir, "output.xml")))
            {
                File.Delete(Path.Combine(dir, "output.xml"));
            }
            if (File.Exists(Path.Combine(dir, "output.sdf")))
            {
                File.Delete(Path.Combine(dir, "output.sdf"));
            }
        }

        private static void DelIn()
        {
            if (!keepXml && File.Exists(Path.Combine(dir, "input.xml")))
            {
                File.Delete(Path.Combine(dir, "input.xml"));
            }
            if (!keepSdf && File.Exists(Path.Combine(dir, "input.sdf")))
            {
                File.Delete(Path.Combine(dir, "input.sdf"));
            }
        }

        private static void CheckLibs()
        {
            foreach (var lib in sqlCElibs)
            {
                // A locked older copy is left in place, and WriteAllBytes below then tries to
                // overwrite it; if that fails too, Main's outer catch ends the run.
                if (File.Exists(Path.Combine(dir, lib)))
                {
                    try // pokud DLL už v adresáři je, zkusí ho smazat 
                    {
                        File.Delete(Path.Combine(dir, lib));
                    }
                    catch (Exception)
                    {}
                }

                // GetManifestResourceStream returns null for a name that is not embedded, which
                // makes the next line throw.
                using (var rs = Assembly.GetExecutingAssembly().GetManifestResourceStream("Converter.Resources." + lib))
                {
                    var ba = new byte[rs.Length];
                    rs.Read(ba, 0, ba.Length);
                    File.WriteAllBytes(Path.Combine(dir, lib), ba);
                }
            }
        }

        private static void DelLibs()
        {
            // Forcing a collection and waiting for finalizers lets objects left unreferenced by
            // the conversions finish before the files are deleted.
            GC.Collect();
            GC.WaitForPendingFinalizers();

            foreach (var lib in sqlCElibs)
            {
                try
                {
                    // Each delete is tried on its own and failures are ignored, so a library that
                    // cannot be removed stays behind without stopping the others.
                    File.Delete(Path.Combine(dir, lib));
                }
                catch (Exception)
                {}
            }
        }
    }
}
