/*
 * Covers the side paths the commands depend on. It checks what the sending commands keep when no
 * proxy is set, and how cancelling a room closes its block with and without a recorded session. It
 * also checks the one-hour expiry of the active user and requests that hold nothing to store. The
 * static import brings in the request strings and builders of CommandsTests. xUnit builds a new
 * instance per test, so every test starts from a fresh Station that Dispose releases.
 */
using static DBFuncs.Tests.CommandsTests;

namespace DBFuncs.Tests
{
    //Las ramas en las que se apoyan los comandos
    public class BranchesTests : IDisposable
    {
        readonly Station st = new Station();

        public void Dispose() => st.Dispose();

        [Fact]
        public void OfflineTheSendingCommandsKeepTheirRows()
        {
            st.run("insertLogToSQLite", "SN1", "HW1", "t", "m", "ts", "tag");
            st.run("newSession", newSession);
            // The -1 in the file name matches the id of the first newSession. Since no proxy is
            // set, the name staying unchanged shows that updateSesionSQLite renamed nothing, and
            // the session row is kept.
            File.WriteAllText(st.path("Temp/replay_-1_a.dat"), "r");
            st.run("updateSesionSQLite");
            Assert.Single(st.rows("SELECT * FROM sessions"));
            Assert.True(File.Exists(st.path("Temp/replay_-1_a.dat")));

            st.run("insertAulasPS", aulas("A1", "A2"));
            st.run("createPSDemo", demo);
            // With no proxy the demo row stays, just as the session row above did.
            st.run("sendSessionsSQLite");
            Assert.Equal(new[] { "D1|Demo" }, st.rows("SELECT aula_id, tipo FROM sessionsPSSocrates"));

            //Un aula cancelada sin conexión guarda su cierre en sessionsPSSocrates
            st.run("updateStatusAulaPS", status("A1", "2", "5"));
            string closing = st.rows("SELECT aula_id, tipo, xml FROM sessionsPSSocrates WHERE aula_id = 'A2'").Single();
            Assert.StartsWith("A2|Session_End|", closing);
            Assert.Contains("<status xsi:type=\"xsd:string\">5</status><serial_number xsi:type=\"xsd:string\">SN1</serial_number><hwid xsi:type=\"xsd:string\">HW1</hwid><exerciceType xsi:type=\"xsd:string\">EA2</exerciceType>", closing);
            Assert.Empty(st.rows("SELECT * FROM aulasPS"));
            Assert.Empty(Directory.GetFiles(st.path("Data/Prosimulador"), "*.pss"));
        }

        [Fact]
        public void OnlineACancelWritesThePssOrKeepsASessionEndWhereSocratesHasTheSession()
        {
            using (Server server = new Server())
            {
                st.Proxy = server.Proxy;
                st.run("insertAulasPS", aulas("A1", "A2", "A3", "A4"));
                st.run("createPSSession", psSession("A3"));
                st.run("updateStatusAulaPS", status("A2", "2", "1"));
                // A1 is cancelled with STATUS_SIM 8, yet the expected requests carry STATUS=5 and
                // go only to A3 and A4. A2, set to 2 just before, and A1 itself get no request.
                st.run("updateStatusAulaPS", status("A1", "2", "8"));
                Assert.Equal(new[] { "ExecuteTransaction AULA_ID=A3 STATUS=5 COD_RETURN=00", "ExecuteTransaction AULA_ID=A4 STATUS=5 COD_RETURN=00" }, server.received("ExecuteTransaction", 2));
                // Only A4 gets a .pss file; A3, which has a Login row, gets its closing in
                // sessionsPSSocrates instead.
                Assert.Equal(new[] { "A4.pss" }, Directory.GetFiles(st.path("Data/Prosimulador"), "*.pss").Select(Path.GetFileName));
                Assert.Contains("<ns6402:closeSession2 xmlns:ns6402=\"http://tempuri.org\"><__numeric_0><sessionName xsi:type=\"xsd:string\">A4</sessionName>", File.ReadAllText(st.path("Data/Prosimulador/A4.pss")));
                // Ordering by tipo puts Login before Session_End, so A3 has exactly one row of
                // each: the Login from createPSSession and its closing.
                Assert.Equal(new[] { "A3|Login", "A3|Session_End" }, st.rows("SELECT aula_id, tipo FROM sessionsPSSocrates ORDER BY tipo"));
                Assert.Empty(st.rows("SELECT * FROM aulasPS"));
            }
        }

        [Fact]
        public void CheckUserActiveDropsAUserOlderThanAnHour()
        {
            st.run("insertUserActive", user);
            // rows also runs plain SQL; here it backdates the user well past the one-hour limit
            // that checkUserActive applies.
            st.rows("UPDATE active_user SET creation_date = '2000-01-01 00:00:00'");
            st.run("checkUserActive", check);
            Assert.Contains("<RETURN_CODE>106</RETURN_CODE>", st.read("Data/Socrates/checkActiveUserResponse.xml"));
            Assert.Empty(st.rows("SELECT * FROM active_user"));
        }

        [Fact]
        public void RequestsWithNothingToStoreStoreNothing()
        {
            // An AULA_ID holding the text false gives no aulasPS row.
            st.run("insertAulasPS", "<PROSIMULADOR><AULA_ID>false</AULA_ID><SERIAL_NUMBER>SN1</SERIAL_NUMBER></PROSIMULADOR>");
            Assert.Empty(st.rows("SELECT * FROM aulasPS"));
            // Removing SN1 leaves an empty SERIAL_NUMBER, and no Login row is stored.
            st.run("createPSSession", psSession("A1").Replace("SN1", ""));
            Assert.Empty(st.rows("SELECT * FROM sessionsPSSocrates"));
            // Three arguments instead of the six used elsewhere: the command logs an error in its
            // own log file and stores no row.
            st.run("insertLogToSQLite", "SN1", "HW1", "t");
            Assert.Contains("ERROR insertLogToSQLite", st.read("Data/Socrates/DBFunc_insertLogToSQLite.log"));
            Assert.Empty(st.rows("SELECT * FROM logs"));
        }
    }
}
