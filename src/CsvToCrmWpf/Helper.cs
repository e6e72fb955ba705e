using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.VisualBasic.FileIO;

namespace CsvToCrmWpf
{
    /// <summary>
    /// Stateless conversion and validation helpers. Most parsers here swallow failures and report
    /// them as false, "" or -1 instead of throwing.
    /// </summary>
    public static class Helper
    {

        /// <summary>
        /// Check if a string is an actual URL.
        /// </summary>
        /// <param name="url"></param>
        /// <returns></returns>
        public static bool CheckUrlValidity(string url)
        {
            return Uri.IsWellFormedUriString(url, UriKind.Absolute);
        }

        /// <summary>
        /// Check whether a given date formula actually is valid.
        /// </summary>
        /// <param name="formula"></param>
        /// <returns></returns>
        public static bool ValidateDateTimeFormula(string formula)
        {
            var now = DateTime.UtcNow;
            try
            {
                // An invalid custom format throws FormatException, and that is the only failure
                // this check detects. A null or empty formula falls back to the default format and
                // passes.
                now.ToString(formula);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Check whether a given value is a date of the proper format.
        /// </summary>
        /// <param name="value"></param>
        /// <param name="formula"></param>
        /// <returns></returns>
        public static bool ValidateDate(string value, string formula)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(value))
                {
                    return false;
                }

                // A fresh DateTimeFormatInfo is culture-independent, so month and day names must
                // be in the invariant form whatever the user's culture. A null formula throws here
                // and ends in the catch.
                if (!DateTime.TryParseExact(value, formula, new DateTimeFormatInfo(), DateTimeStyles.None,
                    out var parsedDateTime))
                {
                    return false;
                }

                // Formats the parsed value again with the same pattern; only an empty result
                // rejects it.
                return !string.IsNullOrWhiteSpace(parsedDateTime.ToString(formula));
            }
            catch (Exception)
            {
                // ignored
            }

            return false;
        }

        /// <summary>
        /// Convert a input string to a date.
        /// </summary>
        /// <param name="input"></param>
        /// <param name="formula"></param>
        /// <param name="crmFormat"></param>
        /// <returns></returns>
        public static string ConvertDateString(string input, string formula, string crmFormat)
        {
            var output = "";
            try
            {

                // An input that does not match formula yields "", so callers must treat "" as
                // failure.
                if (DateTime.TryParseExact(input, formula, new DateTimeFormatInfo(), DateTimeStyles.None,
                    out var parsedDateTime))
                {
                    output = parsedDateTime.ToString(crmFormat);
                }
            }
            catch (Exception)
            {
                // ignored
            }
            return output;
        }

        /// <summary>
        /// Convert a input string to datetime created.
        /// </summary>
        /// <param name="input"></param>
        /// <param name="formula"></param>
        /// <returns></returns>
        public static string ConvertDatetimeCreatedString(string input, string formula)
        {
            var output = "";
            try
            {

                if (DateTime.TryParseExact(input, formula, new DateTimeFormatInfo(), DateTimeStyles.None,
                    out var parsedDateTime))
                {
                    // T, .000 and Z are literals in this pattern, so milliseconds are always
                    // written as 000 and the time is emitted as parsed, with no conversion to UTC.
                    output = parsedDateTime.ToString("yyyy-MM-ddTHH:mm:ss.000Z");
                }
            }
            catch (Exception)
            {
                // ignored
            }
            return output;
        }

        /// <summary>
        /// Convert a input string to datetime created.
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public static string ConvertDatetimeCreatedString(string input)
        {
            var output = "";
            try
            {
                // Accepts only strings already in this exact pattern, including the literal
                // ".000Z". Anything else, such as real milliseconds, gives "".
                if (DateTime.TryParseExact(input, "yyyy-MM-ddTHH:mm:ss.000Z", new DateTimeFormatInfo(), DateTimeStyles.None,
                    out var parsedDateTime))
                {
                    output = parsedDateTime.ToString("yyyy-MM-ddTHH:mm:ss.000Z");
                }
            }
            catch (Exception)
            {
                // ignored
            }
            return output;
        }

