/*
 * Runs as a Windows service that answers listing, agent and office searches over Lucene indexes
 * through a net.tcp endpoint, and suggests places and feature phrases from free text. OnStart
 * opens the host, starts InitServer to fill the static lookup tables once from region.xml,
 * region_zip.xml and the term files, and starts one of two updater routines depending on whether
 * SyncModeTargets.txt exists. Search resolves a state from the region filters, picks an index
 * directory, builds a BooleanQuery and returns results and meta tables. GetRegion walks the
 * FirstRegionWords trie over the text, and GetEnts cuts text into phrases using the term lists.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Linq.Expressions;
using System.ServiceProcess;
using System.ServiceModel;
using System.Configuration;
using NCKO;
using Lucene.Net.Search;
using Lucene.Net.Index;
using Lucene.Net.Analysis;
using Lucene.Net.Documents;
using Lucene.Net.QueryParsers.Classic;
using Lucene.Net.Analysis.Standard;
using Lucene.Net.Util;
using System.Data;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;
using System.Text;
using Microsoft.Win32;
namespace NCIndex
{
    /// <summary>
    /// Static members hold the lookup tables, the reader cache and the searcher pool shared by all
    /// calls. The instance itself only handles service start, initialisation and stop.
    /// </summary>
    public class IndexManager : ServiceBase
    {
        /// <summary>
        /// Base path that listing index directory names are appended to, such as stateabb +
        /// "_active". It must keep its trailing backslash, because Search and OldSearch concatenate
        /// without a separator. OnStart replaces it in the master role.
        /// </summary>
        public static string INDEX_DIRlistings = @"E:\index_active_full\";
        /// <summary>
        /// Agent and office indexes each live in one directory, while listings are split per state
        /// under INDEX_DIRlistings. OnStart repoints both of these in the master role.
        /// </summary>
        internal static DirectoryInfo INDEX_DIRagents = new DirectoryInfo(@"E:\index_agents");
        internal static DirectoryInfo INDEX_DIRoffices = new DirectoryInfo(@"E:\index_offices");
        /// <summary>
        /// Maps a lowercase property type name to a listing type id, or to several ids joined by "
        /// OR ", e.g. "residential" -&gt; "1 OR 2 OR 15 OR 9". Search expands the OR form into
        /// alternative term clauses.
        /// </summary>
        private static Dictionary<string, string> PropertyTypes = new Dictionary<string, string>();
        /// <summary>
        /// Term -&gt; description table read by GetEnts, filled from lforcedincludes in descending
        /// key length. Descriptions stay empty for terms that come only from forcedincludeterms or
        /// reterms.txt.
        /// </summary>
        private static Dictionary<string, string> forcedincludes = new Dictionary<string, string>();
        /// <summary>
        /// Words loaded from the noDescWords array in InitServer.
        /// </summary>
        private static List<string> forcedincludesNoDesc = new List<string>();
        /// <summary>
        /// Staging table filled during InitServer from forcedincludeterms, reterms.txt and
        /// retermsdescs.txt, where later description entries overwrite earlier ones. It is cleared
        /// once its entries are copied into forcedincludes.
        /// </summary>
        private static Dictionary<string, string> lforcedincludes = new Dictionary<string, string>();
        /// <summary>
        /// Connector words. In GetEnts they count like -ing words for extending a phrase, and they
        /// are stripped from both ends of finished phrases.
        /// </summary>
        private static List<string> wordlinks = new List<string>();
        /// <summary>
        /// Tokens that close the current phrase in GetEnts; the token itself is not added to any
        /// phrase.
        /// </summary>
        private static List<string> lineenders = new List<string>();
        /// <summary>
        /// Number, weekday and month words that GetEnts treats the same as tokens containing a
        /// digit.
        /// </summary>
        private static List<string> stringnums = new List<string>();
        /// <summary>
        /// Words that mark a GetEnts phrase as negative. One is also prepended when a phrase starts
        /// right after it.
        /// </summary>
        private static List<string> negatives = new List<string>();
        /// <summary>
        /// Terms, and their plural with s, that GetEnts accepts as a phrase of one word; other
        /// single words are dropped.
        /// </summary>
        private static List<string> allowedsingle = new List<string>();
        /// <summary>
        /// Phrases whose first word is in this list are discarded at the end of GetEnts.
        /// </summary>
        private static List<string> removeiffirst = new List<string>();
        private static bool inited = false;
        /// <summary>
        /// Set inside the lock before the tables are filled, so any later InitServer call,
        /// concurrent or not, skips loading.
        /// </summary>
        private static bool binit = false;
        /// <summary>
        /// Root of a word trie over region names. Each level is keyed by a lowercase word, and the
        /// node reached by a full name holds a RegionIDmeta entry for each region id with that
        /// name.
        /// </summary>
        public static RegionIndex FirstRegionWords = new RegionIndex();
        public static Dictionary<string, List<string>> FirstRegionChars = new Dictionary<string, List<string>>();
        /// <summary>
        /// Region id -&gt; display name, for every region type. Its Add throws on a repeated id in
        /// region.xml.
        /// </summary>
        public static Dictionary<string, string> RegionsById = new Dictionary<string, string>();
        /// <summary>
        /// Two-letter abbreviation -&gt; region id, filled only for type 3 regions whose
        /// abbreviated value has two characters. GetRegion looks words up here in upper case.
        /// </summary>
        public static Dictionary<string, string> RegionAbb = new Dictionary<string, string>();
        /// <summary>
        /// Reverse of RegionAbb: type 3 region id -&gt; abbreviation. It is used to build index
        /// directory names and link paths.
        /// </summary>
        public static Dictionary<string, string> StateID_Abbs = new Dictionary<string, string>();
        /// <summary>
        /// Region id -&gt; the state_id value of its row. Search and OldSearch use it to choose the
        /// per-state index.
        /// </summary>
        public static Dictionary<string, string> RegionID_StateID = new Dictionary<string, string>();
        /// <summary>
        /// Zip text -&gt; region id, from region_zip.xml.
        /// </summary>
        public static Dictionary<string, string> RegionZips = new Dictionary<string, string>();
        public static Dictionary<string, string> CityStateZips = new Dictionary<string, string>();
        /// <summary>
        /// Distinct "Name-With-Hyphens_AB" keys for type 4 regions, built from the name and its
        /// state abbreviation.
        /// </summary>
        public static List<string> CityState = new List<string>();
        public static ServiceHost serviceHost;
        /// <summary>
        /// Readers opened by Search, keyed by index directory path and accessed under
        /// lock(Readers). Search adds readers here and does not close them.
        /// </summary>
        internal static Dictionary<string, IndexReader> Readers = new Dictionary<string, IndexReader>();
        /// <summary>
        /// Idle searchers per index path. Search dequeues one under lock, or builds one over the
        /// cached reader, and enqueues it again after the search, so a queue grows when searches on
        /// the same path overlap.
        /// </summary>
        internal static Dictionary<string, Queue<IndexSearcher>> SearchersQueues = new Dictionary<string, Queue<IndexSearcher>>();

        private Thread tUpdate = null;
        bool stopped = false;
        private System.ComponentModel.IContainer components = null;

        public IndexManager()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Configures the binding and opens the host, then starts initialisation and one updater on
        /// separate threads. Calls can therefore arrive while the lookup tables are still being
        /// filled.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            EventLog.WriteEntry("Application Error", "Info: NCIndex stating", EventLogEntryType.Information);
            try
            {

                // Binding with no message or transport security and one-day timeouts
                // (TimeSpan(1,0,0,0) is one day). MaxReceivedMessageSize and all five reader
                // quotas are raised to Int32.MaxValue, so large result DataSets are not rejected
                // for size.
                NetTcpBinding nettbinding = new NetTcpBinding();
                nettbinding.Security.Mode = SecurityMode.None;
                nettbinding.ReceiveTimeout = new TimeSpan(1, 0, 0, 0);
                nettbinding.SendTimeout = new TimeSpan(1, 0, 0, 0);
                // ReliableSession is checked for null before its inactivity timeout is set to the
                // same one day.
                if (nettbinding.ReliableSession != null)
                    nettbinding.ReliableSession.InactivityTimeout = new TimeSpan(1, 0, 0, 0);
                nettbinding.MaxReceivedMessageSize = System.Int32.MaxValue;
                nettbinding.ReaderQuotas = new System.Xml.XmlDictionaryReaderQuotas();
                nettbinding.ReaderQuotas.MaxStringContentLength = System.Int32.MaxValue;
                nettbinding.ReaderQuotas.MaxDepth = System.Int32.MaxValue;
                nettbinding.ReaderQuotas.MaxBytesPerRead = System.Int32.MaxValue;
                nettbinding.ReaderQuotas.MaxNameTableCharCount = System.Int32.MaxValue;
                nettbinding.ReaderQuotas.MaxArrayLength = System.Int32.MaxValue;

                nettbinding.Security.Transport.ProtectionLevel = System.Net.Security.ProtectionLevel.None;
                // Hosts the NCIndex service type on the INCIndex contract at the address in the
                // NCTCPLogicURIBase app setting. If Open throws, the threads below are not
                // started.
                serviceHost = new ServiceHost(typeof(NCIndex));
                serviceHost.AddServiceEndpoint(typeof(INCIndex), nettbinding, ConfigurationManager.AppSettings["NCTCPLogicURIBase"]);
                serviceHost.Open();
                EventLog.WriteEntry("Application Error", "NC Index On", EventLogEntryType.Error);
                (new Thread(new ThreadStart(InitServer))).Start();


                // A SyncModeTargets.txt in the application directory selects the master role,
                // which runs Updater.Update. Without it the service runs UpdateFromPackage as a
                // child and keeps the default index roots.
                if (!File.Exists(AppDomain.CurrentDomain.BaseDirectory + "\\SyncModeTargets.txt"))
                {
                    EventLog.WriteEntry("Application Error", "NC Index - child role", EventLogEntryType.Error);
                    (new Thread(new ThreadStart(Updater.UpdateFromPackage))).Start();
                }
                else
                {
                    EventLog.WriteEntry("Application Error", "NC Index - master role", EventLogEntryType.Error);
                    // The master role switches all three index roots to another base tree. Search
                    // and OldSearch read these fields on each call, so later searches use the new
                    // paths.
                    INDEX_DIRlistings = @"C:\IndexBase\index_active_full\";
                    INDEX_DIRagents = new DirectoryInfo(@"C:\IndexBase\index_agents");
                    INDEX_DIRoffices = new DirectoryInfo(@"C:\IndexBase\index_offices");
                    (new Thread(new ThreadStart(Updater.Update))).Start();
                }


            }
            catch (CommunicationException ex)
            {
                // Only CommunicationException is handled here: it is logged and the host aborted.
                // Other exceptions leave OnStart.
                EventLog.WriteEntry("Application Error", "ObdeRen abort. error: " + ex.Message + "\r\n" + ex.StackTrace, EventLogEntryType.Error);
                serviceHost.Abort();
            }
        }

        /// <summary>
        /// Lock object for the one-time initialisation in InitServer.
        /// </summary>
        private static object syncRoot = new Object();
        /// <summary>
        /// Fills the static tables once: property types, the region trie and id maps from
        /// region.xml, the zip map from region_zip.xml, then the GetEnts term tables from the
        /// static arrays and two term files. All files are read from the application base
        /// directory. A missing file or a duplicate key throws partway through, leaving the tables
        /// partly filled while binit is already true.
        /// </summary>
        private void InitServer()
        {
            if (!binit)
            {
                lock (syncRoot)
                {
                    if (!binit)
                    {
                        binit = true;
                        // Keys go through ToLower, so lookups with lowercased input match. Spaced
                        // and hyphenated spellings share an id, and group names map to OR lists of
                        // ids.
                        PropertyTypes.Add("Multi-Unit".ToLower(), "3");
                        PropertyTypes.Add("Multi Unit".ToLower(), "3");
                        PropertyTypes.Add("Commercial".ToLower(), "4");
                        PropertyTypes.Add("Apartment".ToLower(), "7");
                        PropertyTypes.Add("Farm".ToLower(), "8");
                        PropertyTypes.Add("Mobile-Homes".ToLower(), "9");
                        PropertyTypes.Add("Mobile Homes".ToLower(), "9");
                        PropertyTypes.Add("Town Houses".ToLower(), "15");
                        PropertyTypes.Add("Town-Houses".ToLower(), "15");
                        PropertyTypes.Add("Single-Family".ToLower(), "1");
                        PropertyTypes.Add("Single Family".ToLower(), "1");
                        PropertyTypes.Add("Single".ToLower(), "1");
                        PropertyTypes.Add("Condo".ToLower(), "2");
                        PropertyTypes.Add("Residential".ToLower(), "1 OR 2 OR 15 OR 9");
                        PropertyTypes.Add("Investment".ToLower(), "3 OR 7");
                        PropertyTypes.Add("Land".ToLower(), "5 OR 8");
                        PropertyTypes.Add("Recreational".ToLower(), "10 OR 6");
                        PropertyTypes.Add("FractionalInterest".ToLower(), "6");
                        PropertyTypes.Add("Fractional Interest".ToLower(), "6");

                        // Each row element is read as a flat list of child elements. For each
                        // child, Read moves onto its text node, and the first non-empty value seen
                        // for a field is kept.
                        XmlReader reader = XmlReader.Create(AppDomain.CurrentDomain.BaseDirectory + "\\region.xml");
                        reader.MoveToContent();
                        while (reader.Read())
                        {
                            if (reader.Name == "row")
                            {
                                string name = "";
                                string id = "";
                                string state_id = "";
                                string city_id = "";
                                string abb = "";
                                string lcount = "";
                                string type = "";
                                string parent = "";
                                // Reads until the next node named row, which ends the current row,
                                // so all fields of one row are collected before the row is stored.
                                while (reader.Read())
                                {
                                    if (reader.Name == "row") break;
                                    switch (reader.Name)
                                    {
                                        case "id":
                                            {
                                                reader.Read();
                                                if (id == "")
                                                    id = reader.Value;
                                                break;
                                            }
                                        case "name":
                                            {
                                                reader.Read();
                                                if (name == "")
                                                    name = reader.Value;
                                                break;
                                            }
                                        case "state_id":
                                            {
                                                reader.Read();
                                                if (state_id == "")
                                                    state_id = reader.Value;
                                                break;
                                            }
                                        case "city_id":
                                            {
                                                reader.Read();
                                                if (city_id == "")
                                                    city_id = reader.Value;
                                                break;
                                            }
                                        case "abbreviated":
                                            {
                                                reader.Read();
                                                if (abb == "")
                                                    abb = reader.Value;
                                                break;
                                            }
                                        case "listing_count":
                                            {
                                                reader.Read();
                                                if (lcount == "")
                                                    lcount = reader.Value;
                                                break;
                                            }
                                        case "region_type_id":
                                            {
                                                reader.Read();
                                                if (type == "")
                                                    type = reader.Value;
                                                break;
                                            }
                                    }
                                }
                                // The parent depends on region_type_id: type 4 rows hang under
                                // their state_id and type 5 rows under their city_id. Other types
                                // keep an empty parent.
                                switch (type)
                                {
                                    case "4":
                                        {
                                            parent = state_id;
                                            // Builds the CityState key, e.g. name "Palm Springs"
                                            // with a state abbreviation "AB" gives
                                            // "Palm-Springs_AB". StateID_Abbs is filled only by
                                            // type 3 rows, so that state's row must come earlier
                                            // in region.xml or this lookup throws
                                            // KeyNotFoundException.
                                            string CityState_chk = name.Trim().Replace(" ", "-") + "_" + StateID_Abbs[state_id];
                                            if(!CityState.Contains(CityState_chk))
                                                CityState.Add(CityState_chk);
                                            break;
                                        }
                                    case "5":
                                        {
                                            parent = city_id;
                                            break;
                                        }
                                }
                                // Abbreviations are kept only when exactly two characters long,
                                // because GetRegion matches RegionAbb against two-letter words.
                                if (abb.Length != 2)
                                    abb = "";
                                // Both Adds throw on a repeated id, which stops the whole load.
                                RegionsById.Add(id, name);
                                RegionID_StateID.Add(id, state_id);

                                // Inserts the name into the trie word by word. For example, "San
                                // Diego" creates or follows root["san"]["diego"], and only that
                                // last node records this id with its type, parent, parentStateID
                                // and listing_count as size.
                                string[] thewords = name.Split(new Char[] { ' ' });
                                RegionIndex currNode = FirstRegionWords;
                                for (int i = 0; i < thewords.Length; i++)
                                {
                                    string theword = thewords[i].ToLower();

                                    if (!currNode.ContainsKey(theword))
                                    {
                                        currNode.Add(theword, new RegionIndex());
                                    }
                                    currNode = currNode[theword];

                                    // Metadata is stored only where the name ends. A prefix node
                                    // such as root["san"] therefore lists only regions named
                                    // exactly "San".
                                    if (i == thewords.Length - 1)
                                    {
                                        // The first row seen for an id at this node wins. The
                                        // abbreviation maps are filled only on that first insert,
                                        // and only for type 3 rows with a kept abbreviation.
                                        if (!currNode.RegionIDmeta.ContainsKey(id))
                                        {
                                            currNode.RegionIDmeta.Add(id, new Dictionary<string, string>());

                                            currNode.RegionIDmeta[id].Add("type", type);
                                            currNode.RegionIDmeta[id].Add("parent", parent);
                                            currNode.RegionIDmeta[id].Add("parentStateID", state_id);
                                            currNode.RegionIDmeta[id].Add("size", lcount);
                                            if (!string.IsNullOrEmpty(abb) && type == "3")
                                            {
                                                // Both Adds throw if another type 3 row reuses the
                                                // abbreviation or the id.
                                                RegionAbb.Add(abb, id);
                                                StateID_Abbs.Add(id, abb);
                                            }
                                        }
                                    }
                                }

                            }
                        }

                        // region_zip.xml rows give zip and id pairs. RegionZips.Add throws on a
                        // repeated zip.
                        reader = XmlReader.Create(AppDomain.CurrentDomain.BaseDirectory + "\\region_zip.xml");
                        while (reader.Read())
                        {
                            if (reader.Name == "row")
                            {
                                string zip = "";
                                string id = "";
                                while (reader.Read())
                                {
                                    if (reader.Name == "row") break;
                                    switch (reader.Name)
                                    {
                                        case "id":
                                            {
                                                reader.Read();
                                                if (id == "")
                                                    id = reader.Value;
                                                break;
                                            }
                                        case "zip":
                                            {
                                                reader.Read();
                                                if (zip == "")
                                                    zip = reader.Value;
                                                break;
                                            }
                                    }
                                }
                                RegionZips.Add(zip, id);
                            }
                        }


                        // Word lists used by the phrase splitting in GetEnts.
                        removeiffirst.AddRange(new string[] { "so", "call", "without" });
                        negatives.AddRange(new string[] { "no", "not", "without" });
                        wordlinks.AddRange(new string[] { "to", "for", "per", "from", "by", "de", "almost", "leads", "or", "as", "on" });
                        lineenders.AddRange(new string[] { "an", "a",".", "with", "across", "and","&", "luxury", "will" });
                        // Words stored in forcedincludesNoDesc.
                        string[] noDescWords = new string[]{
     "house"
,"lock"
,"split"
,"roof"
,"ceilings"
,"maker"
,"de"
,"price"
,"area"
,"court"
,"location"
,"amp"
,"home"
,"yard"
,"family"
,"value"
,"paint"
,"level"
,"double"
,"access"
,"ceiling"
,"starter"
,"time"
,"co"
,"range"
,"estate"
,"square"
,"usage"
,"lights"
,"options"
,"security"
,"condition"
,"flat"
,"use"
,"it"
,"story"
,"offer"
,"level"};                    
                        forcedincludesNoDesc.AddRange(noDescWords);

                        // Each built-in term and its plural with s go in with an empty
                        // description. Add throws if a term or a plural repeats another key.
                        foreach (string term in forcedincludeterms)
                        {
                            lforcedincludes.Add(term, "");
                            lforcedincludes.Add(term + "s", "");
                                
                        }
                        // reterms.txt adds one lowercase term per non-empty line, plus its plural.
                        // The ContainsKey guards let it repeat built-in terms without throwing.
                        string[] lines = System.IO.File.ReadAllLines(AppDomain.CurrentDomain.BaseDirectory + "\\reterms.txt");
                        foreach (string line in lines)
                        {
                            if (!string.IsNullOrEmpty(line))
                            {
                                if (!lforcedincludes.ContainsKey(line.ToLower()))
                                    lforcedincludes.Add(line.ToLower(), "");
                                if (!lforcedincludes.ContainsKey(line.ToLower() + "s"))
                                    lforcedincludes.Add(line.ToLower() + "s", "");

                            }
                        }
                        // retermsdescs.txt holds "term:\tdescription" entries, and lines without
                        // ":\t" are appended to the entry before them with no separator. The extra
                        // ":\t" at the end of the sequence makes the last real entry flush.
                        // prevline starts empty, so the first entry is only accumulated; each
                        // later entry line splits and stores the accumulated text, then replaces
                        // it.
                        lines = System.IO.File.ReadAllLines(AppDomain.CurrentDomain.BaseDirectory + "\\retermsdescs.txt");
                        string prevline = "";
                        foreach (string line in lines.Concat(new string[] { ":\t" }))
                        {

                            if (prevline.Contains(":\t") && line.Contains(":\t"))
                            {
                                string[] parts = prevline.Split(new string[] { ":\t" }, StringSplitOptions.None);
                                prevline = line;
                                // The key is lowercased with hyphens turned into spaces. E.g.
                                // "Cul-de-sac:\tRound end" stores "cul de sac" and "cul de sacs"
                                // -> "Round end". Only the text between the first and second ":\t"
                                // becomes the description, and it overwrites any earlier one.
                                string term = parts[0];
                                if (parts.Length > 1)
                                {
                                    if (!lforcedincludes.ContainsKey(term.ToLower().Replace("-", " ")))
                                        lforcedincludes.Add(term.ToLower().Replace("-", " "), parts[1]);
                                    else
                                        lforcedincludes[term.ToLower().Replace("-", " ")] = parts[1];

                                    if (!lforcedincludes.ContainsKey(term.ToLower().Replace("-", " ") + "s"))
                                        lforcedincludes.Add(term.ToLower().Replace("-", " ") + "s", parts[1]);
                                    else
                                        lforcedincludes[term.ToLower().Replace("-", " ") + "s"] = parts[1];
                                }
                            }
                            else
                            {
                                prevline += line;
                            }
                                
                        }
                        // Copies the staging entries into forcedincludes longest key first, then
                        // empties the staging table.
                        var items = from pair in lforcedincludes
                                    orderby pair.Key.Length descending
                                    select pair;
                        foreach (KeyValuePair<string, string> kvp in items)
                            forcedincludes.Add(kvp.Key, kvp.Value);
                        lforcedincludes.Clear();



                        // allowedsingle gets the built-in single terms here and their plurals
                        // further down.
                        allowedsingle.AddRange(allowedsingleterms);

                        // Short weekday and month forms are included. GetEnts compares tokens to
                        // these after stripping $, commas, dots and spaces.
                        stringnums.AddRange(new string[] { "sun", "mon", "thu", "thr", "wen", "fri", "sat"
,"one","two","three","four","five","six","seven","eight","nine","ten"
,"jan","feb","mar","apr","may","jun","jul","aug","sep","oct","nov","dec"
,"january","february","march","april","june","july","august","september","october","november","december"
});
                        foreach (string term in allowedsingleterms)
                        {
                            allowedsingle.Add(term + "s");
                        }
                    }
                }
            }
            // Logged on every call, including calls that skipped loading because another call did
            // it.
            LogToEventLog(new Exception("done init II"), EventLogEntryType.Error);
        }
        /// <summary>
        /// Built-in terms that GetEnts builds phrases around. Entries with a space are also joined
        /// into one token before the text is split.
        /// </summary>
        static string[] forcedincludeterms = new string[] {"model available",
"golf course",
"models open",
"close to",
"swim & tennis",
"swim and tennis",
"tennis and swim",
"tennis & swim",
"tennis",
"patio",
"garden",
"elevator",
"sauna",
"music",
"north",
"south",
"east",
"west",
"water",
"exercise",
"media",
"library",
"club",
"villa",
"custom",
"car",
"top",
"central",
"work",
"year",
"need",
"room",
"home",
"kitchen",
"master",
"bedroom",
"garage",
"floor",
"fireplace",
"family",
"granite",
"dining",
"pool",
"yard",
"house",
"hardwood",
"level",
"window",
"plan",
"storage",
"backyard",
"parking",
"laundry",
"park",
"basement",
"office",
"quite",
"porch",
"spa",
"beach",
"stone",
"bright",
"country",
"balcony",
"landscaping",
"landscape",
"school",
"ocean",
",marble",
"stove",
"renovated",
"deck" 
};

        /// <summary>
        /// Built-in terms that GetEnts accepts as a phrase of one word; InitServer also adds each
        /// with a trailing s.
        /// </summary>
        static string[] allowedsingleterms = new string[] {"cul-de-sac",
"exercise",
"media",
"model available",
"golf course",
"tennis",
"patio",
"garden",
"elevator",
"sauna",
"library",
"central",
"kitchen",
"garage",
"fireplace",
"granite",
"pool",
"yard",
"hardwood",
"storage",
"backyard",
"parking",
"laundry",
"park",
"basement",
"office",
"quite",
"porch",
"spa",
"beach",
"stone",
"bright",
"country",
"balcony",
"landscaping",
"landscape",
"school",
"ocean",
",marble",
"stove",
"renovated",
"deck"};

        /// <summary>
        /// Sets the stop flags on this instance and on Updater. Nothing else is shut down in this
        /// method.
        /// </summary>
        protected override void OnStop()
        {
            LogToEventLog(new Exception("stopping"), EventLogEntryType.Error);
            stopped = true;

            Updater.stop = true;
        }
        /// <summary>
        /// Writes "regionids" as the values of the state, city, neighborhood and zip id fields, in
        /// that order, space-separated and skipping absent keys. E.g. {state_id:"5",
        /// region_zip_id:"900"} gives "5 900", and a listing with none of these keys gets an empty
        /// string. Search matches region ids against this field.
        /// </summary>
        internal static void AddRegionIDs(Dictionary<string, string> Listing)
        {
            Listing["regionids"] = string.Join(" ", new string[] { "state_id", "region_city_id", "region_neighborhood_id", "region_zip_id" }.Where(Listing.ContainsKey).Select(key => Listing[key]));
        }

        /// <summary>
        /// Writes the message and stack trace under the "Application Error" source. Callers here
        /// pass new Exception objects as plain messages; since these are never thrown, their stack
        /// trace part is empty.
        /// </summary>
        internal static void LogToEventLog(Exception ex, EventLogEntryType et)
        {
            EventLog.WriteEntry("Application Error", ex.Message + "\r\n" + ex.StackTrace, et);
        }

        /// <summary>
        /// Ignores both arguments and returns the helper's OK dataset; no index is changed.
        /// </summary>
        public static DataSet AddOrUpdateItem(string itemtype, string itemfields)
        {
            return NCKO.StatUtil.OKDataset();
        }

        /// <summary>
        /// Search variant that opens a fresh reader per call and disposes it at the end, instead of
        /// using the Readers cache and searcher pool. Filters are combined through a
        /// QueryWrapperFilter. Filter values go through QueryParser and are therefore analysed,
        /// unlike the exact TermQuery clauses in Search.
        /// </summary>
        internal static DataSet OldSearch(string searchtype, string plainquery, Dictionary<string, string> Filters, string sortby, string sortorder, int page, int perpage)
        {
            string dbg = "";
            int fromhit = 0;
            int tohit = 10;
            string stateabb = "all";
            string stateid = "0";
            // Region keys are checked in a fixed order, and each later hit overwrites regionid.
            // Precedence is therefore region_id, then regionid, region_city_id,
            // region_neighborhood_id and region_zip_id. The winner is written back as regionid for
            // the filter loop.
            if (Filters.ContainsKey("region_zip_id") || Filters.ContainsKey("regionid") || Filters.ContainsKey("region_id") || Filters.ContainsKey("region_neighborhood_id") || Filters.ContainsKey("region_city_id"))
            {
                string regionid = "";
                if (Filters.ContainsKey("region_zip_id"))
                    regionid = Filters["region_zip_id"];
                if (Filters.ContainsKey("region_neighborhood_id"))
                    regionid = Filters["region_neighborhood_id"];
                if (Filters.ContainsKey("region_city_id"))
                    regionid = Filters["region_city_id"];
                if (Filters.ContainsKey("regionid"))
                    regionid = Filters["regionid"];
                if (Filters.ContainsKey("region_id"))
                    regionid = Filters["region_id"];
                Filters["regionid"] = regionid;
                // The zip_ prefix is dropped only for the lookup. An id not in RegionID_StateID
                // makes this method throw instead of searching.
                regionid = regionid.Replace("zip_", "");
                if (!RegionID_StateID.ContainsKey(regionid))
                    throw new Exception("region id " + Filters["regionid"] + " missing from RegionID_StateID");
                stateid = RegionID_StateID[regionid];
                // The resolved state id must have an entry in StateID_Abbs, otherwise this lookup
                // throws.
                stateabb = StateID_Abbs[stateid];
            }
            dbg += "state abb resolved to: " + stateabb + "(stateid:" + stateid + ")<br/>";
            // Any active value other than "0" selects the active index.
            string active = "1";
            if (Filters.ContainsKey("active") && Filters["active"] == "0")
                active = "0";

            IndexReader indexreader;
            // Offices and agents each have one directory. Listings use base + abb + "_active" or
            // "_inactive" when a state is known, and otherwise all_active or all_inactive. E.g.
            // abbreviation AB with active 1 gives base + "AB_active".
            if (searchtype == "office")
            {
                indexreader = DirectoryReader.Open(Lucene.Net.Store.FSDirectory.Open(INDEX_DIRoffices));
            }
            else if (searchtype == "agent")
            {
                indexreader = DirectoryReader.Open(Lucene.Net.Store.FSDirectory.Open(INDEX_DIRagents));
            }
            else if (stateid != "0")
            {
                if (active != "1")
                {
                    indexreader = DirectoryReader.Open(Lucene.Net.Store.FSDirectory.Open(new DirectoryInfo(INDEX_DIRlistings + stateabb + "_inactive")));
                    dbg += "index selected: " + INDEX_DIRlistings + stateabb + "_inactive (active:" + active + ", stateid:" + stateid + ")<br/>";
                }
                else
                {
                    indexreader = DirectoryReader.Open(Lucene.Net.Store.FSDirectory.Open(new DirectoryInfo(INDEX_DIRlistings + stateabb + "_active")));
                    dbg += "index selected: " + INDEX_DIRlistings + stateabb + "_active (active:" + active + ", stateid:" + stateid + ")<br/>";
                }
            }
            else
            {
                if (active != "1")
                {
                    indexreader = DirectoryReader.Open(Lucene.Net.Store.FSDirectory.Open(new DirectoryInfo(INDEX_DIRlistings + "all_inactive")));
                    dbg += "index selected: " + INDEX_DIRlistings + "all_inactive (active:" + active + ", stateid:" + stateid + ")<br/>";
                }
                else
                {
                    indexreader = DirectoryReader.Open(Lucene.Net.Store.FSDirectory.Open(new DirectoryInfo(INDEX_DIRlistings + "all_active")));
                    dbg += "index selected: " + INDEX_DIRlistings + "all_active (active:" + active + ", stateid:" + stateid + ")<br/>";
                }
            }
            // DirectoryReader.Open either returns a reader or throws, so reaching the search means
            // a reader exists.
            if (indexreader == null)
                return null;

            // Each call builds its own searcher and analyser. Free text is parsed against the
            // content field by default.
            IndexSearcher searcher = new IndexSearcher(indexreader);
            searcher.Similarity = new Similarity();
            Analyzer analyzer = new StandardAnalyzer(LuceneVersion.LUCENE_48);
            QueryParser parser = new QueryParser(LuceneVersion.LUCENE_48, "content", analyzer);
            Query textquery = null;
            BooleanQuery filterquery = new BooleanQuery();
            List<string> rangefields = new List<string>();
            bool idfound = false;
            bool hasfilters = false;
            // Keys are processed in the dictionary's enumeration order. Once the id key has been
            // handled, the loop stops at the next key: later filters are ignored, while earlier
            // ones still apply.
            foreach (string key in Filters.Keys)
            {
                if (idfound)
                    break;
                string lkey = key.ToLower();
                if (lkey == "id")
                    idfound = true;
                string value = Filters[key].Trim();
                // Empty and "any" values mean no restriction. Paging, sort and other request
                // parameters are not index fields and are skipped.
                if (string.IsNullOrEmpty(value) || value.ToLower() == "any")
                    continue;
                if (lkey == "page" || lkey == "mapstate" || lkey == "perpage" || lkey == "searchtype" || lkey == "q" || lkey == "ts")
                    continue;
                if (lkey == "cb" || lkey == "sort")
                    continue;

                if (lkey == "regionid")
                {
                    // Prefixed ids such as "zip_123" keep only the part after the first
                    // underscore.
                    if (value.Contains("_"))
                        value = value.Split(new char[] { '_' })[1];
                    dbg += "<br/>regionid:" + value + " (must)";
                    QueryParser regionparser = new QueryParser(LuceneVersion.LUCENE_48, "regionids", analyzer);
                    filterquery.Add(regionparser.Parse(value), Occur.MUST);
                    hasfilters = true;
                }
                else if (lkey == "regiontext")
                {
                    // regiontext adds two clauses: a loose phrase with slop 999 as SHOULD, and the
                    // comma-free words parsed as a MUST clause.
                    string regionwords = value.Replace(",", " ");
                    value = "\"" + value.Replace(",", "") + "\"~999";
                    dbg += "<br/>regiontext:" + value + " (must)";
                    QueryParser regionparser = new QueryParser(LuceneVersion.LUCENE_48, "regiontext", analyzer);
                    filterquery.Add(regionparser.Parse(value), Occur.SHOULD);
                    dbg += "<br/>regiontext:" + value + " (must)";
                    filterquery.Add(regionparser.Parse(regionwords), Occur.MUST);
                    hasfilters = true;
                }
                else if (lkey == "listing_type")
                {
                    // Property type names are replaced by their id form when the value is a
                    // PropertyTypes key, and the result is then parsed against listing_type.
                    if (searchtype == "property")
                    {
                        if (PropertyTypes.ContainsKey(value))
                            value = PropertyTypes[value];
                        dbg += "<br/>listing_type:" + value + " (must)";
                        QueryParser typeparser = new QueryParser(LuceneVersion.LUCENE_48, "listing_type", analyzer);
                        filterquery.Add(typeparser.Parse(value), Occur.MUST);
                        hasfilters = true;
                    }
                }
                else if (lkey == "id")
                {
                    dbg += "<br/>id:" + value + " (must dedicated)";
                    QueryParser idparser = new QueryParser(LuceneVersion.LUCENE_48, "id", analyzer);
                    filterquery.Add(idparser.Parse("\"" + value + "\""), Occur.MUST);
                    hasfilters = true;
                }
                else if (lkey.StartsWith("from_") || lkey.StartsWith("to_"))
                {
                    // A from_X/to_X pair is handled once per field X: the first key met reads both
                    // bounds, and the second is skipped through rangefields. Missing or "any"
                    // bounds become 0 and 9999999999999, unparsable ones 0 and 1e13, and both ends
                    // are inclusive. E.g. from_price=100000 alone gives price in [100000, about
                    // 1e13].
                    string field = lkey.Substring(lkey.IndexOf('_') + 1);
                    if (!rangefields.Contains(field))
                    {
                        rangefields.Add(field);
                        string from = Filters.ContainsKey("from_" + field) ? Filters["from_" + field] : "0";
                        string to = Filters.ContainsKey("to_" + field) ? Filters["to_" + field] : "9999999999999";
                        if ((!string.IsNullOrEmpty(from) && from.ToLower() != "any") || (!string.IsNullOrEmpty(to) && to.ToLower() != "any"))
                        {
                            if (string.IsNullOrEmpty(from) || from.ToLower() == "any")
                                from = "0";
                            if (string.IsNullOrEmpty(to) || to.ToLower() == "any")
                                to = "9999999999999";
                            float fromvalue = 0f;
                            float tovalue = 0f;
                            if (!float.TryParse(from, out fromvalue))
                                fromvalue = 0f;
                            if (!float.TryParse(to, out tovalue))
                                tovalue = 1e+13f;
                            dbg += "<br/>" + field + ":{" + from + " TO " + to + "} (must range)";
                            filterquery.Add(NumericRangeQuery.NewSingleRange(field, fromvalue, tovalue, true, true), Occur.MUST);
                            hasfilters = true;
                        }
                    }
                }
                else if (key != "active")
                {
                    // Any other key except active becomes a quoted phrase query on the field of
                    // that name, with the key's original case kept.
                    QueryParser fieldparser = new QueryParser(LuceneVersion.LUCENE_48, key, analyzer);
                    filterquery.Add(fieldparser.Parse("\"" + value + "\""), Occur.MUST);
                    hasfilters = true;
                    dbg += "<br/>" + key + ":\"" + value + "\" (must)";
                }
            }
            // A blank plainquery leaves textquery null. A non-blank one is parsed against content,
            // and QueryParser syntax errors propagate to the caller.
            if (plainquery.Trim() != "")
            {
                textquery = parser.Parse(plainquery);
                dbg += "<br/>text search:\"" + plainquery + "\" (shoud 1)";
            }
            DataSet result = new DataSet();
            DateTime started = DateTime.Now;
            FilteredQuery filtered = null;
            // There are three shapes. Text plus filters runs the text query limited by the filter.
            // No text runs the filter query limited by itself, so it is also what gets scored.
            // Text without filters leaves filtered null and runs the text query alone.
            if (textquery != null && hasfilters)
                filtered = new FilteredQuery(textquery, new QueryWrapperFilter(filterquery));
            else if (textquery == null)
                filtered = new FilteredQuery(filterquery, new QueryWrapperFilter(filterquery));

            // Collects ten pages' worth of top hits, capped at 10000. A product that overflows to
            // a negative value also falls back to 10000. Example: page 3, perpage 20 -> 600.
            int collectorsize = page * perpage * 10;
            if (collectorsize > 10000 || collectorsize < 0)
                collectorsize = 10000;
            ITopDocsCollector collector;
            // Relevancy uses scores. Any other sortby value names a field sorted as a
            // single-precision float, descending when sortorder ends with desc.
            if (string.IsNullOrEmpty(sortby) || sortby == "relevancy")
            {
                collector = TopScoreDocCollector.Create(collectorsize, true);
            }
            else
            {
                Sort sort = new Sort(new SortField(sortby.ToLower(), SortFieldType.SINGLE, sortorder.ToLower().Trim().EndsWith("desc")));
                collector = TopFieldCollector.Create(sort, collectorsize, false, false, false, false);
            }
            if (filtered != null)
                searcher.Search(filtered, collector);
            else
                searcher.Search(textquery, collector);
            ScoreDoc[] hits = collector.GetTopDocs().ScoreDocs;
            int totalhits = collector.TotalHits;
            dbg += "<br/>==>dbug time:" + DateTime.Now.Subtract(started).TotalMilliseconds;

            DataTable meta = new DataTable();
            meta.TableName = "meta";
            meta.Columns.Add("totalHits");
            meta.Columns.Add("dbg");
            meta.Columns.Add("fromhits");
            meta.Columns.Add("tohits");

            // A page past the collected hits falls back to the last full page. E.g. with 25 hits,
            // perpage 10 and page 5, fromhit 40 becomes max(25-10, 0) = 15 and tohit 25.
            fromhit = (page - 1) * perpage;
            if (!(fromhit < hits.Length))
                fromhit = Math.Max(hits.Length - perpage, 0);
            tohit = fromhit + perpage;
            meta.Rows.Add(new object[] { totalhits.ToString(), dbg, fromhit.ToString(), tohit.ToString() });

            DataTable results = new DataTable();
            results.TableName = "results";
            result.Tables.Add(results);
            results.Columns.Add("index");
            results.Columns.Add("relevancy");
            results.Columns.Add("fields");
            result.Tables.Add(meta);

            // Each row stores the hit position, the score, and the document's stored fields as
            // "name":"value" pairs joined by commas, without surrounding braces.
            for (int i = fromhit; i < hits.Length && i < fromhit + perpage; i++)
            {
                DataRow row = results.NewRow();
                results.Rows.Add(row);
                int docid = hits[i].Doc;
                Document doc = searcher.Doc(docid);
                IList<IIndexableField> docfields = doc.Fields;
                row["index"] = i;
                row["relevancy"] = hits[i].Score;
                StringBuilder fields = new StringBuilder();
                for (int f = 0; f < doc.Fields.Count; f++)
                {
                    IIndexableField field = docfields[f];
                    if (i < tohit)
                    {
                        fields.Append("\"");
                        fields.Append(field.Name);
                        fields.Append("\":\"");
                        // price is rendered through double, so the output is numeric text. An
                        // unparsable price becomes 0, because TryParse sets the out value to 0 on
                        // failure.
                        if (field.Name == "price")
                        {
                            double price = 0d;
                            double.TryParse(field.GetStringValue(), out price);
                            fields.Append(price);
                        }
                        else
                        {
                            // Backslashes are escaped first, so the backslashes added before
                            // quotes are not doubled again. Apostrophes become &lsquo; and line
                            // breaks become <br/>, so the value fits inside a quoted string.
                            fields.Append(field.GetStringValue().Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("'", "&lsquo;").Replace("\r\n", "<br/>").Replace("\\r\\n", "<br/>").Replace("\n", "<br/>").Replace("\r", "<br/>"));
                        }
                        fields.Append("\"");
                        if (f != docfields.Count - 1)
                            fields.Append(",");
                    }
                }
                row["fields"] = fields.ToString();
            }
            // The reader opened for this call is released before returning. The rows already hold
            // the field text as strings.
            indexreader.Dispose();
            return result;
        }

        /// <summary>
        /// Resolves the state and index path like OldSearch, then takes a searcher from the
        /// per-path pool or builds one over a cached reader. It builds one BooleanQuery of exact
        /// TermQuery, range and parsed text clauses, and pages through the collected hits. The
        /// caller's Filters dictionary is changed: original_regionid is added, and regionid may be
        /// rewritten or removed.
        /// </summary>
        internal static DataSet Search(string searchtype, string plainquery, Dictionary<string, string> Filters, string sortby, string sortorder, int page, int perpage)
        {
            DataSet result = new DataSet();
            DateTime started = DateTime.Now;
            DataTable meta = new DataTable();
            meta.TableName = "meta";
            meta.Columns.Add("totalHits");
            meta.Columns.Add("dbg");
            meta.Columns.Add("fromhits");
            meta.Columns.Add("tohits");
            DataTable results = new DataTable();
            results.TableName = "results";
            result.Tables.Add(results);
            results.Columns.Add("index");
            results.Columns.Add("relevancy");
            results.Columns.Add("fields");
            result.Tables.Add(meta);
            string dbg = "";
            IndexReader indexreader = null;
            string stateabb = "all";
            string stateid = "0";
            // Filters.Add throws if the caller already sent original_regionid. The key defaults to
            // "0", which the filter loop skips; otherwise it holds the resolved region or state id
            // and adds no query clause.
            Filters.Add("original_regionid", "0");
            if (Filters.ContainsKey("region_zip_id") || Filters.ContainsKey("regionid") || Filters.ContainsKey("region_id") || Filters.ContainsKey("region_neighborhood_id") || Filters.ContainsKey("region_city_id"))
            {
                string regionid = "";
                if (Filters.ContainsKey("region_zip_id"))
                    regionid = Filters["region_zip_id"];
                if (Filters.ContainsKey("region_neighborhood_id"))
                    regionid = Filters["region_neighborhood_id"];
                if (Filters.ContainsKey("region_city_id"))
                    regionid = Filters["region_city_id"];
                if (Filters.ContainsKey("regionid"))
                    regionid = Filters["regionid"];
                if (Filters.ContainsKey("region_id"))
                    regionid = Filters["region_id"];
                Filters["regionid"] = regionid;
                Filters["original_regionid"] = regionid.Replace("zip_", "");
                // A regionid not found in RegionID_StateID is treated as a state abbreviation, and
                // its id is found by scanning StateID_Abbs; First throws when no entry has that
                // abbreviation. E.g. "AB" selects the AB index, and since "AB" is not numeric, the
                // filter loop adds no region clause for it.
                if (!RegionID_StateID.ContainsKey(regionid.Replace("zip_", "")))
                {
                    stateabb = Filters["regionid"];
                    stateid = StateID_Abbs.Where(pair => pair.Value == stateabb).Select(pair => pair.Key).First();
                    Filters["original_regionid"] = stateid;
                }
                else
                {
                    stateid = RegionID_StateID[regionid.Replace("zip_", "")];
                    stateabb = StateID_Abbs[stateid];
                    // With a from_latitude filter the regionid filter is dropped. The search is
                    // then limited by the coordinate range filters and the state index instead of
                    // region terms.
                    if (Filters.ContainsKey("from_latitude"))
                        Filters.Remove("regionid");
                }
            }
            dbg += "state abb resolved to: " + stateabb + "(stateid:" + stateid + ")<br/>";
            IndexSearcher searcher = null;
            string active = "1";
            if (Filters.ContainsKey("active") && Filters["active"] == "0")
                active = "0";
            // Each timing line measures the step since started was last reset. The dbg text is
            // returned in the meta table.
            dbg += "<br/>==>dbug time[filters]:" + DateTime.Now.Subtract(started).TotalMilliseconds;
            started = DateTime.Now;

            string indexpath = "";
            if (searchtype == "office")
            {
                indexpath = INDEX_DIRoffices.FullName;
            }
            else if (searchtype == "agent")
            {
                indexpath = INDEX_DIRagents.FullName;
            }
            else if (stateid != "0")
            {
                if (active != "1")
                    indexpath = INDEX_DIRlistings + stateabb + "_inactive";
                else
                    indexpath = INDEX_DIRlistings + stateabb + "_active";
            }
            else
            {
                if (active != "1")
                    indexpath = INDEX_DIRlistings + "all_inactive";
                else
                    indexpath = INDEX_DIRlistings + "all_active";
            }

            // A pooled searcher is taken under the pool lock, and this call owns it until it is
            // enqueued again at the end.
            lock (SearchersQueues)
            {
                if (SearchersQueues.ContainsKey(indexpath) && SearchersQueues[indexpath].Count > 0)
                {
                    searcher = SearchersQueues[indexpath].Dequeue();
                    dbg += "searcher from pool: " + indexpath + " (active:" + active + ", stateid:" + stateid + ", pool: " + SearchersQueues[indexpath].Count + ")<br/>";
                }
            }
            // With no pooled searcher, the reader for the path comes from the cache, or is opened
            // and cached under lock(Readers). This method never closes or reopens a cached reader,
            // so the reader's view of the index stays as of when it was opened.
            if (searcher == null)
            {
                lock (Readers)
                {
                    if (Readers.ContainsKey(indexpath))
                    {
                        indexreader = Readers[indexpath];
                        dbg += "index from cache: " + indexpath + " (active:" + active + ", stateid:" + stateid + ")<br/>";
                    }
                    else
                    {
                        indexreader = DirectoryReader.Open(Lucene.Net.Store.FSDirectory.Open(new DirectoryInfo(indexpath)));
                        Readers.Add(indexpath, indexreader);
                        dbg += "index opened: " + indexpath + " (active:" + active + ", stateid:" + stateid + ")<br/>";
                    }
                }
            }
            dbg += "<br/>==>dbug time[reader]:" + DateTime.Now.Subtract(started).TotalMilliseconds;
            started = DateTime.Now;
            if (indexreader == null && searcher == null)
                return null;

            if (searcher == null)
                searcher = new IndexSearcher(indexreader);
            dbg += "<br/>==>dbug time[searcher]:" + DateTime.Now.Subtract(started).TotalMilliseconds;
            started = DateTime.Now;
            // Similarity is set on every use, pooled searchers included.
            searcher.Similarity = new Similarity();
            dbg += "<br/>==>dbug time[similarity]:" + DateTime.Now.Subtract(started).TotalMilliseconds;
            started = DateTime.Now;
            // The analyser and parser serve only regiontext and the free-text query. The other
            // clauses are TermQuery or range queries whose values must equal indexed terms
            // exactly.
            Analyzer analyzer = new StandardAnalyzer(LuceneVersion.LUCENE_48);
            dbg += "<br/>==>dbug time[analyzer]:" + DateTime.Now.Subtract(started).TotalMilliseconds;
            started = DateTime.Now;
            QueryParser parser = new QueryParser(LuceneVersion.LUCENE_48, "content", analyzer);
            dbg += "<br/>==>dbug time[parser]:" + DateTime.Now.Subtract(started).TotalMilliseconds;
            started = DateTime.Now;

            List<string> rangefields = new List<string>();
            bool idfound = false;
            BooleanQuery query = new BooleanQuery();
            // Same key order and id rule as OldSearch: filters enumerated after the id key are
            // ignored.
            foreach (string key in Filters.Keys)
            {
                if (idfound)
                    break;
                string lkey = key.ToLower();
                if (lkey == "id")
                    idfound = true;
                string value = Filters[key].Trim();
                if (string.IsNullOrEmpty(value) || value.ToLower() == "any")
                    continue;
                // Besides the parameter keys, the values "0" and "10000000" are skipped for any
                // key. A range half with such a value is still read when its partner is handled.
                // E.g. from_price=0 is skipped, then to_price=500000 reads both halves and adds
                // price in [0, 500000]. If both halves hold those values, no range is added.
                if (lkey == "page" || lkey == "mapstate" || lkey == "perpage" || lkey == "searchtype" || lkey == "q" || lkey == "ts" || value == "0" || value == "10000000")
                    continue;
                if (lkey == "cb" || lkey == "sort")
                    continue;

                if (lkey == "regionid")
                {
                    // An id with an underscore, apart from the zip_ prefix, keeps its second
                    // segment, e.g. "city_789" -> "789". "zip_12345" is left whole.
                    if (value.Replace("zip_", "").Contains("_"))
                        value = value.Split(new char[] { '_' })[1];
                    int regionnumber = 0;
                    // Zip ids must match both regionids and region_zip_id.
                    if (value.StartsWith("zip_"))
                    {
                        dbg += "<br/>regionid zip:" + value + " (must)";
                        query.Add(new TermQuery(new Term("regionids", value.Replace("zip_", ""))), Occur.MUST);
                        query.Add(new TermQuery(new Term("region_zip_id", value.Replace("zip_", ""))), Occur.MUST);
                    }
                    else if (int.TryParse(value, out regionnumber) && regionnumber > 53)
                    {
                        // Numeric ids above 53 must appear in regionids and in either
                        // region_city_id or region_neighborhood_id. Ids up to 53 and non-numeric
                        // ids add no region clause, so only the index choice restricts the region.
                        dbg += "<br/>regionid city:" + value + " (must)";
                        query.Add(new TermQuery(new Term("regionids", value)), Occur.MUST);
                        BooleanQuery cityorneighborhood = new BooleanQuery();
                        cityorneighborhood.Add(new TermQuery(new Term("region_city_id", value)), Occur.SHOULD);
                        cityorneighborhood.Add(new TermQuery(new Term("region_neighborhood_id", value)), Occur.SHOULD);
                        cityorneighborhood.MinimumNumberShouldMatch = 1;
                        query.Add(cityorneighborhood, Occur.MUST);
                    }
                }
                else if (lkey == "regiontext")
                {
                    // regiontext is required as a loose phrase with slop 999, commas removed.
                    value = "\"" + value.Replace(",", "") + "\"~999";
                    query.Add(new QueryParser(LuceneVersion.LUCENE_48, "regiontext", analyzer).Parse(value), Occur.MUST);
                    dbg += "<br/>regiontext:" + value + " (must)";
                }
                else if (lkey == "listing_type")
                {
                    if (searchtype == "property")
                    {
                        // requestedtype keeps the caller's text, so the single-value branch can
                        // later tell whether it was a known name.
                        string requestedtype = value;
                        if (PropertyTypes.ContainsKey(value.ToLower()))
                            value = PropertyTypes[value.ToLower()];
                        // Commas become " or ", so lists and the OR forms from PropertyTypes are
                        // handled alike. E.g. "Residential" -> "1 or 2 or 15 or 9" gives four
                        // listing_type_id SHOULD clauses with at least one required, and
                        // "condo,farm" maps its parts to ids 2 and 8.
                        value = value.ToLower().Replace(",", " or ");
                        if (value.Contains(" or "))
                        {
                            BooleanQuery types = new BooleanQuery();
                            types.MinimumNumberShouldMatch = 1;
                            foreach (string part in value.Split(new string[] { " or " }, StringSplitOptions.RemoveEmptyEntries))
                            {
                                string typeid = part;
                                if (PropertyTypes.ContainsKey(typeid))
                                    typeid = PropertyTypes[typeid];
                                types.Add(new TermQuery(new Term("listing_type_id", typeid)), Occur.SHOULD);
                                dbg += "<br/>listing_type_id:" + typeid + " (or - must converted)";
                            }
                            query.Add(types, Occur.MUST);
                        }
                        else if (PropertyTypes.ContainsKey(requestedtype.ToLower()))
                        {
                            // A single known name matches listing_type_id. An unknown single value
                            // matches the listing_type field in lowercase.
                            query.Add(new TermQuery(new Term("listing_type_id", value)), Occur.MUST);
                            dbg += "<br/>listing_type_id:" + value + " (must converted)";
                        }
                        else
                        {
                            query.Add(new TermQuery(new Term("listing_type", value)), Occur.MUST);
                            dbg += "<br/>listing_type:" + value + " (must)";
                        }
                    }
                }
                else if (lkey == "id")
                {
                    dbg += "<br/>id:" + value + " (must dedicated)";
                    // The id filter is one exact term.
                    query.Add(new TermQuery(new Term("id", value)), Occur.MUST);
                }
                else if (lkey.StartsWith("from_") || lkey.StartsWith("to_"))
                {
                    string field = lkey.Substring(lkey.IndexOf('_') + 1);
                    if (!rangefields.Contains(field))
                    {
                        rangefields.Add(field);
                        string from = Filters.ContainsKey("from_" + field) ? Filters["from_" + field] : "0";
                        string to = Filters.ContainsKey("to_" + field) ? Filters["to_" + field] : "9999999999999";
                        if ((!string.IsNullOrEmpty(from) && from.ToLower() != "any") || (!string.IsNullOrEmpty(to) && to.ToLower() != "any"))
                        {
                            if (string.IsNullOrEmpty(from) || from.ToLower() == "any")
                                from = "0";
                            if (string.IsNullOrEmpty(to) || to.ToLower() == "any")
                                to = "9999999999999";
                            float fromvalue = 0f;
                            float tovalue = 0f;
                            if (!float.TryParse(from, out fromvalue))
                                fromvalue = 0f;
                            if (!float.TryParse(to, out tovalue))
                                tovalue = 1e+13f;
                            dbg += "<br/>" + field + ":{" + from + " TO " + to + "} (must range)";
                            query.Add(NumericRangeQuery.NewSingleRange(field, fromvalue, tovalue, true, true), Occur.MUST);
                        }
                    }
                }
                else if (key != "active")
                {
                    // Keys not handled above, apart from active, only add a debug line; no query
                    // clause is built for them.
                    dbg += "<br/>" + key + ":\"" + value + "\" (must arbitary)";
                }
            }
            // The free text becomes one more required clause. A BooleanQuery left with no clauses
            // at all matches nothing.
            if (plainquery.Trim() != "")
            {
                Query textquery = parser.Parse(plainquery);
                query.Add(textquery, Occur.MUST);
                dbg += "<br/>text search:\"" + plainquery + "\" (shoud 1)";
            }
            dbg += "<br/>==>dbug time[got query]:" + DateTime.Now.Subtract(started).TotalMilliseconds;
            started = DateTime.Now;

            // Same collector sizing as OldSearch: page*perpage*10, capped at 10000.
            int collectorsize = page * perpage * 10;
            if (collectorsize > 10000 || collectorsize < 0)
                collectorsize = 10000;
            dbg += "<br/>==>sort is:" + sortby;
            ITopDocsCollector collector;
            if (string.IsNullOrEmpty(sortby) || sortby == "relevancy")
            {
                collector = TopScoreDocCollector.Create(collectorsize, true);
            }
            else
            {
                // updated is sorted as a string field, and other sort fields as single floats.
                Sort sort = new Sort(new SortField(sortby.ToLower(), sortby == "updated" ? SortFieldType.STRING : SortFieldType.SINGLE, sortorder.ToLower().Trim().EndsWith("desc")));
                collector = TopFieldCollector.Create(sort, collectorsize, false, false, false, false);
            }
            dbg += "<br/>==>dbug time[sorted sort]:" + DateTime.Now.Subtract(started).TotalMilliseconds;
            started = DateTime.Now;
            searcher.Search(query, collector);
            dbg += "<br/>==>dbug time[done search]:" + DateTime.Now.Subtract(started).TotalMilliseconds;
            started = DateTime.Now;
            int totalhits = collector.TotalHits;
            dbg += "<br/>==>dbug time[got total]:" + DateTime.Now.Subtract(started).TotalMilliseconds;
            started = DateTime.Now;

            // Paging is computed from the total hit count. E.g. 25 hits, perpage 10, page 5 ->
            // fromhit 15, tohit 25.
            int fromhit = (page - 1) * perpage;
            if (!(fromhit < totalhits))
                fromhit = Math.Max(totalhits - perpage, 0);
            int tohit = fromhit + perpage;
            // The second argument of GetTopDocs is a count, so fromhit+perpage docs are requested
            // from offset fromhit; the loop below stops after perpage rows. The collector holds at
            // most 10000 docs, so pages starting past that point come back with no rows.
            TopDocs topdocs = collector.GetTopDocs(fromhit, tohit);
            dbg += "<br/>==>dbug time[got top docs]:" + DateTime.Now.Subtract(started).TotalMilliseconds;
            started = DateTime.Now;

            StringBuilder fields = new StringBuilder();
            double price = 0d;
            // The three bounds stop the loop at the total, at one page, and at the docs actually
            // returned.
            for (int i = fromhit; i < totalhits && i < fromhit + perpage && i - fromhit < topdocs.ScoreDocs.Length; i++)
            {
                DataRow row = results.NewRow();
                results.Rows.Add(row);
                int docid = topdocs.ScoreDocs[i - fromhit].Doc;
                Document doc = searcher.Doc(docid);
                IList<IIndexableField> docfields = doc.Fields;
                row["index"] = i;
                // relevancy is written as the constant 1 on this path.
                row["relevancy"] = 1;
                // One builder is reused for every row, cleared before each one.
                fields.Clear();
                for (int f = 0; f < doc.Fields.Count; f++)
                {
                    IIndexableField field = docfields[f];
                    if (i < tohit)
                    {
                        fields.Append("\"");
                        fields.Append(field.Name);
                        fields.Append("\":\"");
                        if (field.Name == "price")
                        {
                            // Same price rendering and escaping as OldSearch, with an explicit 0
                            // when the stored price does not parse.
                            if (double.TryParse(field.GetStringValue(), out price))
                                fields.Append(price);
                            else
                                fields.Append(0);
                        }
                        else
                        {
                            fields.Append(field.GetStringValue().Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("'", "&lsquo;").Replace("\r\n", "<br/>").Replace("\\r\\n", "<br/>").Replace("\n", "<br/>").Replace("\r", "<br/>"));
                        }
                        fields.Append("\"");
                        if (f != docfields.Count - 1)
                            fields.Append(",");
                    }
                }
                row["fields"] = fields.ToString();
            }
            dbg += "<br/>==>dbug time[done]:" + DateTime.Now.Subtract(started).TotalMilliseconds;
            meta.Rows.Add(new object[] { totalhits.ToString(), dbg, fromhit.ToString(), tohit.ToString() });
            // The searcher goes back to its path's queue for a later call. The queue is created
            // when the first searcher for that path is returned.
            lock (SearchersQueues)
            {
                if (!SearchersQueues.ContainsKey(indexpath))
                    SearchersQueues.Add(indexpath, new Queue<IndexSearcher>());
                SearchersQueues[indexpath].Enqueue(searcher);
            }
            return result;
        }

        /// <summary>
        /// Cuts a short snippet from text, starting at the first match of query, which is used as a
        /// case-insensitive regex pattern. Short texts are returned whole: fewer than 15
        /// characters, fewer than 10 more than the query, or no second space. Example: query "golf"
        /// in "Lovely home near the golf course with views" starts at index 21 and ends at the
        /// third space after it (index 37), giving "golf course with".
        /// </summary>
        private static string GetAutoSuggestBitFromLongerText(string query, string fallbacktext, string text)
        {
            text = text.Trim();
            string result;
            if (text.Length - query.Length < 10 || text.Length < 15 || text.IndexOf(' ') <= 0 || text.IndexOf(' ', text.IndexOf(' ') + 1) <= 0)
            {
                result = text;
            }
            else
            {
                MatchCollection matches = Regex.Matches(text, query, RegexOptions.IgnoreCase);
                // Commas and dots become spaces one for one. Match indexes found before this line
                // stay valid, and these characters now count as word breaks.
                text = text.Replace(",", " ").Replace(".", " ");
                int start = 0;
                // When the query is missing from text but found in fallbacktext, the snippet
                // starts at the beginning of text. When it is in neither, the result is empty.
                if (matches.Count == 0)
                {
                    matches = Regex.Matches(fallbacktext, query, RegexOptions.IgnoreCase);
                    if (matches.Count == 0)
                        return "";
                }
                else
                {
                    start = matches[0].Index;
                }
                // Advances to the third space after start. With fewer spaces left, the snippet
                // runs to the end.
                int end = text.IndexOf(' ', start + 1);
                if (end > 0)
                    end = text.IndexOf(' ', end + 1);
                if (end > 0)
                    end = text.IndexOf(' ', end + 1);
                if (end > 0)
                    result = text.Substring(start, end - start);
                else
                    result = text.Substring(start);
            }
            return result;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.ServiceName = "NCIndex";
        }

        #region AutoSuggest/Searching
        /// <summary>
        /// Region lookup with no region excluded, by passing 0 as currentregionid.
        /// </summary>
        public static Dictionary<string, int> GetRegion(ref string text, ref string dbg,out string bestid, out string besttext)
        {
            return GetRegion(ref text, ref dbg, out bestid, out besttext,0);
        }

        /// <summary>
        /// Finds places named in free text by matching segments against the FirstRegionWords trie
        /// and bucketing the hits by region type 3, 4 or 5. A state context comes from two-letter
        /// abbreviations, from the matches, or from their parents. bestid and besttext give the
        /// best place as a link, and the returned dictionary maps other link texts to listing
        /// counts, largest first. A known five-digit zip returns at once with an empty dictionary.
        /// </summary>
        public static Dictionary<string, int> GetRegion(ref string text, ref string dbg, out string bestid, out string besttext,int currentregionid)
        {
            Dictionary<string, int> result = new Dictionary<string, int>();
            Dictionary<string, KeyValuePair<string, Dictionary<string, string>>> cities = new Dictionary<string, KeyValuePair<string, Dictionary<string, string>>>();
            Dictionary<string, KeyValuePair<string, Dictionary<string, string>>> neighborhoods = new Dictionary<string, KeyValuePair<string, Dictionary<string, string>>>();
            Dictionary<string, KeyValuePair<string, Dictionary<string, string>>> zips = new Dictionary<string, KeyValuePair<string, Dictionary<string, string>>>();
            string beststate = "";
                // Commas act like periods and the word street is blanked. Each period-separated
                // segment is then matched on its own, so a name never spans a segment break.
                text = text.Replace(",", ".");
                text = Regex.Replace(text, @"\bstreet\b", " ", RegexOptions.IgnoreCase);
                string[] lines = text.Split('.');
            foreach (string line in lines)
            {
                string[] words = line.Split(' ');
                RegionIndex currNode = FirstRegionWords;
                int wordsfound = 0;
                string haveuttered = "";
                for (int wi = 0; wi < words.Length; wi++)
                {
                    string seemsstate = words[wi];
                    // Two-letter words other than in, de, hi, or and me are tried as abbreviations
                    // in upper case. A hit sets beststate to that type 3 id, replaces the word in
                    // text with a period, and skips name matching for that word. The last
                    // abbreviation in the text wins.
                    if (seemsstate.Length == 2 && seemsstate != "in" && seemsstate != "de" && seemsstate != "hi" && seemsstate != "or" && seemsstate != "me")
                    {
                        if (RegionAbb.ContainsKey(seemsstate.ToUpper()))
                        {
                            
                            beststate = RegionAbb[seemsstate.ToUpper()];
                            if (beststate != "")
                            {
                                text = Regex.Replace(text, "\\b" + seemsstate + "\\b", ".", RegexOptions.IgnoreCase);
                            }
                            continue;
                        }
                    }
                    int ii=0;
                    // A five-digit number found in RegionZips ends the search unless it maps to
                    // currentregionid. bestid is then the zip's region id, and besttext links to
                    // /AB/zip with the state name, reached through RegionID_StateID. If the id
                    // equals currentregionid, bestid keeps that value and matching goes on.
                    if (int.TryParse(words[wi],out ii) && words[wi].Length == 5 && RegionZips.ContainsKey(words[wi]))
                    {
                        bestid = RegionZips[words[wi]];
                        if (bestid != currentregionid.ToString())
                        {
                            string beststateid = RegionID_StateID[bestid];
                            string beststatetext = RegionsById[beststateid];
                            string stateabb = StateID_Abbs[beststateid];
                            besttext = "<a href=\\'/" + stateabb + "/" + words[wi] + "\\'>" + beststatetext + ", " + words[wi] + "</a>";
                            return result;
                        }
                    }

                    // Words shorter than two letters are ignored, and two-letter words cannot
                    // start a name, although they can continue one.
                    string currwordall = words[wi].ToLower();

                    if (currwordall.Length < 2)
                        continue;
                    
                    if (currwordall.Length < 3 && wordsfound == 0)
                        continue;
                    // A word that is a child of the current node extends the match and is added to
                    // haveuttered.
                    if (currNode.ContainsKey(currwordall))
                    {
                        currNode = currNode[currwordall];
                        wordsfound++;
                        haveuttered += currwordall + " ";
                    }

                    // The match closes at the last word, or when the next word cannot extend it.
                    // For "san diego", if a region named San Diego was loaded, "san" descends,
                    // then "diego" descends and closes, and each id stored at that node except
                    // currentregionid is bucketed. With no words matched, only the reset happens.
                    if (wi == words.Length-1 || !currNode.ContainsKey(words[wi + 1].ToLower()))
                    {
                        if (wordsfound > 0)
                        {
                            foreach (KeyValuePair<string, Dictionary<string, string>> region in currNode.RegionIDmeta)
                            {
                                string regionid = region.Key;
                                if (regionid == currentregionid.ToString()) continue;
                                string regiontype = region.Value["type"];
                                string regionparent = region.Value["parent"];
                                string regionsize = region.Value["size"];
                                switch (regiontype)
                                {
                                    case "3":
                                        {
                                            // Bucket keys are
                                            // "size\tid\tuttered\tlastword\tparent", so the loops
                                            // below read the listing count from part 0 and the id
                                            // from part 1. The same id reached through different
                                            // text forms separate keys.
                                            cities[regionsize + "\t" + regionid + "\t" + haveuttered + "\t" + currwordall + "\t" + regionparent] = region;
                                            break;
                                        }
                                    case "4":
                                        {
                                            neighborhoods[regionsize + "\t" + regionid + "\t" + haveuttered + "\t" + currwordall + "\t" + regionparent] = region;
                                            break;
                                        }
                                    case "5":
                                        {
                                            zips[regionsize+"\t" + regionid + "\t" + haveuttered + "\t" + currwordall + "\t"+regionparent] = region; 
                                            break;
                                        }
                                }
                            }
                        }
                        haveuttered = "";
                        currNode = FirstRegionWords;
                    }

                }
            }
            string beststatename = "";
            string beststatetext3 = "";
            string bestparenttext3 = "";
            string parentid3 = "";
            string parenttext3 = "";
            // Type 3 matches: beststate becomes the match whose name has the most words. If an
            // abbreviation already set beststate, only a name of two or more words replaces it,
            // because the still-empty beststatename counts as one word. Each match with a count
            // above 5 adds a "State of ..." link to /AB/.
            foreach (KeyValuePair<string, KeyValuePair<string, Dictionary<string, string>>> state in cities)
            {
                int statename_wordcount = RegionsById[state.Value.Key].Split(' ').Length;
                if (beststate == "" || statename_wordcount > beststatename.Split(' ').Length)
                {
                    beststate = state.Value.Key;
                    beststatename = RegionsById[beststate];
                }
                // Collection stops once more than 100 links exist; the loops below use the same
                // cap.
                if (result.Count > 100)
                    break;
                string[] keyparts = state.Key.Split('\t');
                // The type 3 id itself supplies the abbreviation, so a type 3 match with no kept
                // abbreviation throws here.
                string stateabb = StateID_Abbs[keyparts[1]];
                string cityname = RegionsById[keyparts[1]];
                string statestext = "<a href=\\'/" + stateabb + "/\\'>State of " + cityname + "</a>";
                if (!result.ContainsKey(statestext) && int.Parse(state.Value.Value["size"]) > 5)
                    result.Add(statestext, int.Parse(state.Value.Value["size"]));
            }
            List<string> parentsofnighborhoods = new List<string>();
            List<string> parentsofcities = new List<string>();
            int bestnhmincities = 999999;
            string bestnhmincitiesparent = "";
            string bestnhmincitiesparent_text = "";
            // Each type 4 match with a count above 5 adds a "Name, State" link to /AB/Name. It
            // then competes to be parentid3: it must belong to beststate when one is set and
            // differ in name from beststatename. It wins when nothing is chosen yet, when its
            // count is larger, or when its name has more words than the current choice.
            foreach (KeyValuePair<string, KeyValuePair<string, Dictionary<string, string>>> neighborhood in neighborhoods)
            {
                string[] keyparts = neighborhood.Key.Split('\t');
                if (!RegionsById.ContainsKey(keyparts[1]))
                {
                    continue;
                }
                string stateabb = StateID_Abbs[neighborhood.Value.Value["parentStateID"]];
                string neighborhoodname = RegionsById[keyparts[1]];
                string statename = RegionsById[neighborhood.Value.Value["parentStateID"]];
                string cityandstatetext = "<a href=\\'/" + stateabb + "/" + neighborhoodname + "\\'>" + neighborhoodname + ", " + statename + "</a>";
                if (!result.ContainsKey(cityandstatetext) && int.Parse(neighborhood.Value.Value["size"]) > 5)
                    result.Add(cityandstatetext, int.Parse(neighborhood.Value.Value["size"]));

                string thisregionidstripped = RegionsById[neighborhood.Value.Key];
                
                int thisregionidstripped_wordcount = thisregionidstripped.Split(' ').Length;

                if (beststate != "" && neighborhood.Value.Value["parent"] != beststate)
                    continue;
                if (thisregionidstripped != beststatename)
                {
                    int bestcityandstatename_wordcount = parenttext3.Split(' ').Length;
                    int parentid = int.Parse(keyparts[0]);
                    if (parentid3 == "" || parentid > bestnhmincities || thisregionidstripped_wordcount > bestcityandstatename_wordcount)
                    {

                        // Without a state context, a one-word name with a count under 500 keeps
                        // its link but is neither chosen nor recorded as a parent.
                        if (beststate == "" && !thisregionidstripped.Contains(' ') && int.Parse(neighborhood.Value.Value["size"])<500)
                        {
                            continue;
                        }
                        bestnhmincities = parentid;
                        parentid3 = neighborhood.Value.Key;
                        parenttext3 = RegionsById[parentid3];
                        bestnhmincitiesparent = neighborhood.Value.Value["parent"];
                        bestnhmincitiesparent_text = RegionsById[bestnhmincitiesparent];

                    }
                    // Parents of the considered type 4 matches are collected, for choosing a state
                    // later when none is known.
                    if (!parentsofnighborhoods.Contains(neighborhood.Value.Value["parent"]))
                    {
                        parentsofnighborhoods.Add(neighborhood.Value.Value["parent"]);
                    }
                    if (result.Count > 100)
                        break;
                }
            }
            // The chosen type 4 match fixes the state: beststate becomes its parent, overriding an
            // abbreviation or a type 3 choice.
            if (bestnhmincitiesparent != "")
            {
                beststate = bestnhmincitiesparent;
                beststatename = bestnhmincitiesparent_text;
            }

            Int32 bestcitsize = 999999;
            // Each type 5 match with a count above 5 adds a "Name, Parent, State" link to
            // /AB/Parent/Name. It then competes to be beststatetext3 by the same
            // count-or-word-count rule, limited to the current state and, when parentid3 is set,
            // to its children. With no type 4 chosen, the first qualifying match sets parentid3 to
            // its own parent, which restricts the later ones.
            foreach (KeyValuePair<string, KeyValuePair<string, Dictionary<string, string>>> zip in zips)
            {
                string[] keyparts = zip.Key.Split('\t');
                if (!RegionsById.ContainsKey(keyparts[1]))
                {
                    continue;
                }

                string stateabb = StateID_Abbs[zip.Value.Value["parentStateID"]];
                string cityname = RegionsById[keyparts[1]];
                string parentname = RegionsById[zip.Value.Value["parent"]];
                string statename = RegionsById[zip.Value.Value["parentStateID"]];
                string cityandstatetext = "<a href=\\'/" + stateabb + "/" + parentname + "/" + cityname + "\\'>" + cityname + ", " + parentname + ", " + statename + "</a>";

                if (!result.ContainsKey(cityandstatetext) && int.Parse(zip.Value.Value["size"]) > 5)
                    result.Add(cityandstatetext, int.Parse(zip.Value.Value["size"]));

                string thisregionidstripped = RegionsById[zip.Value.Key];

                int thisregionidstripped_wordcount = thisregionidstripped.Split(' ').Length;

                if (beststate != "" && zip.Value.Value["parentStateID"] != beststate) continue;
                if (parentid3 != "" && zip.Value.Value["parent"] != parentid3) continue;

                int parentid = int.Parse(keyparts[0]);
                int bestzipandstatename_wordcount = bestparenttext3.Split(' ').Length;
                if (beststatetext3 == "" || parentid > bestcitsize || thisregionidstripped_wordcount > bestzipandstatename_wordcount)
                {
                    bestcitsize = parentid;
                    beststatetext3 = zip.Value.Key;
                    bestparenttext3 = RegionsById[beststatetext3];
                }

                // Without a state, the state of a type 5 match is kept as a fallback candidate
                // when its parent is not in parentsofnighborhoods.
                if (beststate == "")
                {
                    if (!parentsofnighborhoods.Contains(zip.Value.Value["parent"]))
                    {
                        parentsofcities.Add(zip.Value.Value["parentStateID"]);
                    }
                }
                if (parentid3 == "")
                {
                    parentid3 = zip.Value.Value["parent"];
                    parenttext3 = RegionsById[parentid3];
                }
                if (result.Count > 100)
                    break;
            }
            // If still no state is known, a state present in both candidate lists is preferred,
            // then the first type 4 parent, then the first type 5 state.
            if (beststate == "")
            {
                if (parentsofcities.Count > 0 && parentsofnighborhoods.Count > 0)
                {
                    IEnumerable<string> intersect = parentsofcities.Intersect(parentsofnighborhoods);
                    if (intersect.Count() > 0)
                    {
                        beststate = intersect.First();

                    }
                    else
                    {
                        beststate = parentsofnighborhoods.First();
                    }
                }
                else
                {
                    if (parentsofnighborhoods.Count > 0)
                    {
                        beststate = parentsofnighborhoods.First();
                    }
                    else
                    {
                        if (parentsofcities.Count > 0)
                        {
                            beststate = parentsofcities.First();
                        }
                    }
                }
                if (beststate != "")
                    beststatename = RegionsById[beststate];
            }
            // Outputs come from the three choices. bestid takes the most specific of type 5, type
            // 4 and state. besttext lists them from specific to general, or reads "State of X"
            // when only a state is known. The link path is AB/type4name/type5name.
            bestid = "";
            besttext = "";
            string dedicatedlink_blank = "";
            string dedicatedlink_bestparent = "";
            string dedicatedlink_statename = "";
            string dedicatedlink_statename_abb = "";
            string dedicatedlink_BestID = "";
            if (beststate != "")
            {
                dedicatedlink_bestparent += "State: " + RegionsById[beststate];
                bestid = beststate;
                dedicatedlink_statename_abb = StateID_Abbs[beststate];
            }
            if (parentid3 != "")
            {
                dedicatedlink_blank = RegionsById[parentid3]; 
                dedicatedlink_bestparent += ", City: " + RegionsById[parentid3];
                bestid = parentid3;
            }
            if (beststatetext3 != "")
            {
                dedicatedlink_statename = RegionsById[beststatetext3];
                dedicatedlink_bestparent += ", NH: " + dedicatedlink_statename;
                bestid = beststatetext3;
            }
            if (beststatetext3 != "")
            {
                besttext += RegionsById[beststatetext3] + ", ";
                dedicatedlink_BestID = RegionsById[beststatetext3];
            }
            if (parentid3 != "")
            {
                besttext += RegionsById[parentid3] + ", ";
                if(dedicatedlink_BestID=="")
                    dedicatedlink_BestID = RegionsById[parentid3];
            }
            if (beststate != "")
            {
                if(besttext!="") 
                    besttext += RegionsById[beststate];
                else 
                    besttext = "State of " + RegionsById[beststate];
                dedicatedlink_BestID = RegionsById[beststate]+"/"+dedicatedlink_BestID;
            }
            // The chosen names are replaced by periods in the caller's text, which is passed by
            // ref.
            if (beststate != "")
            {
                text = Regex.Replace(text, "\\b" + RegionsById[beststate] + "\\b", ".", RegexOptions.IgnoreCase);
            }
            if (parentid3 != "")
            {
                text = Regex.Replace(text, "\\b" + RegionsById[parentid3] + "\\b", ".", RegexOptions.IgnoreCase);
            }
            if (beststatetext3 != "")
            {
                text = Regex.Replace(text, "\\b" + RegionsById[beststatetext3] + "\\b", ".", RegexOptions.IgnoreCase);
            }
            string linktodedicatedlinedpage = "";
            if (dedicatedlink_blank != "")
                linktodedicatedlinedpage = dedicatedlink_blank;
            if (dedicatedlink_statename_abb != "")
            {
                linktodedicatedlinedpage = dedicatedlink_statename_abb + "/" + linktodedicatedlinedpage;
            }
            
            
            if (dedicatedlink_statename != "")
            {
                linktodedicatedlinedpage = linktodedicatedlinedpage + "/" + dedicatedlink_statename;
            }
            
            if (besttext != "")
            {
                besttext = "<a href=\\'/" + linktodedicatedlinedpage + "\\'>" + besttext + "</a>";
            }
            // The best link is removed from the suggestions so it is not listed twice.
            if (result.ContainsKey(besttext))
                result.Remove(besttext);
            // Suggestions are ordered by listing count, largest first. If no best place was found,
            // the top suggestion becomes besttext with bestid "-1" and is removed from the list.
            Dictionary<string, int> sorted = result.OrderByDescending(entry => entry.Value).ToDictionary(pair => pair.Key, pair => pair.Value);
            if (besttext == "" && sorted.Count > 0)
            {
                besttext = sorted.First().Key;
                bestid = "-1";
                sorted.Remove(besttext);
            }
            return sorted;
        }



        /// <summary>
        /// Splits free listing text into short feature phrases and counts how often each occurs;
        /// len caps the words added to one phrase. The text is normalised, punctuation worth
        /// keeping is protected with bracketed placeholders, and the result becomes a
        /// comma-separated token stream. A token loop grows phrases around forced-include terms,
        /// numbers and bracketed or quoted runs. Each phrase is then trimmed, its placeholders
        /// restored, single words filtered through allowedsingle, and negative phrases marked.
        /// </summary>
        public static Dictionary<string, int> GetEnts(string text,int len)
        {
            string dbg = "";
            Dictionary<string, int> retarr = new Dictionary<string, int>();
            try
            {
                double val = 0;
                // Lowercases, adds a final period so the last token gets closed, collapses runs of
                // periods and removes plus-minus signs.
                string tmp = text.ToLower()+ ".";

                while (tmp.Contains(".."))
                    tmp = tmp.Replace("..", ".");
                tmp = tmp.Replace("+/-", "");
                tmp = tmp.Replace("+-", "");
                // Protects punctuation inside tokens: a period between two digits becomes [dot]
                // ("3.5" -> "3[dot]5"), and a slash or hyphen with no space on either side becomes
                // [sls] or [min] ("2-car" -> "2[min]car"). i is moved past the inserted text so it
                // is not scanned again.
                for (int i = 1; i < tmp.Length - 1; i++)
                {
                    if (tmp[i] == '.')
                    {
                        if (double.TryParse(tmp[i - 1] + "", out val) && double.TryParse(tmp[i + 1] + "", out val))
                        {
                            tmp = tmp.Substring(0, i) + "[dot]" + tmp.Substring(i + 1);
                            i += 5;
                        }
                    }
                    if (tmp[i] == '/')
                    {
                        if (tmp[i - 1] != ' ' && tmp[i + 1] != ' ')
                        {
                            tmp = tmp.Substring(0, i) + "[sls]" + tmp.Substring(i + 1);
                            i += 5;
                        }
                    }
                    if (tmp[i] == '-')
                    {
                        if (tmp[i - 1] != ' ' && tmp[i + 1] != ' ')
                        {
                            tmp = tmp.Substring(0, i) + "[min]" + tmp.Substring(i + 1);
                            i += 5;
                        }
                    }
                }
                // Forced includes that contain a space and no parenthesis, when found between
                // non-word characters, get their spaces replaced by [space], e.g. " golf course "
                // -> " golf[space]course ". They then stay one token after spaces become
                // separators. Each term is used as a regex pattern as written.
                foreach (string forcedinclude in forcedincludes.Keys)
                {
                    if (forcedinclude.IndexOf(' ') > 0 && forcedinclude.IndexOf('(')==-1 && Regex.IsMatch(tmp, @"\W" + forcedinclude + @"\W"))
                    {
                        tmp = Regex.Replace(tmp, @"(\W)" + forcedinclude + @"(\W)", "$1" + forcedinclude.Replace(" ", "[space]") + "$2");
                    }
                }
                // A letter, a spaced & and a letter or digit become [and]. A comma with no space
                // between a letter and a letter or digit gets a space after it, and a period
                // between letters gets one too, so these split into separate tokens.
                tmp = Regex.Replace(tmp, @"([a-z])\s\&\s([a-z0-9])", @"$1[and]$2",RegexOptions.IgnoreCase);
                tmp = Regex.Replace(tmp, @"([a-z]),([a-z0-9])|([a-z0-9]),([a-z])", @"$1$3, $2$4",RegexOptions.IgnoreCase);
                tmp = Regex.Replace(tmp, @"([a-z])\.([a-z])", @"$1. $2",RegexOptions.IgnoreCase);
                dbg += "text:" + tmp + "\r\n";
                // Common abbreviations become placeholders before the separators are rewritten.
                // Then slashes, semicolons, exclamation and question marks and spaced dashes
                // become periods, commas become [comma], each period becomes its own token through
                // ",.,", and spaces become commas. Example: "large pool, new roof." becomes
                // "large,pool[comma],new,roof,.,".
                tmp = tmp.ToLower().Replace("w/o", "[without]").Replace("a/c", "[aircond]").Replace("w/ own", "[withown]").
                    Replace(" ft.", " ft[dot]").
                    Replace("s.f.", "f[dot]t[dot]").Replace("s. f.", "s[dot]f[dot]").Replace("sq.", "sq[dot]").
                    Replace("w/", "[with]").
                    Replace("with out", "[without]").Replace("walk in closet", "[walk[space]in[space]closet]").Replace("hot tub", "hot[space]tub").
                    Replace("/",".").   Replace(";", ".").
                    Replace("!", ".").
                    Replace(" - ", ".").
                    Replace(",", "[comma]").
                    Replace("?", ".").
                    Replace(".", ",.,").
                    Replace("make an offer", "make[an]offer").
                    Replace(" ", ",").Replace(",,", ",").Replace(",,", ",").Replace(",,", ",");
                
                dbg += "text:" + tmp + "\r\n";
                string currsum = "";
                int currlen = 0;
                int dothen = 0;
                Dictionary<string, long> quotefrequencies = new Dictionary<string, long>();
                // Outer periods and commas are trimmed before splitting, so the example yields the
                // tokens large, pool[comma], new, roof and a final period.
                string[] rawwords = System.Text.RegularExpressions.Regex.Split(tmp.Trim().Trim('.').Trim(',').Trim(), ",");
                string prev = "";
                string prevunused = "";
                foreach (string rawword in rawwords)
                {
                    // prev holds the closer of an open bracket or quote, and while it is set
                    // tokens keep being appended. A quote is first stored as "[\"]", which the
                    // opening token does not contain, and becomes "\"" on the next token, so the
                    // opening quote cannot close itself. The token that contains the closer clears
                    // prev.
                    if (prev == "[\"]")
                        prev = "\"";
                    if (rawword.Contains("("))
                        prev = ")";
                    if (rawword.Contains("{"))
                        prev = "}";
                    if (rawword.Contains(@"""") )
                        prev = @"[""]";
                    
                    // Line enders close the phrase. Number-like tokens contain a digit, or are in
                    // stringnums after $, commas, dots and spaces are removed. Words ending in ing
                    // or found in wordlinks can extend a started phrase. A forced include is
                    // matched on the part before the first punctuation mark or digit.
                    bool forcewriting = lineenders.Contains(rawword);
                    bool beingnum = stringnums.Contains(rawword.ToLower().Replace("$", "").Replace(",", "").Replace(".", "").Replace(" ", "")) || Regex.IsMatch(rawword, @"\d");
                    bool isendingoning = rawword.ToLower().EndsWith("ing") || wordlinks.Contains(rawword.ToLower());
                    bool isforcedinclude = forcedincludes.Keys.Contains(rawword.ToLower().Split("/\\+-.1234567890,.?><=_!@#$%^&*()`~".ToCharArray())[0]);

                    // A token carrying [comma] ends the phrase with itself included, unless it is
                    // number-like. In the example, if large matches no list it is dropped, and
                    // "pool[comma]" alone is stored.
                    if (rawword.Contains("[comma]") && !beingnum && currlen <= len)
                    {
                        currsum = currsum + " " + rawword;
                        dbg += currsum + "\r\n";
                        currsum = currsum.Trim();
                        // Phrases of one character are not stored; a repeated phrase raises its
                        // count.
                        if (currsum.Length > 1)
                        {
                            if (retarr.ContainsKey(currsum))
                                retarr[currsum] = retarr[currsum] + 1;
                            else
                                retarr.Add(currsum, 1);
                        }
                        currsum = "";
                        currlen = 0;
                        dothen = 0;
                    }
                    else
                    {
                        // Tokens inside a bracket or quote run, number-like tokens and forced
                        // includes start or extend a phrase.
                        if ((prev != "" || beingnum || isforcedinclude) && !forcewriting)
                        {
                            long quotefrequency = 0;
                            if (!quotefrequencies.ContainsKey(rawword))
                                quotefrequencies.Add(rawword, quotefrequency);
                            if ((prev != "" || (isendingoning && currlen > 0) || isforcedinclude || beingnum || quotefrequency < 20000) && !forcewriting && currlen<=len)
                            {
                                // A new phrase picks up a directly preceding negative word. E.g.
                                // in "no pool", "no" is dropped on its own, then pool starts the
                                // phrase "no pool".
                                if (currsum == "" && negatives.Contains(prevunused))
                                    currsum = prevunused;
                                if(prev != "" && rawword.Contains(prev))
                                    prev = "";

                                currsum = currsum + " " + rawword;
                                currsum = currsum.Trim();
                                currlen++;
                                dothen++;
                                dbg += "\tso far { " + currsum + "]}" + "\r\n";
                            }
                            else
                                if ((isendingoning || rawword.Trim() == "." ||
                                    quotefrequency > 250000-(dothen*30000) && currsum.Trim()!="")
                                    && currlen <= len)
                            {
                                if (quotefrequency < 20000)
                                {
                                    currsum = currsum + " " + rawword;
                                    currsum = currsum.Trim();
                                    currlen++;
                                    dothen++;
                                }
                                dbg += currsum + "\r\n";
                                if (currsum.Length > 1)
                                {
                                    if (retarr.ContainsKey(currsum))
                                        retarr[currsum] = retarr[currsum] + 1;
                                    else
                                        retarr.Add(currsum, 1);
                                }

                                currsum = "";

                                currlen = 0;
                                dothen = 0;
                            }
                            else
                                if (currlen>0)
                                {
                                    // Reached once the phrase holds more than len words. close and
                                    // each are still appended; any other token stores and resets
                                    // the phrase without being added itself.
                                    if (rawword == "close" || rawword == "each")
                                    {
                                        currsum = currsum + " " + rawword;
                                        currsum = currsum.Trim();
                                        currlen++;
                                        dothen++;
                                        dbg += "\t{" + currsum + "\t[" + rawword + " " + quotefrequencies[rawword] + "]}" + "\r\n";
                                    }
                                    else
                                    {
                                        dbg += currsum + "\r\n";
                                        if (currsum.Length > 1)
                                        {
                                            if (retarr.ContainsKey(currsum))
                                                retarr[currsum] = retarr[currsum] + 1;
                                            else
                                                retarr.Add(currsum, 1);
                                        }

                                        currsum = "";

                                        currlen = 0;
                                        dothen = 0;
                                    }
                                }
                        }
                        else
                        {
                            // A line ender stores the current phrase, if there is one, and resets
                            // the counters. The line ender itself is dropped.
                            if (forcewriting)
                            {
                                if (currsum.Trim() != "")
                                {
                                    bool isuseful = false;
                                    long quotefrequency = 0;
                                    if (!isuseful)
                                    {
                                        dbg += currsum + "\r\n";
                                        if (currsum.Length > 1)
                                        {
                                            if (retarr.ContainsKey(currsum))
                                                retarr[currsum] = retarr[currsum] + 1;
                                            else
                                                retarr.Add(currsum, 1);
                                        }
                                    }
                                    else
                                    {

                                        dbg += "\t{" + currsum + "\t[" + rawword + " " + quotefrequency + "]}" + "\r\n";
                                    }
                                    currsum = "";
                                    currlen = 0;
                                    dothen = 0;
                                }
                            }
                            else
                            {
                                // A token that matched no list extends a started phrase while the
                                // phrase is within len words. With no phrase started, it is
                                // dropped unless it carries a [space] or [min] placeholder, which
                                // starts one.
                                if ((currlen > 0 || rawword.Contains("[space]") || rawword.Contains("[min]")) && currlen <= len)
                                {
                                    currsum = currsum + " " + rawword;
                                    currlen++;
                                    dothen ++;
                                }
                            }
                        }
                    }
                    // prevunused remembers the last token for the negative-word check, whether or
                    // not that token was used.
                    prevunused = rawword;
                }
                // A phrase still open at the end is stored only if it has at least two words.
                if (currsum != "" && currlen > 1)
                {
                    if (currsum.Length > 1)
                    {
                        dbg += currsum + "\r\n";
                        if (retarr.ContainsKey(currsum))
                            retarr[currsum] = retarr[currsum] + 1;
                        else
                            retarr.Add(currsum, 1);
                    }
                }
            }
            catch(Exception ex)
            {
                // A failure while splitting is logged, and the phrases collected so far are still
                // processed below.
                LogToEventLog(ex,EventLogEntryType.Error);
            }
            // Turns each raw phrase into display text. Phrases that end up empty or repeated are
            // dropped, and a repeated text keeps the count of the first raw phrase that produced
            // it.
            Dictionary<string, int> phrases = new Dictionary<string, int>();
            foreach (KeyValuePair<string, int> phrase in retarr)
            {
                string fff = phrase.Key;
                bool negative = false;
                string[] words = phrase.Key.Split(' ');
                bool trailing = true;
                // Scans from the end and strips trailing placeholders, & and connector words until
                // a real word is met. A negative word anywhere in the phrase marks it negative.
                for (int iii = words.Length-1; iii >=0; iii--)
                {
                    string aa = words[iii];
                    if (negatives.Contains(aa.ToLower()))
                        negative = true;
                    if (trailing && (aa == "[dot]" || aa == "[and]" || aa == "[comma]" || aa == "&" || wordlinks.Contains(aa.ToLower()) ))
                    {
                        fff = fff.Substring(0, fff.Length - aa.Length).Trim();
                    }
                    else
                        trailing = false;
                }
                string[] trimmedwords = fff.Split(' ');
                trailing = true;
                // The same stripping is applied at the start of the phrase.
                for (int iii = 0; iii < trimmedwords.Length; iii++ )
                {
                    string aa = trimmedwords[iii];
                    if (trailing && ( aa == "[dot]" || aa == "[and]" || aa == "[comma]" || aa == "&" || wordlinks.Contains(aa.ToLower())))
                    {
                        fff = fff.Substring(aa.Length).Trim();
                    }
                    else
                        trailing = false;
                }
                // Restores the placeholders to readable text, e.g. [with] -> "with ", [aircond] ->
                // "air condition", [min] -> "-", then trims surrounding &, commas and spaces.
                fff = fff.Replace("[comma]", ",");
                fff = fff.Replace("[space]", " ");
                fff = fff.Replace("[dot]", ".");
                fff = fff.Replace("[without]", "with out");
                fff = fff.Replace("[withown]", "with own");
                fff = fff.Replace("[with]", "with ").Replace("  ", " ");
                fff = fff.Replace("[aircond]", "air condition");
                fff = fff.Replace("[min]", "-");
                fff = fff.Replace("[sls]", "/");
                fff = fff.Replace("[an]", " an ").Replace("  ", " ");
                fff = fff.Replace("[and]", " & ").Trim().Trim('&').Trim().Trim(',');
                // Unwraps a phrase fully enclosed in braces, parentheses or quotes, then drops
                // leading filler such as also, has, with and includes, and trailing and, with and
                // located.
                if (fff.StartsWith("{") && fff.EndsWith("}"))
                    fff = fff.TrimStart('{').TrimEnd('}');

                if (fff.StartsWith("(") && fff.EndsWith(")"))
                    fff = fff.TrimStart('(').TrimEnd(')');

                if (fff.StartsWith(@"""") && fff.EndsWith(@""""))
                    fff = fff.TrimStart('"').TrimEnd('"');
                if (fff.StartsWith("also "))
                    fff = fff.Substring("also ".Length);
                    
                if (fff.StartsWith("has "))
                    fff = fff.Substring("has ".Length);
                if (fff.StartsWith("w/"))
                    fff = fff.Substring("w/".Length);
                if (fff.StartsWith("with "))
                    fff = fff.Substring("with ".Length);
                if (fff.EndsWith("w/"))
                    fff = fff.Substring(0, fff.Length - "/w".Length);
                if (fff.EndsWith(" and"))
                    fff = fff.Substring(0, fff.Length - " and".Length);
                if (fff.EndsWith(" with"))
                    fff = fff.Substring(0, fff.Length - " with".Length);
                if (fff.EndsWith(" located"))
                    fff = fff.Substring(0, fff.Length - " located".Length);
                if (fff.StartsWith("includes "))
                    fff = fff.Substring("includes ".Length);
                if (fff.StartsWith("include "))
                    fff = fff.Substring("include ".Length);
                // A phrase with no space is one word, and it survives only if its part before
                // punctuation or digits is in allowedsingle. In the example, "pool[comma]" has
                // become "pool" and survives, while a lone "new" would be cleared.
                if (fff.Replace(" ", "").Length == fff.Length)
                {
                    if (!allowedsingle.Contains(fff.ToLower().Split("/\\+-.1234567890,.?><=_!@#$%^&*()`~".ToCharArray())[0]))
                    {
                        fff = "";
                    }
                }
                else
                {

                    // For longer phrases: when the second-to-last word has a comma, a last word
                    // not in allowedsingle is cut off. Likewise, a first word ending in a comma,
                    // or followed by a word starting with one, is cut off unless it is allowed. A
                    // phrase left with one word must itself be allowed. E.g. "pool, shed" ends as
                    // "pool" when shed is not allowed.
                    string[] ps = fff.Split(' ');
                    string ps1 = ps[ps.Length - 1];
                    string ps2 = ps[ps.Length - 2];
                    if (ps2.Contains(","))
                    {
                        if (!allowedsingle.Contains(ps1))
                        {
                            fff = fff.Substring(0, fff.Length - ps1.Length).Trim(',');

                            if (fff.Replace(" ", "").Length == fff.Length)
                            {
                                if (!allowedsingle.Contains(fff))
                                {
                                    fff = "";
                                }
                            }
                        }
                    }
                    if (fff.Replace(" ", "").Length < fff.Length)
                    {
                        string[] ps22 = fff.Split(' ');
                        string ps120 = ps22[0];
                        string ps220 = ps22[1];
                        if (ps220.Trim().StartsWith(",") || ps120.Trim().EndsWith(","))
                        {
                            if (!allowedsingle.Contains(ps120.Trim(',')))
                            {
                                fff = fff.Substring(ps120.Length + 1).Trim(',').Trim();
                                if (fff.Replace(" ", "").Length == fff.Length)
                                {
                                    if (!allowedsingle.Contains(fff))
                                    {
                                        fff = "";
                                    }
                                }
                            }
                        }
                    }
                }
                fff = fff.Trim().Trim(',');
                // Negative phrases get a " (Negative)" suffix, e.g. "no pets allowed" -> "No pets
                // allowed (Negative)". A digit, any one character and a space before another digit
                // are rewritten as digit.digit, so "3. 5" -> "3.5".
                fff += (negative ? " (Negative)" : "");
                fff = Regex.Replace(fff, "([0-9]). ([0-9])", "$1.$2");
                if (fff != "")
                {
                    // The first letter is capitalised. Phrases whose first word is in
                    // removeiffirst, such as "Call now", are dropped.
                    fff = fff[0].ToString().ToUpper() + fff.Substring(1);
                    if (!phrases.ContainsKey(fff) && !removeiffirst.Contains(fff.Split(' ')[0].ToLower()))
                    {
                        phrases.Add(fff, phrase.Value);
                    }
                }
            }
            // Keeps only phrases with more than two characters once spaces, square brackets and
            // periods are ignored.
            Dictionary<string, int> result = new Dictionary<string, int>();
            foreach (KeyValuePair<string, int> kvp in phrases)
            {
                if (kvp.Key.Replace(" ", "").Replace("[","").Replace("]","").Replace(".","").Trim().Length > 2 && !result.ContainsKey(kvp.Key))
                {
                    result.Add(kvp.Key, kvp.Value);
                }
            }
            return result;
        }




        #endregion
    }
}
