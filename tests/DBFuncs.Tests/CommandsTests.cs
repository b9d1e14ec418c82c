/*
 * Runs each DBFuncs command by name and checks its effects: the rows left in the SQLite tables,
 * the response files written under Data, and, for commands that send, the line the test server
 * prints for each request it receives. The public constants and builders are the request XML the
 * commands take, and BranchesTests reuses them through a static import. Tests that need replies
 * open a Server and copy its Proxy onto the Station before running anything, while the others set
 * no proxy. xUnit gives each test its own instance, so each starts from a new Station released by
 * Dispose.
 */
namespace DBFuncs.Tests
{
    //Un test por comando, ejecutando DBFuncs en su carpeta de trabajo como lo hace el simulador
    public class CommandsTests : IDisposable
    {
        readonly Station st = new Station();

        public void Dispose() => st.Dispose();

        /// <summary>
        /// The six values of the active user, in the order the columns of active_user are checked;
        /// checkUserActive answers them in another order, with the fingerprints first.
        /// </summary>
        public const string user = "<USER><STUDENT_FINGERPRINT>FP_ALUMNO</STUDENT_FINGERPRINT><ALUMN_BIO>bioA</ALUMN_BIO><ALUMN_CPF>cpfA</ALUMN_CPF><INSTRUCTOR_FINGERPRINT>FP_INSTR</INSTRUCTOR_FINGERPRINT><INSTRUCTOR_BIO>bioI</INSTRUCTOR_BIO><INSTRUCTOR_CPF>cpfI</INSTRUCTOR_CPF></USER>";
        /// <summary>
        /// SERIAL_NUMBER, HWID and SIM_IP come back unchanged in checkActiveUserResponse.xml;
        /// TEST_MODE is not checked.
        /// </summary>
        public const string check = "<R><SERIAL_NUMBER>SN1</SERIAL_NUMBER><HWID>HW1</HWID><SIM_IP>127.0.0.1</SIM_IP><TEST_MODE>0</TEST_MODE></R>";
        /// <summary>
        /// Both fingerprints are empty, yet the stored session gets FP_ALUMNO and FP_INSTR, so
        /// newSession takes them from the active user inserted before it.
        /// </summary>
        public const string newSession = "<newSession><SERIAL_NUMBER>SN1</SERIAL_NUMBER><STUDENT_FINGERPRINT></STUDENT_FINGERPRINT><INSTRUCTOR_FINGERPRINT></INSTRUCTOR_FINGERPRINT></newSession>";

        /// <summary>
        /// SESSION_ID carries an xsi:type attribute. With -1 the command updates the negative row
        /// created by newSession; with 7, which has no row, it inserts one.
        /// </summary>
        public static string endSession(string id) => "<endSession xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\"><SESSION_ID xsi:type=\"xsd:string\">" + id + "</SESSION_ID><SERIAL_NUMBER>SN1</SERIAL_NUMBER></endSession>";

        //Respuesta de ProSimulador con las aulas de un bloque, tal como llega en aulasPSRequest.xml
        public static string aulas(params string[] ids) => "<PROSIMULADOR><COD_RETURN>00</COD_RETURN><SERIAL_NUMBER>SN1</SERIAL_NUMBER><HWID>HW1</HWID><LESSON><ASSIGNED_INSTRUCTOR_CPF>cpfI</ASSIGNED_INSTRUCTOR_CPF><ASSIGNED_INSTRUCTOR_NAME>Ana</ASSIGNED_INSTRUCTOR_NAME>"
            + string.Concat(ids.Select(id => "<LECTURE_CONFIG><AULA_ID>" + id + "</AULA_ID><EXERCICE_BLOCK>E" + id + "</EXERCICE_BLOCK></LECTURE_CONFIG>")) + "</LESSON></PROSIMULADOR>";

        /// <summary>
        /// STATUS is the room state the command stores, and 2 ends the room. STATUS_SIM reappears
        /// as the status of the Session_End rows a cancel saves.
        /// </summary>
        public static string status(string aula, string status, string statusSim) => "<R><AULA_ID>" + aula + "</AULA_ID><STATUS>" + status + "</STATUS><STATUS_SIM>" + statusSim + "</STATUS_SIM></R>";

