// Stand-in for the CRM's client library (CRMservice.ciws.rest): what a search asks for.
using System.Collections.Generic;
using CRMservice.ciws.rest.Core;

namespace CRMservice.ciws.rest.DataObjects
{
    public class CrmSearch
    {
        public bool GetAllData { get; set; }
        public Module Module { get; set; }
        public int? Id { get; set; }
        public List<CrmRelation> CrmRelations { get; set; }
        public CrmSortOrder SortOrder { get; set; }
    }

    public class CrmRelation
    {
        public CrmRelation(PicklistsRelations relation)
        {
            Relation = relation;
        }

        public PicklistsRelations Relation { get; }
    }

    public class CrmSortOrder
    {
        public CrmSortOrder(string[] fields, SearchOrder order)
        {
            Fields = fields;
            Order = order;
        }

        public string[] Fields { get; }
        public SearchOrder Order { get; }
    }
}
