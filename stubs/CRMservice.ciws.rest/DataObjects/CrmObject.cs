// Stand-in for the CRM's client library (CRMservice.ciws.rest): one record of a CRM module.
using System.Collections.Generic;
using CRMservice.ciws.rest.Core;

namespace CRMservice.ciws.rest.DataObjects
{
    public class CrmObject
    {
        public int? CrmId { get; set; }
        public Module Module { get; set; }
        public Dictionary<string, string> Fields { get; set; } = new Dictionary<string, string>();
    }
}
