/*
 * xUnit tests of the running service. MasterService prepares a folder with the three exports and a
 * SyncModeTargets.txt naming a target folder, then waits until the first round has sent the
 * package and deleted the exports. Through IClassFixture, xUnit builds it once and shares it
 * across ServiceTests. The tests call the operations over net.tcp and check the rebuilt indexes
 * through the listing ids that Ids pulls out of each answer. ChildTests starts its own instance
 * that holds only a package.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.ServiceModel;
using Xunit;

namespace NCIndex
{
    /// <summary>
    /// A master instance whose first round rebuilds the indexes from the exports and hands the package on.
    /// </summary>
    public class MasterService : Service
    {
        public MasterService() : base(folder =>
        {
            Directory.CreateDirectory(Path.Combine(folder, "target"));
            File.WriteAllText(Path.Combine(folder, "SyncModeTargets.txt"), Path.Combine(folder, "target") + "\n");
            ServiceTests.WriteExports(folder);
        })
        {
            string package = Path.Combine(Folder, "target", "package.zip");
            // The package reaching the target and listing.xml disappearing together mean a whole
            // round finished, since the exports are deleted only after the copy.
            WaitFor(() => File.Exists(package) && !File.Exists(Path.Combine(Folder, "listing.xml")));
            using (ZipArchive zip = ZipFile.OpenRead(package))
                Package = zip.Entries.Select(entry => entry.Name).OrderBy(name => name).ToArray();
        }

        public string[] Package;
    }

    public class ServiceTests : IClassFixture<MasterService>
    {
        private readonly MasterService service;

        public ServiceTests(MasterService service)
        {
            this.service = service;
        }

        internal static void WriteExports(string folder)
        {
            // Four listings: 11 and 12 in city 100 and 13 in city 101, all with state_id 1 and
            // California in regiontext. Listing 14 is in Texas, with state_id 2 and active 0.
            // Prices of 500000, 300000, 900000 and 250000 drive the sorting checks.
            File.WriteAllText(Path.Combine(folder, "listing.xml"), "<rows>" +
                Listing("11", "1", "100", "1000", "90291", "1", "Single Family", "500000", "Venice Los Angeles California", "Sunny home near the beach", "1") +
                Listing("12", "1", "100", "1001", "", "2", "Condo", "300000", "Hollywood Los Angeles California", "Condo with granite kitchen", "1") +
                Listing("13", "1", "101", "1002", "", "1", "Single Family", "900000", "La Jolla San Diego California", "Ocean view villa", "1") +
                Listing("14", "2", "102", "1003", "78751", "1", "Single Family", "250000", "Hyde Park Austin Texas", "Ranch house", "0") +
                "</rows>");
            File.WriteAllText(Path.Combine(folder, "agent.xml"), "<rows><row><id>7</id><name>Jane Smith</name><office_id>3</office_id></row></rows>");
            File.WriteAllText(Path.Combine(folder, "office.xml"), "<rows><row><id>3</id><name>Sunset Realty</name></row></rows>");
        }

        private static string Listing(string id, string state, string city, string neighborhood, string zip, string type, string typename, string price, string regiontext, string description, string active)
        {
            return "<row><id>" + id + "</id><state_id>" + state + "</state_id><region_city_id>" + city + "</region_city_id><region_neighborhood_id>" + neighborhood +
                "</region_neighborhood_id><region_zip_id>" + zip + "</region_zip_id><listing_type_id>" + type + "</listing_type_id><listing_type>" + typename + "</listing_type><price>" + price +
                "</price><regiontext>" + regiontext + "</regiontext><description>" + description + "</description><active>" + active + "</active></row>";
        }

        /// <summary>
        /// The ids of the listings a search answers, in order.
        /// </summary>
        internal static string Ids(DataSet result)
        {
            // The fields text is expected to start with the id, so splitting on quotes puts it at
            // index 3: {"id":"11",... gives {, id, :, 11. A result with no rows gives an empty
            // string.
            return string.Join(",", result.Tables["results"].Rows.Cast<DataRow>().Select(row => ((string)row["fields"]).Split('"')[3]));
        }

        private DataSet Search(string searchtype, string plainquery, params string[] filters)
        {
            Dictionary<string, string> Filters = new Dictionary<string, string>();
            // Takes filter names and values in pairs; every call sorts by price descending and
            // asks for the first page of ten.
            for (int i = 0; i < filters.Length; i += 2)
                Filters.Add(filters[i], filters[i + 1]);
            return service.Client.Search(searchtype, plainquery, Filters, "price", "desc", 1, 10);
        }

        [Fact]
        public void MasterRoundIndexesTheExportsAndHandsThePackageOn()
        {
            Assert.Equal(new[] { "agent.xml", "listing.xml", "office.xml" }, service.Package);
            Assert.False(File.Exists(Path.Combine(service.Folder, "agent.xml")));
            // All three California listings hold california in their content and come back in
            // price order 900000, 500000, 300000; listing 14 is left out.
            Assert.Equal("13,11,12", Ids(Search("property", "california")));
        }

        [Fact]
        public void AFailedRoundIsLoggedAndTriedAgainAndTheNextSearchSeesTheRebuild()
        {
            Assert.Equal("", Ids(Search("agent", "jones")));
            string agents = Path.Combine(service.Folder, "agent.xml");
            // Truncated XML makes ReadRows throw, so the round is logged with that method in the
            // stack and agent.xml stays in place.
            File.WriteAllText(agents, "<rows><row><id>8</id>");
            service.WaitFor(() => Directory.GetFiles(Path.Combine(service.Folder, "eventlog"), "*.log", SearchOption.AllDirectories).Any(log => File.ReadAllText(log).Contains("Updater.ReadRows")));
            Assert.True(File.Exists(agents));
            File.WriteAllText(agents, "<rows><row><id>7</id><name>Jane Smith</name></row><row><id>8</id><name>Bob Jones</name></row></rows>");
            // The file disappearing marks a completed round, and the search right after it must
            // already see agent 8.
            service.WaitFor(() => !File.Exists(agents));
            Assert.Equal("8", Ids(Search("agent", "jones")));
        }

        [Fact]
        public void ListingSearchFiltersByRegionTypeAndPriceSortsAndPages()
        {
            Dictionary<string, string> Filters = new Dictionary<string, string> { { "regionid", "100" }, { "listing_type", "residential" }, { "from_price", "200000" }, { "to_price", "600000" } };
            // Both city-100 listings fall within 200000 to 600000 and are expected to count as
            // residential, so totalHits is 2. Ascending price puts 12 (300000) first, so page 2
            // with one per page holds 11.
            DataSet result = service.Client.Search("property", "", Filters, "price", "asc", 2, 1);
            Assert.Equal("11", Ids(result));
            Assert.Equal("2", result.Tables["meta"].Rows[0]["totalHits"]);
            Assert.Equal("1", result.Tables["results"].Rows[0]["index"]);
            // The price comes back as its stored text.
            Assert.Contains("\"price\":\"500000\"", (string)result.Tables["results"].Rows[0]["fields"]);
        }

        [Fact]
        public void AgentAndOfficeSearchesAnswerFromTheirIndexes()
        {
            Assert.Equal("7", Ids(Search("agent", "jane")));
            Assert.Equal("3", Ids(Search("office", "sunset")));
        }

        [Fact]
        public void OldSearchFiltersTheTextQueryByRegion()
        {
            // Only listing 12's description holds granite, and it lies in city 100.
            DataSet result = service.Client.OldSearch("property", "granite", new Dictionary<string, string> { { "regionid", "100" } }, "", "", 1, 10);
            Assert.Equal("12", Ids(result));
        }

        [Fact]
        public void GetRegionFindsTheNeighborhoodCityStateAndZip()
        {
            string text = "3 bedroom home in Venice, Los Angeles CA", dbg = "", bestid, besttext;
            // GetRegion is expected to pick neighborhood 1000 from its name together with its
            // city, to spell out the full region, and to take the matched words out of text.
            service.Client.GetRegion(ref text, ref dbg, out bestid, out besttext, 0);
            Assert.Equal("1000", bestid);
            Assert.Contains("Venice, Los Angeles, California", besttext);
            Assert.DoesNotContain("Venice", text);
            text = "home in Los Angeles";
            service.Client.GetRegion(ref text, ref dbg, out bestid, out besttext, 0);
            Assert.Equal("100", bestid);
            // A zip alone is expected to map back to its neighborhood 1000, and the described
            // region ends with the zip.
            text = "condo in 90291";
            service.Client.GetRegion(ref text, ref dbg, out bestid, out besttext, 0);
            Assert.Equal("1000", bestid);
            Assert.Contains("California, 90291", besttext);
            // The repeated name is still expected to yield one best region.
            text = "Home in Venice. Walk to Venice beach";
            service.Client.GetRegion(ref text, ref dbg, out bestid, out besttext, 0);
            Assert.Equal("1000", bestid);
        }

        [Fact]
        public void GetEntsFindsTheFeaturePhrases()
        {
            // Feature phrases are expected as keys in sentence case, whatever their case in the
            // text.
            Dictionary<string, int> ents = service.Client.GetEnts("Beautiful home with granite countertops, hardwood floors and a swimming pool. Close to the beach!", 5);
            Assert.Contains("Granite countertops", ents.Keys);
            Assert.Contains("Hardwood floors", ents.Keys);
            Assert.Contains("Swimming pool", ents.Keys);
        }

        [Fact]
        public void AddOrUpdateItemAnswersOK()
        {
            Assert.Equal("OK", service.Client.AddOrUpdateItem("listing", "id=15").Tables[0].Rows[0][0]);
        }

        [Fact]
        public void RegionTextFilterFindsOnlyListingsWhoseRegionTextHoldsTheWords()
        {
            // Lower-case san diego still matches, and the Los Angeles results follow the helper's
            // price-descending order.
            Assert.Equal("11,12", Ids(Search("property", "", "regiontext", "Los Angeles")));
            Assert.Equal("13", Ids(Search("property", "", "regiontext", "san diego")));
        }

        [Fact]
        public void ZipAndStateRegionIdsSelectTheirListings()
        {
            Assert.Equal("11", Ids(Search("property", "", "regionid", "zip_90291")));
            // Listing 13 matches although its text lacks home, so not every query word has to
            // occur.
            Assert.Equal("13,11,12", Ids(Search("property", "home california", "regionid", "CA")));
        }

        [Fact]
        public void AnyFilterValuesAreIgnored()
        {
            // The values any and Any and an empty value are expected to drop their filter. Only
            // the 300000 listing of city 100 stays under to_price 400000, and regionid 1 with no
            // price bounds yields all three state 1 listings.
            Assert.Equal("12", Ids(Search("property", "", "regionid", "100", "listing_type", "any", "from_price", "any", "to_price", "400000")));
            Assert.Equal("13,11,12", Ids(Search("property", "california", "regionid", "1", "from_price", "Any", "to_price", "")));
        }

        [Fact]
        public void InactiveListingsAreSearchedOnlyWhenAskedFor()
        {
            // The Texas listing is inactive, so it appears only when active 0 is given.
            Assert.Equal("14", Ids(Search("property", "", "regionid", "TX", "active", "0", "from_price", "1")));
            Assert.Equal("", Ids(Search("property", "", "regionid", "TX", "from_price", "1")));
        }

        [Fact]
        public void AnUnknownRegionIsAFault()
        {
            // Both the unknown id 555 and the unknown abbreviation ZZ are expected to come back to
            // the client as faults.
            Assert.Throws<FaultException>(() => service.Client.OldSearch("property", "home", new Dictionary<string, string> { { "regionid", "555" } }, "", "", 1, 10));
            Assert.Throws<FaultException>(() => Search("property", "home", "regionid", "ZZ"));
        }
    }

    public class ChildTests
    {
        [Fact]
        public void ChildRoundInstallsThePackage()
        {
            // A separate instance, started and stopped within this test, whose folder holds
            // package.zip with the three exports and none of the loose files.
            using (Service child = new Service(folder =>
            {
                ServiceTests.WriteExports(folder);
                using (ZipArchive package = ZipFile.Open(Path.Combine(folder, "package.zip"), ZipArchiveMode.Create))
                    foreach (string export in new[] { "listing.xml", "agent.xml", "office.xml" })
                    {
                        package.CreateEntryFromFile(Path.Combine(folder, export), export);
                        File.Delete(Path.Combine(folder, export));
                    }
            }))
            {
                // The package disappearing marks the installing round; the searches after it need
                // indexes rebuilt from the package contents.
                child.WaitFor(() => !File.Exists(Path.Combine(child.Folder, "package.zip")));
                Assert.Equal("12", ServiceTests.Ids(child.Client.Search("property", "granite", new Dictionary<string, string>(), "", "", 1, 10)));
                Assert.Equal("7", ServiceTests.Ids(child.Client.Search("agent", "smith", new Dictionary<string, string>(), "", "", 1, 10)));
            }
        }
    }
}
