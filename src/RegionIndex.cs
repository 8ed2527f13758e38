/*
 * Trie node keyed by lowercase words; RegionIDmeta holds type, parent and size for names ending
 * here.
 */
using System.Collections.Generic;

namespace NCIndex
{
    public class RegionIndex : Dictionary<string,RegionIndex>
    {
        public Dictionary<string, Dictionary<string, string>> RegionIDmeta = new Dictionary<string, Dictionary<string, string>>();
        public List<string> sameregionId = new List<string>();
    }
}