        /// <summary>
        /// All AULA_ID elements come first and all EXERCICE_BLOCK elements after them, so the two
        /// lists pair by position. psSession("A1", "A2") gives A1, A2, EA1, EA2, and A2 is sent
        /// with EA2.
        /// </summary>
        public static string psSession(params string[] ids) => "<R><SERIAL_NUMBER>SN1</SERIAL_NUMBER><HWID>HW1</HWID>" + string.Concat(ids.Select(id => "<AULA_ID>" + id + "</AULA_ID>")) + string.Concat(ids.Select(id => "<EXERCICE_BLOCK>E" + id + "</EXERCICE_BLOCK>")) + "</R>";

        /// <summary>
        /// Has BEGIN_TIME but no END_TIME or STATUS; the begin time is copied into the beginTime
        /// element of the createDemo request.
        /// </summary>
        public const string demo = "<R><AULA_ID>D1</AULA_ID><BEGIN_TIME>2026-12-10 10:00:00</BEGIN_TIME><SERIAL_NUMBER>SN1</SERIAL_NUMBER><HWID>HW1</HWID></R>";
        /// <summary>
        /// A full closing with begin, end and STATUS 3. writePSSession turns it into a Session_End
        /// row whose status 3 reaches the server through closeSession2.
        /// </summary>
        public const string closing = "<R><AULA_ID>W1</AULA_ID><BEGIN_TIME>2026-12-10 10:00:00</BEGIN_TIME><END_TIME>2026-12-10 10:30:00</END_TIME><STATUS>3</STATUS><SERIAL_NUMBER>SN1</SERIAL_NUMBER><HWID>HW1</HWID></R>";

        //Petición ExecuteTransaction guardada como texto en el elemento XML
        public static string toProsimulador(string aula, string aulaInside) => "<R><AULA_ID>" + aula + "</AULA_ID><XML>" + System.Net.WebUtility.HtmlEncode("<s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\"><s:Body><ExecuteTransaction xmlns=\"http://tempuri.org/\"><xml>"
            + System.Net.WebUtility.HtmlEncode("<SESSION_STATUS_REQUEST>" + (aulaInside == null ? "" : "<AULA_ID>" + aulaInside + "</AULA_ID>") + "<STATUS>3</STATUS></SESSION_STATUS_REQUEST>") + "</xml></ExecuteTransaction></s:Body></s:Envelope>") + "</XML></R>";

        [Fact]
        public void DiscardedCommandsOnlyLogThatTheyAreDiscarded()
        {
            st.run("actFingerPrint");
            st.run("recuperaMember");
            // Each command writes to its own DBFunc_<command>.log under Data/Socrates, so the two
            // marks are in two files.
            Assert.Contains("[actFingerPrint][DESECHADA]", st.read("Data/Socrates/DBFunc_actFingerPrint.log"));
            Assert.Contains("[recuperaMember][DESECHADA]", st.read("Data/Socrates/DBFunc_recuperaMember.log"));
        }

        [Fact]
        public void InsertUserActiveReplacesTheActiveUser()
        {
            // The second call must replace the first user rather than add a second row.
            st.run("insertUserActive", user.Replace("FP_ALUMNO", "OTRO"));
            st.run("insertUserActive", user);
            Assert.Equal(new[] { "FP_ALUMNO|bioA|cpfA|FP_INSTR|bioI|cpfI" }, st.rows("SELECT student_fingerprint, alumn_bio, alumn_cpf, instructor_fingerprint, instructor_bio, instructor_cpf FROM active_user"));
            Assert.False(File.Exists(st.path("Data/Socrates/insertUserActive.xml")));
        }

