using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using CRMservice.ciws.rest.Authenticators;
using CRMservice.ciws.rest.Core;
using CRMservice.ciws.rest.DataObjects;
using CRMservice.ciws.rest.Managers;
using CsvToCrmWpf.Properties;
using Microsoft.VisualBasic.FileIO;
using Microsoft.Win32;
using RestSharp;
using Serilog.Events;

namespace CsvToCrmWpf
{
    /// <summary>
    ///     Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow
    {
        public enum WorkStatus
        {
            Working,
            Stopped,
            Ready,
            Idle
        }

        public enum ParseResult
        {
            Interrupted,
            WithErrors,
            Ok,
            Null
        }

        public enum FileStatus
        {
            WrongEncoding,
            Unreadable,
            Ok,
            Null
        }

        public Config Config;
        public CsvFileInfo CurrentFileInfo;

        public CrmRestManager CrmManager;

        private readonly BackgroundWorker _worker;

        public void WorkProgress(object sender, ProgressChangedEventArgs eventArgs)
        {
            // UserState is null for PLog calls, which makes the progress-bar branch below take
            // over.
            var message = (string) eventArgs.UserState;
            var time = DateTime.Now.ToString("HH:mm:ss");

            // No text, just update progress bar
            if (string.IsNullOrWhiteSpace(message))
            {
                ProgressBar.Value = eventArgs.ProgressPercentage;
                return;
            }

            // Start text contains a parenthesis, do write it only to log and not to log box.
            if (!message.StartsWith("("))
            {
                LogBlock.AppendText($"[{time}]: {message}{Environment.NewLine}");
                ScrollViewer.ScrollToEnd();
            }

            // Write everything to log file.
            Logger.LogToFile(message, LogEventLevel.Information);
        }

        // I can call this function as I wish from any thread to report progress
        public void WLog(string message)
        {
            // Percentage 0 has no visible effect for text messages, because WorkProgress only
            // moves the progress bar when the message is empty.
            _worker.ReportProgress(0, message);
        }

        // Reports a progress percentage without any text
        public void PLog(int percentage)
        {
            _worker.ReportProgress(percentage);
        }

        public void Work(object sender, DoWorkEventArgs eventArgs)
        {
            // Get data from event arguments
            var csvFileInfo = (CsvFileInfo) eventArgs.Argument;
            // csvFileInfo is the same object as CurrentFileInfo, because both click handlers pass
            // CurrentFileInfo to RunWorkerAsync. RowIndex, ParseResult and CompletedParsing
            // written here are therefore what WorkReturned and the next run read.
            var filename = csvFileInfo.FileName;
            long rowCount = 0;
            long alreadyParsed = 0;
            var indexesWithErrors = new List<long>();
            var limitedRead = csvFileInfo.LimitLinesToRead > 0;
            var fullyParsed = false;
            CurrentFileInfo.CompletedParsing = false;

            // The third argument turns on byte-order-mark detection, so the UTF8 given here
            // applies only when no mark is found.
            using (var csvTextFieldParser = new TextFieldParser(filename, System.Text.Encoding.UTF8, true))
            {
                // Set properties of the TextFieldParser
                var tokens = new string[Config.CommentTokens.Count];
                // TextFieldParser takes plain string arrays, so the configured collections are
                // copied into arrays first.
                Config.CommentTokens.CopyTo(tokens, 0);
                csvTextFieldParser.CommentTokens = tokens;
                var delimiters = new string[Config.SetDelimiters.Count];
                Config.SetDelimiters.CopyTo(delimiters, 0);
                csvTextFieldParser.SetDelimiters(delimiters);
                csvTextFieldParser.HasFieldsEnclosedInQuotes = Config.HasFieldsEnclosedInQuotes;

                // Skip header row(s)
                if (Config.SkipHeaderLine)
                    csvTextFieldParser.ReadLine();

                // Track the average line size so far, to estimate progress
                var avgLineSizeEstimate = 0;

                // Go through rows
                while (!csvTextFieldParser.EndOfData)
                {
                    // Check if user has stopped the bgWorker somehow
                    if (_worker.CancellationPending)
                    {
                        WLog("File parsing cancelled.");
                        // Setting Cancel marks the run as cancelled for RunWorkerCompleted and for
                        // the ParseResult choice at the end of this method.
                        eventArgs.Cancel = true;
                        break;
                    }

                    // Stop if limited reading is on and we are at the limit (for "Do one lines" button).
                    if (csvFileInfo.LimitLinesToRead > 0 && csvFileInfo.LimitLinesToRead <= rowCount)
                    {
                        WLog("File parsing stopped: line limit reached.");
                        break;
                    }

                    var values = new List<string>();

                    try
                    {
                        // If the parser cursor is at line less than RowIndex, we should read the contents without parsing, 
                        // i.e. parse until the line index has advanced to the correct point. This will save time in case of
                        // paused and resumed parsing, i.e. the file has been parsed partially already.
                        // Row index -1: the parse was stopped after the last line, so every line was handled.
                        if (csvFileInfo.RowIndex == -1 || csvTextFieldParser.LineNumber < csvFileInfo.RowIndex)
                        {
                            csvTextFieldParser.ReadLine();
                            alreadyParsed++;
                            continue;
                        }

                        // Read current row off parser, throws exception on field error. 
                        var fields = csvTextFieldParser.ReadFields();
                        // ReadFields returns null when nothing is left to read; the loop then ends
                        // on EndOfData.
                        if (fields != null)
                            values.AddRange(fields);
                        else
                            continue;

                        // Set average line size for the first line, since this technique will give good estimate
                        // if the columns are approximately even in their fields' text length.
                        if (avgLineSizeEstimate == 0)
                            avgLineSizeEstimate =
                                values.Sum(value => System.Text.Encoding.UTF8.GetByteCount(value));

                        // Report estimated progress, counting previously handled lines too.
                        PLog(EstimateProgress(rowCount + alreadyParsed, avgLineSizeEstimate, csvFileInfo.FileSize));

                        // Handle uploading the row data
                        if (!HandleDataRow(values, limitedRead))
                        {
                            // Add row index with uploading error to list
                            // The parser's line number is -1 past the last line: -1 then stands for the last line.
                            var index = csvTextFieldParser.LineNumber == -1 ? -1 : csvTextFieldParser.LineNumber - 1;
                            if (!indexesWithErrors.Contains(index))
                                indexesWithErrors.Add(index);

                            // Error? Interrupt parse if so configured.
                            if (Config.InterruptOnError)
                            {
                                csvFileInfo.ParseResult = ParseResult.Interrupted;

                                // Get paused / stopped line number if parse is still unfinished
                                csvFileInfo.RowIndex = csvTextFieldParser.LineNumber;

                                WLog("Fatal error while handling data row.");
                                // Returning from inside the using block skips the summary and
                                // PLog(100). CompletedParsing keeps the false set at the start, so
                                // WorkReturned treats the run as stopped.
                                return;
                            }

                            // If we don't interrupt on errors, just log that we had to skip to next line.
                            WLog("Error while handling data row. Skipped to next line...");
                        }

                        // Advance row index (count of rows read)
                        rowCount++;
                    }
                    catch (MalformedLineException)
                    {
                        WLog($"Malformed Line Detected! Line number [{csvTextFieldParser.ErrorLineNumber}]");
                        // Dictionary.Add throws on a key already present. An exception thrown here
                        // leaves Work and reaches WorkReturned as eventArgs.Error. MalformedLines
                        // is cleared only in FileCheckPassed, so entries from earlier runs on the
                        // same file are still present.
                        CurrentFileInfo.MalformedLines.Add(csvTextFieldParser.ErrorLineNumber,
                            csvTextFieldParser.ErrorLine);

                        // Error? Interrupt parse if so configured.
                        if (Config.InterruptOnError)
                        {
                            csvFileInfo.ParseResult = ParseResult.Interrupted;

                            // Get paused / stopped line number if parse is still unfinished
                            csvFileInfo.RowIndex = csvTextFieldParser.LineNumber;
                            return;
                        }
                    }
                    catch (Exception e)
                    {
                        WLog($"Unexpected Error While Parsing CSV file. Line number [{csvTextFieldParser.ErrorLineNumber}]. Exception: {e.Message}");
                        // ErrorLineNumber and ErrorLine refer to the last malformed line the
                        // parser met. They are not necessarily the row that raised this exception,
                        // so the key may already be present (see the note above).
                        CurrentFileInfo.MalformedLines.Add(csvTextFieldParser.ErrorLineNumber,
                            csvTextFieldParser.ErrorLine);
                        csvFileInfo.ParseResult = ParseResult.Interrupted;

                        // Get paused / stopped line number if parse is still unfinished
                        csvFileInfo.RowIndex = csvTextFieldParser.LineNumber;
                        return;
                    }
                }

                // Check if entire file was read before quitting the using block
                fullyParsed = csvTextFieldParser.EndOfData;

                // Set row index to last line parsed before closing the TextFieldParser.
                // This is > 0, only if we have not fully parsed the file yet (values are still unread).
                csvFileInfo.RowIndex = csvTextFieldParser.LineNumber;
            }

            // This is set only after the parser is disposed. Early returns leave it false.
            CurrentFileInfo.CompletedParsing = fullyParsed;

            // Skipped lines are those passed over to reach RowIndex; the header line is not
            // included.
            if (alreadyParsed > 0) WLog($"Skipped {alreadyParsed} previously handled lines.");

            // Report the number of lines read
            WLog(
                $"Read {rowCount} lines, {CurrentFileInfo.MalformedLines.Count} of which were malformed. {indexesWithErrors.Count} rows had errors while attempting upload.");

            if (CurrentFileInfo.MalformedLines.Any())
            {
                // The dictionary values are the raw text of the malformed lines, not their
                // numbers.
                var malformedLines = string.Join(",", CurrentFileInfo.MalformedLines.Values.ToArray());
                WLog($"Malformed lines: {malformedLines}");
                csvFileInfo.ParseResult = ParseResult.WithErrors;
            }

            // ParseResult is not reset when Work starts. A WithErrors from an earlier run on the
            // same file stays and turns the final message into "with errors".
            if (indexesWithErrors.Any())
            {
                csvFileInfo.ParseResult = ParseResult.WithErrors;
                if (indexesWithErrors.Contains(-1))
                {
                    indexesWithErrors.Remove(-1);
                    var lines = string.Join(",", indexesWithErrors.ToArray());
                    WLog($"Line numbers with errors: {lines}, and the last line.");
                }
                else
                {
                    var lines = string.Join(",", indexesWithErrors.ToArray());
                    WLog($"Erroneous line numbers (list): {lines}");
                }
            }

            // The bar is filled even when the run stopped early at the line limit or on cancel.
            PLog(100);
            // Stopped by the user: the parse was interrupted, not complete.
            if (eventArgs.Cancel)
                csvFileInfo.ParseResult = ParseResult.Interrupted;
            else if (csvFileInfo.ParseResult != ParseResult.WithErrors)
            {
                csvFileInfo.ParseResult = ParseResult.Ok;
                WLog("Parsing file complete.");
            }
            else
                WLog("Parsing file complete with errors.");
        }

        private static int EstimateProgress(long linesParsed, int rowByteSize, long fileSize)
        {
            // Worked example: 50 lines of about 90 bytes in a 9000-byte file gives floor(100 *
            // 4500 / 9000) = 50. fileSize must be non-zero, or the decimal division throws. An
            // empty file never gets here because EndOfData is true at once.
            var progress =
                (int)Math.Floor(100m * (linesParsed * rowByteSize) / fileSize);

            // Limit to max. 100% progress.
            if (progress > 100)
                progress = 100;

            return progress;
        }

        private int UploadToCrm(CrmObject crmObject, CrmRestManager crmManager,
            Dictionary<int, string> fieldsDictionary, Dictionary<int, string> valuesDictionary,
            Dictionary<int, string> typesDictionary, out bool postProcessFailure)
        {
            postProcessFailure = false;

            // Test mode: Return dummy crm id
            if (Config.TestMode)
            {
                Thread.Sleep(100);
                return 0;
            }

            // With UseFieldFormulas off, null is passed in place of the formula code.
            var result = Config.UseFieldFormulas ? crmManager.BulkEntitySave(crmObject, Config.FieldFormulaCode) : crmManager.BulkEntitySave(crmObject, null);

            // A value difference is only logged and does not fail the row. Module tools run only
            // when the save returned an id.
            if (result != null && result.CrmId != null)
            {
                if (!ValidateUploadedFields(result, fieldsDictionary, valuesDictionary, typesDictionary, out var invalidFields))
                {
                    WLog($"[Id {result.CrmId}]: Value difference detected. Actual stored value(s) differ from the input value(s). List of field names with a value difference: " + string.Join(",", invalidFields));
                }

                try
                {
                    // PostProcessTools logs and rethrows; the exception becomes the
                    // postProcessFailure flag so the caller can report it with the row's id.
                    PostProcessTools((int)result.CrmId);
                }
                catch (Exception)
                {
                    postProcessFailure = true;
                }
            }

            // -1 signals that nothing was stored.
            return result?.CrmId ?? -1;
        }

        private void PostProcessTools(int crmId)
        {
            try
            {
                if (Config.ModuleTools == null || Config.ModuleTools.Count < 1)
                    return;
                // Tools run in list order, one POST each, and the first failure throws, so later
                // tools are not run for this object.
                foreach (var moduleToolId in Config.ModuleTools)
                {
                    var fieldFormula = Config.FieldFormulaCode;
                    var module = Config.SchemaModule;

                    // Authorization is set again before every tool request.
                    RestManager.SetAuthorization(Config.Authenticator, Settings.Default.CrmUrl);
                    var client = new RestClient(Settings.Default.CrmUrl + $"/api/v1/crm2/run_module_tools" + $"/{module}/{crmId}/{moduleToolId}" + $"?lang=" + fieldFormula);
                    var request = new RestRequest(Method.POST);
                    request.AddHeader("Accept", "application/vnd.api+json");
                    RestManager.Authenticator?.Authenticate(client, request, RestManager.CrmUrl);
                    var response = client.Execute(request);
                    if (!response.IsSuccessful)
                    {
                        throw new Exception($"Rest request failed for id {crmId} with Module Tool {moduleToolId}.");
                    }
                }
            }
            catch (Exception e)
            {
                WLog("Exception while applying module tools: " + e.Message);
                throw;
            }
        }

        /// <summary>
        /// Returns true when the row was uploaded, or deliberately skipped because settings forbid
        /// create or update. Returns false on any mapping, parse, lookup or upload problem. Every
        /// exception is caught and turned into false, so this never throws.
        /// </summary>
        public bool HandleDataRow(List<string> values, bool verbose = false)
        {
            try {
                var columnMapping = Config.ColumnMapping;
                var columns = columnMapping.Columns;
                var dateTimeMapping = columnMapping.DateTimeMapping;
                var dateFormatCrm = Settings.Default.DateFormatCrm;

                if (columns == null || columns.Count < 1)
                {
                    WLog("No column mapping found!");
                    return false;
                }

                // Data dictionaries: field name, value for the saving a CrmObject, and type to help parse values
                var fieldsDictionary = new Dictionary<int, string>();
                var valuesDictionary = new Dictionary<int, string>();
                var typesDictionary = new Dictionary<int, string>();

                // Matching field is tracked separately since its value is used to check does the CrmObject exist or not
                string matchingField = null;
                string matchingValue = null;


                // Checks
                var checkLog = new List<string>();

                for (var i = 0; i < columns.Count; i++)
                {
                    var ignoreUpload = false;
                    // CsvColumnId selects the CSV cell. A row with fewer cells than that makes
                    // values[index] throw, and the outer catch turns it into false.
                    var index = columns[i].CsvColumnId; // Get index of csv column -> so we can pick value from Values[]
                    if (string.IsNullOrEmpty(columns[i].FieldData.FieldName))
                    {
                        WLog($"Field name for column {i} (0-based index) is null or empty.");
                        return false;
                    }

                    var value = values[index];

                    // If value is not believed to parse to selected target type, it will be left in the target string format

                    if (!Helper.TryParseToType(value, columns[i].FieldData.FieldType, dateTimeMapping))
                    {
                        // Is empty string allowed as a value?
                        if (string.IsNullOrWhiteSpace(value))
                        {
                            // A blank cell becomes null only when AllowNullUpload is on and the
                            // type accepts null. For a type that does not accept null, the field
                            // is left out instead.
                            if (Config.AllowNullUpload)
                            {
                                if (Helper.GetNonNullableTypes().Contains(columns[i].FieldData.FieldType)) //Value parsing failed on some datatype that doesn't support null as a value
                                {
                                    //Skipping this field
                                    WLog("(=> CRM) Attempted to place null value to field " + columns[i].FieldData.FieldName + " (type: " + columns[i].FieldData.FieldType + "). Skipped uploading for this field.");

                                    ignoreUpload = true;
                                }
                                else //Null value on a datatype which should support it
                                {
                                    WLog("(=> CRM) Null value placed to field " + columns[i].FieldData.FieldName + " (type: " + columns[i].FieldData.FieldType + ").");
                                    value = null;
                                }
                            }
                            else
                            {
                                WLog("Parsing of an empty or null value to type " + columns[i].FieldData.FieldType +
                                     " failed or not allowed for upload. Field name: " + columns[i].FieldData.FieldName + ".");
                                return false;
                            }
                        }
                        else //Value parse failure on value that is not null or whitespace.
                        {
                            WLog("Parsing of value " + value + " to type " + columns[i].FieldData.FieldType +
                                 " failed. Field name: " + columns[i].FieldData.FieldName + ".");
                            return false;
                        }
                    }

                    // Parse column data for upload or lookup:
                    if (columns[i].FieldData.MatchingField)
                    {
                        // A rejected matching value does not return here. matchingField stays null
                        // unless another column is a matching field, and the row then fails at the
                        // matching-field check below.
                        if (ignoreUpload)
                        {
                            WLog("Invalid value '" + values[index] + "' in matching field '" + columns[i].FieldData.FieldName + "'. Cannot upload row.");
                        }
                        else
                        {
                            // With several matching columns, the last one in mapping order wins.
                            matchingField = columns[i].FieldData.FieldName;
                            // The raw cell text is used, so matchingValue is never null here even
                            // when value was set to null above.
                            matchingValue = values[index];

                            checkLog.Add(string.IsNullOrEmpty(value)
                                ? $"[Col {i}: {Config.ColumnList[i]} is matching field (value: null or empty)]"
                                : $"[Col {i}: {Config.ColumnList[i]} is matching field (value: {value})]");
                        }

                    }
                    // Data field, upload it:
                    else if (!ignoreUpload && columns[i].FieldData.FieldName != "id" && !Config.NonEditableSchemaAttributePropertiesMap.ContainsKey(columns[i].FieldData.FieldName))
                    {
                        // Add row count to column index for key, store field name in dictionary and parsed value to another.
                        fieldsDictionary.Add(columns[i].Index, columns[i].FieldData.FieldName);
                        // columns[i].Index is the key in all three dictionaries. A duplicate Index
                        // makes Add throw and fails the row. Columns named "id" and non-editable
                        // attributes never enter the dictionaries.
                        valuesDictionary.Add(columns[i].Index, value);
                        typesDictionary.Add(columns[i].Index, columns[i].FieldData.FieldType);

                        checkLog.Add(string.IsNullOrEmpty(value) ?
                            $"[Col {i}: {Config.ColumnList[i]} ⇷ null]" :
                            $"[Col {i}: {Config.ColumnList[i]} ⇽ {values[index]}]");
                    }
                    // Data field, null value, do not upload it (value was already parsed, so we do not need to rethink value)
                    else if (columns[i].FieldData.FieldName != "id" && !Config.NonEditableSchemaAttributePropertiesMap.ContainsKey(columns[i].FieldData.FieldName))
                    {
                        checkLog.Add(string.IsNullOrEmpty(value)
                            ? $"[Col {i}: {Config.ColumnList[i]} skipped (null or empty)]"
                            : $"[Col {i}: {Config.ColumnList[i]} skipped (value: {value})]");
                    }
                    else //This column data was not editable, so we skipped it.
                    {
                        checkLog.Add(string.IsNullOrEmpty(value)
                                ? $"[Col {i}: {Config.ColumnList[i]} is non-editable, skipped (value: null or empty)]"
                                : $"[Col {i}: {Config.ColumnList[i]} is non-editable, skipped (value: {value})]");
                    }
                }

                // matchingValue is null only when no column was accepted as the matching field.
                if (string.IsNullOrWhiteSpace(matchingField) || matchingValue == null)
                {
                    WLog("Parsing failed: Invalid matching field data.");
                    return false;
                }

                CrmRestManager crmManager = new CrmRestManager();
                var modString = Helper.CapitalizeFirstLetterAndAfterUnderscore(Config.SchemaModule);

                Module module;
                try
                {
                    // Enum.Parse is case-sensitive here, so modString must equal a Module member
                    // name exactly. The capitalizing call exists to meet that.
                    module = (Module)Enum.Parse(typeof(Module), modString);
                }
                catch (Exception e)
                {
                    WLog("Module definition error, could not find module '" + modString + "'. Exception: " + e.Message);
                    return false;
                }

                // The lookup result decides the action: no match creates (if CreateToCrm), one
                // match updates (if UpdateCrm), and more than one fails the row.
                var crmObjects = crmManager.GetCrmObjectsByFieldFromModule(matchingField, matchingValue, module);

                CrmObject crmObject;
                if (crmObjects == null || !crmObjects.Any())
                {
                    if (Config.CreateToCrm)
                    {
                        crmObject = new CrmObject
                        {
                            Module = module,
                        };

                        // An id cannot be chosen for an object that does not exist yet, so only
                        // other matching fields can seed a new object.
                        if (matchingField.ToLower() != "id" && matchingField.ToLower() != "crmid")
                        {
                            crmObject.Fields.Add(matchingField.ToLower(), matchingValue); // Add matching field & matching value to crm object
                            WLog("(<= CRM) No Existing CrmObject found (field: " + matchingField + ", value: " + matchingValue + "). Attempting to create...");
                        }
                        else
                        {
                            WLog("Matching field names 'id' or 'crmid' cannot be used for new object creation (field name used: " + matchingField + ").");
                            return false;
                        }
                    }
                    else
                    {
                        WLog("No existing CrmObject found (field: " + matchingField + ", value: " + matchingValue + "), but creation is not allowed by settings. Skipped.");
                        return true; //Not an error, just not created because of settings.
                    }
                }
                else if (crmObjects.Count > 1)
                {
                    WLog("Multiple CrmObjects found for the same matching field value (field: " + matchingField + ", value: " + matchingValue + "). Skipped.");
                    return false;
                }
                else
                {
                    if (Config.UpdateCrm)
                    {
                        crmObject = crmObjects.Single();
                        // Fields read from CRM are dropped so only values from this row are sent.
                        // The matching field is not added back for updates.
                        crmObject.Fields = new Dictionary<string, string>(); /* reset crmObject fields before filling in the new values */

                        WLog($"(<= CRM) Existing CrmObject found (crmId: {crmObject.CrmId}, field: {matchingField}, value: {matchingValue}). Attempting to update...");
                    }
                    else
                    {
                        WLog("Existing CrmObject found (field: " + matchingField + ", value: " + matchingValue + "), but update is not allowed by settings. Skipped.");
                        return true; //Not an error, just not updated because of settings.
                    }

                }

                //Parse values to the CrmObject, excluding matching field
                foreach (var kvp in fieldsDictionary)
                {
                    var key = kvp.Key;
                    if (Config.NonEditableSchemaAttributePropertiesMap.ContainsKey(kvp.Value))
                        continue;
                    // For date, datetime.created and bool, a null value leaves the key out of
                    // Fields entirely. The default branch instead stores null under the key.
                    switch (typesDictionary[key])
                    {
                        // Date & datetime need to be converted from a given format to CRM format. CRM should use the same format for date, but ultimately demands a csv format for datetimes.
                        case "date":
                            // DictionaryEntry equal to null indicates a null value, do not try to process it, but instead use the default null value in the crm object.
                            if (valuesDictionary[key] == null)
                                continue;
                            crmObject.Fields[kvp.Value] = Helper.ConvertDateString(valuesDictionary[key], dateTimeMapping,
                                dateFormatCrm);
                            break;
                        case "datetime.created":
                            // DictionaryEntry equal to null indicates a null value, do not try to process it, but instead use the default null value in the crm object.
                            if (valuesDictionary[key] == null)
                                continue;
                            crmObject.Fields[kvp.Value] =
                                Helper.ConvertDatetimeCreatedString(valuesDictionary[key], dateTimeMapping);
                            break;
                        // Boolean to string:
                        case "bool":
                        case "boolean":
                            if (valuesDictionary[key] == null)
                                continue;
                            // Booleans are sent as "1" or "0".
                            crmObject.Fields[kvp.Value] = Helper.StringToBool(valuesDictionary[key])? "1" : "0";
                            break;

                        default:
                            // If this is a null value, doesn't matter, as the CRM API will interpret it simply as setting the value to zero or empty string.
                            crmObject.Fields[kvp.Value] = valuesDictionary[key];
                            break;
                    }
                }

                // Test mode still builds the object and the check log and returns true, but
                // nothing is sent.
                if (Config.TestMode)
                {
                    if (verbose)
                        WLog("Skipped uploading data row to " + CrmManager.Url + ". (Test Mode)");
                }
                else
                {
                    if (verbose)
                        WLog("Uploading data row to " + CrmManager.Url + "...");

                    // Try to upload and get new crmId for new objects or current crmId for updates
                    var newCrmId = UploadToCrm(crmObject, crmManager, fieldsDictionary, valuesDictionary, typesDictionary, out var postProcessError);

                    // Fails to error without crmId
                    if (newCrmId == -1)
                    {
                        // -1 is the failure value from UploadToCrm; a stored object always yields
                        // its CrmId.
                        WLog("Failed to create or update object to CRM!");
                        return false;
                    }

                    // Fail if module tool post process fails
                    if (postProcessError)
                    {
                        WLog($"Post process tool failed for (crmId: {newCrmId} field: {matchingField}, value: {matchingValue})!");
                        return false;
                    }

                    // Outside verbose mode the "(" prefix keeps this per-row line out of the
                    // window and sends it only to the log file.
                    WLog(verbose ? $"Row Data Uploaded. CrmId: {newCrmId}" : $"(=> CRM) Row Data Uploaded. CrmId: {newCrmId}");
                }

                if (verbose)
                {
                    var msg = string.Join(" ", checkLog);
                    WLog("Row: " + msg);
                }

                return true;
            }
            catch(Exception ex)
            {
                WLog("Exception while handling a row: " + ex.Message);
                return false;
            }
        }

        public bool ValidateUploadedFields(CrmObject resultCrmObject, Dictionary<int, string> fieldsDictionary, Dictionary<int, string> valuesDictionary, Dictionary<int, string> typesDictionary, out List<string> invalidFields)
        {
            invalidFields = new List<string>();
            // Compare input field and value to the new fields and values in CrmObject they produced
            try
            {
                // Iterate through the inputted fields, and check:
                foreach (var fieldKvp in fieldsDictionary)
                {
                    // Blank inputs and fields missing from the returned object are not compared,
                    // so null uploads are never reported as differences.
                    var key = fieldKvp.Key;
                    var fieldName = fieldKvp.Value;
                    // Ignore non-filled fields from input, confirm that there are matching fields in the CrmObject (for field value difference)
                    if (!string.IsNullOrWhiteSpace(valuesDictionary[key]) && resultCrmObject.Fields.ContainsKey(fieldName))
                    {
                        // Validate the stored value with value/type when comparing it to the input
                        if (!IsValidValue(typesDictionary[key], valuesDictionary[key], resultCrmObject.Fields[fieldName]))
                        {
                            invalidFields.Add(fieldName);
                        }
                    }
                }
            }
            catch (Exception)
            {
                // We conclude that definitely there are some validation problems
                return false;
            }
            
            // True only when every compared field matched. An exception returns false with
            // whatever was collected so far.
            return invalidFields.Count == 0;
            
        }
        private bool IsValidValue(string type, string inputValue, string resultValue)
        {
            var dateTimeMapping = Config.ColumnMapping.DateTimeMapping;
            var dateFormatCrm = Settings.Default.DateFormatCrm;
            switch (type)
            {
                // Date & datetime need to be converted from a given format to CRM format.
                // CRM should use the same format for date, but ultimately demands a csv format for datetimes.
                case "date":
                    // A null input ends at the final return false. The caller never passes blank
                    // inputs, so in practice this branch is not reached from it.
                    if (inputValue == null)
                        break;
                    return resultValue == Helper.ConvertDateString(inputValue, dateTimeMapping, dateFormatCrm );
                case "datetime.created":
                    if (inputValue == null)
                        break;
                    return resultValue == Helper.ConvertDatetimeCreatedString(inputValue, dateTimeMapping);
                // Boolean to string:
                case "bool":
                case "boolean":
                    if (inputValue == null)
                        break;
                    return Helper.StringToBool(inputValue) == Helper.StringToBool(resultValue);
                // If this is a null value, doesn't matter
                // 'special.relation' has the same logic as string
                default:
                    // Plain string comparison, ordinal and case-sensitive.
                    return inputValue == resultValue;
            }
            return false;
        }

        public MainWindow()
        {
            InitializeComponent();
            InitializeCultures();

            // RunWorkerAsync is called from UI click handlers, so ProgressChanged and
            // RunWorkerCompleted are raised on the UI thread. That is why WorkProgress and
            // WorkReturned may touch controls, while Work must report through WLog and PLog.
            // WorkerReportsProgress must stay true, or ReportProgress throws.
            _worker = new BackgroundWorker
            {
                // Setup worker object settings
                Site = null,
                WorkerReportsProgress = true,
                WorkerSupportsCancellation = true
            };

            _worker.DoWork += Work;
            _worker.ProgressChanged += WorkProgress;
            _worker.RunWorkerCompleted += WorkReturned;

            //Whenever the window is loaded.
            Loaded += MainWindow_Loaded;
        }

        /// <summary>
        /// OverrideMetadata on FrameworkElement.LanguageProperty throws if the metadata was already
        /// overridden, so this may run only once per process. Without it, WPF formats bound values
        /// with en-US rather than the configured culture.
        /// </summary>
        private static void InitializeCultures()
        {
            // Universal culture
            if (!string.IsNullOrEmpty(Settings.Default.Culture))
                Thread.CurrentThread.CurrentCulture = new CultureInfo(Settings.Default.Culture);

            // UI culture
            if (!string.IsNullOrEmpty(Settings.Default.UICulture))
                Thread.CurrentThread.CurrentUICulture = new CultureInfo(Settings.Default.UICulture);

            // Override property metadata for current culture
            FrameworkElement.LanguageProperty.OverrideMetadata(
                typeof(FrameworkElement),
                new FrameworkPropertyMetadata(
                    System.Windows.Markup.XmlLanguage.GetLanguage(
                        CultureInfo.CurrentCulture.IetfLanguageTag)));
        }

        private void MainWindow_Loaded(object sender, RoutedEventArgs routedEventArgs)
        {
            // The logger must be set up before the first Log call below.
            Logger.Initialize();

            //Initialize main window configuration
            Config = new Config();
            Config.Load();

            // This instance is shared with the schema and login windows; HandleDataRow creates its
            // own manager per row and uses this one only for its Url.
            CrmManager = new CrmRestManager();

            // Latest checked file (all data has been set only, when check has passed completely)
            CurrentFileInfo = new CsvFileInfo
            {
                FileStatus = FileStatus.Null,
                ParseResult = ParseResult.Null,
                FileName = null,
                RowIndex = 0,
                MalformedLines = new Dictionary<long, string>(),
                LimitLinesToRead = 0,
                CrmManager = CrmManager
            };

            //At this point nothing can be done, so buttons will be deactivated.
            EnableButtons(false, false, false);

            //Authenticate on launch
            Open_AuthWindow(this, new RoutedEventArgs());

            //Starting status:
            StatusBlock.Text = "Idle";
        }

        /// <summary>
        /// With all flags false, the status text is left unchanged. If stop is true, Working is set
        /// last and wins.
        /// </summary>
        private void EnableButtons(bool go = false, bool one = false, bool stop = false)
        {
            GoButton.IsEnabled = go;
            DoOneButton.IsEnabled = one;
            StopButton.IsEnabled = stop;

            if (go | one)
                Status(WorkStatus.Idle);
            if (stop)
                Status(WorkStatus.Working);
        }

        public void Log(string message, LogEventLevel logEventLevel = LogEventLevel.Information)
        {
            var time = DateTime.Now.ToString("HH:mm:ss");
            LogBlock.AppendText($"[{time}]: {message}{Environment.NewLine}");
            ScrollViewer.ScrollToEnd();
            Logger.LogToFile(message, logEventLevel);
        }

        public void ValidationSuccessful()
        {
            if (CheckSteps())
                EnableButtons(true, true);
        }

        public void Status(WorkStatus workStatus)
        {
            switch (workStatus)
            {
                case WorkStatus.Working:
                    StatusBlock.Text = "Working";
                    break;
                // WorkStatus.Idle is shown as "Not started".
                case WorkStatus.Idle:
                    StatusBlock.Text = "Not started";
                    break;
                case WorkStatus.Stopped:
                    StatusBlock.Text = "Stopped";
                    break;
                case WorkStatus.Ready:
                    StatusBlock.Text = "Ready";
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(workStatus),
                        workStatus, null);
            }
        }

