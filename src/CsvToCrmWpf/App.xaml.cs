/*
 * Holds the settings for a CSV-to-CRM import and the per-file state of a parse. Config.Save copies
 * the user-editable options into the application settings, persists them, and then writes
 * ColumnMapping through ColumnData. Config.Load reads the same options back, adds CrmUrl, and
 * replaces a null mapping with an empty one. Save and Load never read or write the schema maps,
 * SchemaModule, KeyField, CsvColumnInfo, ModuleTools, Authenticator, DateTimeFormula,
 * UseFieldFormulas or ColumnCount, so these last only for the session and must be filled by other
 * code. ToString renders every field for logging.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Collections.Concurrent;
using System.Configuration;
using System.Linq;
using System.Windows;
using System.Xml.Serialization;
using Serilog.Events;

namespace CsvToCrmWpf
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
    }

    /// <summary>
    /// MiscSettingsWindow writes through ParentMainWindow.Config and SchemaWindow through its own
    /// Config field, so one instance may be updated from more than one window.
    /// </summary>
    public class Config
    {
        public StringCollection CommentTokens { get; set; }
        public StringCollection SetDelimiters { get; set; }
        public StringCollection ColumnList { get; set; }
        public bool HasFieldsEnclosedInQuotes { get; set; }
        public bool SkipHeaderLine { get; set; }
        public bool InterruptOnError { get; set; }
        public bool TestMode { get; set; }
        public bool UpdateCrm { get; set; }
        public bool CreateToCrm { get; set; }
        public bool AllowNullUpload { get; set; }
        public string DateTimeFormula { get; set; }
        public Dictionary<string, CrmRestManager.SchemaAttributeProperties> SchemaAttributePropertiesMap { get; set; }
        public Dictionary<string, CrmRestManager.SchemaAttributeProperties> NonEditableSchemaAttributePropertiesMap { get; set; }
        /// <summary>
        /// Starts null; ToString then prints "KeyField=" with nothing after it, because
        /// concatenating a null string yields empty text.
        /// </summary>
        public string KeyField { get; set; } = null;
        public string SchemaModule { get; set; }
        public List<string> CsvColumnInfo { get; set; }
        public ColumnData.ColumnMapping ColumnMapping { get; set; }
        public List<int> ModuleTools { get; set; }
        public bool UseFieldFormulas { get; set; }
        public string FieldFormulaCode { get; set; }
        public CRMservice.ciws.rest.Authenticators.CrmJwtAuthenticator Authenticator { get; set; }
        public string CrmUrl { get; set; }
        public int ColumnCount { get; set; }

        /// <summary>
        /// The settings are saved before the column mapping, so if SaveJson throws, the option
        /// values are already persisted. Load reads CrmUrl but Save does not write it, so saving
        /// here never changes the stored URL.
        /// </summary>
        public void Save()
        {
            Properties.Settings.Default.CommentTokens = CommentTokens;
            Properties.Settings.Default.SetDelimiters = SetDelimiters;
            Properties.Settings.Default.HasFieldsEnclosedInQuotes = HasFieldsEnclosedInQuotes;
            Properties.Settings.Default.SkipHeaderLine = SkipHeaderLine;
            Properties.Settings.Default.InterruptOnError = InterruptOnError;

            Properties.Settings.Default.ColumnList = ColumnList;
            Properties.Settings.Default.TestMode = TestMode;
            Properties.Settings.Default.CreateToCrm = CreateToCrm;
            Properties.Settings.Default.UpdateCrm = UpdateCrm;
            Properties.Settings.Default.AllowNullUpload = AllowNullUpload;
            Properties.Settings.Default.FieldFormulaCode = FieldFormulaCode;
            Properties.Settings.Default.Save();

            var columnData = new ColumnData();
            columnData.SaveJson(ColumnMapping, false);
        }

        public void Load()
        {
            CommentTokens = Properties.Settings.Default.CommentTokens;
            SetDelimiters = Properties.Settings.Default.SetDelimiters;
            HasFieldsEnclosedInQuotes = Properties.Settings.Default.HasFieldsEnclosedInQuotes;
            SkipHeaderLine = Properties.Settings.Default.SkipHeaderLine;
            InterruptOnError = Properties.Settings.Default.InterruptOnError;

            ColumnList = Properties.Settings.Default.ColumnList;
            TestMode = Properties.Settings.Default.TestMode;
            CreateToCrm = Properties.Settings.Default.CreateToCrm;
            UpdateCrm = Properties.Settings.Default.UpdateCrm;
            FieldFormulaCode = Properties.Settings.Default.FieldFormulaCode;
            AllowNullUpload = Properties.Settings.Default.AllowNullUpload;
            
            CrmUrl = Properties.Settings.Default.CrmUrl;

            var columnData = new ColumnData();
            ColumnMapping = columnData.LoadJson(null);

            // Whatever the cause of a null from LoadJson, it is replaced by an empty mapping, so
            // callers can use ColumnMapping without a null check.
            if (ColumnMapping == null)
            {
                ColumnMapping = new ColumnData.ColumnMapping();
            }
        }

        /// <summary>
        /// CsvColumnInfo and ModuleTools must be non-null before this is called, because
        /// string.Join throws ArgumentNullException on a null sequence. Null string fields simply
        /// print as empty text.
        /// </summary>
        public override string ToString()
        {
            string newLine = Environment.NewLine;
            string output = "Current Configuration: " + newLine +
                            "{" + newLine +
                            "CrmUrl=" + CrmUrl + newLine +
                            "SchemaModule=" + SchemaModule + newLine +
                            "KeyField=" + KeyField + newLine +
                            "TestMode=" + TestMode + newLine +
                            "UpdateCrm=" + UpdateCrm + newLine +
                            "CreateToCrm=" + CreateToCrm + newLine +
                            "InterruptOnError=" + InterruptOnError + newLine +
                            "ColumnCount=" + ColumnCount + newLine +
                            "CsvColumnInfo=" + String.Join(",", CsvColumnInfo) + newLine +
                            "ColumnList=" + String.Join(",", Helper.GetStringCollectionAsStringList(ColumnList)) + newLine +
                            "CommentTokens=" + Helper.GetStringCollectionAsString(CommentTokens) + newLine +
                            "SetDelimiters=" + Helper.GetStringCollectionAsString(SetDelimiters) + newLine +
                            "HasFieldsEnclosedInQuotes=" + HasFieldsEnclosedInQuotes + newLine +
                            "SkipHeaderLine=" + SkipHeaderLine + newLine +
                            "AllowNullUpload=" + AllowNullUpload + newLine +
                            "DateTimeFormula=" + DateTimeFormula + newLine +
                            "ModuleTools=" + string.Join(",", ModuleTools) + newLine +
                            "UseFieldFormulas=" + UseFieldFormulas + newLine +
                            "FieldFormulaCode=" + FieldFormulaCode + newLine +
                            "}" + newLine;

            return output;
        }
    }

    /// <summary>
    /// Groups the per-file values a parse needs: status, RowIndex, ParseResult, MalformedLines text
    /// keyed by a long, a read limit, its own CrmRestManager and the file size. CompletedParsing is
    /// the only member given an explicit initial value, false.
    /// </summary>
    public class CsvFileInfo
    {
        public string FileName { get; set; }
        public MainWindow.FileStatus FileStatus { get; set; }
        public long RowIndex { get; set; }
        public MainWindow.ParseResult ParseResult { get; set; }
        public Dictionary<long, string> MalformedLines { get; set; }
        public long LimitLinesToRead { get; set; }
        public CrmRestManager CrmManager { get; set; }
        public long FileSize { get; set; }
        public bool CompletedParsing { get; set; } = false;
    }
}