        [Fact]
        public void CheckUserActiveAnswersTheActiveUser()
        {
            st.run("insertUserActive", user);
            st.run("checkUserActive", check);
            string response = st.read("Data/Socrates/checkActiveUserResponse.xml");
            Assert.Contains("<SERIAL_NUMBER>SN1</SERIAL_NUMBER><HWID>HW1</HWID><SIM_IP>127.0.0.1</SIM_IP>", response);
            Assert.Contains("<STUDENT_FINGERPRINT>FP_ALUMNO</STUDENT_FINGERPRINT><INSTRUCTOR_FINGERPRINT>FP_INSTR</INSTRUCTOR_FINGERPRINT><ALUMN_BIO>bioA</ALUMN_BIO><ALUMN_CPF>cpfA</ALUMN_CPF><INSTRUCTOR_BIO>bioI</INSTRUCTOR_BIO><INSTRUCTOR_CPF>cpfI</INSTRUCTOR_CPF>", response);
        }

        [Fact]
        public void LogoutUserActiveEmptiesTheActiveUser()
        {
            st.run("insertUserActive", user);
            st.run("logoutUserActive");
            Assert.Empty(st.rows("SELECT * FROM active_user"));
            // Logging out answers RETURN_CODE 0, while checkUserActive with an expired user
            // answers 106, as BranchesTests shows.
            Assert.Contains("<RETURN_CODE>0</RETURN_CODE>", st.read("Data/Socrates/logoutUserActiveResponse.xml"));
        }

        [Fact]
        public void RefreshUserActiveKeepsTheUserPastTheHour()
        {
            st.run("insertUserActive", user);
            // Backdating alone would make checkUserActive drop the user. Here refreshUserActive
            // runs in between and the user is still answered, so the refresh restarts the one-hour
            // window.
            st.rows("UPDATE active_user SET creation_date = '2000-01-01 00:00:00'");
            st.run("refreshUserActive");
            st.run("checkUserActive", check);
            Assert.Contains("<STUDENT_FINGERPRINT>FP_ALUMNO</STUDENT_FINGERPRINT>", st.read("Data/Socrates/checkActiveUserResponse.xml"));
        }

        [Fact]
        public void NewSessionStoresTheSessionsWithNegativeIdsAndTheActiveUser()
        {
            st.run("insertUserActive", user);
            st.run("insertLogToSQLite", "SN1", "HW1", "t", "m", "ts", "tag");
            st.run("newSession", newSession);
            // Sessions stored here get negative ids counting down from -1. The response file is
            // overwritten by each call, so each id is read right after its own call.
            Assert.Contains("<SESSION_ID>-1</SESSION_ID>", st.read("Data/Socrates/newSessionResponse.xml"));
            st.run("newSession", newSession);
            Assert.Contains("<SESSION_ID>-2</SESSION_ID>", st.read("Data/Socrates/newSessionResponse.xml"));
            // Descending order puts -1, the first session created, first.
            List<string> sessions = st.rows("SELECT session_id, alumn, instructor, serial_number, xml_begin FROM sessions ORDER BY session_id DESC");
            Assert.Equal(2, sessions.Count);
            // The row holds the active user's fingerprints and the request's serial number.
            // xml_begin, the last column, repeats the fingerprints.
            Assert.StartsWith("-1|FP_ALUMNO|FP_INSTR|SN1|", sessions[0]);
            Assert.StartsWith("-2|", sessions[1]);
            Assert.Contains("<STUDENT_FINGERPRINT>FP_ALUMNO</STUDENT_FINGERPRINT><INSTRUCTOR_FINGERPRINT>FP_INSTR</INSTRUCTOR_FINGERPRINT>", sessions[0]);
            Assert.False(File.Exists(st.path("Data/Socrates/newSession.xml")));
        }

        [Fact]
        public void EndSessionUpdatesANegativeSessionAndInsertsAPositiveOne()
        {
            st.run("insertLogToSQLite", "SN1", "HW1", "t", "m", "ts", "tag");
            st.run("newSession", newSession);
            st.run("endSession", endSession("-1"));
            // 7 has no row yet, so this call inserts one instead of updating.
            st.run("endSession", endSession("7"));
            // In SQLite xml_begin != '' yields 1 or 0. The updated row keeps the xml_begin from
            // newSession, while the inserted one has none.
            List<string> sessions = st.rows("SELECT session_id, xml_begin != '', xml_end FROM sessions ORDER BY session_id");
            Assert.Equal(2, sessions.Count);
            Assert.Contains("-1|1|", sessions[0]);
            // The stored end request of -1 has an empty SESSION_ID, while the one of 7 keeps its
            // id.
            Assert.Contains("<SESSION_ID xsi:type=\"xsd:string\"></SESSION_ID>", sessions[0]);
            Assert.Contains("7|0|", sessions[1]);
            Assert.Contains("<SESSION_ID xsi:type=\"xsd:string\">7</SESSION_ID>", sessions[1]);
        }

