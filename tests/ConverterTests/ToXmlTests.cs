/*
 * These tests build small databases through Db.Exec and check what Converter.ToXML writes. The XML
 * has a root element with one element per table, and each row becomes a ROW element whose
 * attributes are the columns.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace ConverterTests
{
    public class ToXmlTests
    {
        [Fact]
        public void WritesTablesAndRows()
        {
            var dir = Db.NewDir();
            var sdf = Path.Combine(dir, "input.sdf");
            var xml = Path.Combine(dir, "output.xml");
            Db.Exec(sdf, "CREATE TABLE T_STROM (ID int NOT NULL PRIMARY KEY, GPS_A float, INSPECTOR nvarchar(50))");
            Db.Exec(sdf, "INSERT INTO T_STROM (ID, GPS_A, INSPECTOR) VALUES (@p0, @p1, @p2)", 1, 50.5, "Jan");
            Db.Exec(sdf, "INSERT INTO T_STROM (ID, GPS_A, INSPECTOR) VALUES (@p0, @p1, @p2)", 2, DBNull.Value, "Eva");

            ConverterLib.Converter.ToXML(sdf, xml);

            var rows = XDocument.Load(xml).Root.Element("T_STROM").Elements("ROW").ToList();
            Assert.Equal(2, rows.Count);
            Assert.Equal("Jan", (string)rows[0].Attribute("INSPECTOR"));
            Assert.Equal("", (string)rows[1].Attribute("GPS_A"));
        }

        [Fact]
        public void WritesNewestVersionGeometryAndInspectorAndRemovesLog()
        {
            var dir = Db.NewDir();
            var sdf = Path.Combine(dir, "old.sdf");
            var xml = Path.Combine(dir, "output.xml");
            Db.Exec(sdf, "CREATE TABLE PDS_INTERNI (ID int NOT NULL PRIMARY KEY, VERZE nvarchar(20), KONVERTOVANO datetime)");
            // Row 1 has both the later KONVERTOVANO date and the higher version. The test
            // therefore does not tell which of the two picks the VERZE written on the root.
            Db.Exec(sdf, "INSERT INTO PDS_INTERNI VALUES (@p0, @p1, @p2)", 1, "2.5", new DateTime(2021, 1, 1));
            Db.Exec(sdf, "INSERT INTO PDS_INTERNI VALUES (@p0, @p1, @p2)", 2, "2.0", new DateTime(2020, 1, 1));
            Db.Exec(sdf, "CREATE TABLE T_STROM (ID int NOT NULL PRIMARY KEY, HLAS nvarchar(50))");
            Db.Exec(sdf, "INSERT INTO T_STROM VALUES (@p0, @p1)", 1, "Jan");
            Db.Exec(sdf, "CREATE TABLE G_STROM_SKUPINA (ID int NOT NULL PRIMARY KEY, OGIS_GEOMETRY image)");
            Db.Exec(sdf, "INSERT INTO G_STROM_SKUPINA VALUES (@p0, @p1)", 1, new byte[] { 1, 2, 3 });
            // A log file sharing the input's base name, old.log beside old.sdf, is expected to be
            // deleted by the conversion.
            File.WriteAllText(Path.Combine(dir, "old.log"), "log");

            ConverterLib.Converter.ToXML(sdf, xml);

            var root = XDocument.Load(xml).Root;
            Assert.Equal("2.5", (string)root.Attribute("VERZE"));
            // The version table is written only as the root's VERZE attribute, not as an element.
            Assert.Null(root.Element("PDS_INTERNI"));
            // The HLAS column comes out as the INSPECTOR attribute.
            Assert.Equal("Jan", (string)root.Element("T_STROM").Element("ROW").Attribute("INSPECTOR"));
            // The bytes 1, 2 and 3 are written as base64 "AQID".
            Assert.Equal("AQID", (string)root.Element("G_STROM_SKUPINA").Element("ROW").Attribute("OGIS_GEOMETRY"));
            Assert.False(File.Exists(Path.Combine(dir, "old.log")));
        }

        [Fact]
        public void FileThatIsNotADatabaseFails()
        {
            var dir = Db.NewDir();
            var sdf = Path.Combine(dir, "input.sdf");
            File.WriteAllText(sdf, "this is not a database, only some text that is long enough to be read as a header");
            // ThrowsAny accepts any exception type derived from Exception.
            Assert.ThrowsAny<Exception>(() => ConverterLib.Converter.ToXML(sdf, Path.Combine(dir, "output.xml")));
        }
    }
}
