// Stand-in for the CRM's client library (CRMservice.ciws.rest): the modules the program names.
namespace CRMservice.ciws.rest.Core
{
    public enum Module
    {
        Contacts,
        Accounts,
        Account,
        Picklists,
        Translations
    }

    public enum SearchOrder
    {
        Asc,
        Desc
    }

    public enum PicklistsRelations
    {
        PicklistValue
    }
}
