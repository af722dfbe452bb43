/*
 * Converts SQL CE 3.5 databases to XML and back. ToXML writes one element per table, one ROW per
 * record and one attribute per column, with NULL written as an empty string. ToSDF builds a fresh
 * temp.sdf from the embedded create script, streams the XML rows into the tables it has, adds a
 * version row to PDS_INTERNI and copies the result to the output. UpdateDB runs a copy of a
 * database through both directions, optionally appends lookup data from XML files beside it, and
 * then replaces the original. ToSDF keeps its open database in the static TempDAL, which ClearTemp
 * depends on.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System;
using System.Data.SqlServerCe;

namespace ConverterLib
{
    public static class Converter
    {
        /// <summary>
        /// ToSDF writes this version into PDS_INTERNI, and ToXML later exports the newest such
        /// value as the VERZE attribute of TABLES.
        /// </summary>
        private static readonly string DB_VERSION = "2.11";
        /// <summary>
        /// ToXML leaves these tables out and ToSDF skips them; ToSDF writes its own PDS_INTERNI row
        /// instead.
        /// </summary>
        private static readonly string[] EXCLUDE = { "PDS_INTERNI" };
        /// <summary>
        /// ImportXMLs copies the rows of these data.xml lookup tables attribute by attribute into
        /// the table of the same name.
        /// </summary>
        private static readonly string[] LT_NOACTION = {
            "C_DEFEKTY", "C_FYZ_STA", "C_FYZ_STAA", "C_NAL_ZAS", "C_SKUDCI", "C_VELI_A", "C_SAD_HODNOTA", "C_ASFALT", "C_ZHUTNENI", "C_KORENOVA_MISA"
        };

        /// <summary>
        /// Set by the using statement in ToSDF and disposed when that block ends, so ClearTemp
        /// works only inside it.
        /// </summary>
        private static DAL TempDAL;

        public static void ToXML(string inputFile, string outputFile)
        {
            string cs = "Data Source = " + inputFile;

            // The input file itself is repaired in place before it is read, so rows the repair can
            // recover still reach the XML.
            using (var engine = new SqlCeEngine(cs))
            {
                engine.Repair(null, RepairOption.RecoverCorruptedRows);
            }

            // The log path sits beside the input and has the same base name; for example,
            // data\input.sdf gives data\input.log. A leftover log is deleted before export.
            var logFile = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(inputFile)), Path.GetFileNameWithoutExtension(inputFile) + ".log");
            if (File.Exists(logFile)) File.Delete(logFile);

            // CheckCharacters is off, so a value holding characters that XML does not allow does
            // not make the writer throw.
            var settings = new XmlWriterSettings { Indent = true, CheckCharacters = false };
            using (var db = new DAL(cs, "System.Data.SqlServerCe.3.5"))
            using (var writer = XmlWriter.Create(outputFile, settings))
            {
                // ExecuteScalar returns the first column of the first row, so this is the VERZE
                // with the highest KONVERTOVANO. It is null when PDS_INTERNI is absent or empty,
                // and then no VERZE attribute is written.
                var ver = db.HasTable("PDS_INTERNI") ? db.QueryScalar("SELECT VERZE FROM PDS_INTERNI ORDER BY KONVERTOVANO DESC", null) : null;

                writer.WriteStartDocument();
                writer.WriteStartElement("TABLES");
                if (ver != null && ver != DBNull.Value)
                {
                    writer.WriteAttributeString("VERZE", ver.ToString());
                }

                foreach (DataRow table in db.GetAllTables().Rows)
                {
                    var name = (string)table[0];
                    if (EXCLUDE.Contains(name)) continue;

                    var data = db.Query("SELECT * FROM " + name, null);
                    writer.WriteStartElement(name);

                    foreach (DataRow row in data.Rows)
                    {
                        writer.WriteStartElement("ROW");
                        foreach (DataColumn col in data.Columns)
                        {
                            // DBNull.ToString() is empty, so a NULL becomes an empty attribute;
                            // ToSDF reads every empty attribute back as NULL, so an empty string
                            // also comes back as NULL.
                            string val = row[col].ToString();

                            if (row[col] != DBNull.Value)
                            {
                                switch (col.ColumnName)
                                {
                                    // Only G_STROM_SKUPINA geometry is turned into base64 here;
                                    // ToSDF decodes the same column of the same table.
                                    case "OGIS_GEOMETRY":
                                        // konverze vnitřního binárního formátu geometry do base64 textu na vstupu a zpět na výstupu
                                        if (name == "G_STROM_SKUPINA") val = Convert.ToBase64String((byte[])row[col]);
                                        break;
                                    case "HLAS":
                                        // This renames the DataColumn itself, so the new name
                                        // stays for the remaining rows of this table.
                                        if (name == "T_STROM") col.ColumnName = "INSPECTOR";
                                        break;
                                }
                            }

                            writer.WriteAttributeString(col.ColumnName, val);
                        }
                        writer.WriteEndElement();
                    }
                    data.Dispose();
                    writer.WriteEndElement();
                }
                writer.WriteEndElement();
                writer.WriteEndDocument();
                writer.Flush();
            }
        }

        public static void ToSDF(string inputFile, string outputFile)
        {
            if (!File.Exists(inputFile)) throw new Exception("ToSDF error: Input file does not exist");

            // The temp database is rebuilt from the create script on every call, so the output
            // always has the script's schema, whatever schema the input came from.
            WriteTemp();
            
            // The whole file is read into memory as text so that the cleanup below can run before
            // parsing; the cleaned text is then fed to the reader as UTF-8 bytes.
            string xmlContent = File.ReadAllText(inputFile);
            // odstranění nepovolených znaků z XML se označí jako "?"
            xmlContent = RemoveInvalidXMLChars(xmlContent);
            using (TempDAL = new DAL("Data Source = " + Common.TempSdfPath, "System.Data.SqlServerCe.3.5"))
            using (var xmlStream = new MemoryStream(Encoding.UTF8.GetBytes(xmlContent)))
            using (var xml = new XmlTextReader(xmlStream))
            {
                // Dropping whitespace nodes means the node after a ROW or table element is an
                // element or an end tag. The loops below stop at the first non-element node, so
                // indentation would otherwise end them early.
                xml.WhitespaceHandling = WhitespaceHandling.None;
                // With no resolver, DTDs and external entities that the file references are not
                // fetched.
                xml.XmlResolver = null;

                // Every table the script created is emptied, so the output holds only rows from
                // the XML plus the version row added at the end.
                ClearTemp();

                while (xml.Read())
                {
                    if (xml.NodeType == XmlNodeType.Element && xml.Name.Equals("TABLES"))
                    {
                        while (xml.Read())
                        {
                            if (xml.NodeType == XmlNodeType.Element)
                            {
                                var tableName = xml.Name;

                                // Skip moves to the next sibling, so a table element that is
                                // excluded or has no table in the temp schema is passed over with
                                // all its rows. Reaching the end tag of TABLES stops the search;
                                // for example, two unknown tables followed by T_STROM lands on
                                // T_STROM.
                                while (EXCLUDE.Contains(tableName) || !TempDAL.HasTable(tableName))
                                {
                                    xml.Skip();
                                    if (xml.NodeType != XmlNodeType.Element) break;
                                    tableName = xml.Name;
                                }
                                // pokud je element empty, značí to že předchozí řádek byl ohromný a protekl až sem + (mimo jiné) načítal v té době empty element!
                                if (!xml.IsEmptyElement && xml.NodeType == XmlNodeType.Element)
                                {
                                    // Fill brings in the columns and types from the temp schema,
                                    // so attributes are matched against real columns below. The
                                    // table has no rows unless the same table appeared earlier in
                                    // the XML.
                                    var da = TempDAL.GetAdapter("SELECT * FROM " + tableName, null);
                                    var dt = new DataTable();
                                    da.Fill(dt);

                                    // Rows are ROW elements that carry only attributes, so each
                                    // Read lands on the next ROW; the first other node, normally
                                    // the table's end tag, ends the table.
                                    while (xml.Read())
                                    {
                                        if (xml.NodeType != XmlNodeType.Element || !xml.Name.Equals("ROW")) break;
                                        if (xml.HasAttributes)
                                        {
                                            var row = dt.NewRow();
                                            while (xml.MoveToNextAttribute())
                                            {
                                                var attrName = xml.Name;
                                                // Attribute content comes back as a string, and
                                                // assigning it to the typed column below converts it
                                                // to the column's type.
                                                var val = xml.ReadContentAsObject();

                                                if (dt.Columns.Contains(attrName))
                                                {
                                                    if (val.ToString().Length == 0)
                                                    {
                                                        val = DBNull.Value;
                                                    }
                                                    else
                                                    {
                                                        switch (attrName)
                                                        {
                                                            case "OGIS_GEOMETRY":
                                                                // konverze geometry z base64 textu na vstupu zpět do vnitřního binárního formátu 
                                                                if (tableName == "G_STROM_SKUPINA") val = Convert.FromBase64String(val.ToString());
                                                                break;
                                                            case "GPS_A":
                                                            case "GPS_B":
                                                                // A decimal comma in the coordinates becomes a dot
                                                                // before conversion to the column type; for example,
                                                                // 49,12 becomes 49.12.
                                                                if (tableName == "T_STROM") val = val.ToString().Replace(",", ".");
                                                                break;
                                                        }
                                                    }

                                                    try
                                                    {
                                                        row[attrName] = val;
                                                    }
                                                    catch (Exception)
                                                    {
                                                        // hodnota je chybně naformátovaná, změní se na NULL
                                                    }
                                                }
                                            }
                                            // The row is added even when some of its cells failed
                                            // to convert.
                                            dt.Rows.Add(row);
                                        }
                                    }
                                    // Rows still lacking an ID are numbered after the highest one,
                                    // and then the adapter's generated INSERT commands store them;
                                    // a table element with no rows sends nothing.
                                    if (dt.Rows.Count > 0) da.Update(CheckPrivateKey(dt));
                                    da.Dispose();
                                }
                            }
                        }
                    }
                }

                // na závěr se nastaví Content_version na současnou verzi blokařky
                var dict = new Dictionary<string, string>
                {
                    {"0", DB_VERSION},
                    {"1", DateTime.Now.ToString()}
                };
                // Keys 0 and 1 fill {0} and {1} through DAL.GetCommand as parameters @0 and @1;
                // the timestamp is DateTime.Now as text in the current culture.
                TempDAL.QueryNoResult(@"INSERT INTO PDS_INTERNI (ID, VERZE, KONVERTOVANO) VALUES (0, {0},{1})", dict);
            }
            // The copy comes after the using block, so the temp database is closed before it
            // overwrites any existing output and is deleted.
            File.Copy(Common.TempSdfPath, outputFile, true);
            if (File.Exists(Common.TempSdfPath)) File.Delete(Common.TempSdfPath);
        }

        public static void UpdateDB(string inputFile)
        {
            string temp = null;

            try
            {
                bool isPublic = false;

                temp = Common.GetTempDir(); // adresář, kde se bude pracovat
                // The folder is emptied by deleting and recreating it; GetTempDir has just created
                // it, so Delete finds it. ToSDF later builds temp.sdf in this same folder.
                Directory.Delete(temp, true); // promazat před prací
                Directory.CreateDirectory(temp);

                string path = Path.GetDirectoryName(inputFile); // cesta k souborům - data.xml...
                string tempSdfFile = Path.Combine(temp, "UpdateDBtemp.sdf");
                string tempXmlFile = Path.Combine(temp, "UpdateDBtemp.xml");
                // All work happens on this copy, and the input is replaced only after every step
                // before the swap has succeeded.
                File.Copy(inputFile, tempSdfFile, true); // .sdf bude kopie 

                using (var db = new DAL("Data Source = " + tempSdfFile, "System.Data.SqlServerCe.3.5"))
                {
                    // This is checked before the round trip because ToSDF inserts into
                    // PDS_INTERNI, so after a successful ToSDF the table exists.
                    if (!db.HasTable("PDS_INTERNI")) isPublic = true;
                }

                // ToXML repairs the copy and exports it; ToSDF then rebuilds tempSdfFile from that
                // XML with the script's schema and overwrites the copy.
                ToXML(tempSdfFile, tempXmlFile); // SDF - XML
                ToSDF(tempXmlFile, tempSdfFile); // XML - SDF

                if (isPublic)
                {
                    ImportXMLs(path, tempSdfFile);
                }

                // .sdf - .backup, kopie temp.sdf, smazat .backup
                {
                    // The original is kept as .backup during the swap. If anything fails after the
                    // backup copy, the final delete is skipped and the .backup file stays beside
                    // the input.
                    var backupFile = inputFile + ".backup";
                    if (File.Exists(backupFile)) File.Delete(backupFile);
                    File.Copy(inputFile, backupFile);
                    File.Delete(inputFile);
                    File.Copy(tempSdfFile, inputFile);
                    File.Delete(backupFile);
                }
            }
            finally
            {
                // This runs on success and on failure; temp is null only if GetTempDir itself
                // threw.
                if (temp != null) Directory.Delete(temp, true);
            }
        }


        private static void ImportXMLs(string path, string inputFile)
        {
            // Each source file below is optional and is read only if it exists in path; rows go
            // into the rebuilt database through adapters.
            using (var db = new DAL("Data Source = " + inputFile, "System.Data.SqlServerCe.3.5"))
            {
                if (File.Exists(path + "\\data.xml"))
                {
                    var udfDA = db.GetAdapter("SELECT * FROM C_UDF_T", null);
                    var udfDT = new DataTable();
                    udfDA.Fill(udfDT);
                    // Fill loads the schema and the existing rows. These stay unchanged, so Update
                    // only inserts, and CheckPrivateKey numbers new rows after their IDs.

                    var labelDA = db.GetAdapter("SELECT * FROM S_LABELS", null);
                    var labelDT = new DataTable();
                    labelDA.Fill(labelDT);

                    var xmlData = new XmlDocument();
                    xmlData.XmlResolver = null;
                    xmlData.Load(path + "\\data.xml");
                    // LOOKUPTABLE elements are found at any depth, and each one names its target
                    // in the NAME attribute.
                    var lookupTables = xmlData.GetElementsByTagName("LOOKUPTABLE");

                    foreach (XmlNode table in lookupTables)
                    {
                        // Names in LT_NOACTION go to the table of that name, C_UDF_T_n rows go to
                        // C_UDF_T with NUMBER n, and UDF and LABELS go to S_LABELS; any other name
                        // is ignored.
                        if (LT_NOACTION.Contains(table.Attributes["NAME"].Value))
                        {
                            var noActionDA = db.GetAdapter("SELECT * FROM " + table.Attributes["NAME"].Value, null);
                            var noActionDT = new DataTable();
                            noActionDA.Fill(noActionDT);

                            foreach (XmlNode row in table.ChildNodes)
                            {
                                if (row.Name.Equals("ROW"))
                                {
                                    // Attributes that match a column fill it. Both the success and
                                    // the failure path continue past the NULL assignment, so only
                                    // an empty value reaches it, and a value that cannot be
                                    // converted leaves the cell unset.
                                    var datarow = noActionDT.NewRow();
                                    foreach (XmlAttribute attr in row.Attributes)
                                    {
                                        if (noActionDT.Columns.Contains(attr.Name))
                                        {
                                            if (attr.Value.Length > 0)
                                            {
                                                try
                                                {
                                                    datarow[attr.Name] = attr.Value;
                                                    continue;
                                                }
                                                catch (Exception)
                                                {
                                                    // hodnota je chybně naformátovaná, neukládá se
                                                    continue;
                                                }
                                            }
                                            datarow[attr.Name] = DBNull.Value;
                                        }
                                    }
                                    noActionDT.Rows.Add(datarow);
                                }
                            }

                            // Each LT_NOACTION table is saved at once; for example, with IDs up to
                            // 7 already present, two new rows without an ID get 8 and 9.
                            noActionDA.Update(CheckPrivateKey(noActionDT));
                            noActionDT.Dispose();
                            noActionDA.Dispose();
                        }
                        else if (table.Attributes["NAME"].Value.StartsWith("C_UDF_T_"))
                        {
                            // The rest of the name is the number, e.g. C_UDF_T_12 gives "12".
                            var number = table.Attributes["NAME"].Value.Substring(8);
                            foreach (XmlNode row in table.ChildNodes)
                            {
                                if (row.Name.Equals("ROW"))
                                {
                                    var datarow = udfDT.NewRow();
                                    // NUMBER gets the suffix as text and TEXT gets the UDF_T
                                    // attribute, and an empty value is stored as NULL.
                                    datarow["NUMBER"] = number;
                                    if (row.Attributes["UDF_T"].Value.Length > 0)
                                    {
                                        datarow["TEXT"] = row.Attributes["UDF_T"].Value;
                                    }
                                    else
                                    {
                                        datarow["TEXT"] = DBNull.Value;
                                    }
                                    udfDT.Rows.Add(datarow);
                                }
                            }
                        }
                        else if (table.Attributes["NAME"].Value.Equals("UDF") || table.Attributes["NAME"].Value.Equals("LABELS"))
                        {
                            // UDF and LABELS rows are mapped by attribute name, like the
                            // LT_NOACTION tables, into the one S_LABELS table.
                            foreach (XmlNode row in table.ChildNodes)
                            {
                                if (row.Name.Equals("ROW"))
                                {
                                    var datarow = labelDT.NewRow();
                                    foreach (XmlAttribute attr in row.Attributes)
                                    {
                                        if (labelDT.Columns.Contains(attr.Name))
                                        {
                                            if (attr.Value.Length > 0)
                                            {
                                                try
                                                {
                                                    datarow[attr.Name] = attr.Value;
                                                    continue;
                                                }
                                                catch (Exception)
                                                {
                                                    // hodnota je chybně naformátovaná, neukládá se
                                                    continue;
                                                }
                                            }
                                            datarow[attr.Name] = DBNull.Value;
                                        }
                                    }
                                    labelDT.Rows.Add(datarow);
                                }
                            }
                        }
                    }

                    // C_UDF_T and S_LABELS are saved once after all lookup tables, so rows
                    // gathered from several source tables are numbered in a single pass.
                    udfDA.Update(CheckPrivateKey(udfDT));
                    labelDA.Update(CheckPrivateKey(labelDT));
                    udfDA.Dispose();
                    udfDT.Dispose();
                    labelDA.Dispose();
                    labelDT.Dispose();
                }

                if (File.Exists(path + "\\tree_work.xml"))
                {
                    var technolDA = db.GetAdapter("SELECT * FROM C_TECHNOL", null);
                    var technolDT = new DataTable();
                    technolDA.Fill(technolDT);

                    var xmlData = new XmlDocument();
                    xmlData.XmlResolver = null;
                    xmlData.Load(path + "\\tree_work.xml");
                    var lookupTables = xmlData.GetElementsByTagName("LOOKUPTABLE");
                    foreach (XmlNode table in lookupTables)
                    {
                        // Only the C_TECHNOL lookup table of tree_work.xml is used, with the same
                        // attribute-to-column rules as data.xml.
                        if (table.Attributes["NAME"].Value.Equals("C_TECHNOL"))
                        {
                            foreach (XmlNode row in table.ChildNodes)
                            {
                                if (row.Name.Equals("ROW"))
                                {
                                    var datarow = technolDT.NewRow();
                                    foreach (XmlAttribute attr in row.Attributes)
                                    {
                                        if (technolDT.Columns.Contains(attr.Name))
                                        {
                                            if (attr.Value.Length > 0)
                                            {
                                                try
                                                {
                                                    datarow[attr.Name] = attr.Value;
                                                    continue;
                                                }
                                                catch (Exception)
                                                {
                                                    // hodnota je chybně naformátovaná, neukládá se
                                                    continue;
                                                }
                                            }
                                            datarow[attr.Name] = DBNull.Value;
                                        }
                                    }
                                    technolDT.Rows.Add(datarow);
                                }
                            }
                        }
                    }

                    technolDA.Update(CheckPrivateKey(technolDT));
                    technolDA.Dispose();
                }

                if (File.Exists(path + "\\projects.xml"))
                {
                    var projectsDA = db.GetAdapter("SELECT * FROM S_PROJECTS", null);
                    var projectsDT = new DataTable();
                    projectsDA.Fill(projectsDT);

                    var prjData = new XmlDocument();
                    prjData.XmlResolver = null;
                    prjData.Load(path + "\\projects.xml");
                    // Each PROJECT element becomes one S_PROJECTS row: MESTO_ID comes from its
                    // attribute, and other columns come from child elements named after them, so
                    // <COL>text</COL> fills column COL with text.
                    var projects = prjData.GetElementsByTagName("PROJECT");
                    foreach (XmlNode prj in projects)
                    {
                        var datarow = projectsDT.NewRow();
                        datarow["MESTO_ID"] = prj.Attributes["MESTO_ID"].Value;

                        foreach (XmlNode col in prj.ChildNodes)
                        {
                            if (projectsDT.Columns.Contains(col.Name))
                            {
                                // An element with no child node gives NULL.
                                if (col.FirstChild != null && col.FirstChild.Value.Length > 0)
                                {
                                    try
                                    {
                                        datarow[col.Name] = col.FirstChild.Value;
                                        continue;
                                    }
                                    catch (Exception)
                                    {
                                        // hodnota je chybně naformátovaná, neukládá se
                                        continue;
                                    }
                                }
                                datarow[col.Name] = DBNull.Value;
                            }
                        }
                        projectsDT.Rows.Add(datarow);
                    }

                    projectsDA.Update(CheckPrivateKey(projectsDT));
                    projectsDA.Dispose();
                }
            }
        }

        // TEMP.SDF se používá pro podporu rozdělení načítání tabulek po řádcích a 
        // také pro podporu zobrazení chybové hlášky když má SDF databáze nepodporovaný formát
        private static void ClearTemp()
        {
            // This runs DELETE on every table listed by the schema and needs TempDAL, so it is
            // called only inside the using block of ToSDF.
            foreach (DataRow row in TempDAL.GetAllTables().Rows)
            {
                TempDAL.ClearTable((string)row[0]);
            }
        }

        private static void WriteTemp()
        {
            try
            {
                // CreateMSSQLCeDB deletes any earlier temp.sdf and creates an empty database for
                // the script to run in.
                using (var db = DAL.CreateMSSQLCeDB(Common.TempSdfPath)) 
                {
                    var sqlCreateScript = ConverterLib.Properties.Resources.isilite;
                    // SQL CE runs one statement per command, so the script is cut at GO lines.
                    // GO\r\n is listed before GO\r so a CRLF ending is removed whole, with no
                    // stray line feed left at the start of the next statement; empty pieces are
                    // dropped.
                    var tsqlStatements = sqlCreateScript.Split(new[] { "GO\r\n", "GO\r", "GO\n" }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (var statement in tsqlStatements)
                    {
                        db.QueryNoResult(statement, null);
                    }
                }
            }
            catch (Exception e)
            {
                throw new Exception("Writing temp.sdf error.", e);
            }
        }

        private static DataTable CheckPrivateKey(DataTable table)
        {
            if (table.Columns.Contains("ID"))
            {
                int newId = 0;
                try
                {
                    // MAX over an empty table, or over only NULL IDs, gives DBNull; the cast then
                    // throws and numbering starts at 0. For example, IDs 3 and 5 with two NULL
                    // rows give those rows 6 and 7.
                    newId = (int)table.Compute("MAX(ID)", "");
                    newId++;
                }
                catch (Exception)
                {}
                
                // Only rows without an ID are numbered, and this includes rows whose ID value
                // failed to convert.
                var nullRows = table.Select("ID IS NULL");
                foreach (var row in nullRows)
                {
                    row["ID"] = newId++;
                }
            }

            return table;
        }

        /// <summary>
        /// This matches a low surrogate with no high surrogate before it, a high surrogate with no
        /// low surrogate after it, C0 controls other than tab, line feed and carriage return, DEL
        /// and the C1 range, and U+FEFF, U+FFFE and U+FFFF; proper surrogate pairs are kept.
        /// </summary>
        static Regex _invalidXMLChars = new Regex(
            @"(?<![\uD800-\uDBFF])[\uDC00-\uDFFF]" +
            @"|[\uD800-\uDBFF](?![\uDC00-\uDFFF])" +
            @"|[\x00-\x08\x0B\x0C\x0E-\x1F\x7F-\x9F\uFEFF\uFFFE\uFFFF]",
            RegexOptions.Compiled);

        private static string RemoveInvalidXMLChars(string text)
        {
            if (string.IsNullOrEmpty(text)) return "";
            return _invalidXMLChars.Replace(text, "?");
        }
    }
}
