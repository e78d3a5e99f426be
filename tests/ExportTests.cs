/*
 * Runs ExportCommand.ExportModelToSkyCiv on a model from Models.Open, optionally edited as JSON
 * first, against a local SkyCivApiServer. Each test then checks the JSON file the server saved,
 * the dialogs shown and the link written to the log. Each test instance gets its own temp folder
 * and its own server on a random port, and Dispose stops the server and deletes the folder. The
 * helpers Node, IdOf and MemberBetween find saved nodes by coordinates and members by their end
 * nodes. They throw InvalidOperationException unless there is exactly one match, which tests use
 * to prove that a node or member is absent.
 */
using System;
using System.IO;
using System.Linq;
using EvneRia.Commands;
using EvneRia.Models;
using EvneRia.Services;
using Newtonsoft.Json.Linq;
using SkyCivApi;
using SolidWorks.Interop.sldworks;
using Xunit;

namespace EvneRia.Tests
{
    /// <summary>The Export command against the SkyCiv API stand-in (job 2).</summary>
    public class ExportTests : IDisposable
    {
        /// <summary>
        /// A fresh folder for each test instance keeps one test's saved files and link log away
        /// from the others.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "skyciv-" + Guid.NewGuid().ToString("N"));
        private readonly string _links;
        private readonly SkyCivApiServer _server;

