/*
 * Connects the CSV import to a CRM over REST. It keeps the CRM URL, user name and module, reads a
 * module's field schema and finds records through the search helpers of its base class. Login
 * makes no request and only checks and stores the URL, credentials and main window. The two schema
 * methods run LoadSchema, which authenticates with a JWT and shares that authenticator with the
 * main window and RestManager, then sort the schema attributes by their editable flag into
 * SchemaAttributeProperties. The lookup methods build CrmSearch queries with MongoDB filter
 * builders and pass them to ExtendedSearch.
 */
using CRMservice.ciws.rest;
using CRMservice.ciws.rest.Authenticators;
using CRMservice.ciws.rest.Core;
using CRMservice.ciws.rest.DataObjects;
using CRMservice.ciws.rest.Managers;
using CsvToCrmWpf.Properties;
using MongoDB.Driver;
using Newtonsoft.Json;
using RestSharp;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;

namespace CsvToCrmWpf
{
    public class CrmRestManager : CrmManagerBase
    {
        public string Url { get; set; }
        public string Module { get; set; }
        public string Username { get; set; }
        public MainWindow ParentMainWindow { get; set; }
        /// <summary>
        /// Set only by Login and used by LoadSchema to build the JWT authenticator.
        /// </summary>
        private string Password { get; set; }

        /// <summary>
        /// Starts from the saved settings. A null setting becomes an empty string, so these
        /// properties never start as null.
        /// </summary>
        public CrmRestManager()
        {
            Url = Settings.Default.CrmUrl ?? "";
            Username = Settings.Default.Username ?? "";
            Module = Settings.Default.Module ?? "";
        }

        /// <summary>
        /// Only checks that all three values are non-blank, then stores them. A true result
        /// therefore does not prove the credentials work; that shows only when a schema call runs.
        /// Trailing slashes and spaces are trimmed from the URL, so "host/api// " becomes
        /// "host/api" and the schema path can be added with one slash.
        /// </summary>
        public bool Login(string url, string username, string password, MainWindow mainWindow)
        {
            if (string.IsNullOrWhiteSpace(url) || string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(password))
            {
                return false;
            }
            Url = url.TrimEnd('/', ' ');
            Username = username;
            Password = password;
            ParentMainWindow = mainWindow;
            return true;
        }

        /// <summary>
        /// Each call makes a new JWT authenticator, gives it to the main window and to RestManager,
        /// then sends an authenticated GET to {url}/api/v1/schema/{module}. It returns the raw body
        /// on a successful response and null otherwise. ParentMainWindow must already be set by
        /// Login.
        /// </summary>
        private string LoadSchema(string url, string username, string password, string module)
        {
            var authenticator = new CrmJwtAuthenticator(username, password);
            ParentMainWindow.SetAuthenticator(authenticator);
            RestManager.SetAuthorization(authenticator, url);
            var restClient = new RestClient(RestManager.CrmUrl);
            var restRequest = new RestRequest($"{url}/api/v1/schema/{module}", Method.GET)
            {
                RequestFormat = DataFormat.Json
            };
            restRequest.AddHeader("Accept", "application/vnd.api+json");

            RestManager.Authenticator?.Authenticate(restClient, restRequest, RestManager.CrmUrl);
            var response = restClient.Execute(restRequest);
            if (response.IsSuccessful)
            {
                return response.Content;
            }
            return null;
        }