        [Fact]
        public void UpdateSesionSQLiteSendsTheSessionsAndRenamesTheirFiles()
        {
            using (Server server = new Server())
            {
                st.Proxy = server.Proxy;
                st.run("insertUserActive", user);
                st.run("insertLogToSQLite", "SN1", "HW1", "t", "m", "ts", "tag");
                st.run("newSession", newSession);
                st.run("newSession", newSession);
                st.run("endSession", endSession("-1"));
                // Files in Temp carry the session id between underscores: -1 for the ended
                // session, -2 for the open one.
                File.WriteAllText(st.path("Temp/replay_-1_a.dat"), "r");
                File.WriteAllText(st.path("Temp/telemetry_-2_b.dat"), "t");
                st.run("updateSesionSQLite");
                // The test server answers each updateSession with a running count, so the rows get
                // ids 1 and 2 in sending order. -1 goes first and is the only one with XML_END.
                List<string> sent = server.received("updateSession", 2);
                Assert.Equal(2, sent.Count);
                Assert.StartsWith("updateSession id=1 ALUMN_ID=FP_ALUMNO INSTRUCTOR_ID=FP_INSTR", sent[0]);
                Assert.EndsWith("XML_END=S", sent[0]);
                Assert.StartsWith("updateSession id=2 ", sent[1]);
                Assert.Empty(st.rows("SELECT * FROM sessions"));
                // Both files are renamed with the id the server gave their session, so
                // replay_-1_a.dat becomes replay_1_a.dat. Order sorts the names because
                // Directory.GetFiles returns them in no fixed order.
                Assert.Equal(new[] { "replay_1_a.dat", "telemetry_2_b.dat" }, Directory.GetFiles(st.path("Temp")).Select(Path.GetFileName).Order());
            }
        }

        [Fact]
        public void InsertAulasPSStoresTheBlockInOrder()
        {
            st.run("insertAulasPS", aulas("A1", "A2", "A3"));
            st.run("insertAulasPS", aulas("B1", "B2"));
            List<string> stored = st.rows("SELECT aula_id, exercice_block, next_aula, status, posicion, id_bloque, serial_number, hwid FROM aulasPS ORDER BY id_bloque, posicion");
            // Within a block posicion counts from 1, and next_aula holds the following AULA_ID,
            // empty for the last room. id_bloque grows by one per call, so the A rows are block 1
            // and the B rows block 2. Every room starts with status 0.
            Assert.Equal(new[] { "A1|EA1|A2|0|1|1|SN1|HW1", "A2|EA2|A3|0|2|1|SN1|HW1", "A3|EA3||0|3|1|SN1|HW1", "B1|EB1|B2|0|1|2|SN1|HW1", "B2|EB2||0|2|2|SN1|HW1" }, stored);
            string xml = st.rows("SELECT xml FROM aulasPS WHERE aula_id = 'A2'")[0];
            // The xml column holds a request for that room with STATUS 4 and a 12-digit NOW.
            Assert.Matches("<AULA_ID>A2</AULA_ID><STATUS>4</STATUS><NOW>\\d{12}</NOW>", xml);
            // xmlOriginal keeps the whole request as received, identical to what aulas built.
            Assert.Equal(aulas("A1", "A2", "A3"), st.rows("SELECT xmlOriginal FROM aulasPS WHERE aula_id = 'A1'")[0]);
            //Pasado el bloque 9 el siguiente es el 10 y luego el 11, no otra vez el 10
            for (int i = 3; i <= 11; i++)
            {
                // i starts at 3 because blocks 1 and 2 already exist, so each C<i> lands in block
                // i.
                st.run("insertAulasPS", aulas("C" + i));
            }
            Assert.Equal(new[] { "C10|10", "C11|11" }, st.rows("SELECT aula_id, id_bloque FROM aulasPS WHERE aula_id IN ('C10', 'C11') ORDER BY aula_id"));
        }