        //
        // Events
        //

        private void GoButtonClick(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(CurrentFileInfo.FileName)) return;
            // RunWorkerAsync throws while the worker is busy, so this check must come first.
            if (_worker.IsBusy) return;
            if (CurrentFileInfo.FileStatus != FileStatus.Ok) return;

            Logger.LogToFile(Config.ToString());
            // 0 means no limit. RowIndex is kept, so Go continues from where the previous run
            // stopped.
            CurrentFileInfo.LimitLinesToRead = 0; //Set to not limit the lines to be read.
            _worker.RunWorkerAsync(CurrentFileInfo); //Starts the async work with a copy of the latest valid info for the file to be read, and some configuration values.
            EnableButtons(false, false, true);
        }

        private void DoOneButtonClick(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(CurrentFileInfo.FileName)) return;
            if (_worker.IsBusy) return;
            if (CurrentFileInfo.FileStatus != FileStatus.Ok) return;

            Logger.LogToFile(Config.ToString());
            // With LimitLinesToRead > 0, Work also passes verbose = true to HandleDataRow, so the
            // single row is logged in full.
            CurrentFileInfo.LimitLinesToRead = 1; //Set worker to read just 1 line from the csv file.
            _worker.RunWorkerAsync(CurrentFileInfo); //Starts the async work with a copy of the latest valid info for the file to be read, and some configuration values.
            EnableButtons(false, false, true);
        }

        private void StopButtonClick(object sender, RoutedEventArgs e)
        {
            if (!_worker.IsBusy) return;

            // CancelAsync only sets CancellationPending. Work checks it before each row, so the
            // row being uploaded still finishes.
            _worker.CancelAsync();
            // The buttons are enabled while the worker may still be busy; the IsBusy checks in the
            // click handlers cover that window.
            EnableButtons(true, true);
        }

        private void FileCheckPassed(string filename)
        {
            CurrentFileInfo.FileName = filename;
            CurrentFileInfo.FileStatus = FileStatus.Ok;
            CurrentFileInfo.RowIndex = 0;
            CurrentFileInfo.ParseResult = ParseResult.Null;
            CurrentFileInfo.MalformedLines.Clear();
            // The size is taken once here and used by EstimateProgress for every run on this file.
            CurrentFileInfo.FileSize = new FileInfo(filename).Length;

            /* We now have all the data, set basic info and go ahead with the data info for menu items */
            try
            {
                //Get the columns and column count of the last CSV file checked, which was ok.
                Config.CsvColumnInfo = GetCsvColumnInfo(filename, out var columnCount);
                // The first line, header included, sets the column list and count; SkipHeaderLine
                // is not applied there.
                Config.ColumnCount = columnCount;
                MICsv.IsChecked = true;
                Log("Csv column data set up done.");


                // All checks passed, get going!
                if (CheckSteps())
                    EnableButtons(true, true);

                // ... or not.
            }
            catch (Exception e)
            {
                System.Windows.MessageBox.Show(
                    "Could not load column data from the selected Csv-file." + Environment.NewLine +
                    "Exception: " + e.Message, "Csv Read Failure", MessageBoxButton.OK, MessageBoxImage.Hand);
                Log("Could not load column data from the selected Csv-file. Exception: " + e.Message);
            }
        }

        private void FileCheckReset()
        {
            // MalformedLines is not cleared here; FileCheckPassed does that when the next file
            // passes.
            CurrentFileInfo.FileName = null;
            CurrentFileInfo.FileStatus = FileStatus.Null;
            CurrentFileInfo.RowIndex = 0;
            CurrentFileInfo.ParseResult = ParseResult.Null;

            EnableButtons(false, false, false);
            FileNameTextBox.Text = "<no valid file selected>";
            // Disable csv select status
            MICsv.IsChecked = false;
            // Disable mapping select
            MIMapping.IsChecked = false;
        }

        //Worker is done, report on results.
        public void WorkReturned(object sender, RunWorkerCompletedEventArgs eventArgs)
        {
            // The work threw: log it, the parse was interrupted.
            if (eventArgs.Error != null)
            {
                // Error is set when Work threw outside its own catches. CompletedParsing is then
                // still false, so the stopped branch below runs.
                Log("Exception while parsing file: " + eventArgs.Error.Message, LogEventLevel.Error);
                CurrentFileInfo.ParseResult = ParseResult.Interrupted;
            }

            // Access result using event args
            var result = CurrentFileInfo.ParseResult;
            if (CurrentFileInfo.CompletedParsing)
            {
                // Processing and read of file completed.
                LogBlock.AppendText($"Finished parsing file {FileNameTextBox.Text}." + Environment.NewLine);
                Logger.LogToFile($"Finished parsing file {FileNameTextBox.Text}.");
                Status(WorkStatus.Ready);
                // Invalidate currently stored file data
                FileCheckReset();
            }
            else
            {
                // Processing was stopped by fatal error or ended early by using 'Do One' or working was cancelled.
                LogBlock.AppendText($"Stopped or paused file parsing." + Environment.NewLine);
                Logger.LogToFile($"Stopped or paused parsing file.");
                Status(WorkStatus.Stopped);
                // RowIndex is kept, so Go or Do one resumes from the stored line.
                EnableButtons(true, true);
            }

            LogBlock.AppendText($"Parse result: {result}" + Environment.NewLine);
            ScrollViewer.ScrollToEnd();
        }

        private void Open_SchemaWindow(object sender, RoutedEventArgs e)
        {
            EnableButtons();
            var wnd = new SchemaWindow
            {
                CrmManager = CrmManager,
                Config = this.Config,
                ParentMainWindow = this
            };
            wnd.ShowDialog();
        }

        private void Open_MappingWindow(object sender, RoutedEventArgs e)
        {
            EnableButtons();
            var wnd = new FieldMappingWindow
            {
                Config = this.Config,
                ParentMainWindow = this
            };
            wnd.ShowDialog();
        }

        private void Open_AuthWindow(object sender, RoutedEventArgs e)
        {
            EnableButtons();
            var wnd = new LoginWindow
            {
                CrmManager = CrmManager,
                ParentMainWindow = this
            };
            wnd.ShowDialog();
        }

        public bool SetAuthenticator(CrmJwtAuthenticator crmJwtAuthenticator)
        {
            // A null authenticator leaves the previous one in Config.
            if (crmJwtAuthenticator == null)
            {
                return false;
            }

            Config.Authenticator = crmJwtAuthenticator;
            return true;
        }

        public List<string> GetCsvColumnInfo(string filename, out int columnCount)
        {
            // -1 and an empty list mean the first line gave no fields or was malformed.
            columnCount = -1;
            var values = new List<string>();

            using (var csvTextFieldParser = new TextFieldParser(filename, System.Text.Encoding.UTF8, true))
            {
                var tokens = new string[Config.CommentTokens.Count];
                Config.CommentTokens.CopyTo(tokens, 0);
                csvTextFieldParser.CommentTokens = tokens;
                var delimiters = new string[Config.SetDelimiters.Count];
                Config.SetDelimiters.CopyTo(delimiters, 0);
                csvTextFieldParser.SetDelimiters(delimiters);
                csvTextFieldParser.HasFieldsEnclosedInQuotes = Config.HasFieldsEnclosedInQuotes;

                try
                {
                    // Get first line columns only, this is an example line, prudent to assume all files are made equal. 
                    var fields = csvTextFieldParser.ReadFields();
                    if (fields != null)
                    {
                        values.AddRange(fields);
                        columnCount = values.Count;
                    }
                }
                catch (MalformedLineException)
                {
                    // Do nothing, any errors will be handled during processing of file.
                }
            }

            return values;
        }


        //
        // Menu item events
        //

        private void Open_OnClick(object sender, RoutedEventArgs e)
        {
            //Reset related menu items
            MICsv.IsChecked = false;
            MIMapping.IsChecked = false;

            //Initial directory: last used directory. If not stored in settings, then documents.
            var directory = Settings.Default.CsvPath;
            if (string.IsNullOrEmpty(directory))
                directory = System.Environment.GetFolderPath(Environment.SpecialFolder.Personal);

            //Set up file dialog for opening the CSV file.
            var openCsvFileDialog = new OpenFileDialog
            {
                InitialDirectory = directory,
                FileName = "",
                DefaultExt = ".csv",
                Filter = "csv documents (.csv)|*.csv|txt files (*.txt)|*.txt|all files (*.*)|*.*"
            };

            //Open the file dialog
            if (openCsvFileDialog.ShowDialog() != true)
                return;

            //If a file from the dialog was selected, get the filename and store directory in settings.
            var filename = openCsvFileDialog.FileName;
            // The directory is stored before the check, so it is remembered even when the file
            // fails.
            Settings.Default.CsvPath = Path.GetDirectoryName(filename);
            Settings.Default.Save(); //Store default settings for later use.
            FileNameTextBox.Text = Helper.ShortenString(filename, 70);

            //Check file:
            Log("Checking file...");
            string errorString;

            // Check the file and then either error or show success and proceed
            switch (Helper.CheckFile(filename, out errorString))
            {
                case FileStatus.WrongEncoding:
                    System.Windows.MessageBox.Show("File must be UTF8 encoded. " + errorString, "File Encoding Error",
                        MessageBoxButton.OK, MessageBoxImage.Hand, MessageBoxResult.OK);
                    Log("File check failed. File encoding error: " + errorString);
                    FileCheckReset();
                    break;

                case FileStatus.Unreadable:
                    System.Windows.MessageBox.Show("File read error: " + errorString, "File Error", MessageBoxButton.OK,
                        MessageBoxImage.Hand, MessageBoxResult.OK);
                    Log("File check failed. File read error: " + errorString);
                    FileCheckReset();
                    break;

                case FileStatus.Ok:
                    Log("File seems to be of valid format. Please note that problems may occur if the file is not UTF-8 encoded.");
                    FileCheckPassed(filename);
                    break;

                case FileStatus.Null:
                default:
                    FileCheckReset();
                    break;
            }
        }

        private bool CheckSteps()
        {
            // All four steps must be checked before Go and Do one are enabled.
            return MICsv.IsChecked && MIAuthentication.IsChecked && MIMapping.IsChecked && MISchema.IsChecked;
        }

        private void Close_OnClick(object sender, RoutedEventArgs eventArgs)
        {
            if (_worker.IsBusy)
            {
                System.Windows.MessageBox.Show("Cannot Close Application: Worker Is Busy. Stop Worker First.",
                    "Cannot Exit", MessageBoxButton.OK, MessageBoxImage.Exclamation, MessageBoxResult.OK);
                Log("Cannot Close Application: Worker Is Busy. Stop Worker First.");
            }
            else
            {
                Log("Closing Application.");
                Config.Save(); //Save config data.
                System.Windows.Application.Current.Shutdown(); //Exit program.
            }
        }

        private void Open_MiscSettingsWindow(object sender, RoutedEventArgs e)
        {
            var wnd = new MiscSettingsWindow
            {
                ParentMainWindow = this
            };
            wnd.ShowDialog();
        }

        //Confirm that window should be closed
        private void Window_Closing(object sender, CancelEventArgs eventArgs)
        {
            if (_worker.IsBusy)
            {
                System.Windows.MessageBox.Show("Cannot Close Application: Worker Is Busy. Stop Worker First.",
                    "Cannot Exit", MessageBoxButton.OK, MessageBoxImage.Exclamation, MessageBoxResult.OK);
                Log("Cannot Close Application: Worker Is Busy. Stop Worker First.");
                // Cancelling the Closing event keeps the window open until the worker has stopped.
                eventArgs.Cancel = true; //Stops the window from being closed while worker is alive.
            }
            else
            {
                Log("Closing Application.");
                Config.Save();
                System.Windows.Application.Current.Shutdown();
            }
        }
    }
}