        /// <summary>
        /// Check whether a value can be parsed to a given type.
        /// </summary>
        /// <param name="value"></param>
        /// <param name="type"></param>
        /// <param name="formula"></param>
        /// <returns></returns>
        public static bool TryParseToType(string value, string type, string formula = "yyyy-MM-dd")
        {
            var canBeParsed = false;
            // Unknown types fall through and report false.
            switch (type)
            {
                case "string":
                case "phone":
                case "textarea":
                case "picklist":
                case "uri":
                case "picklist.multiple":
                    canBeParsed = true;
                    break;
                case "email":
                    // Only the presence of "@" is checked. A null value throws here, unlike in the
                    // other cases.
                    if (value.Contains("@"))
                    {
                        canBeParsed = true;
                    }

                    break;
                case "boolean":
                case "bool":
                    // bool.TryParse accepts "true" and "false" in any case; "1" and "0" are
                    // allowed as well.
                    if (bool.TryParse(value, out _) || value == "1" || value == "0")
                    {
                        canBeParsed = true;
                    }

                    break;
                case "date":
                    canBeParsed = ValidateDate(value, formula);

                    break;
                case "number":
                case "percent":
                    // Invariant culture with NumberStyles.Number makes "." the decimal point and
                    // "," a group separator, so "1,234.5" passes whatever the user's culture.
                    if (decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out _))
                    {
                        canBeParsed = true;
                    }

                    break;

                case "integer":
                case "int":
                case "relation":
                case "relation.contact":
                case "relation.creator":
                    // Uses the current culture and the Int32 range, so values beyond 2147483647
                    // fail.
                    if (int.TryParse(value, out _))
                    {
                        canBeParsed = true;
                    }

                    break;

                case "datetime.created":
                    // This type never passes the generic check.
                    return false;

                case "special.relation":
                    canBeParsed = true;
                    break;
            }
            return canBeParsed;
        }

        /// <summary>
        /// Get a list of all attribute types that can't be null.
        /// </summary>
        /// <returns></returns>
        public static List<string> GetNonNullableTypes()
        {
            // A new list is built on each call, so callers may change it without affecting others.
            return new List<string>(){
                "boolean",
                "bool"
            };
        }

        /// <summary>
        /// Get a list of all types attributes that can be set as key.
        /// </summary>
        /// <returns></returns>
        public static List<string> GetValidKeyTypes()
        {
            return new List<string>(){
                "email",
                "string",
                "phone",
                "textarea",
                "integer",
                "relation",
                "number",
            };
        }


        /// <summary>
        /// Shorten a string given a maximum character limit.
        /// </summary>
        /// <param name="input"></param>
        /// <param name="characterLimit"></param>
        /// <returns></returns>
        public static string ShortenString(string input, int characterLimit = 44)
        {
            // Strings exactly at the limit are shortened too, not returned.
            if (input.Length < characterLimit)
            {
                return input;
            }
            // Below 20 the middle split would give a negative head length, so only the last
            // characterLimit characters are kept.
            if (characterLimit < 20)
            {
                return input.Substring(input.Length - characterLimit);
            }

            // Default 44: halfPoint 22, head 22 - 10 = 12 characters, tail 22 + 7 = 29, plus the
            // five-character " ... " gives 46.
            var halfPoint = (int)Math.Floor(characterLimit / 2.0);

            var s1 = input.Substring(0, halfPoint - 10);
            var s2 = input.Substring(input.Length - (halfPoint + 7));

            return string.Join(" ... ", s1, s2);
        }

        /// <summary>
        /// Check whether a file is well formed and uses the right encoding.
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="message"></param>
        /// <returns></returns>
        public static MainWindow.FileStatus CheckFile(string fileName, out string message)
        {
            message = "";

            try
            {
                // Without a byte order mark the reader stays UTF-8, and its strict decoder throws on other bytes (e.g. ANSI).
                using (var parser = new StreamReader(fileName, new UTF8Encoding(true, true), true))
                {
                    // The whole file must be read so every byte passes the strict decoder.
                    // CurrentEncoding also only reflects a byte order mark after the first read.
                    while (parser.ReadLine() != null) { }
                    var encoding = parser.CurrentEncoding;
                    // A UTF-16 or UTF-32 byte order mark switches the reader's encoding and lands
                    // in WrongEncoding with its name in the message.
                    if (encoding.CodePage == Encoding.UTF8.CodePage)
                    {
                        return MainWindow.FileStatus.Ok;
                    }

                    message = "Detected encoding: " + encoding.WebName;
                }
            }
            catch (DecoderFallbackException e)
            {
                message = "Not UTF-8: " + e.Message;
            }
            catch (Exception e)
            {
                // Only non-decoding failures, such as a missing or locked file, count as
                // Unreadable. A decoding error falls through to WrongEncoding.
                message = $"Exception: {e}";
                return MainWindow.FileStatus.Unreadable;
            }

            return MainWindow.FileStatus.WrongEncoding;

        }

        /// <summary>
        /// Converts a String as read from the registry into a bool.
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public static bool StringToBool(string input)
        {
            // Anything other than "1" or "true" in any case, including null, is false.
            return input != null && (input == "1" || input.ToLower() == "true");
        }


        /// <summary>
        /// Converts a string into an int.
        /// </summary>
        /// <param name="inputString"></param>
        /// <returns></returns>
        public static int StringToInt(string inputString)
        {
            if (Int32.TryParse(inputString, out var value))
            {
                return value;
            }
            // -1 doubles as the failure value, so a stored "-1" cannot be told apart from an
            // unparseable string.
            return -1;
        }

        /// <summary>
        /// Merge a string collection into a simple string.
        /// </summary>
        /// <param name="stringCollection"></param>
        /// <returns></returns>
        public static string GetStringCollectionAsString(StringCollection stringCollection)
        {
            var stringArray = new string[stringCollection.Count];
            stringCollection.CopyTo(stringArray, 0);
            // Joined with no separator. Together with StringToStringCollection this round-trips a
            // string stored one character per entry.
            return string.Join("", stringArray);
        }

        /// <summary>
        /// Convert a string collection to a list of strings.
        /// </summary>
        /// <param name="stringCollection"></param>
        /// <returns></returns>
        public static List<string> GetStringCollectionAsStringList(StringCollection stringCollection)
        {
            var stringArray = new string[stringCollection.Count];
            stringCollection.CopyTo(stringArray, 0);
            return stringArray.ToList();
        }


        /// <summary>
        /// Convert a string into a string collection.
        /// </summary>
        /// <param name="inputString"></param>
        /// <returns></returns>
        public static StringCollection StringToStringCollection(string inputString)
        {
            var stringCollection = new StringCollection();
            // Each char becomes its own entry; a null input throws.
            foreach (var t in inputString)
            {
                stringCollection.Add(t.ToString());
            }

            return stringCollection;
        }

        /// <summary>
        /// Capitalizing the first letter of relation since this is required by the API.
        /// This should also uppercase any letter directly after an underscore.
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static string CapitalizeFirstLetterAndAfterUnderscore(string value)
        {
            // Lowercasing first drops existing capitals, e.g. "ACCOUNT_TYPE" becomes
            // "Account_Type".
            value = value.ToLower();
            var array = value.ToCharArray();
            if (array.Length < 1)
            {
                return new string(array);
            }
            var newWord = true;
            for (var i = 0; i < array.Length; i++)
            {
                // newWord stays set past non-lowercase characters, so "_1a" becomes "_1A" and a
                // leading "_x" becomes "_X".
                if (newWord && char.IsLower(array[i]))
                {
                    array[i] = char.ToUpper(array[i]);
                    newWord = false;
                }

                if (array[i] == '_')
                {
                    newWord = true;
                }
            }

            return new string(array);
        }
    }
}
