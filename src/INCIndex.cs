/*
 * WCF service contract for the index service. It offers two searches that return DataSets, region
 * and phrase extraction from free text, and an item submission call. GetRegion hands text and dbg
 * back changed through ref and returns its best match through out parameters.
 */
using System.Collections.Generic;
using System.Data;
using System.ServiceModel;

namespace NCIndex
{
    [ServiceContract]
    public interface INCIndex
    {
        [OperationContract]
        DataSet Search(string searchtype, string plainquery, Dictionary<string, string> Filters, string sortby, string sortorder, int page, int perpage);

        [OperationContract]
        DataSet OldSearch(string searchtype, string plainquery, Dictionary<string, string> Filters, string sortby, string sortorder, int page, int perpage);

        [OperationContract]
        Dictionary<string, int> GetRegion(ref string text, ref string dbg, out string bestid, out string besttext, int currentregionid);

        [OperationContract]
        Dictionary<string, int> GetEnts(string text, int len);

        [OperationContract]
        DataSet AddOrUpdateItem(string itemtype, string itemfields);
    }
}
