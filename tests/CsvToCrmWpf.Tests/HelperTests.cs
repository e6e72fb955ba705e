/*
 * Checks the static Helper methods used to judge CSV values against a column type, turn dates into
 * CRM strings and convert settings text to and from string collections, by calling them with fixed
 * inputs and comparing results.
 */
using Xunit;

namespace CsvToCrmWpf.Tests
{
    public class HelperTests
    {
        /// <summary>
        /// Each row gives a value, a column type and the expected answer; with formula dd.MM.yyyy,
        /// 31.12.2020 passes as a date but 2020-12-31 fails, and an unknown type is rejected.
        /// </summary>
        [Theory]
        [InlineData("any text", "string", true)]
        [InlineData("no-at-sign", "email", false)]
        [InlineData("a@b.fi", "email", true)]
        [InlineData("1", "boolean", true)]
        [InlineData("False", "bool", true)]
        [InlineData("yes", "boolean", false)]
        [InlineData("31.12.2020", "date", true)]
        [InlineData("2020-12-31", "date", false)]
        [InlineData("1,234.5", "number", true)]
        [InlineData("12 %", "percent", false)]
        [InlineData("42", "relation", true)]
        [InlineData("4.2", "integer", false)]
        [InlineData("2020-12-31T10:00:00.000Z", "datetime.created", false)]
        [InlineData("Acme", "special.relation", true)]
        [InlineData("Acme", "unknown", false)]
        public void TryParseToType_AcceptsOnlyValuesOfTheTypeGroup(string value, string type, bool expected)
        {
            Assert.Equal(expected, Helper.TryParseToType(value, type, "dd.MM.yyyy"));
        }

        /// <summary>
        /// An empty date fails validation, and 24/12/2021 does not match the dotted formula, so it
        /// converts to an empty string rather than throwing.
        /// </summary>
        [Fact]
        public void Dates_AreValidatedAndConvertedWithTheFormula()
        {
            Assert.True(Helper.ValidateDate("24.12.2021", "dd.MM.yyyy"));
            Assert.False(Helper.ValidateDate("", "dd.MM.yyyy"));
            Assert.Equal("2021-12-24", Helper.ConvertDateString("24.12.2021", "dd.MM.yyyy", "yyyy-MM-dd"));
            Assert.Equal("", Helper.ConvertDateString("24/12/2021", "dd.MM.yyyy", "yyyy-MM-dd"));
            Assert.True(Helper.ValidateDateTimeFormula("yyyy-MM-ddTHH:mm:ss.fffZ"));
        }

        /// <summary>
        /// With a formula the value is parsed by it; without one, only text already shaped like
        /// 2021-12-24T13:45:00.000Z comes back, and anything else gives an empty string.
        /// </summary>
        [Fact]
        public void ConvertDatetimeCreatedString_GivesTheCrmFormatFromAFormulaOrFromItself()
        {
            Assert.Equal("2021-12-24T13:45:00.000Z", Helper.ConvertDatetimeCreatedString("24.12.2021 13:45", "dd.MM.yyyy HH:mm"));
            Assert.Equal("2021-12-24T13:45:00.000Z", Helper.ConvertDatetimeCreatedString("2021-12-24T13:45:00.000Z"));
            Assert.Equal("", Helper.ConvertDatetimeCreatedString("24.12.2021 13:45"));
        }

        /// <summary>
        /// Letters other than the first and those after an underscore are lowered, so
        /// PICKLIST_VALUES becomes Picklist_Values.
        /// </summary>
        [Theory]
        [InlineData("contacts", "Contacts")]
        [InlineData("PICKLIST_VALUES", "Picklist_Values")]
        [InlineData("", "")]
        public void CapitalizeFirstLetterAndAfterUnderscore_NamesTheModule(string input, string expected)
        {
            Assert.Equal(expected, Helper.CapitalizeFirstLetterAndAfterUnderscore(input));
        }

        /// <summary>
        /// With limit 10 only the last 10 characters remain; the default keeps 12 leading and 29
        /// trailing characters joined by " ... ".
        /// </summary>
        [Fact]
        public void ShortenString_KeepsShortStringsAndCutsLongOnes()
        {
            const string path = @"C:\Users\someone\Documents\imports\2021\contacts-export-final.csv";
            Assert.Equal("short.csv", Helper.ShortenString("short.csv"));
            Assert.Equal("-final.csv", Helper.ShortenString(path, 10));
            Assert.Equal(@"C:\Users\som ... 021\contacts-export-final.csv", Helper.ShortenString(path));
        }

        /// <summary>
        /// ";," splits into one entry per character and joins back unchanged; null reads as false
        /// and non-numeric text as -1.
        /// </summary>
        [Fact]
        public void StringCollections_RoundTripTheSettingsWindowText()
        {
            var delimiters = Helper.StringToStringCollection(";,");
            Assert.Equal(new[] { ";", "," }, Helper.GetStringCollectionAsStringList(delimiters));
            Assert.Equal(";,", Helper.GetStringCollectionAsString(delimiters));
            Assert.True(Helper.StringToBool("TRUE"));
            Assert.False(Helper.StringToBool(null));
            Assert.Equal(-1, Helper.StringToInt("x"));
        }
    }
}