        public ExportTests()
        {
            _links = Path.Combine(_folder, "links.txt");
            // The port falls in 18000 to 19999. The username and key given here match what
            // box_settings sends below, and the wrong-key test changes only the key.
            _server = new SkyCivApiServer(18000 + new Random().Next(2000), "export-user", "export-key", _folder);
            _server.Start();
            // Points the export at the local server, and points CHROME_STUB_LOG at the file from
            // which the first test reads the opened link.
            Environment.SetEnvironmentVariable("SKYCIV_API_URL", _server.Url);
            Environment.SetEnvironmentVariable("CHROME_STUB_LOG", _links);
            // The stubs folder is found four levels above Models.Dir and put first on PATH, so a
            // program looked up by name there is found before any other.
            string stubs = Path.GetFullPath(Path.Combine(Models.Dir, "..", "..", "..", "..", "stubs"));
            Environment.SetEnvironmentVariable("PATH", stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
            // box_settings is static and shared, so it is reset for every test. filepath /Tests/
            // and filename Frame make the server save to Tests/Frame.json under _folder, the file
            // Saved reads.
            SolidworksApp.box_settings = new DialogSettings
            {
                username = "export-user", token_ID = "export-key", filename = "Frame", filepath = "/Tests/",
                node_tol = 0.05, snap_tol = 0.01
            };
        }

        public void Dispose()
        {
            _server.Dispose();
            // Only SKYCIV_API_URL is cleared; PATH and CHROME_STUB_LOG keep this test's values
            // until the next constructor sets them.
            Environment.SetEnvironmentVariable("SKYCIV_API_URL", null);
            // The recursive delete removes the saved model and the link log along with the folder.
            Directory.Delete(_folder, true);
        }

        /// <summary>
        /// Read fresh on every access, so it throws if the export saved nothing.
        /// </summary>
        private JObject Saved => JObject.Parse(File.ReadAllText(Path.Combine(_folder, "Tests", "Frame.json")));

        /// <summary>Changes the frame's weldment profile (and its cut list) to standard\type\size.</summary>
        internal static void Profile(JObject model, string standard, string type, string size)
        {
            // The path is rebuilt from the three parts; for example, ansi inch, c channel, 3 x 5.0
            // gives ...\weldment profiles\ansi inch\c channel\3 x 5.0.sldlfp. Only the first
            // WeldMemberFeat is changed.
            var features = (JArray)model["features"];
            features.First(f => (string)f["type"] == "WeldMemberFeat")["profile"] =
                $@"C:\Program Files\SOLIDWORKS Corp\SOLIDWORKS\lang\english\weldment profiles\{standard}\{type}\{size}.sldlfp";
            JToken cutList = features.First(f => (string)f["type"] == "CutListFolder");
            // The cut list name gets the size with a <1> suffix and its Description the bare size,
            // keeping the cut list consistent with the new profile.
            cutList["name"] = size + "<1>";
            cutList["properties"]["Description"] = size;
        }

        /// <summary>
        /// Each coordinate is matched within 1e-6 rather than exactly. Single throws if there is no
        /// such node or more than one.
        /// </summary>
        private static JObject Node(JObject model, double x, double y, double z) =>
            ((JObject)model["nodes"]).Properties().Select(p => (JObject)p.Value)
                .Single(n => Math.Abs((double)n["x"] - x) < 1e-6 && Math.Abs((double)n["y"] - y) < 1e-6 && Math.Abs((double)n["z"] - z) < 1e-6);

        /// <summary>
        /// A node's id is the name of the JSON property holding it, reached through its parent. The
        /// model argument is not used.
        /// </summary>
        private static string IdOf(JObject model, JObject node) => ((JProperty)node.Parent).Name;

        /// <summary>
        /// End order is ignored, so a member matches with its nodes either way round.
        /// </summary>
        private static JObject MemberBetween(JObject model, JObject a, JObject b)
        {
            string idA = IdOf(model, a), idB = IdOf(model, b);
            return ((JObject)model["members"]).Properties().Select(p => (JObject)p.Value).Single(m =>
                ((string)m["node_A"] == idA && (string)m["node_B"] == idB) || ((string)m["node_A"] == idB && (string)m["node_B"] == idA));
        }

        [Fact]
        public void Export_saves_the_frame_in_SkyCiv_and_opens_the_link()
        {
            SldWorks sw = Models.Open();
            using (var dialogs = new DialogWatcher())
            {
                Ui.Run(new ExportCommand().ExportModelToSkyCiv(sw));
                // No dialog at all means no section question and no error.
                Assert.Empty(dialogs.Dialogs);
            }
            // Each structural member's definition is given back after its profile is read
            Assert.Equal(0, ((ModelDoc2)sw.ActiveDoc).SelectionAccesses);

            JObject model = Saved;
            Assert.Equal("m", (string)model["settings"]["units"]["length"]);
            Assert.Equal("y", (string)model["settings"]["vertical_axis"]);

            // The frame: the column feet sit on the base plates' centres, the beam joins the column heads
            JObject foot = Node(model, 0, -0.01, 0), head = Node(model, 0, 4, 0), otherHead = Node(model, 6, 4, 0);
            // MemberBetween throws here if the column or the beam is missing or duplicated.
            JObject column = MemberBetween(model, foot, head);
            JObject beam = MemberBetween(model, head, otherHead);

            // Its section is W8x31 from SkyCiv's library, of the cut list's material
            string sectionId = (string)beam["section_id"];
            // Column and beam share one section id, so the one profile yields a single section
            // entry.
            Assert.Equal(sectionId, (string)column["section_id"]);
            JToken section = model["sections"][sectionId];
            Assert.Equal(new[] { "American", "AISC", "W shapes", "W8x31" }, section["load_section"].ToObject<string[]>());
            JToken material = model["materials"][(string)section["material_id"]];
            Assert.Equal("ASTM A36 Steel", (string)material["name"]);
            Assert.Equal("steel", (string)material["class"]);
            Assert.Equal(2e11, (double)material["elasticity_modulus"]);
            Assert.Equal(7850, (double)material["density"]);

            // The two base plates, on existing nodes
            JObject plates = (JObject)model["plates"];
            Assert.Equal(2, plates.Count);
            // Each plate refers to four node ids.
            Assert.All(plates.Properties(), p => Assert.Equal(4, ((JArray)p.Value["nodes"]).Count));

            // The link must be the server's file URL for the saved path; Trim drops any trailing
            // newline in the log.
            Assert.Equal(_server.BaseUrl + "/files/Tests/Frame.json", File.ReadAllText(_links).Trim());
        }

        [Fact]
        public void Members_from_a_sketch_beneath_their_structural_member_get_its_library_section()
        {
            using (var dialogs = new DialogWatcher())
            {
                // Moving the 3D sketch from the top-level features into the structural member's
                // subFeatures checks that members found there still take the member's W8x31
                // profile.
                Ui.Run(new ExportCommand().ExportModelToSkyCiv(Models.Open(m =>
                {
                    var features = (JArray)m["features"];
                    JToken sketch = features.First(f => (string)f["type"] == "3DProfileFeature");
                    sketch.Remove();
                    features.First(f => (string)f["type"] == "WeldMemberFeat")["subFeatures"] = new JArray(sketch);
                })));
                Assert.Empty(dialogs.Dialogs);
            }

            JObject model = Saved;
            JObject beam = MemberBetween(model, Node(model, 0, 4, 0), Node(model, 6, 4, 0));
            Assert.Equal("W8x31", (string)model["sections"][(string)beam["section_id"]]["load_section"][3]);
        }

        [Fact]
        public void Export_with_a_wrong_key_saves_the_redacted_request_and_shows_why()
        {
            // Only the key is wrong. The start time is taken one second early so that coarse file
            // timestamps cannot hide the new request file.
            SolidworksApp.box_settings.token_ID = "wrong-secret-key";
            DateTime before = DateTime.Now.AddSeconds(-1);

            using (var dialogs = new DialogWatcher())
            {
                Ui.Run(new ExportCommand().ExportModelToSkyCiv(Models.Open()));
                // Waits for one dialog before its text is checked.
                dialogs.WaitFor(1);
                Assert.Contains("invalid username or key", dialogs.All);
                // The message names the folder the request was saved in.
                Assert.Contains(LoggerService.RequestsDirectory, dialogs.All);
            }

            // Takes the newest request file written since the test started, since earlier runs may
            // have left others in that folder.
            string saved = new DirectoryInfo(LoggerService.RequestsDirectory).GetFiles("*.json")
                .Where(f => f.LastWriteTime >= before).OrderBy(f => f.LastWriteTime).Last().FullName;
            string request = File.ReadAllText(saved);
            // The saved request keeps the username but replaces the key with a marker, and the key
            // text appears nowhere in the file.
            Assert.DoesNotContain("wrong-secret-key", request);
            Assert.Equal("***REDACTED***", (string)JObject.Parse(request)["auth"]["key"]);
            Assert.Equal("export-user", (string)JObject.Parse(request)["auth"]["username"]);
            // After the refusal nothing was saved and no link was opened.
            Assert.False(Directory.Exists(Path.Combine(_folder, "Tests")));
            Assert.False(File.Exists(_links));
        }

        [Fact]
        public void An_unsupported_profile_is_asked_about_and_answered_yes_exported_with_its_dimensions()
        {
            // Answering Yes lets the export go on and send the tube as a hollow rectangle built
            // from the size text 50 x 30 x 2.6: height 50, width 30, thickness 2.6.
            using (var dialogs = new DialogWatcher("Yes"))
            {
                Ui.Run(new ExportCommand().ExportModelToSkyCiv(Models.Open(m => Profile(m, "iso", "rectangular tube", "50 x 30 x 2.6"))));
                Assert.Contains("Some of the Sections did not find match", dialogs.All);
                Assert.Contains("50 x 30 x 2.6 : Profile Not Supported", dialogs.All);
            }

            JObject model = Saved;
            JObject beam = MemberBetween(model, Node(model, 0, 4, 0), Node(model, 6, 4, 0));
            JToken section = model["sections"][(string)beam["section_id"]];
            Assert.Equal("hollow rectangle", (string)section["info"]["shape"]);
            Assert.Equal(50, (double)section["info"]["dimensions"]["height"]);
            Assert.Equal(30, (double)section["info"]["dimensions"]["width"]);
            Assert.Equal(2.6, (double)section["info"]["dimensions"]["thickness"]);
        }

        [Fact]
        public void A_section_missing_from_the_library_is_asked_about_and_answered_no_nothing_is_sent()
        {
            using (var dialogs = new DialogWatcher("No"))
            {
                // W8x999 is not in the library. Answering No stops the export after that single
                // dialog.
                Ui.Run(new ExportCommand().ExportModelToSkyCiv(Models.Open(m => Profile(m, "ansi inch", "w section", "W8x999"))));
                Assert.Contains("W8x999", dialogs.All);
                Assert.Single(dialogs.Dialogs);
            }

            Assert.False(Directory.Exists(Path.Combine(_folder, "Tests")));
            Assert.False(File.Exists(_links));
        }

        [Fact]
        public void Members_come_from_the_sketch_lines_not_from_the_bodies_edges()
        {
            using (new DialogWatcher())
                Ui.Run(new ExportCommand().ExportModelToSkyCiv(Models.Open()));

            // Above the base plates: the column heads, joined to the feet and to each other, and nothing else
            JObject model = Saved;
            // Nodes with y above 0 lie above the base plates. Exactly the two column heads must be
            // there, and exactly three members (two columns and the beam) may touch them, so body
            // edges add no nodes or members.
            var above = ((JObject)model["nodes"]).Properties().Where(p => (double)p.Value["y"] > 0).Select(p => p.Name).ToList();
            Assert.Equal(new[] { IdOf(model, Node(model, 0, 4, 0)), IdOf(model, Node(model, 6, 4, 0)) }.OrderBy(id => id), above.OrderBy(id => id));
            Assert.Equal(3, ((JObject)model["members"]).Properties().Count(p => above.Contains((string)p.Value["node_A"]) || above.Contains((string)p.Value["node_B"])));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void An_arc_in_the_frame_sketch_joins_only_its_own_ends(bool beneathTheMember)
        {
            using (var dialogs = new DialogWatcher())
            {
                Ui.Run(new ExportCommand().ExportModelToSkyCiv(Models.Open(m =>
                {
                    // The beam becomes an arch over the column heads, in a top-level sketch or in one beneath the structural member
                    var features = (JArray)m["features"];
                    JToken sketch = features.First(f => (string)f["type"] == "3DProfileFeature");
                    // Removing the last line, the beam, and adding an arc from (6,4,0) to (0,4,0)
                    // about (3,4,0) turns the beam into an arch.
                    sketch["sketch"]["lines"].Last.Remove();
                    sketch["sketch"]["arcs"] = JArray.Parse("[{ 'center': [3, 4, 0], 'start': [6, 4, 0], 'end': [0, 4, 0] }]");
                    if (beneathTheMember)
                    {
                        sketch.Remove();
                        features.First(f => (string)f["type"] == "WeldMemberFeat")["subFeatures"] = new JArray(sketch);
                    }
                })));
                Assert.Empty(dialogs.Dialogs);
            }

            JObject model = Saved;
            JObject head = Node(model, 0, 4, 0), otherHead = Node(model, 6, 4, 0);
            // One member must join the arc's ends. No member may run from a foot to the other
            // column's head, and the arc's centre must not become a node.
            MemberBetween(model, head, otherHead);
            Assert.Throws<InvalidOperationException>(() => MemberBetween(model, Node(model, 0, -0.01, 0), otherHead));
            Assert.Throws<InvalidOperationException>(() => MemberBetween(model, Node(model, 6, -0.01, 0), head));
            Assert.Throws<InvalidOperationException>(() => Node(model, 3, 4, 0));
        }

        [Fact]
        public void A_plate_edge_arc_across_180_degrees_gets_members_along_it_between_its_own_points()
        {
            // A slab: an arc about (10, 0, 0), counter-clockwise about +y from 150 to 240 degrees (from +z towards +x),
            // closed by a chord; a post of the frame's sketch stands on the arc's start
            double[] P(double deg) => new[] { 10 + 2 * Math.Sin(deg * Math.PI / 180), 0, 2 * Math.Cos(deg * Math.PI / 180) };
            // P(deg) is the point at radius 2 about (10,0,0) in the y = 0 plane, with x from the
            // sine and z from the cosine. For example, P(150) is about (11, 0, -1.732), P(180) is
            // (10, 0, -2) and P(240) is about (8.268, 0, -1).
            using (var dialogs = new DialogWatcher())
            {
                // Adds the slab body and an extrusion feature that owns it, plus a sketch line
                // from P(150) up to (11, 3, -1.732) as the post.
                Ui.Run(new ExportCommand().ExportModelToSkyCiv(Models.Open(m =>
                {
                    ((JArray)m["bodies"]).Add(JObject.FromObject(new { name = "Slab", faces = new[] { new { loops = new[] { new { edges = new object[] {
                        new { arc = new { center = new[] { 10.0, 0, 0 }, axis = new[] { 0.0, 1, 0 }, start = P(150), end = P(240) } },
                        new { line = new[] { P(240), P(150) } } } } } } } }));
                    ((JArray)m["features"]).Add(JObject.FromObject(new { name = "Slab", type = "Extrusion", bodies = new[] { "Slab" } }));
                    ((JArray)m["features"].First(f => (string)f["type"] == "3DProfileFeature")["sketch"]["lines"]).Add(JArray.FromObject(new[] { P(150), new[] { 11, 3, P(150)[2] } }));
                })));
                Assert.Empty(dialogs.Dialogs);
            }

            JObject model = Saved;
            var at = ((JObject)model["nodes"]).Properties().ToDictionary(p => p.Name, p => new[] { (double)p.Value["x"], (double)p.Value["y"], (double)p.Value["z"] });
            // A node counts as on the arc if it lies in y = 0 at distance 2 from (10,0,0), within
            // 1e-6.
            bool OnArc(string id) => at[id][1] == 0 && Math.Abs(Math.Sqrt(Math.Pow(at[id][0] - 10, 2) + Math.Pow(at[id][2], 2)) - 2) < 1e-6;
            // From 150 to 240 degrees, z = 2 cos runs from -1.732 through -2 to -1, so any node
            // with z at or above -0.999 would sit on the other part of the circle.
            Assert.All(at.Keys.Where(OnArc), id => Assert.True(at[id][2] < -0.999, "off the arc: " + string.Join(", ", at[id])));
            foreach (JToken m in ((JObject)model["members"]).Values())
            {
                string a = (string)m["node_A"], b = (string)m["node_B"];
                // No member may start and end at the same node.
                Assert.NotEqual(a, b);
                // A member with one end on the arc must have its other end at y = 3, the top of
                // the post.
                if (OnArc(a) != OnArc(b)) Assert.Equal(3, at[OnArc(a) ? b : a][1]);   // only the post leaves the arc
            }
        }

        [Fact]
        public void A_cut_list_described_by_its_profile_file_name_gives_the_library_section()
        {
            using (var dialogs = new DialogWatcher())
            {
                // The cut list carries only the file-name form of the size, 3 x 5.0, which must
                // still map to the library's C3x5.
                Ui.Run(new ExportCommand().ExportModelToSkyCiv(Models.Open(m => Profile(m, "ansi inch", "c channel", "3 x 5.0"))));
                Assert.Empty(dialogs.Dialogs);
            }

            JObject model = Saved;
            JObject beam = MemberBetween(model, Node(model, 0, 4, 0), Node(model, 6, 4, 0));
            Assert.Equal("C3x5", (string)model["sections"][(string)beam["section_id"]]["load_section"][3]);
        }
    }
}