        [Fact]
        public void UpdateStatusAulaPSSetsTheStatusAndDeletesABlockAllAtTwo()
        {
            st.run("insertAulasPS", aulas("A1", "A2"));
            st.run("updateStatusAulaPS", status("A1", "1", "1"));
            // STATUS 1 only changes the room's status; the row stays.
            Assert.Equal(new[] { "A1|1", "A2|0" }, st.rows("SELECT aula_id, status FROM aulasPS ORDER BY posicion"));
            st.run("updateStatusAulaPS", status("A1", "2", "3"));
            // One room of the block at 2 is not enough: both rows remain until A2 also reaches 2.
            Assert.Equal(2, st.rows("SELECT * FROM aulasPS").Count);
            st.run("updateStatusAulaPS", status("A2", "2", "3"));
            Assert.Empty(st.rows("SELECT * FROM aulasPS"));
        }

        [Fact]
        public void NextAulaPSAnswersTheNextPendingAulaAndCancelsTheOtherBlocks()
        {
            using (Server server = new Server())
            {
                st.Proxy = server.Proxy;
                st.run("insertAulasPS", aulas("A1", "A2", "A3"));
                st.run("insertAulasPS", aulas("B1", "B2"));
                st.run("updateStatusAulaPS", status("A1", "2", "3"));
                // At this point A1 is finished, A2 and A3 are pending, and block B has nothing
                // finished.
                st.run("nextAulaPS");
                string response = st.read("Data/Prosimulador/nextAulaPSResponse.xml");
                // The answer rebuilds the stored LESSON around the first pending room, A2.
                // NEXT_AULA carries EA3, the exercise block of the next room, although the
                // next_aula column stores A3.
                Assert.Contains("<LESSON><ASSIGNED_INSTRUCTOR_CPF>cpfI</ASSIGNED_INSTRUCTOR_CPF><ASSIGNED_INSTRUCTOR_NAME>Ana</ASSIGNED_INSTRUCTOR_NAME><LECTURE_CONFIG><AULA_ID>A2</AULA_ID><EXERCICE_BLOCK>EA2</EXERCICE_BLOCK><NEXT_AULA>EA3</NEXT_AULA></LECTURE_CONFIG></LESSON>", response);
                Assert.DoesNotContain("A1", response);
                //El bloque B, sin aulas terminadas, se cancela en ProSimulador y se guarda su cierre (.pss)
                Assert.Equal(new[] { "ExecuteTransaction AULA_ID=B1 STATUS=4 COD_RETURN=00", "ExecuteTransaction AULA_ID=B2 STATUS=4 COD_RETURN=00" }, server.received("ExecuteTransaction", 2));
                Assert.Contains("<status xsi:type=\"xsd:string\">4</status>", File.ReadAllText(st.path("Data/Prosimulador/B1.pss")));
                // Block B leaves aulasPS, while all of block A stays, finished room included.
                Assert.Equal(new[] { "A1", "A2", "A3" }, st.rows("SELECT aula_id FROM aulasPS ORDER BY posicion"));
            }
            // A station with no rooms answers COD_RETURN 106 in the same response file.
            Station empty = new Station();
            empty.run("nextAulaPS");
            Assert.Contains("<COD_RETURN>106</COD_RETURN>", empty.read("Data/Prosimulador/nextAulaPSResponse.xml"));
            empty.Dispose();
        }

        [Fact]
        public void CreatePSSessionStoresALoginPerAula()
        {
            st.run("insertAulasPS", aulas("A1"));
            // A2 has no aulasPS row yet still gets a Login row, one per AULA_ID received.
            st.run("createPSSession", psSession("A1", "A2"));
            List<string> stored = st.rows("SELECT aula_id, serial_number, hwid, tipo, xml FROM sessionsPSSocrates ORDER BY aula_id");
            Assert.Equal(2, stored.Count);
            Assert.StartsWith("A1|SN1|HW1|Login|", stored[0]);
            // The xml of the Login row is a createSession request pairing A2 with EA2.
            Assert.Contains("<ns1060:createSession xmlns:ns1060=\"http://tempuri.org\"><__numeric_0><sessionName xsi:type=\"xsd:string\">A2</sessionName><serialNumber xsi:type=\"xsd:string\">SN1</serialNumber><hwid xsi:type=\"xsd:string\">HW1</hwid><exerciceType xsi:type=\"xsd:string\">EA2</exerciceType>", stored[1]);
        }

