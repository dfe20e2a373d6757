/*
 * Checks that CDataBase and uzCDataBase build the same named columns and write them as identical
 * comma-separated lines. It also checks that both refuse what does not fit. One helper drives both
 * classes through method groups, so each test only supplies its instance's AddRow, AddColumn and
 * WriteData.
 */
using System;
using System.IO;
using Xunit;

namespace velririo.Tests
{
    public class DataBaseTests
    {
        // "name" gets its value for column 3 with 1 value in: two nulls pad it, written as empty cells.
        static readonly string[] Expected = { "id, name, ", "1, x, ", "2, , ", "3, , ", "4, w, " };

        // Fills two rows through the given AddRow and AddColumn, then returns the lines WriteData wrote.
        static string[] FillAndWrite(Func<string, object, bool> addRow, Func<string, int, object, bool> addColumn, Func<string, bool> writeData)
        {
            // The second argument is not written out, as Expected shows no 0 or empty cell from
            // it.
            Assert.True(addRow("id", 0));
            Assert.True(addRow("name", ""));
            // Indexes 0 to 3 give ids 1 to 4, one output line each after the header.
            for (int i = 0; i < 4; i++) Assert.True(addColumn("id", i, i + 1));
            Assert.True(addColumn("name", 0, "x"));
            Assert.True(addColumn("name", 3, "w"));

            // The temp file starts empty, so the lines read back are only those WriteData wrote,
            // and the finally deletes it even when an assertion fails.
            string file = Path.GetTempFileName();
            try
            {
                Assert.True(writeData(file));
                return File.ReadAllLines(file);
            }
            finally { File.Delete(file); }
        }

        [Fact]
        public void CDataBaseWritesRowsAsCsvColumns()
        {
            CDataBase db = new CDataBase();
            Assert.Equal(Expected, FillAndWrite(db.AddRow, db.AddColumn, db.WriteData));
        }

        [Fact]
        public void uzCDataBaseWritesRowsAsCsvColumns()
        {
            uzCDataBase db = new uzCDataBase();
            Assert.Equal(Expected, FillAndWrite(db.AddRow, db.AddColumn, db.WriteData));
        }

        [Fact]
        public void AddRowAndAddColumnRefuseWhatDoesNotFit()
        {
            CDataBase db = new CDataBase();
            uzCDataBase uz = new uzCDataBase();
            Assert.True(db.AddRow("id", 0));
            Assert.True(uz.AddRow("id", 0));

            // Each class refuses a second column named id, a long for id whose column was added
            // with an int, and a name never added.
            Assert.False(db.AddRow("id", ""));
            Assert.False(uz.AddRow("id", ""));
            Assert.False(db.AddColumn("id", 0, 1L));
            Assert.False(uz.AddColumn("id", 0, 1L));
            Assert.False(db.AddColumn("none", 0, 1));
            Assert.False(uz.AddColumn("none", 0, 1));
        }
    }
}
