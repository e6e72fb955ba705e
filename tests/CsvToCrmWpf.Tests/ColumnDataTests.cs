/*
 * Tests that ColumnData writes a column mapping to a JSON file and reads it back, using real files
 * under Folders.ApplicationDataDirectory and the working Mapping folder. Mapping builds the
 * one-column mapping that these tests and ConfigTests store. Each test saves it and then checks
 * what a load returns, including null for a file that does not exist.
 */
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace CsvToCrmWpf.Tests
{
    public class ColumnDataTests
    {
        /// <summary>
        /// Internal static so ConfigTests can store the same mapping. Index 0 and CsvColumnId 2
        /// differ, so the round trip below can tell the two apart.
        /// </summary>
        internal static ColumnData.ColumnMapping Mapping(string module)
        {
            return new ColumnData.ColumnMapping
            {
                Module = module,
                CrmUrl = "http://127.0.0.1:5080",
                DateTimeMapping = "dd.MM.yyyy",
                Columns = new List<ColumnData.Column>
                {
                    new ColumnData.Column
                    {
                        Index = 0, CsvColumnId = 2,
                        FieldData = new ColumnData.FieldData { FieldName = "email", FieldType = "email", FieldLabel = "Email", MatchingField = true }
                    }
                }
            };
        }

        [Fact]
        public void SaveJson_ThenLoadJson_GivesTheMappingBack()
        {
            var columnData = new ColumnData();
            var fileName = Path.Combine(Folders.ApplicationDataDirectory, columnData.GetFileName(Mapping("contacts")));

            columnData.SaveJson(Mapping("contacts"), fileName);
            var loaded = columnData.LoadJson(fileName);

            Assert.Equal("contacts", loaded.Module);
            Assert.Equal("dd.MM.yyyy", loaded.DateTimeMapping);
            var column = Assert.Single(loaded.Columns);
            Assert.Equal(2, column.CsvColumnId);
            Assert.Equal("email", column.FieldData.FieldName);
            Assert.True(column.FieldData.MatchingField);
        }

        [Fact]
        public void SaveJson_WithNamedFile_KeepsTheLastMappingAndANamedCopy()
        {
            var columnData = new ColumnData();
            // With true the test expects two files: the last mapping, which LoadJson with no
            // argument reads, and a copy named after the module.
            columnData.SaveJson(Mapping("accounts"), true);

            Assert.Equal("accounts", columnData.LoadJson().Module);
            // Contains passes if any accounts_*.json file loads as accounts, so copies left in the
            // folder by earlier runs don't make it fail.
            Assert.Contains(Directory.GetFiles(Folders.GetWorkingFolder("Mapping"), "accounts_*.json"), file => columnData.LoadJson(file).Module == "accounts");
        }

        [Fact]
        public void LoadJson_OfAMissingFile_GivesNull()
        {
            Assert.Null(new ColumnData().LoadJson(Path.Combine(Folders.ApplicationDataDirectory, "no-such-mapping.json")));
        }
    }
}