        [Fact]
        public void CreatePSDemoStoresADemo()
        {
            st.run("insertAulasPS", aulas("A1"));
            st.run("createPSDemo", demo);
            string stored = Assert.Single(st.rows("SELECT aula_id, tipo, xml FROM sessionsPSSocrates"));
            Assert.StartsWith("D1|Demo|", stored);
            Assert.Contains("<ns1060:createDemo xmlns:ns1060=\"http://tempuri.org\"><__numeric_0><sessionName xsi:type=\"xsd:string\">D1</sessionName>", stored);
            // BEGIN_TIME is copied unchanged into beginTime.
            Assert.Contains("<beginTime xsi:type=\"xsd:string\">2026-12-10 10:00:00</beginTime>", stored);
        }

        [Fact]
        public void WritePSSessionStoresASessionEnd()
        {
            st.run("insertAulasPS", aulas("A1"));
            st.run("writePSSession", closing);
            string stored = Assert.Single(st.rows("SELECT aula_id, tipo, xml FROM sessionsPSSocrates"));
            // W1 has no aulasPS row, and writePSSession stores the Session_End anyway.
            Assert.StartsWith("W1|Session_End|", stored);
            Assert.Contains("<endTime xsi:type=\"xsd:string\">2026-12-10 10:30:00</endTime><status xsi:type=\"xsd:string\">3</status>", stored);
        }

        [Fact]
        public void SendSessionsSQLiteSendsEachRowByItsType()
        {
            using (Server server = new Server())
            {
                st.Proxy = server.Proxy;
                st.run("insertAulasPS", aulas("A1"));
                st.run("createPSSession", psSession("A1", "A2"));
                st.run("createPSDemo", demo);
                st.run("writePSSession", closing);
                // Each row goes to the operation matching its tipo: Login to createSession, Demo
                // to createDemo, Session_End to closeSession2.
                st.run("sendSessionsSQLite");
                Assert.Equal(new[] { "createSession sessionName=A1 status=", "createSession sessionName=A2 status=" }, server.received("createSession", 2));
                Assert.Equal(new[] { "createDemo sessionName=D1 status=" }, server.received("createDemo", 1));
                // Only the closing reports a status: 3, from the closing request.
                Assert.Equal(new[] { "closeSession2 sessionName=W1 status=3" }, server.received("closeSession2", 1));
                // Every row that was sent and answered is deleted.
                Assert.Empty(st.rows("SELECT * FROM sessionsPSSocrates"));
            }
        }

        [Fact]
        public void CompSessionPSSocratesTellsWhetherTheAulaExists()
        {
            st.run("insertAulasPS", aulas("A1"));
            st.run("createPSSession", psSession("A1"));
            // A1 has both an aulasPS row and a Login row, and A9 has neither. The answer file is
            // overwritten per call, so it flips from S to N.
            st.run("compSessionPSSocrates", "<R><AULA_ID>A1</AULA_ID></R>");
            Assert.Contains("<EXISTE_AULA>S</EXISTE_AULA>", st.read("Data/Prosimulador/responseCompSessionPSSocrates.xml"));
            st.run("compSessionPSSocrates", "<R><AULA_ID>A9</AULA_ID></R>");
            Assert.Contains("<EXISTE_AULA>N</EXISTE_AULA>", st.read("Data/Prosimulador/responseCompSessionPSSocrates.xml"));
        }

