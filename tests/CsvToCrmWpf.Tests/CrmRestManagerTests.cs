/*
 * Runs CrmRestManager against the in-memory CRM server from stubs/CrmServer. CrmServerFixture
 * starts one server for the whole class, so records made by one test stay for the next, and each
 * test uses values of its own. RestManager is static and read by every request of the library, so
 * the constructor, which xUnit runs before each test, points it at that server with the configured
 * user. BulkEntitySave creates the records that the lookups then search.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CRMservice.ciws.rest.Authenticators;
using CRMservice.ciws.rest.Core;
using CRMservice.ciws.rest.DataObjects;
using CRMservice.ciws.rest.Managers;
using Microsoft.AspNetCore.Builder;
using Newtonsoft.Json;
using RestSharp;
using Xunit;

namespace CsvToCrmWpf.Tests
{
    // The CRM server stand-in of stubs/CrmServer, on a free loopback port.
    public sealed class CrmServerFixture : IDisposable
    {
        /// <summary>
        /// Port 0 lets the system pick a free port; Url reads the address actually bound once the
        /// server has started.
        /// </summary>
        public readonly WebApplication Server = CrmServer.Create(new[] { "--urls", "http://127.0.0.1:0" });

        public CrmServerFixture()
        {
            Server.StartAsync().GetAwaiter().GetResult();
        }

        public string Url => Server.Urls.First();

        public void Dispose()
        {
            Server.StopAsync().GetAwaiter().GetResult();
        }
    }

    public class CrmRestManagerTests : IClassFixture<CrmServerFixture>
    {
        private readonly CrmServerFixture _crm;
        private readonly CrmRestManager _manager = new CrmRestManager();

        /// <summary>
        /// Each test gets a new authenticator with no token, so its first request logs in again,
        /// and the wrong password set by one test does not carry over to the next.
        /// </summary>
        public CrmRestManagerTests(CrmServerFixture crm)
        {
            _crm = crm;
            // As LoadSchema does after the login.
            RestManager.SetAuthorization(new CrmJwtAuthenticator(crm.Server.Configuration["CrmUser:Username"], crm.Server.Configuration["CrmUser:Password"]), crm.Url);
        }

        /// <summary>
        /// Without a CrmId, BulkEntitySave creates the record, and the returned object carries the
        /// Id the server gave it. A field named twice makes Dictionary.Add throw.
        /// </summary>
        private CrmObject Create(Module module, params (string Field, string Value)[] fields)
        {
            var crmObject = new CrmObject { Module = module };
            foreach (var (field, value) in fields)
            {
                crmObject.Fields.Add(field, value);
            }
            return _manager.BulkEntitySave(crmObject, null);
        }

        [Fact]
        public void GetCrmObjectsByFieldFromModule_FindsAValueWithASpaceAndAnAt()
        {
            var wanted = Create(Module.Contacts, ("email", "Anna Virtanen@example.fi"));
            Create(Module.Contacts, ("email", "Anna Virtanen"));

            // The second email matches the wanted one up to the @, so a lookup whose value reaches
            // the server cut there finds that contact instead, and the CrmId check fails.
            var found = _manager.GetCrmObjectsByFieldFromModule("email", "Anna Virtanen@example.fi", Module.Contacts);

            Assert.Equal(wanted.CrmId, Assert.Single(found).CrmId);
            Assert.Equal(Module.Contacts, found[0].Module);
        }

        [Fact]
        public void BulkEntitySave_CreatesThenUpdatesTheFoundObject()
        {
            var created = Create(Module.Contacts, ("email", "matti@example.fi"), ("first_name", "Matti"), ("newsletter", "0"));
            Assert.NotNull(created.CrmId);
            Assert.Equal("Matti", created.Fields["first_name"]);

            // As HandleDataRow and UploadToCrm do with field formulas on.
            var existing = _manager.GetCrmObjectsByFieldFromModule("email", "matti@example.fi", Module.Contacts).Single();
            existing.Fields = new Dictionary<string, string> { ["newsletter"] = "1" };
            // Only newsletter is sent, and the stub server merges it into the stored attributes,
            // so first_name is still Matti afterwards; that server ignores the fi_fi language.
            var updated = _manager.BulkEntitySave(existing, "fi_fi");

            Assert.Equal(created.CrmId, updated.CrmId);
            Assert.Equal("1", updated.Fields["newsletter"]);
            Assert.Equal("Matti", updated.Fields["first_name"]);
            // No record has Id 9999, so the update gets Not Found and BulkEntitySave gives null
            // instead of throwing.
            Assert.Null(_manager.BulkEntitySave(new CrmObject { CrmId = 9999, Module = Module.Contacts }, null));
        }

        [Fact]
        public void AccountLookups_GiveTheLowestIdOfTheValue()
        {
            var first = Create(Module.Accounts, ("name", "Oy Beta Ab"), ("company_vat_code", "FI1234567-8"));
            var second = Create(Module.Accounts, ("name", "Oy Alpha Ab"), ("company_vat_code", "FI1234567-8"));

            // Both accounts share the VAT code. The lookup by code expects the first one made,
            // which has the lower Id, while the search sorted by name expects Oy Alpha Ab, the
            // second. Module.Account and Module.Accounts reach the same accounts route.
            Assert.Equal(first.CrmId, _manager.GetAccountIdByVatCode("FI1234567-8"));
            Assert.Equal(second.CrmId, _manager.GetLowestCrmObjectByFieldFromModule("company_vat_code", "FI1234567-8", Module.Account, "name").CrmId);
            Assert.Equal(second.CrmId, _manager.GetAccountIdByName("Oy Alpha Ab"));
            Assert.Null(_manager.GetAccountIdByVatCode(" "));
            Assert.Null(_manager.GetAccountIdByVatCode("FI0000000-0"));
        }

        [Fact]
        public void GetPicklistWithValues_ListsTheValuesOfThePicklist()
        {
            var picklist = Create(Module.Picklists, ("name", "Category"));
            var other = Create(Module.Picklists, ("name", "Size"));
            var values = new[] { picklist, picklist, other }.Select(owner => CreatePicklistValue(owner.CrmId.Value)).ToList();

            var found = _manager.GetPicklistWithValues(picklist.CrmId.Value);

            Assert.Equal(picklist.CrmId, found.CrmId);
            // Only the two values of the first picklist are listed, joined by commas in creation
            // order: had the values been given Ids 1, 2 and 3, this would be "1,2".
            Assert.Equal($"{values[0]},{values[1]}", found.Fields["picklist_values"]);
        }

        // The library has no module for picklist values: a raw request, as the CRM's own tools would make.
        private int CreatePicklistValue(int picklistId)
        {
            var client = new RestClient(RestManager.CrmUrl);
            var request = new RestRequest("api/v1/picklist_values", Method.POST);
            request.AddParameter("application/json", JsonConvert.SerializeObject(new { attributes = new { picklist_id = picklistId.ToString() } }), ParameterType.RequestBody);
            RestManager.Authenticator.Authenticate(client, request, RestManager.CrmUrl);
            // The authenticator keeps the token from the earlier Create calls, so no new login is
            // made. The new record's Id comes from data.id of the reply.
            return (int)Newtonsoft.Json.Linq.JObject.Parse(client.Execute(request).Content)["data"]["id"];
        }

        [Fact]
        public void GetPicklistValueTranslation_FindsByIdAndLanguage()
        {
            var finnish = Create(Module.Translations, ("lang", "fi"), ("text", "Kyllä"));
            var swedish = Create(Module.Translations, ("lang", "sv"), ("text", "Ja"));

            Assert.Equal("Kyllä", _manager.GetPicklistValueTranslation(finnish.CrmId.Value, "fi").Fields["text"]);
            Assert.Equal("Ja", _manager.GetPicklistValueTranslation(swedish.CrmId.Value, "sv").Fields["text"]);
            Assert.Null(_manager.GetPicklistValueTranslation(finnish.CrmId.Value, "sv"));
        }

        [Fact]
        public void Lookup_WithAWrongPassword_Throws()
        {
            RestManager.SetAuthorization(new CrmJwtAuthenticator(_crm.Server.Configuration["CrmUser:Username"], "wrong"), _crm.Url);

            // The new authenticator has no token, so the library logs in first; the server refuses
            // the password, and the stub authenticator reports that by throwing.
            Assert.ThrowsAny<Exception>(() => _manager.GetCrmObjectsByFieldFromModule("email", "matti@example.fi", Module.Contacts));
        }
    }
}
