/*
 * Tests that Config takes its values from Properties.Settings.Default, and that what Config.Save
 * stores comes back in a new Config after the settings are reread. Settings.Default is one shared
 * instance whose user-scoped values are stored, so these tests change the stored settings of the
 * user who runs them.
 */
using Xunit;

namespace CsvToCrmWpf.Tests
{
    public class ConfigTests
    {
        [Fact]
        public void FirstStart_HasWorkingDefaults()
        {
            // Reset puts back the DefaultSettingValue attributes of Settings, which the asserts
            // below name: a single comma delimiter, no comment tokens, fi_fi, an empty Url and
            // yyyy-MM-dd.
            Properties.Settings.Default.Reset();
            var config = new Config();
            config.Load();

            Assert.Equal(new[] { "," }, Helper.GetStringCollectionAsStringList(config.SetDelimiters));
            Assert.Empty(config.CommentTokens);
            Assert.Equal("fi_fi", config.FieldFormulaCode);
            Assert.Equal("", config.CrmUrl);
            Assert.Equal("yyyy-MM-dd", Properties.Settings.Default.DateFormatCrm);
        }

        [Fact]
        public void Save_ThenLoadAfterRestart_KeepsTheSettingsAndTheLastMapping()
        {
            var config = new Config
            {
                CommentTokens = Helper.StringToStringCollection("#"),
                SetDelimiters = Helper.StringToStringCollection(";"),
                ColumnList = Helper.StringToStringCollection("e"),
                SkipHeaderLine = false,
                TestMode = true,
                AllowNullUpload = true,
                FieldFormulaCode = "sv_se",
                ColumnMapping = ColumnDataTests.Mapping("contacts")
            };
            config.Save();
            // Reload drops the values held in memory and rereads the stored ones, so the new
            // Config sees only what Save wrote, as it would after a restart.
            Properties.Settings.Default.Reload();

            var restarted = new Config();
            restarted.Load();

            Assert.Equal("#", Helper.GetStringCollectionAsString(restarted.CommentTokens));
            Assert.Equal(";", Helper.GetStringCollectionAsString(restarted.SetDelimiters));
            Assert.Equal(new[] { "e" }, Helper.GetStringCollectionAsStringList(restarted.ColumnList));
            Assert.False(restarted.SkipHeaderLine);
            Assert.True(restarted.TestMode);
            Assert.True(restarted.AllowNullUpload);
            Assert.Equal("sv_se", restarted.FieldFormulaCode);
            Assert.Equal("contacts", restarted.ColumnMapping.Module);
            Assert.Equal("email", Assert.Single(restarted.ColumnMapping.Columns).FieldData.FieldName);
        }
    }
}
