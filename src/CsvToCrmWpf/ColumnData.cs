/*
 * Saves a CSV-to-CRM column mapping as JSON and reads it back. A ColumnMapping holds the target
 * module, CRM URL, a date-time setting and its Columns. The SaveJson overloads write either to a
 * path the caller gives or to mapping.json in the Mapping working folder, with an optional
 * timestamped copy. LoadJson reads either location back.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;

namespace CsvToCrmWpf
{
    public class ColumnData
    {
        public class FieldData
        {
            public string FieldName { get; set; }
            public string FieldType { get; set; }
            public string FieldLabel { get; set; }
            public bool MatchingField { get; set; }
        }
        public class Column
        {
            public int Index { get; set; }
            public int CsvColumnId { get; set; }
            public FieldData FieldData { get; set; }

        }
        public class ColumnMapping
        {
            public List<Column> Columns { get; set; }
            public string Name { get; set; }
            public string Module { get; set; }
            public string CrmUrl { get; set; }
            public string DateTimeMapping { get; set; }
        }

        /// <summary>
        /// Builds the name of the timestamped copy from the module, an underscore, the local time
        /// as 14 digits (year down to second) and .json. Two saves in the same second get the same
        /// name, and the later one overwrites the earlier.
        /// </summary>
        public string GetFileName(ColumnMapping columnMapping)
        {
            return $"{columnMapping.Module}_{DateTime.Now:yyyyMMddHHmmss}.json";
        }

        /// <summary>
        /// A failure is rethrown as FileLoadException, whose text carries only the path and the
        /// original message.
        /// </summary>
        public void SaveJson(ColumnMapping columnMapping, string fileNameWithPath)
        {
            try
            {
                File.WriteAllText(fileNameWithPath, JsonConvert.SerializeObject(columnMapping));
            }
            catch (Exception e)
            {
                throw new FileLoadException($"Failed to save Column Mapping as {fileNameWithPath}, exception: {e.Message}");
            }
        }

        public void SaveJson(ColumnMapping columnMapping, bool namedFile = false)
        {
            try
            {
                // mapping.json is always overwritten first, because LoadJson reads it by default.
                // If the named copy then fails, mapping.json has already been written.
                File.WriteAllText(Folders.GetWorkingFolder("Mapping") + @"/mapping.json", JsonConvert.SerializeObject(columnMapping));
                if (!namedFile)
                {
                    return;
                }
                File.WriteAllText(Folders.GetWorkingFolder("Mapping") + @"/" + GetFileName(columnMapping), JsonConvert.SerializeObject(columnMapping));
            }
            catch (Exception e)
            {
                throw new FileLoadException($"Failed to save Column Mapping to file, exception: {e.Message}");
            }
        }

        /// <summary>
        /// A blank filename falls back to mapping.json in the Mapping folder. Any failure, such as
        /// a missing file or bad JSON, gives null rather than an exception.
        /// </summary>
        public ColumnMapping LoadJson(string filename = null)
        {
            try
            {
                string mappingString;
                if (string.IsNullOrWhiteSpace(filename))
                {
                    filename = Folders.GetWorkingFolder("Mapping") + @"/mapping.json";
                    using (var reader = new StreamReader(filename))
                    {
                        mappingString = reader.ReadToEnd();
                    }
                }
                else
                {
                    using (var reader = new StreamReader(filename))
                    {
                        mappingString = reader.ReadToEnd();
                    }
                }
                return JsonConvert.DeserializeObject<ColumnMapping>(mappingString);
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