        [Fact]
        public void InsertAndDeleteSessionToProsimulador()
        {
            // The XML element carries the envelope HTML-encoded once and the inner
            // SESSION_STATUS_REQUEST encoded twice. The stored xml starts with <s:Envelope, so the
            // command keeps the envelope decoded.
            st.run("insertSessionToProsimulador", toProsimulador("A1", "A1"));
            st.run("insertSessionToProsimulador", toProsimulador("A2", "A2"));
            Assert.Equal(new[] { "A1", "A2" }, st.rows("SELECT aula_id FROM sessionsToProsimulador"));
            Assert.StartsWith("<s:Envelope", st.rows("SELECT xml FROM sessionsToProsimulador")[0]);
            // Deletion matches on AULA_ID and leaves the other rows.
            st.run("deleteSessionToProsimulador", "<R><AULA_ID>A1</AULA_ID></R>");
            Assert.Equal(new[] { "A2" }, st.rows("SELECT aula_id FROM sessionsToProsimulador"));
        }

        [Fact]
        public void SendSessionToProsimuladorDeletesOnlyTheRowsAnswered00()
        {
            using (Server server = new Server())
            {
                st.Proxy = server.Proxy;
                st.run("insertSessionToProsimulador", toProsimulador("A1", "A1"));
                st.run("insertSessionToProsimulador", toProsimulador("A2", "A2"));
                // A3 keeps its outer AULA_ID but passes null for the inner one, so the request
                // sent has no AULA_ID. The server answers COD_RETURN 99, and the row stays because
                // only 00 answers delete.
                st.run("insertSessionToProsimulador", toProsimulador("A3", null));
                st.run("sendSessionToProsimulador");
                // Rows are sent in insertion order, one ExecuteTransaction each.
                Assert.Equal(new[] { "ExecuteTransaction AULA_ID=A1 STATUS=3 COD_RETURN=00", "ExecuteTransaction AULA_ID=A2 STATUS=3 COD_RETURN=00", "ExecuteTransaction AULA_ID= STATUS=3 COD_RETURN=99" }, server.received("ExecuteTransaction", 3));
                Assert.Equal(new[] { "A3" }, st.rows("SELECT aula_id FROM sessionsToProsimulador"));
            }
        }

        [Fact]
        public void InsertLogToSQLiteStoresAGetLogRequest()
        {
            // The arguments use ~ where a space is meant; the stored request has spaces in their
            // place, with the message inside CDATA.
            st.run("insertLogToSQLite", "SN1", "HW1", "Inicio~de~sesion", "todo~bien", "2026-12-10~10:00", "tag1");
            st.run("insertLogToSQLite", "SN1", "HW1", "t2", "m2", "ts2", "tag2");
            List<string> logs = st.rows("SELECT xml FROM logs");
            Assert.Equal(2, logs.Count);
            Assert.Contains("<serialNumber xsi:type=\"xsd:string\">SN1</serialNumber><hwid xsi:type=\"xsd:string\">HW1</hwid><title xsi:type=\"xsd:string\">Inicio de sesion</title><message xsi:type=\"xsd:string\"><![CDATA[todo bien]]></message><timeStamp xsi:type=\"xsd:string\">2026-12-10 10:00</timeStamp><tag xsi:type=\"xsd:string\">tag1</tag>", logs[0]);
        }

        [Fact]
        public void SendLogsSQLiteSendsTheLogsOfTheSimulatorAndTheLauncher()
        {
            using (Server server = new Server())
            {
                st.Proxy = server.Proxy;
                st.run("insertLogToSQLite", "SN1", "HW1", "t1", "m1", "ts", "tag");
                st.run("insertLogToSQLite", "SN2", "HW1", "t2", "m2", "ts", "tag");
                // Run from the root folder rather than the working folder. The expected lines show
                // this log is sent after the two written from the working folder.
                st.runIn(st.Root, "insertLogToSQLite", "LAUNCHER", "HW1", "t3", "m3", "ts", "tag");
                st.run("sendLogsSQLite");
                Assert.Equal(new[] { "sendLog serialNumber=SN1 title=t1 tag=tag", "sendLog serialNumber=SN2 title=t2 tag=tag", "sendLog serialNumber=LAUNCHER title=t3 tag=tag" }, server.received("sendLog", 3));
                Assert.Empty(st.rows("SELECT * FROM logs"));
                // Both databases must end with no logs: the default one and
                // Data/Socrates/socrates.sqlite.
                Assert.Empty(st.rows("SELECT * FROM logs", "Data/Socrates/socrates.sqlite"));
            }
        }
    }
}
