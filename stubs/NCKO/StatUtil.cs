// Stand-in for the maker's shared NCKO library, which no registry serves:
// only the member that NCIndex calls.
using System.Data;

namespace NCKO
{
    public static class StatUtil
    {
        /// <summary>
        /// The answer that tells a caller its request was taken: a table with one OK status row.
        /// </summary>
        public static DataSet OKDataset()
        {
            DataSet result = new DataSet();
            DataTable status = result.Tables.Add("status");
            status.Columns.Add("status");
            status.Rows.Add("OK");
            return result;
        }
    }
}
