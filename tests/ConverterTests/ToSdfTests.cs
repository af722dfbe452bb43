/*
 * These tests call Converter.ToSDF directly on an input.xml in a fresh folder and read the
 * resulting database back through Db.Rows.
 */
using System;
using System.IO;
using Xunit;

namespace ConverterTests
{
    public class ToSdfTests
    {
        /// <summary>
        /// Writes the XML as input.xml in a new folder, converts it and gives the output path.
        /// </summary>
        private static string Import(string xmlText)
        {
            var dir = Db.NewDir();
            var sdf = Path.Combine(dir, "output.sdf");
            File.WriteAllText(Path.Combine(dir, "input.xml"), xmlText);
            ConverterLib.Converter.ToSDF(Path.Combine(dir, "input.xml"), sdf);
            return sdf;
        }

        [Fact]
        public void ImportsRowsOfSchemaTablesAndAddsVersionRow()
        {
            var sdf = Import("<TABLES><T_STROM><ROW ID=\"1\" INSPECTOR=\"Jan\" /><ROW ID=\"2\" INSPECTOR=\"Eva\" /></T_STROM>" +
                "<C_DEFEKTY><ROW ID=\"1\" TEXT=\"hniloba\" /></C_DEFEKTY></TABLES>");

            Assert.Equal("1,Jan|2,Eva", Db.Rows(sdf, "SELECT ID, INSPECTOR FROM T_STROM ORDER BY ID"));
            Assert.Equal("1,hniloba", Db.Rows(sdf, "SELECT ID, TEXT FROM C_DEFEKTY"));
            // Neither input has PDS_INTERNI, yet a version row with ID 0 and VERZE 2.11 is
            // written.
            Assert.Equal("0,2.11", Db.Rows(sdf, "SELECT ID, VERZE FROM PDS_INTERNI"));
        }

        [Fact]
        public void SkipsExcludedAndUnknownTablesAndConvertsValues()
        {
            var sdf = Import("<TABLES VERZE=\"2.0\"><PDS_INTERNI><ROW ID=\"9\" VERZE=\"1.0\" /></PDS_INTERNI>" +
                "<X_ONE><ROW ID=\"1\" /></X_ONE><X_TWO><ROW ID=\"1\" /></X_TWO>" +
                "<T_STROM><ROW ID=\"4\" GPS_A=\"50,5\" GPS_B=\"\" INSPECTOR=\"a\u0001b\" /><ROW GPS_A=\"north\" GPS_B=\"14.25\" /></T_STROM>" +
                "<G_STROM_SKUPINA><ROW OGIS_GEOMETRY=\"AQID\" /></G_STROM_SKUPINA></TABLES>");

            Assert.Equal("0,2.11", Db.Rows(sdf, "SELECT ID, VERZE FROM PDS_INTERNI"));
            Assert.Equal("4,50.5,NULL,a?b|5,NULL,14.25,NULL", Db.Rows(sdf, "SELECT ID, GPS_A, GPS_B, INSPECTOR FROM T_STROM ORDER BY ID"));
            Assert.Equal("0,AQID", Db.Rows(sdf, "SELECT ID, OGIS_GEOMETRY FROM G_STROM_SKUPINA"));
        }

        [Fact]
        public void MissingInputThrows()
        {
            var dir = Db.NewDir();
            // Assert.Throws requires the thrown type to be exactly Exception, not a subclass.
            var ex = Assert.Throws<Exception>(() => ConverterLib.Converter.ToSDF(Path.Combine(dir, "none.xml"), Path.Combine(dir, "output.sdf")));
            Assert.Contains("does not exist", ex.Message);
        }
    }
}
