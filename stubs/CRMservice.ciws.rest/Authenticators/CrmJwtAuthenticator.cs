// Stand-in for the CRM's client library (CRMservice.ciws.rest): logs in once with
// POST {crmUrl}/api/v1/login and adds the token to each request as a bearer header.
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RestSharp;

namespace CRMservice.ciws.rest.Authenticators
{
    public class CrmJwtAuthenticator
    {
        private readonly string _username;
        private readonly string _password;
        private string _token;

        public CrmJwtAuthenticator(string username, string password)
        {
            _username = username;
            _password = password;
        }

        public void Authenticate(IRestClient client, IRestRequest request, string crmUrl)
        {
            if (_token == null)
            {
                var loginRequest = new RestRequest($"{crmUrl}/api/v1/login", Method.POST);
                loginRequest.AddHeader("Accept", "application/vnd.api+json");
                loginRequest.AddParameter("application/json",
                    JsonConvert.SerializeObject(new { username = _username, password = _password }), ParameterType.RequestBody);
                var response = client.Execute(loginRequest);
                if (!response.IsSuccessful)
                {
                    throw new Exception($"Login to {crmUrl} failed: {(int)response.StatusCode} {response.StatusDescription} {response.ErrorMessage}");
                }
                _token = (string)JObject.Parse(response.Content)["token"];
            }
            request.AddHeader("Authorization", "Bearer " + _token);
        }
    }
}
