// Stand-in for the CRM's client library (CRMservice.ciws.rest): searches and saves the
// records of a module over the CRM's REST routes (see README.md).
using System;
using System.Collections.Generic;
using System.Linq;
using CRMservice.ciws.rest.Core;
using CRMservice.ciws.rest.DataObjects;
using MongoDB.Bson.Serialization;
using MongoDB.Driver;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RestSharp;

namespace CRMservice.ciws.rest.Managers
{
    public class CrmManagerBase
    {
        public List<T> ExtendedSearch<T>(CrmSearch search, FilterDefinition<CrmObject> filter = null) where T : CrmObject, new()
        {
            var request = NewRequest(search.Id == null ? ModulePath(search.Module) : $"{ModulePath(search.Module)}/{search.Id}", Method.GET);
            if (filter != null)
            {
                var rendered = filter.Render(new RenderArgs<CrmObject>(
                    BsonSerializer.SerializerRegistry.GetSerializer<CrmObject>(), BsonSerializer.SerializerRegistry));
                // Eq and & of Eq on other fields: {field: value, ...}.
                foreach (var element in rendered)
                {
                    // The caller has URL-encoded the value already.
                    request.AddQueryParameter($"filter[{element.Name}]", element.Value.ToString(), false);
                }
            }
            if (search.SortOrder != null)
            {
                var prefix = search.SortOrder.Order == SearchOrder.Desc ? "-" : "";
                request.AddQueryParameter("sort", string.Join(",", search.SortOrder.Fields.Select(field => prefix + field)));
            }
            if (search.CrmRelations?.Any(relation => relation.Relation == PicklistsRelations.PicklistValue) == true)
            {
                request.AddQueryParameter("include", "picklist_values");
            }

            var response = Execute(request);
            if (!response.IsSuccessful)
            {
                throw new Exception($"Search in {search.Module} failed: {(int)response.StatusCode} {response.StatusDescription} {response.ErrorMessage}");
            }
            var data = JObject.Parse(response.Content)["data"];
            var records = data is JArray array ? array.ToList() : new List<JToken> { data };
            return records.Select(record => ToCrmObject<T>(record, search.Module)).ToList();
        }

        public CrmObject BulkEntitySave(CrmObject crmObject, string fieldFormulaCode)
        {
            var request = crmObject.CrmId == null
                ? NewRequest(ModulePath(crmObject.Module), Method.POST)
                : NewRequest($"{ModulePath(crmObject.Module)}/{crmObject.CrmId}", Method.PATCH);
            if (fieldFormulaCode != null)
            {
                request.AddQueryParameter("lang", fieldFormulaCode);
            }
            request.AddParameter("application/json", JsonConvert.SerializeObject(new { attributes = crmObject.Fields }), ParameterType.RequestBody);

            var response = Execute(request);
            if (!response.IsSuccessful)
            {
                return null;
            }
            return ToCrmObject<CrmObject>(JObject.Parse(response.Content)["data"], crmObject.Module);
        }

        private static RestRequest NewRequest(string route, Method method)
        {
            var request = new RestRequest($"api/v1/{route}", method);
            request.AddHeader("Accept", "application/vnd.api+json");
            return request;
        }

        private static IRestResponse Execute(RestRequest request)
        {
            var client = new RestClient(RestManager.CrmUrl);
            RestManager.Authenticator?.Authenticate(client, request, RestManager.CrmUrl);
            return client.Execute(request);
        }

        private static string ModulePath(Module module)
        {
            return module == Module.Account ? "accounts" : module.ToString().ToLowerInvariant();
        }

        private static T ToCrmObject<T>(JToken record, Module module) where T : CrmObject, new()
        {
            return new T
            {
                CrmId = (int?)record["id"],
                Module = module,
                Fields = ((JObject)record["attributes"]).Properties()
                    .ToDictionary(property => property.Name, property => property.Value.Type == JTokenType.Null ? null : property.Value.ToString())
            };
        }
    }
}
