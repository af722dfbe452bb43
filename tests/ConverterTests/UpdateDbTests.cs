/*
 * These tests upgrade a database in place with Converter.UpdateDB. A database without PDS_INTERNI
 * gets lookup rows from data.xml, tree_work.xml and projects.xml beside it. A database with
 * PDS_INTERNI gets the version update, but C_TECHNOL stays empty.
 */
using System.IO;
using Xunit;

namespace ConverterTests
{
    public class UpdateDbTests
    {
        [Fact]
        public void UpgradesPublicDatabaseAndImportsLookups()
        {
            var dir = Db.NewDir();
            var sdf = Path.Combine(dir, "db.sdf");
            Db.Exec(sdf, "CREATE TABLE T_STROM (ID int NOT NULL PRIMARY KEY, HLAS nvarchar(50))");
            Db.Exec(sdf, "INSERT INTO T_STROM VALUES (@p0, @p1)", 1, "Jan");
            Db.Exec(sdf, "CREATE TABLE C_UDF_T (ID int NOT NULL PRIMARY KEY, NUMBER int, TEXT nvarchar(50))");
            Db.Exec(sdf, "INSERT INTO C_UDF_T VALUES (@p0, @p1, @p2)", 0, 1, "jedna");
            // C_UDF_T_12 is expected to become a C_UDF_T row with ID 1, NUMBER 12 and TEXT
            // dvanact, after the existing row 0. LABELS is expected to land in S_LABELS.
            File.WriteAllText(Path.Combine(dir, "data.xml"), "<DATA><LOOKUPTABLE NAME=\"C_DEFEKTY\"><ROW ID=\"3\" TEXT=\"hniloba\" /></LOOKUPTABLE>" +
                "<LOOKUPTABLE NAME=\"C_UDF_T_12\"><ROW UDF_T=\"dvanact\" /></LOOKUPTABLE><LOOKUPTABLE NAME=\"LABELS\"><ROW ID=\"1\" TEXT=\"stitek\" /></LOOKUPTABLE></DATA>");
            File.WriteAllText(Path.Combine(dir, "tree_work.xml"), "<DATA><LOOKUPTABLE NAME=\"C_TECHNOL\"><ROW ID=\"1\" TEXT=\"rez\" /></LOOKUPTABLE></DATA>");
            // Each PROJECT is expected to become an S_PROJECTS row, with the empty NAME stored as
            // NULL.
            File.WriteAllText(Path.Combine(dir, "projects.xml"), "<PROJECTS><PROJECT MESTO_ID=\"42\"><NAME>Park</NAME></PROJECT><PROJECT MESTO_ID=\"43\"><NAME /></PROJECT></PROJECTS>");

            ConverterLib.Converter.UpdateDB(sdf);

            Assert.Equal("2.11", Db.Rows(sdf, "SELECT VERZE FROM PDS_INTERNI"));
            // The HLAS column is read back as INSPECTOR after the upgrade.
            Assert.Equal("1,Jan", Db.Rows(sdf, "SELECT ID, INSPECTOR FROM T_STROM"));
            Assert.Equal("3,hniloba", Db.Rows(sdf, "SELECT ID, TEXT FROM C_DEFEKTY"));
            Assert.Equal("0,1,jedna|1,12,dvanact", Db.Rows(sdf, "SELECT ID, NUMBER, TEXT FROM C_UDF_T ORDER BY ID"));
            Assert.Equal("stitek", Db.Rows(sdf, "SELECT TEXT FROM S_LABELS"));
            Assert.Equal("rez", Db.Rows(sdf, "SELECT TEXT FROM C_TECHNOL"));
            Assert.Equal("42,Park|43,NULL", Db.Rows(sdf, "SELECT MESTO_ID, NAME FROM S_PROJECTS ORDER BY ID"));
            // No .backup file beside the database and no temp folder in the user data folder may
            // remain after UpdateDB.
            Assert.False(File.Exists(sdf + ".backup"));
            Assert.False(Directory.Exists(Path.Combine(ConverterLib.Common.GetUserDataDir(), "temp")));
        }

        [Fact]
        public void DatabaseWithVersionTableGetsNoLookups()
        {
            var dir = Db.NewDir();
            var sdf = Path.Combine(dir, "db.sdf");
            Db.Exec(sdf, "CREATE TABLE PDS_INTERNI (ID int NOT NULL PRIMARY KEY, VERZE nvarchar(20), KONVERTOVANO datetime)");
            File.WriteAllText(Path.Combine(dir, "tree_work.xml"), "<DATA><LOOKUPTABLE NAME=\"C_TECHNOL\"><ROW ID=\"1\" TEXT=\"rez\" /></LOOKUPTABLE></DATA>");

            ConverterLib.Converter.UpdateDB(sdf);

            Assert.Equal("2.11", Db.Rows(sdf, "SELECT VERZE FROM PDS_INTERNI"));
            // The query succeeds but gives "", so C_TECHNOL exists with no rows although
            // tree_work.xml has one.
            Assert.Equal("", Db.Rows(sdf, "SELECT TEXT FROM C_TECHNOL"));
        }
    }
}