        /// <summary>
        /// Returns the attributes whose editable flag is true, keyed by attribute name, or null
        /// with the error text in message. On success message keeps its starting text, so only a
        /// null result signals failure.
        /// </summary>
        public Dictionary<string, SchemaAttributeProperties> GetEditableFieldsFromSchema(string module, out string message)
        {
            message = "Could not load schema. Check connection and login data";
            var returnResult = new Dictionary<string, SchemaAttributeProperties>();
            try
            {
                if (string.IsNullOrWhiteSpace(module))
                {
                    throw new NullReferenceException("Module value is null");
                }
                Module = module;
                var responseContent = LoadSchema(Url, Username, Password, Module);
                if (string.IsNullOrWhiteSpace(responseContent))
                {
                    throw new NullReferenceException("Got null");
                }
                var schemaResultObject = JsonConvert.DeserializeObject<SchemaListing>(responseContent);
                foreach (var schemaAttribute in schemaResultObject?.Attributes)
                {
                    if (!schemaAttribute.Value.ContainsKey("editable"))
                    {
                        continue;
                    }
                    var editableSetting = schemaAttribute.Value["editable"];
                    // Newtonsoft delivers JSON booleans as bool and strings as string. A flag of
                    // any other kind, such as a number, fails this test and the opposite test in
                    // GetNonEditableFieldsFromSchema, so that attribute appears in neither result.
                    if (!(editableSetting is bool editableValue && editableValue ||
                          editableSetting is string stringValue && Helper.StringToBool(stringValue)))
                    {
                        continue;
                    }
                    var newEditableFieldDescription = new SchemaAttributeProperties
                    {
                        Editable = true
                    };
                    // An attribute is added only when readOnly, type and label are all present; if
                    // any is missing it is dropped without notice. A readOnly of any other kind
                    // counts as read-only, and a type or label that is not a string becomes the
                    // text "null". Example: editable true, readOnly false, type "varchar", label
                    // "Name" gives Editable true, Readonly false, Type varchar, Label Name; with
                    // type null, Type is "null".
                    if (schemaAttribute.Value.TryGetValue("readOnly", out var readOnlyValue))
                    {
                        switch (readOnlyValue)
                        {
                            case bool readOnlyBool:
                                newEditableFieldDescription.Readonly = readOnlyBool;
                                break;
                            case string readOnlyString:
                                newEditableFieldDescription.Readonly = Helper.StringToBool(readOnlyString);
                                break;
                            default:
                                newEditableFieldDescription.Readonly = true;
                                break;
                        }
                        if (schemaAttribute.Value.TryGetValue("type", out var typeValue))
                        {
                            switch (typeValue)
                            {
                                case string stringType:
                                    newEditableFieldDescription.Type = stringType;
                                    break;
                                default:
                                    newEditableFieldDescription.Type = "null";
                                    break;
                            }
                            if (schemaAttribute.Value.TryGetValue("label", out var labelValue))
                            {
                                switch (labelValue)
                                {
                                    case string stringLabel:
                                        newEditableFieldDescription.Label = stringLabel;
                                        break;
                                    default:
                                        newEditableFieldDescription.Label = "null";
                                        break;
                                }
                                // The first entry for a key wins. RelatedModule and RelatedField
                                // are never filled here.
                                if (!returnResult.ContainsKey(schemaAttribute.Key))
                                {
                                    returnResult.Add(schemaAttribute.Key, newEditableFieldDescription);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                message = e.Message;
                return null;
            }
            return returnResult;
        }

        /// <summary>
        /// A blank code returns null without searching. Otherwise the result is the CrmId of the
        /// Account with the lowest id whose company_vat_code matches, or null when none matches.
        /// </summary>
        public int? GetAccountIdByVatCode(string vatCode)
        {
            if (string.IsNullOrWhiteSpace(vatCode))
            {
                return null;
            }
            var result = GetLowestCrmObjectByFieldFromModule("company_vat_code", vatCode, CRMservice.ciws.rest.Core.Module.Account);

            return result?.CrmId;
        }

        /// <summary>
        /// Works like the VAT lookup but matches on name, so among accounts that share a name the
        /// one with the lowest id is returned.
        /// </summary>
        public int? GetAccountIdByName(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return null;
            }
            var result = GetLowestCrmObjectByFieldFromModule("name", name, CRMservice.ciws.rest.Core.Module.Account);

            return result?.CrmId;
        }

        /// <summary>
        /// Mirrors GetEditableFieldsFromSchema for attributes whose editable flag is false, with
        /// the same readOnly, type and label rules. Here message starts as null and is set only on
        /// failure.
        /// </summary>
        public Dictionary<string, SchemaAttributeProperties> GetNonEditableFieldsFromSchema(string module, out string message)
        {
            message = null;
            var returnResult = new Dictionary<string, SchemaAttributeProperties>();
            try
            {
                if (string.IsNullOrWhiteSpace(module))
                {
                    throw new NullReferenceException("Module value is null");
                }
                Module = module;
                var responseContent = LoadSchema(Url, Username, Password, Module);
                if (string.IsNullOrWhiteSpace(responseContent))
                {
                    throw new NullReferenceException("Got null");
                }
                var schemaResultObject = JsonConvert.DeserializeObject<SchemaListing>(responseContent);
                foreach (var schemaAttribute in schemaResultObject?.Attributes)
                {
                    if (!schemaAttribute.Value.ContainsKey("editable"))
                    {
                        continue;
                    }
                    var editableSetting = schemaAttribute.Value["editable"];
                    // A string flag counts as non-editable exactly when Helper.StringToBool
                    // returns false for it.
                    if (!(editableSetting is bool editableValue && !editableValue ||
                          editableSetting is string stringValue && !Helper.StringToBool(stringValue)))
                    {
                        continue;
                    }
                    var nonEditableFieldDescription = new SchemaAttributeProperties
                    {
                        Editable = false
                    };
                    if (schemaAttribute.Value.TryGetValue("readOnly", out var readOnlyValue))
                    {
                        switch (readOnlyValue)
                        {
                            case bool readOnlyBool:
                                nonEditableFieldDescription.Readonly = readOnlyBool;
                                break;
                            case string readOnlyString:
                                nonEditableFieldDescription.Readonly = Helper.StringToBool(readOnlyString);
                                break;
                            default:
                                nonEditableFieldDescription.Readonly = true;
                                break;
                        }
                        if (schemaAttribute.Value.TryGetValue("type", out var typeValue))
                        {
                            switch (typeValue)
                            {
                                case string stringType:
                                    nonEditableFieldDescription.Type = stringType;
                                    break;
                                default:
                                    nonEditableFieldDescription.Type = "null";
                                    break;
                            }
                            if (schemaAttribute.Value.TryGetValue("label", out var labelValue))
                            {
                                switch (labelValue)
                                {
                                    case string stringLabel:
                                        nonEditableFieldDescription.Label = stringLabel;
                                        break;
                                    default:
                                        nonEditableFieldDescription.Label = "null";
                                        break;
                                }
                                if (!returnResult.ContainsKey(schemaAttribute.Key))
                                {
                                    returnResult.Add(schemaAttribute.Key, nonEditableFieldDescription);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                message = e.Message;
                return null;
            }
            return returnResult;
        }

        /// <summary>
        /// Loads one picklist by id together with its related picklist values. SingleOrDefault
        /// gives null when nothing is found and throws if the search returns more than one object.
        /// </summary>
        public CrmObject GetPicklistWithValues(int picklistId)
        {
            var query = new CrmSearch
            {
                GetAllData = true,
                Module = CRMservice.ciws.rest.Core.Module.Picklists,
                Id = picklistId,
                CrmRelations = new List<CrmRelation>
                {
                    new CrmRelation(PicklistsRelations.PicklistValue)
                }
            };

            return ExtendedSearch<CrmObject>(query).SingleOrDefault();
        }

        public CrmObject GetPicklistValueTranslation(int picklistValueId, string languageCode)
        {
            var query = new CrmSearch
            {
                GetAllData = true,
                Module = CRMservice.ciws.rest.Core.Module.Translations
            };
            // Both conditions must hold: the translation's lang equals languageCode and its id
            // equals picklistValueId.
            var filter = Builders<CrmObject>.Filter.Eq("lang", languageCode) & Builders<CrmObject>.Filter.Eq("id", picklistValueId);
            return ExtendedSearch<CrmObject>(query, filter).SingleOrDefault();
        }

        public List<CrmObject> GetCrmObjectsByFieldFromModule(string field, string value, Module module)
        {
            var searchQuery = new CrmSearch()
            {
                GetAllData = true,
                Module = module
            };
            // The value is URL-encoded before it goes into the filter, so "A&B C" is compared as
            // "A%26B+C".
            var stringValue = HttpUtility.UrlEncode(value);
            var filter = Builders<CrmObject>.Filter.Eq(field, stringValue);
            return ExtendedSearch<CrmObject>(searchQuery, filter);
        }

        /// <summary>
        /// Sorts matches in ascending order by sortOrder (id by default) and takes the first, so
        /// the smallest value of that field wins. It gives null when nothing matches. Unlike the
        /// account lookups, it does not reject a blank value.
        /// </summary>
        public CrmObject GetLowestCrmObjectByFieldFromModule(string field, string value, Module module, string sortOrder = "id")
        {
            var searchQuery = new CrmSearch()
            {
                GetAllData = true,
                Module = module,
                SortOrder = new CrmSortOrder(new[] {sortOrder}, SearchOrder.Asc)
            };
            var stringValue = HttpUtility.UrlEncode(value);
            var filter = Builders<CrmObject>.Filter.Eq(field, stringValue);
            return ExtendedSearch<CrmObject>(searchQuery, filter).FirstOrDefault();
        }

        /// <summary>
        /// One schema attribute as kept by the schema methods. Editable shows which of the two
        /// methods produced it.
        /// </summary>
        public class SchemaAttributeProperties
        {
            public string Type { get; set; }
            public bool Readonly { get; set; }
            public string Label { get; set; }
            public bool Editable { get; set; }
            public string RelatedModule { get; set; }
            public string RelatedField { get; set; }
        }

        public class SchemaListing
        {
            /// <summary>
            /// Maps each attribute name to its raw properties as deserialized, so each value keeps
            /// its JSON kind: bool, string, null or another object.
            /// </summary>
            public Dictionary<string, Dictionary<string, object>> Attributes { get; set; }
        }
    }
}
