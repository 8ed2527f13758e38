/*
 * Implements the contract by passing each call unchanged to the static IndexManager. The service
 * object holds no state of its own, so any number of instances answer alike.
 */
using System.Collections.Generic;
using System.Data;

namespace NCIndex
{
    /// <summary>
    /// The service class behind the net.tcp endpoint: hands each operation to IndexManager.
    /// </summary>
    public class NCIndex : INCIndex
    {
        public DataSet Search(string searchtype, string plainquery, Dictionary<string, string> Filters, string sortby, string sortorder, int page, int perpage)
        {
            // Filters, sorting and paging are not checked here; whatever the client sends reaches
            // IndexManager.Search as it is.
            return IndexManager.Search(searchtype, plainquery, Filters, sortby, sortorder, page, perpage);
        }

        public DataSet OldSearch(string searchtype, string plainquery, Dictionary<string, string> Filters, string sortby, string sortorder, int page, int perpage)
        {
            return IndexManager.OldSearch(searchtype, plainquery, Filters, sortby, sortorder, page, perpage);
        }

        public Dictionary<string, int> GetRegion(ref string text, ref string dbg, out string bestid, out string besttext, int currentregionid)
        {
            // The ref and out parameters pass straight through, so the client receives whatever
            // IndexManager leaves in text, dbg, bestid and besttext.
            return IndexManager.GetRegion(ref text, ref dbg, out bestid, out besttext, currentregionid);
        }

        public Dictionary<string, int> GetEnts(string text, int len)
        {
            return IndexManager.GetEnts(text, len);
        }

        public DataSet AddOrUpdateItem(string itemtype, string itemfields)
        {
            return IndexManager.AddOrUpdateItem(itemtype, itemfields);
        }
    }
}
