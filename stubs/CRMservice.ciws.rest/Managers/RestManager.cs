// Stand-in for the CRM's client library (CRMservice.ciws.rest): the Url and the login
// that every later request of the library goes with.
using CRMservice.ciws.rest.Authenticators;

namespace CRMservice.ciws.rest.Managers
{
    public static class RestManager
    {
        public static string CrmUrl { get; private set; }
        public static CrmJwtAuthenticator Authenticator { get; private set; }

        public static void SetAuthorization(CrmJwtAuthenticator authenticator, string crmUrl)
        {
            Authenticator = authenticator;
            CrmUrl = crmUrl;
        }
    }
}
