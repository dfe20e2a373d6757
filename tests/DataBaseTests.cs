using System.IO;
using Xunit;

namespace velririo.Tests
{
    public class DataBaseTests
    {
        // "name" gets its value for column 3 with 1 value in: two nulls pad it, written as empty cells.
        static readonly string[] Expected = { "id, name, ", "1, x, ", "2, , ", "3, , ", "4, w, " };

        static string[] Written(System.Func<string, bool> writeData)
        {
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
            Assert.True(db.AddRow("id", 0));
            Assert.True(db.AddRow("name", ""));
            for (int i = 0; i < 4; i++) Assert.True(db.AddColumn("id", i, i + 1));
            Assert.True(db.AddColumn("name", 0, "x"));
            Assert.True(db.AddColumn("name", 3, "w"));
            Assert.Equal(Expected, Written(db.WriteData));
        }

        [Fact]
        public void uzCDataBaseWritesRowsAsCsvColumns()
        {
            uzCDataBase db = new uzCDataBase();
            Assert.True(db.AddRow("id", 0));
            Assert.True(db.AddRow("name", ""));
            for (int i = 0; i < 4; i++) Assert.True(db.AddColumn("id", i, i + 1));
            Assert.True(db.AddColumn("name", 0, "x"));
            Assert.True(db.AddColumn("name", 3, "w"));
            Assert.Equal(Expected, Written(db.WriteData));
        }

        [Fact]
        public void AddRowAndAddColumnRefuseWhatDoesNotFit()
        {
            CDataBase db = new CDataBase();
            uzCDataBase uz = new uzCDataBase();
            Assert.True(db.AddRow("id", 0));
            Assert.True(uz.AddRow("id", 0));

            Assert.False(db.AddRow("id", ""));
            Assert.False(uz.AddRow("id", ""));
            Assert.False(db.AddColumn("id", 0, 1L));
            Assert.False(uz.AddColumn("id", 0, 1L));
            Assert.False(db.AddColumn("none", 0, 1));
            Assert.False(uz.AddColumn("none", 0, 1));
        }
    }
}
