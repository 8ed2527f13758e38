using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Xml;
using Lucene.Net.Analysis.Standard;
using Lucene.Net.Documents;
using Lucene.Net.Index;
using Lucene.Net.Store;
using Lucene.Net.Util;

namespace NCIndex
{
    /// <summary>
    /// Fills the indexes that the searches open: the master rebuilds them from the exports and hands
    /// them on as package.zip to the folders in SyncModeTargets.txt; a child rebuilds its own from that package.
    /// </summary>
    public static class Updater
    {
        /// <summary>
        /// Checked by Rounds only before each sleep, so setting it ends a loop only after the round
        /// in progress completes, even one that is still sleeping.
        /// </summary>
        public static bool stop = false;
        private static string[] exports = new string[] { "listing.xml", "agent.xml", "office.xml" };

        public static void Update()
        {
            Rounds(folder =>
            {
                if (!Rebuild(folder))
                    return;
                string package = folder + "\\package.zip";
                // Removes the previous package first, since ZipArchiveMode.Create needs a file
                // that does not exist yet.
                File.Delete(package);
                using (ZipArchive zip = ZipFile.Open(package, ZipArchiveMode.Create))
                {
                    foreach (string export in exports)
                        if (File.Exists(folder + "\\" + export))
                            zip.CreateEntryFromFile(folder + "\\" + export, export);
                }
                // Blank lines are skipped, and each copy overwrites a package the target has not
                // consumed yet. A missing list file or a failed copy throws here, before the
                // exports are deleted, so the next round rebuilds and sends again.
                foreach (string target in File.ReadAllLines(folder + "\\SyncModeTargets.txt"))
                    if (target.Trim() != "")
                        File.Copy(package, Path.Combine(target.Trim(), "package.zip"), true);
                foreach (string export in exports)
                    File.Delete(folder + "\\" + export);
            });
        }

        public static void UpdateFromPackage()
        {
            Rounds(folder =>
            {
                string package = folder + "\\package.zip";
                if (!File.Exists(package))
                    return;
                using (ZipArchive zip = ZipFile.OpenRead(package))
                {
                    foreach (ZipArchiveEntry entry in zip.Entries)
                        entry.ExtractToFile(folder + "\\" + entry.Name, true);
                }
                // Runs only after every entry has been written out; if it throws, the package
                // stays and the whole install repeats next round.
                Rebuild(folder);
                File.Delete(package);
                foreach (string export in exports)
                    File.Delete(folder + "\\" + export);
            });
        }

        /// <summary>
        /// Runs a role's round on the service folder every few seconds until stop is set; a failed round
        /// goes to the event log and is tried again next round.
        /// </summary>
        private static void Rounds(Action<string> round)
        {
            while (!stop)
            {
                Thread.Sleep(5000);
                try
                {
                    round(AppDomain.CurrentDomain.BaseDirectory);
                }
                catch (Exception ex)
                {
                    IndexManager.LogToEventLog(ex, EventLogEntryType.Error);
                }
            }
        }

