using System.Data.Odbc;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace Program.Tests
{
    public class PTPAccessHackTests
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets fresh databases in a folder
        /// of its own.
        /// </summary>
        private readonly string _dataDir = Run.TempDir();

        public PTPAccessHackTests()
        {
            // Each statement is followed by the values for its ? marks, in order.
            Execute("IFX.mdb", "CREATE TABLE Licence (ClientID TEXT, AgentName TEXT)", "INSERT INTO Licence VALUES (?, ?)", "CL-100", "Agent Smith");
            Execute("IR_Contact.mdb", "CREATE TABLE CamIssue (IssueNo INTEGER, Title TEXT)", "INSERT INTO CamIssue VALUES (1, ?)", "Late return", "INSERT INTO CamIssue VALUES (2, ?)", "Wrong code");
        }

        /// <summary>Runs the statements on the database file, each followed by the values of its ? marks.</summary>
        private void Execute(string file, params string[] script)
        {
            // The .mdb files are SQLite databases opened through the SQLite3 ODBC driver.
            // PRODUCT=IFX reads IFX.mdb from DATADIR.
            using (var con = new OdbcConnection("Driver=SQLite3;Database=" + Path.Combine(_dataDir, file)))
            {
                con.Open();
                for (int i = 0; i < script.Length; i++)
                {
                    using (var cmd = new OdbcCommand(script[i], con))
                    {
                        // The number of ? marks is the number of pieces minus one. Each mark takes
                        // the next script entry, and ++i makes the outer loop skip those values.
                        for (int marks = script[i].Split('?').Length - 1; marks > 0; marks--)
                            cmd.Parameters.AddWithValue("?", script[++i]);
                        cmd.ExecuteNonQuery();
                    }
                }
            }
        }

        private XElement Request(params string[] args)
        {
            var output = Path.Combine(_dataDir, "out", "result.xml");
            // The test never creates the "out" folder, so it relies on the program making it.
            // Run.Mono throws if the program exits non-zero.
            Run.Mono(Run.Exe("003_PTPAccessHack", "PTPAccessHack.exe"), args.Concat(new[] { "DATADIR=" + _dataDir, "OUTPUT=" + output }).ToArray());
            return XDocument.Load(output).Root;
        }

        [Fact]
        public void GetClientIdGivesTheLicenceClientId()
        {
            var result = Request("ACTION=GET_CLIENT_ID", "PRODUCT=IFX");
            Assert.Equal("CL-100", result.Element("result").Value);
            Assert.Equal("", result.Element("errors").Value);
        }

        [Fact]
        public void UpdateClientIdWritesTheNewId()
        {
            var result = Request("ACTION=UPDATE_CLIENT_ID", "PRODUCT=IFX", "CLIENTID=CL-200");
            // "[EMPTY]" marks an action that succeeded with nothing to return. A failure leaves
            // the result "" (see the missing-database test).
            Assert.Equal("[EMPTY]", result.Element("result").Value);
            // Lower-case keys and a lower-case action are accepted too.
            Assert.Equal("CL-200", Request("action=get_client_id", "product=IFX").Element("result").Value);
        }

        [Fact]
        public void GetAgentNameGivesTheAgentName()
        {
            Assert.Equal("Agent Smith", Request("ACTION=GET_AGENT_NAME", "PRODUCT=IFX").Element("result").Value);
        }

        [Fact]
        public void GetCamIssueDataGivesALineARow()
        {
            var lines = Request("ACTION=GET_CAM_ISSUE_DATA").Element("result").Value.Split('\n');
            // Rows are separated by newlines and fields by tabs. A trailing \r is trimmed so
            // either line ending passes.
            Assert.Equal(new[] { "1\tLate return", "2\tWrong code" }, lines.Select(l => l.TrimEnd('\r')));
        }

        [Fact]
        public void MissingDatabaseGivesErrorsAndUnknownActionGivesEmpty()
        {
            var missing = Request("ACTION=GET_CLIENT_ID", "PRODUCT=NOPE");
            Assert.Equal("", missing.Element("result").Value);
            Assert.Contains("NOPE.mdb", missing.Element("errors").Value);
            // Asking for a database that does not exist must not create it.
            Assert.False(File.Exists(Path.Combine(_dataDir, "NOPE.mdb")));

            // An unknown action is not an error; it gives "[EMPTY]".
            Assert.Equal("[EMPTY]", Request("ACTION=DANCE", "PRODUCT=IFX").Element("result").Value);
        }
    }
}