        /// <summary>
        /// Rebuilds the indexes of each export in the folder; false when there is none.
        /// </summary>
        private static bool Rebuild(string folder)
        {
            bool rebuilt = false;
            foreach (string export in exports.Where(export => File.Exists(folder + "\\" + export)))
            {
                List<Dictionary<string, string>> rows = ReadRows(folder + "\\" + export);
                if (export == "agent.xml")
                    Write(IndexManager.INDEX_DIRagents, rows);
                else if (export == "office.xml")
                    Write(IndexManager.INDEX_DIRoffices, rows);
                else
                {
                    Dictionary<string, List<Dictionary<string, string>>> listings = new Dictionary<string, List<Dictionary<string, string>>>();
                    // Every state abbreviation, plus all, gets an _active and an _inactive list
                    // before any row is read. Each of these indexes is therefore rewritten on
                    // every listings rebuild, and is left empty if no row falls in it.
                    foreach (string stateabb in IndexManager.StateID_Abbs.Values.Concat(new string[] { "all" }))
                    {
                        listings.Add(stateabb + "_active", new List<Dictionary<string, string>>());
                        listings.Add(stateabb + "_inactive", new List<Dictionary<string, string>>());
                    }
                    foreach (Dictionary<string, string> row in rows)
                    {
                        IndexManager.AddRegionIDs(row);
                        // Only an active column equal to 0 marks a row inactive; a missing column
                        // or any other value counts as active. For example, a row with state_id 2
                        // and active 0 lands in state 2's abbreviation plus _inactive, and in
                        // all_inactive. A state_id with no entry in StateID_Abbs throws and fails
                        // the round.
                        string active = row.ContainsKey("active") && row["active"] == "0" ? "_inactive" : "_active";
                        listings[IndexManager.StateID_Abbs[row["state_id"]] + active].Add(row);
                        listings["all" + active].Add(row);
                    }
                    foreach (KeyValuePair<string, List<Dictionary<string, string>>> listing in listings)
                        Write(new DirectoryInfo(IndexManager.INDEX_DIRlistings + listing.Key), listing.Value);
                }
                rebuilt = true;
            }
            if (rebuilt)
            {
                // Done only when something was rewritten. Dropping the cached readers and searcher
                // queues, each under its own lock, keeps later searches from answering from the
                // replaced indexes.
                lock (IndexManager.Readers)
                    IndexManager.Readers.Clear();
                lock (IndexManager.SearchersQueues)
                    IndexManager.SearchersQueues.Clear();
            }
            return rebuilt;
        }

        private static List<Dictionary<string, string>> ReadRows(string path)
        {
            List<Dictionary<string, string>> rows = new List<Dictionary<string, string>>();
            XmlDocument xml = new XmlDocument();
            xml.Load(path);
            // Every row element in the document counts, at any depth, and its child elements
            // become a column name mapped to inner text. Two children with the same name throw in
            // ToDictionary, and malformed XML throws from Load.
            foreach (XmlNode row in xml.GetElementsByTagName("row"))
                rows.Add(row.ChildNodes.OfType<XmlElement>().ToDictionary(column => column.Name, column => column.InnerText));
            return rows;
        }

        private static void Write(DirectoryInfo path, List<Dictionary<string, string>> rows)
        {
            IndexWriterConfig config = new IndexWriterConfig(LuceneVersion.LUCENE_48, new StandardAnalyzer(LuceneVersion.LUCENE_48));
            // CREATE replaces whatever index the directory held, so each write is a full rebuild;
            // disposing the writer commits the documents.
            config.OpenMode = OpenMode.CREATE;
            using (FSDirectory directory = FSDirectory.Open(path))
            using (IndexWriter writer = new IndexWriter(directory, config))
            {
                foreach (Dictionary<string, string> row in rows)
                    writer.AddDocument(ToDocument(row));
            }
        }

        /// <summary>
        /// Every column stored under its own name: ids and updated as exact terms, numbers as float
        /// fields for the ranges and sorts, other text (regionids too) analysed; content for the plain query.
        /// </summary>
        private static Document ToDocument(Dictionary<string, string> row)
        {
            Document doc = new Document();
            float number;
            foreach (KeyValuePair<string, string> column in row)
            {
                if (column.Key == "id" || column.Key.EndsWith("_id") || column.Key == "updated")
                    doc.Add(new StringField(column.Key, column.Value, Field.Store.YES));
                else if (column.Key != "regionids" && float.TryParse(column.Value, out number))
                {
                    // For example, price 500000 is stored as the text 500000 for the returned
                    // fields, and indexed, unstored, as the float 500000.
                    doc.Add(new StoredField(column.Key, column.Value));
                    doc.Add(new SingleField(column.Key, number, Field.Store.NO));
                }
                else
                    doc.Add(new TextField(column.Key, column.Value, Field.Store.YES));
            }
            // Joins every column value with spaces, ids and numbers included, so a plain query for
            // california matches any row whose regiontext holds that word.
            doc.Add(new TextField("content", string.Join(" ", row.Values), Field.Store.NO));
            return doc;
        }
    }
}
