/*
 * Runs one local-database job per process: Main takes the job name from args[0], opens the shared
 * SQLite connection, dispatches to one handler, then closes the log and the connection. Most
 * handlers read a fixed request XML file, change tables such as sessions, active_user, aulasPS,
 * sessionsPSSocrates, sessionsToProsimulador or logs, write a response XML file for the caller and
 * delete the request. Queued rows are later posted as SOAP envelopes by performSOAPOperation and
 * removed once they are sent or accepted. All handlers share the static dbConn and log, so
 * abrirConexion must run first and each table must exist before it is used.
 */
using System;
using System.Data.SqlClient;
using System.Xml;
using System.Collections.Generic;
using System.Text;
using System.Data.SQLite;
using System.Net;
using System.IO;
using System.Security;
using System.Xml.Schema;
using SMKCOM;
using ProSimuladorDLL;

//Programa principal de Socrates.
//Este programa se encarga de consultar a la base de datos SqLite

namespace DBFuncs
{
    /// <summary>
    /// Every member is static, so one process run holds one connection and one log, and handlers
    /// exchange data only through dbConn, the tables and the XML files they read and write.
    /// </summary>
    class MainClass
    {
        /// <summary>
        /// Connection to Data/Socrates/socrates.sqlite, resolved against the working directory and
        /// opened by abrirConexion before the switch in Main. Every execQuery call runs on it. It
        /// is closed at the end of Main or in Main's SQLite catch.
        /// </summary>
        private static SQLiteConnection dbConn;
        /// <summary>
        /// Second connection, to the socrates.sqlite file one directory above the working
        /// directory. Only the second pass of sendLogsToSFM opens and uses it, and that method's
        /// finally block closes it.
        /// </summary>
        private static SQLiteConnection dbConnLauncher;
        /// <summary>
        /// Created first in Main. When args[0] exists the log file name is built from it, so the
        /// job "newSession" logs to Data/Socrates/DBFunc_newSession.log.
        /// </summary>
        private static LOG log;

        private static Alumno alumno;
        private static Instructor instructor;
        /// <summary>
        /// Only SQLiteException is caught here. Most handlers catch their own exceptions, so an
        /// SQLite error reaches this catch only from statements outside a handler's own try block,
        /// such as the active_user query at the start of crearSesion. A job name that matches no
        /// case skips the switch, and the program just closes the log and the connection.
        /// </summary>
        public static void Main(string[] args)
        {
            try
            {
                log = new LOG();
                // The log file is chosen only when a job name was given. The switch below also
                // reads args[0].
                if ((args.Length) > 0)
                {
                    log.setLogFile(@"Data/Socrates/DBFunc_" + args[0] + ".log");
                    log.openLogFile(false);
                }
                log.writeToLog("Abriendo la conexión con la base de datos...");
                // Opened before the switch because every handler issues its commands through
                // dbConn. A failure is only logged inside abrirConexion, so the switch still runs.
                abrirConexion();
                switch (args[0])
                {
                    case "actFingerPrint":
                        // The actFingerPrint and recuperaMember jobs only write a log line and
                        // touch no table.
                        log.writeToLog("[actFingerPrint][DESECHADA] Recuperabamos el id del alumno y del instructor");
                        break;
                    case "recuperaMember":
                        log.writeToLog("[recuperaMember][DESECHADA] Recuperabamos el usuario de la base de datos SQLit");
                        break;
                    case "newSession":
                        log.writeToLog("Creamos una nueva sesión en local...");
                        log.writeToLog("Recupero el fichero newSession.xml");
                        // crearSesion returns the new negative local session id as text, for
                        // example "-3", or "" when it fails. The value is placed in SESSION_ID of
                        // newSessionResponse.xml, so on failure the file is still written, with an
                        // empty SESSION_ID. File.CreateText overwrites any earlier response, so
                        // the caller always reads the result of this run.
                        String respSel = crearSesion("session_begin");
                        //Escribimos el fichero.
                        StreamWriter sw = File.CreateText(@"./Data/Socrates/newSessionResponse.xml");
                        string newSessionResponseXML = "<?xml version=\"1.0\" encoding=\"utf-8\"?><newSessionResponse><SESSION_ID>" + respSel + "</SESSION_ID></newSessionResponse>";
                        sw.WriteLine(newSessionResponseXML);
                        sw.Close();
                        break;
                    case "endSession":
                        // The endSession job stores the end XML and ignores the returned id. No
                        // response file is written for it.
                        crearSesion("session_end");
                        break;
                    case "updateSesionSQLite":
                        log.writeToLog("Recorro la tabla sessions (updateSesionSQLite)");
                        // updateSessions checks the central service itself and creates the
                        // start-up tables only when the service is reachable.
                        updateSessions();
                        break;

                    case "insertAulasPS":
                        log.writeToLog("Inserto en la base de datos las aulas múltiples que vienen de Prosimulador...");
                        // crearTablasPS runs first so that aulasPS exists for the id_bloque query
                        // and the inserts. The updateStatusAulaPS job creates no tables and relies
                        // on an earlier run having done so.
                        crearTablasPS();
                        insertAulasPS();
                        break;

                    case "updateStatusAulaPS":
                        log.writeToLog("Actualizo el estado del aula...");
                        updateStatusAulaPS();
                        break;

                    case "nextAulaPS":
                        log.writeToLog("Busco si hay un nuevo aula (solo para aulas múltiples)...");
                        crearTablasPS();
                        nextAulaPS();
                        break;

                    case "createPSSession":
                        log.writeToLog("Inserto en la base de datos la sesión de Prosimulador que hay que enviar a Sócrates (Login)...");
                        // createPSSession, createPSDemo and writePSSession insert into
                        // sessionsPSSocrates without creating it. If the table is missing, the
                        // insert throws inside execQuery, and the handler's catch logs it and
                        // leaves the request file in place.
                        createPSSession();
                        break;

                    case "createPSDemo":
                        log.writeToLog("Inserto en la base de datos la sesión de Prosimulador que hay que enviar a Sócrates (Sesión DEMO)...");
                        createPSDemo();
                        break;

                    case "writePSSession":
                        log.writeToLog("Inserto en la base de datos la sesión de Prosimulador que hay que enviar a Sócrates (Session_End)...");
                        writePSSession();
                        break;

                    case "sendSessionsSQLite":
                        log.writeToLog("Enviamos las sessiones de ProSimulador a Sócrates...");
                        // Same ordering rule: the table must exist before sendSessionsSQLite reads
                        // it.
                        crearTablasPS();
                        sendSessionsSQLite();
                        break;

                    case "compSessionPSSocrates":
                        log.writeToLog("Compruebo si existe la sesión en SQLite...");
                        compSessionPSSocrates();
                        break;

                    case "checkUserActive":
                        log.writeToLog("Compruebo si existe un usuario activo en SQLite...");
                        // checkActiveUser and insertActiveUser each create active_user themselves,
                        // so these jobs also work on a fresh database.
                        checkActiveUser();
                        break;

                    case "insertUserActive":
                        log.writeToLog("Inserto un usuario activo en SQLite...");
                        insertActiveUser();
                        break;
                    case "logoutUserActive":
                        log.writeToLog("Borro la sesión del usuario activo...");
                        logoutUserActive();
                        break;
                    case "refreshUserActive":
                        log.writeToLog("Refresco la sesión del usuario activo...");
                        refreshUserActive();
                        break;
                    case "insertSessionToProsimulador":
                        log.writeToLog("Inserto una sesión de Prosimulador en SQLite...");
                        // insertSessionToProsimulador creates sessionsToProsimulador on its own.
                        // The delete and send jobs below assume the table already exists.
                        insertSessionToProsimulador();
                        break;
                    case "deleteSessionToProsimulador":
                        log.writeToLog("Borro la sesión tras enviarla a Prosimulador...");
                        deleteSessionToProsimulador();
                        break;
                    case "sendSessionToProsimulador":
                        log.writeToLog("Enviamos las sessiones a ProSimulador...");
                        sendSessionToProsimulador();
                        break;
                    case "insertLogToSQLite":
                        log.writeToLog("Almacenamos los logs .tsn en SQLite...");
                        // crearTablasInicio creates logs before the insert. The whole args array
                        // is passed because the handler reads positions 1 to 6.
                        crearTablasInicio();
                        insertLogToSQLite(args);
                        break;
                    case "sendLogsSQLite":
                        log.writeToLog("Enviamos los logs .tsn a SFM...");
                        crearTablasInicio();
                        sendLogsToSFM();
                        break;
                }
                // Normal exit: the log is closed before the connection. Several handlers already
                // call log.closeLog themselves, so on their path this is a second call.
                log.closeLog();
                dbConn.Close();
            }
            catch (SQLiteException e)
            {
                // Error exit for SQLite exceptions: the message and stack trace go to the log and
                // to the console before the connection is closed.
                log.writeToLog("Error DBFuncs");
                log.writeToLog(e.Message + "\n" + e.StackTrace);
                log.closeLog();
                Console.WriteLine(e.Message + "\n" + e.StackTrace);
                dbConn.Close();
            }
        }
        
        /// <summary>
        /// The "URI=file:" form names a database path relative to the working directory. A failure
        /// to open is logged and printed but not rethrown. Callers therefore continue with a
        /// connection that is not open, and their first command then fails inside their own try
        /// blocks.
        /// </summary>
        public static void abrirConexion()
        {
            try
            {
                dbConn = new SQLiteConnection("URI=file:Data/Socrates/socrates.sqlite");
                dbConn.Open();
                log.writeToLog("Conexión establecida correctamente.");
            }
            catch (SQLiteException e)
            {
                log.writeToLog("Error al abrir la conexión a la base de datos.");
                log.writeToLog(e.Message + "\n" + e.StackTrace);
                Console.WriteLine(e.Message + "\n" + e.StackTrace);
            }
        }

        /// <summary>
        /// Works like abrirConexion, but for the database one directory up and the dbConnLauncher
        /// field. It writes the same success line, so the log does not show which of the two
        /// connections was opened.
        /// </summary>
        public static void abrirConexionLauncher()
        {
            try
            {
                dbConnLauncher = new SQLiteConnection("URI=file:../Data/Socrates/socrates.sqlite");
                dbConnLauncher.Open();
                log.writeToLog("Conexión establecida correctamente.");
            }
            catch (SQLiteException e)
            {
                log.writeToLog("Error al abrir la conexión a la base de datos.");
                log.writeToLog(e.Message + "\n" + e.StackTrace);
                Console.WriteLine(e.Message + "\n" + e.StackTrace);
            }
        }

        /// <summary>
        /// Creates members, sessions, active_user and logs only when they are absent, so it can run
        /// on every job. Any exception is swallowed without a log line. ExecuteNonQuery reports 0
        /// rows for CREATE statements, so execQuery prints its "could not run" console message here
        /// even when the statement succeeds.
        /// </summary>
        public static void crearTablasInicio()
        {
            try
            {
                //Creamos las tablas si no existen
                string sql = "CREATE TABLE IF NOT EXISTS \"members\" (\"id\" INT PRIMARY KEY NOT NULL, \"fingerprint\" TEXT NOT NULL, \"users_types\" INT NOT NULL, \"name\" VARCHAR DEFAULT 255, \"age\" VARCHAR, \"gender\" VARCHAR, \"postal_code\" VARCHAR, \"picture\" TEXT, \"serial_number\" VARCHAR)";
                // members has id as its primary key, which the INSERT OR IGNORE in
                // insertMembersProd relies on. sessions has no key, so several rows may share a
                // session_id.
                execQuery(sql);
                sql = "CREATE TABLE IF NOT EXISTS \"sessions\" (\"session_id\" INT NOT NULL, \"xml_begin\" TEXT, \"xml_end\" TEXT, \"alumn\" VARCHAR, \"instructor\" VARCHAR, \"fecha\" VARCHAR, \"serial_number\" VARCHAR)";
                execQuery(sql);
                sql = "CREATE TABLE IF NOT EXISTS \"active_user\" (\"student_fingerprint\" TEXT NOT NULL, \"alumn_bio\" TEXT NOT NULL,\"alumn_cpf\" VARCHAR,\"instructor_fingerprint\" TEXT NOT NULL, \"instructor_bio\" TEXT NOT NULL, \"instructor_cpf\" VARCHAR, \"creation_date\" VARCHAR)";
                execQuery(sql);
                // logs keeps one XML envelope per row. Because the table has no key column,
                // sendLogsToSFM addresses rows by SQLite's implicit rowid.
                sql = "CREATE TABLE IF NOT EXISTS \"logs\" (\"xml\" TEXT)";
                execQuery(sql);
            }
            catch (Exception)
            { }
        }

        /// <summary>
        /// Creates the tables used by the multiple-classroom jobs. aulasPS is keyed by aula_id, so
        /// inserting an aula that is already present is ignored. sessionsPSSocrates has no primary
        /// or unique key, so the INSERT OR IGNORE statements that fill it do not drop repeated
        /// aula_id rows. logs is declared here as well, with the same definition as in
        /// crearTablasInicio.
        /// </summary>
        public static void crearTablasPS()
        {
            try
            {
                //Creamos las tablas si no existen
                string sql = "CREATE TABLE IF NOT EXISTS \"aulasPS\" (\"aula_id\" VARCHAR PRIMARY KEY NOT NULL, \"exercice_block\" VARCHAR NOT NULL, \"next_aula\" VARCHAR, \"status\" INT, \"posicion\" INT, \"id_bloque\" VARCHAR, \"serial_number\" VARCHAR, \"hwid\" VARCHAR, \"xml\" TEXT, \"xmlOriginal\" TEXT)";
                execQuery(sql);
                sql = "CREATE TABLE IF NOT EXISTS \"sessionsPSSocrates\" (\"aula_id\" VARCHAR NOT NULL, \"serial_number\" VARCHAR, \"hwid\" VARCHAR, \"xml\" TEXT, \"tipo\" VARCHAR)";
                execQuery(sql);
                sql = "CREATE TABLE IF NOT EXISTS \"logs\" (\"xml\" TEXT)";
                execQuery(sql);
            }
            catch(Exception e)
            {
                log.writeToLog("ERROR crearTablasPS\n" + e.Message + "\n" + e.StackTrace);
            }
        }

        /*
         * Función para realizar insert, update, delete y create
         */
        public static void execQuery(string sqlCommand)
        {
            // Forwards an empty value array, so the statement runs with no bound parameters.
            // Values taken from files or arguments should go through the params overload instead.
            execQuery(sqlCommand, new object[0]);
        }

        /*
         * Función para realizar insert, update, delete y create con parámetros (@p0, @p1, ...)
         */
        public static void execQuery(string sqlCommand, params object[] values)
        {
            // Runs the statement on dbConn through createCommand. A result below 1 is only
            // printed, not treated as an error: a DELETE that matches no row prints "cantidad: 0"
            // and returns normally. An SQLiteException is printed and rethrown, so the caller's
            // catch handles it and the caller's later steps are skipped.
            try
            {
                SQLiteCommand myCommand = createCommand(sqlCommand, dbConn, values);
                int respuestaExecScalar = myCommand.ExecuteNonQuery();
                if (respuestaExecScalar < 1){
                    Console.WriteLine("No se ha podido ejecutar el comando >> cantidad: " + respuestaExecScalar);
                } else
                {
                    Console.WriteLine("Comando ejecutado correctamente");
                }
            } 
            catch (SQLiteException e)
            {
                Console.WriteLine(e.Message + "\n" + e.StackTrace);
                throw;
            }
        }

        /*
         * Crea un comando con los valores enlazados a los parámetros @p0, @p1, ...
         */
        private static SQLiteCommand createCommand(string sqlCommand, SQLiteConnection connection, params object[] values)
        {
            // Binds each value by position: values[0] to @p0, values[1] to @p1, and so on, so the
            // SQL must use exactly these names in that order. A null value is bound as "", so
            // columns declared NOT NULL receive an empty string instead of failing. For example,
            // createCommand(sql, dbConn, "A7", "3") binds @p0="A7" and @p1="3".
            SQLiteCommand command = new SQLiteCommand(sqlCommand, connection);
            for (int i = 0; i < values.Length; i++)
            {
                command.Parameters.AddWithValue("@p" + i, values[i] ?? "");
            }
            return command;
        }

        /// <summary>
        /// Finds a serial number and uses it to fetch members from the central service. For the
        /// "actFingerPrint" type it reads SERIAL_NUMBER from actFingerPrint.xml; otherwise it takes
        /// the value from the sessions table. When a serial number is found, the SOAP reply goes to
        /// insertMembersProd; with none, no request is made. Any exception, including network
        /// errors from performSOAPOperation, ends in the single catch at the bottom.
        /// </summary>
        public static void actualizaMembersProdWithCompare(string tipo)
        {
            try
            {
                string serialNumber = "";
                if (tipo == "actFingerPrint")
                {
                    //Recuperamos el serial number
                    XmlDocument doc2 = new XmlDocument();
                    string fileXML2 = "./Data/Socrates/actFingerPrint.xml";
                    doc2.Load(fileXML2);
                    XmlNodeList xmldocSerialNumber = doc2.GetElementsByTagName("SERIAL_NUMBER");
                    // Item(0) is null when the file has no SERIAL_NUMBER element, so reading
                    // InnerText throws and the catch at the end logs it.
                    serialNumber = xmldocSerialNumber.Item(0).InnerText;
                }
                else
                {
                    //El SERIAL_NUMBER está dentro de la tabla sessions
                    string sql = "SELECT * FROM sessions";
                    SQLiteCommand myCommand = new SQLiteCommand(sql, dbConn);
                    SQLiteDataReader myReader = myCommand.ExecuteReader();
                    // Index 6 is serial_number in the sessions schema from crearTablasInicio. The
                    // loop stops at the first row whose value converts to a non-empty string. An
                    // empty table leaves serialNumber as "", and the request below is skipped.
                    while (myReader.Read() && serialNumber == "")
                    {
                        serialNumber = Convert.ToString(myReader[6]);
                    }
                }

                if (serialNumber != "")
                {
                    //Consulta de la base de datos.
                    String table = "members";
                    log.writeToLog("Recupero de producción lo datos de la tabla " + table + "...");

                    //CONSUMIMOS EL SERVICIO WebService recDataMembers
                    String sstm = "<?xml version=\"1.0\"?><xsl:stylesheet version=\"1.0\" xmlns:xsl=\"http://www.w3.org/1999/XSL/Transform\"><xsl:template match=\"*\"><SOAP-ENV:Envelope SOAP-ENV:encodingStyle=\"http://schemas.xmlsoap.org/soap/encoding/\" xmlns:SOAP-ENV=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:SOAP-ENC=\"http://schemas.xmlsoap.org/soap/encoding/\"><SOAP-ENV:Body><ns2095:recDataMembers xmlns:ns2095=\"http://tempuri.org\"><__numeric_0><TABLE xsi:type=\"xsd:string\">"+table+"</TABLE><SERIAL_NUMBER xsi:type=\"xsd:string\">"+serialNumber+"</SERIAL_NUMBER></__numeric_0></ns2095:recDataMembers></SOAP-ENV:Body></SOAP-ENV:Envelope></xsl:template></xsl:stylesheet>";
                    log.writeToLog("sstm\n" + sstm);
                    // The envelope posted here is wrapped in an XSL stylesheet template, the same
                    // shape as the updateSession request in updateSessions. The table name and
                    // serial number are concatenated into it as plain text.
                    string respWSMembers = performSOAPOperation(sstm, "recDataMembers", "http://central-server.example/ws/DBFuncs.php");
                    log.writeToLog("respWSMembers\n" + respWSMembers);

                    // The serial number is passed on so that every inserted member row records the
                    // simulator it was fetched for.
                    insertMembersProd(respWSMembers, serialNumber);
                }
            }
            catch (Exception e)
            {
                log.writeToLog("ERROR actualizaMembersProdWithCompare => performSOAPOperation\n" + e.Message + "\n" + e.StackTrace);
            }
            
        }


        /*******************
         * WS Functions    *
         ******************/
        private static string performSOAPOperation(string message, string serviceName, string endPoint)
        {
            // Posts message to endPoint with a SOAPAction header made of the envelope namespace
            // plus serviceName, and with text/xml UTF-8 content. It returns the whole response
            // body as an unparsed string. HttpWebRequest throws WebException on connection
            // failures and error status codes, so callers treat an exception as "not sent" and a
            // returned string as "delivered". checkWS relies on exactly that.
            log.writeToLog("performSOAPOperation");
            HttpWebRequest WebReq = (HttpWebRequest)HttpWebRequest.Create(endPoint);
            log.writeToLog("servicio: " + serviceName);
            WebReq.Headers.Add("SOAPAction", "http://tempuri.org/" + serviceName);
            WebReq.ContentType = "text/xml;charset=\"utf-8\"";
            WebReq.Accept = "text/xml";
            WebReq.Method = "POST";

            // The request stream is written and disposed before GetResponse, because the body must
            // be complete before the response is requested.
            using (Stream stm = WebReq.GetRequestStream())
            {
                using (StreamWriter stmw = new StreamWriter(stm))
                {
                    stmw.Write(message);
                }
            }
            WebResponse response = WebReq.GetResponse();
            Stream strm = response.GetResponseStream();
            log.writeToLog(response.ToString());
            log.writeToLog("reader");
            // ReadToEnd returns the full body, and disposing the reader also closes the response
            // stream it wraps.
            using (StreamReader xmlReader = new StreamReader(strm))
            {
                String strResult = xmlReader.ReadToEnd();
                log.writeToLog(strResult);
                return strResult;
            }
        }

        /*
         * Función que inserta los datos de los alumnos e instructores de Prosimulador en la tabla members de Sócrates
         */
        public static void insertMembersProd(string respWS, string serialNumber)
        {
            // Expects the reply to hold a "valores" element whose "item" children each carry id,
            // fingerprint, users_types and name. Only the first "valores" element is used. A reply
            // without one makes the following lines throw outside the try, so the exception
            // reaches the caller's catch. Rows with negative ids are removed, then each item whose
            // id is absent from members is inserted; existing ids are left unchanged.
            log.writeToLog("insertMembersProd\n\nrespWS\n" + respWS + "\nserialNumber\n" + serialNumber);
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(respWS);
            XmlNodeList recDataMembersWS = doc.GetElementsByTagName("valores");

            XmlNodeList itemsWS = ((XmlElement)recDataMembersWS[0]).GetElementsByTagName("item");
            try
            {
                // Negative ids are cleared on every refresh and come back only if the reply lists
                // them again. Rows with id 0 or above are kept, and only new ids are added.
                string sqlDelete = "DELETE FROM members WHERE id < 0";
                execQuery(sqlDelete);
                foreach (XmlElement item in itemsWS)
                {
                    XmlNodeList xmldocid;
                    XmlNodeList xmldocfingerprint;
                    XmlNodeList xmldocuser_type;
                    XmlNodeList xmldocname;


                    // j stays 0, so each item contributes only the first match of each tag. An
                    // item missing one of the four tags makes the indexer return null, and the
                    // InnerText read throws into the catch below. That ends the loop for all later
                    // items.
                    int j = 0;

                    xmldocid = item.GetElementsByTagName("id");
                    xmldocfingerprint = item.GetElementsByTagName("fingerprint");
                    xmldocuser_type = item.GetElementsByTagName("users_types");
                    xmldocname = item.GetElementsByTagName("name");

                    string id = xmldocid[j].InnerText;
                    string biometria = xmldocfingerprint[j].InnerText;
                    string tipoUser = xmldocuser_type[j].InnerText;
                    string nombre = xmldocname[j].InnerText;

                    // Every member inserted here gets this same fixed picture value.
                    string picture = "iVBORw0KGgoAAAANSUhEUgAAAHgAAABkCAYAAABNcPQyAAAABmJLR0QA/wD/AP+gvaeTAAAACXBIWXMAABA0AAAQNAG1XJ9WAAAAB3RJTUUH3QoYCho5X9Y1hQAADGVJREFUeNrtnXmQFNUdxz9vduVagcihghJP8D7ZBrEs3AYtz6hRNBZRLOOBlEGMIFDwwBEaPKKYKtFEtKJYZSIIiBJQwdCAkcj2EozgEREEikAAEZFDcHfn5Y/uld7e2ZnZne2ZnuV9q6Zmuuf169f96d+7369BS0tLS0tLKx8SzfXCDMsuBo4FugJdvO8EsMX32e5Is1oDLgygMeAi4Hrv0yOD60sAa4C3gLccaa7UgKMH9gzgIeA64Ogso9sMzAWedqS5QQPOL9hjgEeBu4GiJo7+IPAsMMmR5ncacG7BtgZGACOBIzM45Ftgq/cp8srjLkD7DI+dCDznSLNSAw4fbjfgbeD8FME+rilTgc8caR5M8aCc5wG8KM3DshQY4EjzGw04PLgXA3OAY5L8vRd4GnjZkebGTOPsM2V566r9B9cLoYYrJZ5SsEy4ZXnrJMG/Bq5zpLmmkADHCgTuHcDiJHArgeeBUxxpxhsCF6By34/3KdhVXrnsdRBFsZh4DugOvAQEm08nAcsNy/6FBty0cG8BXgZaJsmKz3akeb8jze0NjbfPlOWthVCjEEwgHk+AilUnlHKk+V9HmvcAFwBfBQ5rC8wxLLufBtw0cEuBV5IUJXOASxxpftnYuKv3HxgCfFNRuXSmV1Z9J5TqUPO/I83VQG/ADhxaDMwyLLu7Bpwd3OO8ilKwPJzoVXj2NTbunvF5bRSxUQLxqGu9gGCnINbRH86R5rfAFcALgSiOAuYZlv2zqAMujijcIzy4XQN/PeVIc3zWT3VRyWhQ28rHls1CejuV2KlidAqG9ZpH9xmWDTDY99dpwOvAldqCG657gZ6BffOAUdlG3GvS4oEIMULExGCEUIf+UetR6rQUhw4FlgX2XWFY9k0acMOs90ggaKWfAAMdaSayibt0ol2mlHgJpW4rH1P2T/9/SqjVQnBufcd6ljwACNbUJ3sDGxpwhhpO7T5lBfzGkeberB6cCYvPEoI3hRKjnHH95tQJoNQaFGcTj8dSQN7hWbJfPYC7NODMrLczbjekXzOzHeW5IL6wKyK2AHipfFzZs0lvRNXBNUCri4rMVNk0jjTnAR8Edj9iWHYbDTi9fk3tLsNKYGxWZa5llxYXt7BBLXfGlo2sL9yK+NXfI6ioFolrMog2GE8X3B4wDTiNbghsv+JIc11jIiqL28WGtXi8gg9QiRkl1dxeu1KVRIqZQjAgXdyOND/yKn2p0q4BB7LnjsAlwey5UVY7+f0e+4rFhyAGxcB0xvUbvyRuVqU7rorEG0rRy7CWdsvgNDMC21cZlt1CA65f11J7XHc37ihOxuoTf7dDqbV4jEoUrwL1yf4qzl/hWltGWiX7bxSCckUik6bPAsD/0LQDTA04NWC/3sl0DLbnhKXnGNbiaVXFLTcLxM3ArY407/k03vCat1LqVYEYelZ8Zos02fQu4B9priHvilL7rUdge2GqwL0nLu2eiFWbSolbBYm+IOZC4kpH9l+WTSISndu9GNuxd1hJcacHgSfTBF8IlKW4Bg3Yp2C35CaAs+IzW7Rs2fnnsYQ4KabUKcotp8sSJLqixBoB86tI3LlK9t/YFIlYObi00rCWjFCI13pPen/6irGXbUsRfFOaa9CAvQpWC6BjYPcst/9XtKNaCVDblOJrFVMVIsEDoiixtHzMZTvDSI8jy+YZlr2iWhVNwp3zVZ+2aMCZqQuBIUEVU7cWJcTuapXYdWS12Lgkbh7IZYISidhDsZiqMCx7kSPNGRkC7mBYdsv6pgkdzoA7B7YPVIzp914+E7Ry/KWrDcseBEzvNdE+WD7OnJsk2P/quZbNuhZdW3sC2y2j0KZ0pDlDwGAl+GvppCVXJQnSLoNr0YBxp7T6JbxsO+8ql+Z0hBomlJpdOmnJ5WnK3P2ONHdrwHUt5XtgX1QrLM7YftMUjBSKvxmW/UrvuH18PWncqjs6CrRGWiHNqYmYOg/okCjmS2Pi4skodXKaa9CAfQpWTHpF7WatHGN+4UjzupgQ1yBiVyCEleYaNGCf/h7Yvp6IasXYMnvPCe17U7svOtk1aMA+vRXYPs2w7B5Rhdx243cXU3vsOkHdIUQN2FfRWgOsKxQrTpK2jxozAf9wsuBkVjzUsOxWUbtp3th1cB7W3Cg+hVEDHOwS7Ab8NoL3bSy1l59WA7OjCFhE0DreBvwLvHYBJ0dlIbZh2ScCX1B7rdSLjjTv1RacmUZTe2XfUYAVofQ9HYC7H3gkqhWFyAF2pPkZ7mpCv+43LPvuCFjvaODGwO4pjjS3asAN0yPU7bp83rDssjzCvRaYFNi9nfSzPjTgJFa8BRiEu6qhRkcAsw3LPjcPcPsCrwXuVyVwsyPNPRpw4yDPAcYFdncAPjQs+4Ycwr0LeJ+6Q4NDHGkuI+KKvI8Ow7JfAwYGditAOtKcHOJ5Y8DvcX1wkaTcHU4BqBB8dNwFLEryYE4yLHuJYdm9QoB7Ce6U2GRwXwcepkBUEF52vOWZz6To9HgDGONI86ssz3Mm8BjJ1xkpXMdrExxpKg04HND3AlO9CldQ1bgLtGv8Tm7IMM4eHPJv2aeeXG0/MMiR5mwKTIXo6a4vMA3XhUIqfQJ8yiEvd0FPd11wHaGli2cV7vrkjylAFaSvSi/LvttrLx8b0mk2ABL4SyFlyc0CsA90Ca5HgAdxuzSbQtuAJ3D9U/5IgatZ+Iv2LPpSX1n68wZGsZZD/i2/xF1lsSkbV00acF1IHYFTgVN830d7tdeE96nvN8AfHWku9eK6ANdTXVdSe3zfApQ70vzcl475wNXe5g5cH5UbvG//77WFkHWLPMFsBVyDuyr+DA9o+yyj/Qw4z5HpF3qnSNcNwJsZBv8ecIByYIX3oGw9rAF7TZJxXjbaNoRT3O9I8/lGpq018DlwQhbn34zr+nAmsDAKZbjIIdxBwHNk5sS7sfoGOLUxqwsMy7bI0uFLQLu9Mn0msChfsEWO4P4ZuDODoLtwJ96tA9ZzaJ6x8Doggp+2XlPGfx1POdJ8uIHp6w6spvZA/gJgMnAirivhmu+Tvd8N0Xce7D/kuj0tcgD3Mur2JYP7XoT5uJ5jvwDWNWZajmHZrwK3+3b9CJzhSHN9A+J4F9fpaI0OAGc60vy6nvAdcF0tGr7PcRmcqgp4HIjn6nU+uVg+msy/5DO4fbpNMc9qDHATUOOIrAXuIPyADOHeGIAL8Hh9cOEnL7SL/A+uYdldvHhuBi4neXdqsZfjdAKGFLwFG5bdE6gI7B7iSPNPTXyeR6nr37KvI80P0hzXxqtY+dvN63AdjR/IIj1HeS2EW4D+9cBudIUwg/P/9Dvs4cJfBba/Al4M4TxPUnfh1xTDstM9wDJJp8iwbOB6Fr7LkebLjjSvwu1KHQ38EAg23rDslk0N1g83F4AvDGxPC6Ps8XqcgjXgUuC2NE224KD924405zdx2r51pPkE8Etfpwy4758YGIbV5hNwRYjnmg78K7DvsRROQqd65XWNfgCGhZU4R5rvUXf1w+/CLoNDA2xY9knUHQD4d4g3UFF3BsZx1PVei2HZA7yKUK2HIQevs5sS2D7Ha2WEYr1hW/CZwV4er/ZJiJCXUrercaRh2V19N6PEq8UH6wahT391pPkhbtemX9cWpAVTt285V6vfR3pt4RqVUHs+8zjg+MAxD+TQ9dGsJHWFsB6oUAGXBLZzMvTmzcuaGth9h2HZFxqWfXqSbHyuI813cti55AS2zzcsuygMuGFbcJt8APY0EdgZaO9Poe58rv24kwVyqZWB2nQJcHoY5W/YgEvyBdjrIQsuCLvU63Twa3JDX4fXBGnbA/wnV9l0LgHvzbGlvIDbS1Wf1uJObM+Hgs25boUIOJ9ZNN7A/4gUQYbmcbw26AKxc3Ow4JzPb3KkuYDkfqfneB0P+VLwPcSdNODGazi1F5TvJwc9SGm0szlYcJsoAPa89/gHOCxHmps04OwV9Babz/lJ43Gn0KzFdcGQb/2Q5l4VBOB9abLsXFrxDq9tPDQik9mDQCvDOlGYMzqCzaK2eb6pz2T7cssm1BG5AhymBe+JEuAIwc1p8XXYAI6YmoUF79WA818GawuOhgWHlkUXa8DN04JrRpm0BRc44JpxX10GR0vB2S67mkMW3d6w7GM1W8Bd4+TXtuYAuCMRfO1MRLS9EAHv1dwyVlYWnKoczmUlSyskwFGpZGnVr9CmFIe9urCVZpdRFntA3wUtLS0tLS0tLS0tLS0trez1f0WcL5DrQQe/AAAAAElFTkSuQmCC";
                    SQLiteCommand cmdID;
                    string respSQLiteID, sqlInsert;
                    string sqlID = "SELECT id FROM members WHERE id=@p0";
                    log.writeToLog("sqlID\n" + sqlID);
                    cmdID = createCommand(sqlID, dbConn, id);
                    respSQLiteID = "";
                    // ExecuteScalar runs twice: the first call tests whether any row has this id,
                    // and the second reads it. With no row, respSQLiteID stays "" and the member
                    // is inserted.
                    if (cmdID.ExecuteScalar() != null)
                    {
                        respSQLiteID = cmdID.ExecuteScalar().ToString();
                    }
                    log.writeToLog("respSQLite\n" + respSQLiteID);
                    if (respSQLiteID == "")
                    {
                        log.writeToLog("El usuario "+id+" no existe en local. Inserto sus datos...");
                        // Because id is the primary key, INSERT OR IGNORE skips a duplicate id
                        // silently instead of raising an error, even if the check above had missed
                        // it.
                        sqlInsert = "INSERT OR IGNORE INTO members (id, fingerprint, users_types, name, serial_number, picture)" +
                            " VALUES (@p0, @p1, @p2, @p3, @p4, @p5)";
                        execQuery(sqlInsert, id, biometria, tipoUser, nombre, serialNumber, picture);
                    }
                    else
                    {
                        log.writeToLog("El usuario "+id+" existe en local.");
                    }
                }
            }
            catch (Exception e)
            {
                log.writeToLog("ERROR actualizaMembersProdWithCompare => insertMembersProd\n" + e.Message + "\n" + e.StackTrace);
            }
        }

        /*
         * Función que crea una sesión de la simulación y la guarda en la BD de SQLite
         */
        public static string crearSesion(string tipo)
        {
            // Records a session in the sessions table from newSession.xml ("session_begin") or
            // endSession.xml (any other tipo). Fingerprints are read first from active_user,
            // outside the try, so an SQLite error there reaches Main's catch. The begin path
            // allocates a new negative id and inserts xml_begin. The end path takes SESSION_ID
            // from the file and either updates xml_end of that local row or inserts a new row. The
            // request file is deleted only after the statement succeeds. The id is returned as
            // text, or "" after any exception inside the try.
            string path = "";
            StreamReader sr;
            string fileContents;
            Int64 min = -1;
            string sql = "";
            object[] sqlValues = new object[0];
            string serialNumber = "";
            log.writeToLog("[crearSesion] [BEGIN]");

            //Consultamos la huella del alumno e instructor
            string sqlHuella = "SELECT student_fingerprint, instructor_fingerprint FROM active_user;";
            log.writeToLog("[crearSesion] Recupero las huellas de alumno e instructor desde active_user: " + sqlHuella);
            SQLiteCommand myCommandHuella = new SQLiteCommand(sqlHuella, dbConn);
            SQLiteDataReader datosHuella = myCommandHuella.ExecuteReader();
            log.writeToLog("data\n" + datosHuella.ToString());
            string huellaAlumno = "";
            string huellaIns = "";
            // Every row is read, so with several active_user rows the last one wins. With none,
            // both fingerprints stay "", and the empty tags in the XML are simply replaced by
            // empty tags again.
            while (datosHuella.Read())
            {
                huellaAlumno = Convert.ToString(datosHuella[0]);
                log.writeToLog("[crearSesion] Huella alumno: " + huellaAlumno);
                huellaIns = Convert.ToString(datosHuella[1]);
                log.writeToLog("[crearSesion] Huella instructor: " + huellaIns);
            }

            try
            {
                log.writeToLog("[crearSesion] [Begin]");
                if (tipo == "session_begin")
                {
                    path = @"./Data/Socrates/newSession.xml";
                }
                else
                {
                    path = @"./Data/Socrates/endSession.xml";
                }

                // A missing request file throws here, so nothing is stored and the method returns
                // "".
                sr = new StreamReader(path);
                fileContents = sr.ReadToEnd();
                sr.Close();

                if (tipo == "session_begin")
                {
                    //Recuperamos la sesión
                    //Busco la menor sesión de la lista, si ésta es <0 la decremento en 1. Si es 0 o >0 la pongo a -1
                    string sqlSesion = "SELECT min(session_id) FROM sessions";
                    log.writeToLog("[crearSesion][session_begin] Recupero el id de sesión de base de datos: " + sqlSesion);
                    SQLiteCommand myCommandSesion = new SQLiteCommand(sqlSesion, dbConn);
                    // SELECT min over an empty table returns NULL, which ExecuteScalar gives back
                    // as DBNull. Its ToString is "", which is handled below as "no sessions yet".
                    string datosSesion = myCommandSesion.ExecuteScalar().ToString();
                    log.writeToLog("[crearSesion][session_begin] Recibo los siguientes datos: " + datosSesion);
                    // Local ids count down from -1, so they never collide with ids already in the
                    // table. An empty table gives -1; a smallest id of -3 gives -4; a smallest id
                    // of 0 gives -1; a smallest id of 5 (only positive rows) also gives -1.
                    if (datosSesion == "")
                    {
                        min = -1;
                    }
                    else
                    {
                        min = Convert.ToInt32(datosSesion);
                        //- Si la sesión es cero hacemos restar 1
                        if (min > 0)
                        {
                            min = -1;
                        }
                        else
                        {
                            min -= 1;
                        }
                    }

                    DateTime now = DateTime.Now;
                    // Stored in fecha as year-month-day hour:minute:second, a format whose text
                    // order matches time order.
                    string fecha = now.ToString("yyyy-MM-dd HH:mm:ss");

                    //SERIAL_NUMBER
                    XmlDocument doc = new XmlDocument();
                    doc.LoadXml(fileContents);
                    XmlNodeList xmldocSerialNumber = doc.GetElementsByTagName("SERIAL_NUMBER");
                    serialNumber = xmldocSerialNumber.Item(0).InnerText;
                    log.writeToLog("[crearSesion][session_begin] Recupero el serial number del XML: " + serialNumber);
                    // These two checks only write log lines. The actual fingerprint substitution
                    // happens in sqlValues below.
                    if (fileContents.Contains("<STUDENT_FINGERPRINT></STUDENT_FINGERPRINT>"))
                    {
                        log.writeToLog("[crearSesion][session_begin] El XML trae el nodo <STUDENT_FINGERPRINT></STUDENT_FINGERPRINT> vacío, sustituido por: <STUDENT_FINGERPRINT>"+huellaAlumno + "</STUDENT_FINGERPRINT>");
                    }
                    if (fileContents.Contains("<INSTRUCTOR_FINGERPRINT></INSTRUCTOR_FINGERPRINT>"))
                    {
                        log.writeToLog("[crearSesion][session_begin] El XML trae el nodo <INSTRUCTOR_FINGERPRINT> vacío, sustituido por: <INSTRUCTOR_FINGERPRINT>" + huellaIns + "</INSTRUCTOR_FINGERPRINT>");
                    }
                    sql = "INSERT INTO sessions (session_id, xml_begin, xml_end, alumn, instructor, fecha, serial_number)" +
                        " VALUES (@p0, @p1, '', @p2, @p3, @p4, @p5)";
                    // The stored xml_begin is the file text with empty STUDENT_FINGERPRINT and
                    // INSTRUCTOR_FINGERPRINT tags filled from active_user. Apostrophes become
                    // backticks, and lowercase á é í ó ú become plain vowels. For example, with
                    // huellaAlumno "F1", "<STUDENT_FINGERPRINT></STUDENT_FINGERPRINT>" becomes
                    // "<STUDENT_FINGERPRINT>F1</STUDENT_FINGERPRINT>". xml_end starts as '' and is
                    // filled by a later session_end.
                    sqlValues = new object[] { min.ToString(), fileContents.Replace("<STUDENT_FINGERPRINT></STUDENT_FINGERPRINT>","<STUDENT_FINGERPRINT>"+huellaAlumno+"</STUDENT_FINGERPRINT>").Replace("<INSTRUCTOR_FINGERPRINT></INSTRUCTOR_FINGERPRINT>","<INSTRUCTOR_FINGERPRINT>"+ huellaIns + "</INSTRUCTOR_FINGERPRINT>").Replace("'", "`").Replace("á", "a").Replace("é", "e").Replace("í", "i").Replace("ó", "o").Replace("ú", "u"), huellaAlumno, huellaIns, fecha, serialNumber };
                    log.writeToLog("[crearSesion][session_begin] Se ejecuta la siguiente consulta: " + sql);
                }
                else
                {
                    XmlDocument doc2 = new XmlDocument();
                    doc2.LoadXml(fileContents);
                    // The first SESSION_ID element decides the row. Converting it with
                    // Convert.ToInt32 throws when it is empty or not numeric, which sends control
                    // to the catch and returns "".
                    XmlNodeList xmldocidses = doc2.GetElementsByTagName("SESSION_ID");
                    //Datos de la sesión asociada al xml de final de sesión.
                    min = Convert.ToInt32(xmldocidses.Item(0).InnerText);
                    log.writeToLog("[crearSesion][session_end] Recupero la sesión del XML: " + min);
                    string datosSesion = fileContents;

                    //Con esto tengo que verificar que la sesión no sea nueva...
                    if (min < 0 && fileContents.Contains("<SESSION_ID xsi:type=\"xsd:string\">" + min + "</SESSION_ID>"))
                    {
                        log.writeToLog("[crearSesion][session_end] El id negativo sesión nos indica que no posee sesión en Socrates");
                        // A negative id that appears in the exact typed form, for example
                        // <SESSION_ID xsi:type="xsd:string">-2</SESSION_ID> for min -2, is blanked
                        // in the stored XML, because that id exists only locally. This branch
                        // fills fingerprint tags that carry xsi:type, while the begin branch fills
                        // bare tags.
                        datosSesion = fileContents.Replace("<SESSION_ID xsi:type=\"xsd:string\">" + min + "</SESSION_ID>", "<SESSION_ID xsi:type=\"xsd:string\"></SESSION_ID>").Replace("<STUDENT_FINGERPRINT xsi:type=\"xsd:string\"></STUDENT_FINGERPRINT>","<STUDENT_FINGERPRINT xsi:type=\"xsd:string\">" + huellaAlumno + "</STUDENT_FINGERPRINT>").Replace("<INSTRUCTOR_FINGERPRINT xsi:type=\"xsd:string\"></INSTRUCTOR_FINGERPRINT>","<INSTRUCTOR_FINGERPRINT xsi:type=\"xsd:string\">" + huellaIns + "</INSTRUCTOR_FINGERPRINT>").Replace("'", "`").Replace("á", "a").Replace("é", "e").Replace("í", "i").Replace("ó", "o").Replace("ú", "u");
                    }
                    else
                    {
                        log.writeToLog("[crearSesion][session_end] El id nos indica que la sesión ya ha sido procesada en Socrates mediante el session begin:<SESSION_ID>"+min+"</SESSION_ID>");
                        datosSesion = fileContents.Replace("<STUDENT_FINGERPRINT xsi:type=\"xsd:string\"></STUDENT_FINGERPRINT>", "<STUDENT_FINGERPRINT xsi:type=\"xsd:string\">" + huellaAlumno + "</STUDENT_FINGERPRINT>").Replace("<INSTRUCTOR_FINGERPRINT xsi:type=\"xsd:string\"></INSTRUCTOR_FINGERPRINT>", "<INSTRUCTOR_FINGERPRINT xsi:type=\"xsd:string\">" + huellaIns + "</INSTRUCTOR_FINGERPRINT>").Replace("'", "`").Replace("á", "a").Replace("é", "e").Replace("í", "i").Replace("ó", "o").Replace("ú", "u");
                    }
                    //SERIAL_NUMBER
                    XmlNodeList xmldocSerialNumber = doc2.GetElementsByTagName("SERIAL_NUMBER");
                    serialNumber = xmldocSerialNumber.Item(0).InnerText;
                    log.writeToLog("[crearSesion][session_end] Recupero el serial number del XML: " + serialNumber);
                    // As in the begin branch, these checks only write log lines.
                    if (fileContents.Contains("<STUDENT_FINGERPRINT></STUDENT_FINGERPRINT>"))
                    {
                        log.writeToLog("[crearSesion][session_begin] El XML trae el nodo <STUDENT_FINGERPRINT></STUDENT_FINGERPRINT> vacío, sustituido por: <STUDENT_FINGERPRINT>" + huellaAlumno + "</STUDENT_FINGERPRINT>");
                    }
                    if (fileContents.Contains("<INSTRUCTOR_FINGERPRINT></INSTRUCTOR_FINGERPRINT>"))
                    {
                        log.writeToLog("[crearSesion][session_begin] El XML trae el nodo <INSTRUCTOR_FINGERPRINT> vacío, sustituido por: <INSTRUCTOR_FINGERPRINT>" + huellaIns + "</INSTRUCTOR_FINGERPRINT>");
                    }
                    // A negative id points to a row inserted by an earlier session_begin, so only
                    // its xml_end is updated. If no row has that id, the UPDATE changes nothing
                    // and raises no error. A zero or positive id gets a new row with an empty
                    // xml_begin and an empty fecha.
                    if (min < 0)
                    {
                        sql = "UPDATE sessions SET xml_end=@p0 WHERE session_id=@p1";
                        sqlValues = new object[] { datosSesion, min.ToString() };
                    }
                    else
                    {
                        sql = "INSERT INTO sessions (session_id, xml_begin, xml_end, alumn, instructor, fecha, serial_number)" +
                        " VALUES (@p0, '', @p1, @p2, @p3, '', @p4)";
                        sqlValues = new object[] { min.ToString(), datosSesion, huellaAlumno, huellaIns, serialNumber };
                    }
                    log.writeToLog("[crearSesion][session_end] Se ejecuta la siguiente consulta: " + sql);
                }
                // Executed directly rather than through execQuery, so nothing is printed to the
                // console, and any failure goes straight to the catch below.
                SQLiteCommand myCommand = createCommand(sql, dbConn, sqlValues);
                myCommand.ExecuteNonQuery();

                log.writeToLog("[crearSesion] Elimino el XML.");
                // Because the file is deleted only after the statement, a failed run leaves the
                // request file in place for a later attempt.
                if (File.Exists(path))
                    File.Delete(path);
            }
            catch (Exception e)
            {
                log.writeToLog("[crearSesion] [ERROR] " + e.Message + " - " + e.StackTrace);
                return "";
            }
            log.writeToLog("[crearSesion] [END]");
            return min.ToString();
        }

        /// <summary>
        /// Computes the next negative id from the scalar returned by sql. An empty result, or any
        /// value of 0 or above, gives "-2"; a negative value v gives v-1, so -5 gives "-6". On an
        /// SQLiteException it logs and returns "". The first value allocated is -2, not -1 as in
        /// crearSesion.
        /// </summary>
        public static string minValueMembers(string sql)
        {
            string valueInsert = "";
            try
            {
                SQLiteCommand myExecScal = new SQLiteCommand(sql, dbConn);
                string min = myExecScal.ExecuteScalar().ToString();
                if (min == "")
                {
                    valueInsert = "-2";
                }
                else
                {
                    int val = Convert.ToInt32(min);
                    if (val >= 0)
                    {
                        valueInsert = "-2";
                    }
                    else
                    {
                        valueInsert = (val - 1).ToString();
                    }
                }
                log.writeToLog("minValue: " + valueInsert);
            }
            catch (SQLiteException e)
            {
                log.writeToLog("Error al ejecutar el comando.\n" + sql);
                log.writeToLog(e.Message + "\n" + e.StackTrace);
                Console.WriteLine(e.Message + "\n" + e.StackTrace);
            }
            return valueInsert;
        }

        // Enviamos las sesiones pendientes al WebService
        // y las borramos de SQLite si la respuesta no viene vacía
        private static void updateSessions()
        {
            // Sends every row of sessions to the central updateSession service and deletes those
            // answered with a non-empty reply. Nothing is sent unless checkWS succeeds first. Each
            // row has its own try, so a failed post, an unparseable reply or a rename error leaves
            // that row in place for the next run, and the loop moves on.
            string sessionID = "";
            string xmlBegin = "";
            string xmlEnd = "";
            string alumn_id = "";
            string instructor_id = "";
            string fecha = "";
            int i = 0;

            try
            {
                log.writeToLog("[updateSessions] [BEGIN]");
                // checkWS returns 1 when its probe request completes without an exception,
                // whatever the reply says.
                int status = checkWS();
                if(status == 1)
                {
                    log.writeToLog("[updateSessions] Existe conexión con Socrates");
                    // Tables are created only after the service is known to be reachable, so an
                    // offline run leaves the database untouched.
                    crearTablasInicio();

                    string sqlSesions = "SELECT * FROM sessions";
                    log.writeToLog("[updateSessions] Busqueda de sesiones pendientes en la tabla sessions: " + sqlSesions);
                    SQLiteCommand myCommand = new SQLiteCommand(sqlSesions, dbConn);
                    SQLiteDataReader myReader = myCommand.ExecuteReader();
                    if (myReader.HasRows)
                    {
                        while (myReader.Read())
                        {
                            // Columns are read by position in the sessions schema: session_id,
                            // xml_begin, xml_end, alumn, instructor, fecha. serial_number, at
                            // index 6, is not sent.
                            sessionID = myReader[0].ToString();
                            xmlBegin = myReader[1].ToString();
                            xmlEnd = myReader[2].ToString();
                            alumn_id = myReader[3].ToString();
                            instructor_id = myReader[4].ToString();
                            fecha = myReader[5].ToString();
                            log.writeToLog("[updateSessions] Sesión nº: " + i + " enviada a WS con idSesión: " + sessionID + " y fecha: " + fecha);
                            /*************************** PETICIÓN AL SERVICIO *************************/
                            //CONSUMIMOS EL SERVICIO WebService updateSession
                            string sstm = @"<?xml version=""1.0""?><xsl:stylesheet version=""1.0"" xmlns:xsl=""http://www.w3.org/1999/XSL/Transform""><xsl:template match=""*""><SOAP-ENV:Envelope SOAP-ENV:encodingStyle=""http://schemas.xmlsoap.org/soap/encoding/"" xmlns:SOAP-ENV=""http://schemas.xmlsoap.org/soap/envelope/"" xmlns:xsd=""http://www.w3.org/2001/XMLSchema"" xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"" xmlns:SOAP-ENC=""http://schemas.xmlsoap.org/soap/encoding/""><SOAP-ENV:Body><ns2095:updateSession xmlns:ns2095=""http://tempuri.org""><__numeric_0><XML_BEGIN xsi:type=""xsd:string""><![CDATA[" + xmlBegin + "]]></XML_BEGIN><XML_END xsi:type=\"xsd:string\"><![CDATA[" + xmlEnd + "]]></XML_END><ALUMN_ID xsi:type=\"xsd:string\">" + alumn_id + "</ALUMN_ID><INSTRUCTOR_ID xsi:type=\"xsd:string\">" + instructor_id + "</INSTRUCTOR_ID><FECHA xsi:type=\"xsd:string\">" + fecha + "</FECHA></__numeric_0></ns2095:updateSession></SOAP-ENV:Body></SOAP-ENV:Envelope></xsl:template></xsl:stylesheet>";
                            string responseWS = string.Empty;
                            log.writeToLog("[updateSessions] xml generado en formato sstm: " + sstm);
                            try
                            {
                                // Both session XMLs travel inside CDATA sections of the envelope,
                                // so their markup is sent as text. alumn, instructor and fecha are
                                // concatenated as plain element text.
                                responseWS = performSOAPOperation(sstm, "updateSession", "http://central-server.example/ws/DBFuncs.php");
                                log.writeToLog("[updateSessions] Consumimos el servicio <updateSession> con respuesta: " + responseWS);
                                //Si responseWS volviera vacía pasamos de borrar la sesión.
                                if(responseWS != "") { 
                                    string mensaje = "";
                                    XmlDocument doc = new XmlDocument();
                                    doc.LoadXml(responseWS);
                                    XmlNodeList xmldocrespuesta = doc.GetElementsByTagName("MESSAGE");
                                    // The reply must contain a MESSAGE element. If it does not,
                                    // Item(0) is null, the InnerText read throws, and the row is
                                    // kept.
                                    mensaje = xmldocrespuesta.Item(0).InnerText;

                                    //Realizamos un rename de los ficheros que están asociados a una session
                                    string file = "";
                                    string pathTemp = @"./Temp";
                                    string[] paths = Directory.GetFiles(pathTemp);
                                    foreach (string fileNames in paths)
                                    {
                                        // A file whose name, split on '_', has a second field
                                        // equal to the session id gets that field replaced by
                                        // MESSAGE. For session -3 and MESSAGE 120, a file named
                                        // tel_-3_abc.dat becomes tel_120_abc.dat. A name with no
                                        // underscore has no words[1], so the lookup throws into
                                        // the catch below and the session row stays in the table.
                                        string[] words = fileNames.Split('_');
                                        file = "";
                                        if (words[1] == sessionID)
                                        {
                                            file = words[0] + "_" + mensaje;
                                            for (int j = 2; j < words.Length; j++)
                                            {
                                                file = file + "_" + words[j];
                                            }
                                            log.writeToLog("[updateSessions] Renombro el fichero de telemetría y replay con nombre: " + fileNames + " por " + file);
                                            File.Move(fileNames, file);
                                        }
                                    }
                                    // The row is deleted only after all matching files have been
                                    // renamed, so a failure during renaming keeps the row for a
                                    // retry.
                                    string sql = "DELETE FROM sessions WHERE session_id=@p0";
                                    log.writeToLog("[updateSessions] Borramos la sesión de SqLite: " + sql + " (" + sessionID + ")");
                                    execQuery(sql, sessionID);
                                } else {
                                    log.writeToLog("[updateSessions][ERROR] El Webservice ha vuelto vacío, pasamos a la siguiente sin borrar la sesión.");
                                }
                                // i only numbers the log lines. It is not incremented when the
                                // post or the reply processing throws.
                                i++;
                            }
                            catch (Exception e)
                            {
                                log.writeToLog("[updateSessions][ERROR][performSOAPOperation]: " + e.Message + " - " + e.StackTrace);
                            }
                        }
                    }
                } else
                {
                    log.writeToLog("[updateSessions] No existe conexión con Socrates, se interrumpe la ejecución.");
                }
            }
            catch (Exception e)
            {
                log.writeToLog("[updateSessions][ERROR]: " + e.Message + " - " + e.StackTrace);
            }
            log.writeToLog("[updateSessions][END]");
        }

        /// <summary>
        /// Turns aulasPSRequest.xml into one aulasPS row per AULA_ID, all sharing a new id_bloque.
        /// AULA_ID and EXERCICE_BLOCK values are paired by index, so the file must list them in the
        /// same order and count. A first AULA_ID of "false" means there are no classrooms, and
        /// nothing is inserted. Example with aulas A, B, C: rows (A, next B, posicion 1), (B, next
        /// C, 2) and (C, next "", 3), all with status 0.
        /// </summary>
        private static void insertAulasPS()
        {
            string path = "";
            try
            {
                path = @"./Data/Prosimulador/aulasPSRequest.xml";
                StreamReader sr = new StreamReader(path);
                string fileContents = sr.ReadToEnd();
                sr.Close();

                XmlDocument doc = new XmlDocument();
                doc.LoadXml(fileContents);

                string[] aulaID = SMKCOM.XML.getAllElements(fileContents, "AULA_ID");
                string[] exerciceBlock = SMKCOM.XML.getAllElements(fileContents, "EXERCICE_BLOCK");
                string serialNumber = SMKCOM.XML.getElement(fileContents, "SERIAL_NUMBER");
                string hwid = SMKCOM.XML.getElement(fileContents, "HWID");

                if (aulaID[0] == "false")
                {
                    log.writeToLog("No hay aulas disponibles");
                }
                else
                {
                    //Utilizamos un identificador del bloque (no tiene relación con el bloqueBegin/End de Prosimulador)
                    //Necesario porque es posible que haya un bloque y posteriormente otro bloque con el mismo explode_block.
                    //Primero recuperamos el máximo valor de idBloque guardado en base de datos y lo incrementamos en una unidad.
                    string sql = "SELECT max(CAST(id_bloque AS INTEGER)) FROM aulasPS";
                    log.writeToLog("id_bloque: " + sql);
                    // id_bloque is VARCHAR, so the CAST makes max compare numbers; as text, "9"
                    // would beat "10". An empty table yields NULL, read as "", and numbering then
                    // starts at 1. Otherwise a stored maximum of 4 gives 5 for this batch.
                    SQLiteCommand myCommand = new SQLiteCommand(sql, dbConn);
                    string respSQLite = myCommand.ExecuteScalar().ToString();
                    log.writeToLog("respSQLite: " + respSQLite);
                    int idBloque = 0;

                    if (respSQLite == "")
                    {
                        idBloque = 1;
                    }
                    else
                    {
                        idBloque = Convert.ToInt32(respSQLite);
                        idBloque++;
                    }

                    var fecha = DateTime.Now;

                    for (var i = 0; i < aulaID.Length; i++)
                    {
                        // A prepared status-4 request for this aula, stored in the xml column.
                        // nextAulaPS later sends it unchanged through changeStatus when it drops
                        // the block. NOW uses yyyyMMddHHmm, and every aula in the batch shares the
                        // same timestamp.
                        string xml = "<?xml version=\"1.0\"?><SESSION_STATUS_REQUEST><ID_SIMULATOR_SERIAL_CODE>" + serialNumber + "</ID_SIMULATOR_SERIAL_CODE><ID_TRANSACTION_TYPE>2</ID_TRANSACTION_TYPE><IDENT_PARTNER>PARTNER_ID_PLACEHOLDER</IDENT_PARTNER><AULA_ID>" + aulaID[i] + "</AULA_ID><STATUS>4</STATUS><NOW>" + String.Format("{0:yyyyMMddHHmm}", fecha) + "</NOW></SESSION_STATUS_REQUEST>";

                        string nextAula = string.Empty;
                        // The last aula has no successor, so its next_aula is "".
                        if (i + 1 < aulaID.Length)
                        {
                            nextAula = aulaID[i + 1];
                        }

                        //STATUS 0 = aula pendiente y 1 = aula seleccionada por el instructor
                        string position = (i + 1).ToString();
                        string sqlInsert = "INSERT OR IGNORE INTO aulasPS (aula_id, exercice_block, next_aula, status, posicion, id_bloque, serial_number, hwid, xml, xmlOriginal)" +
                       " VALUES (@p0, @p1, @p2, 0, @p3, @p4, @p5, @p6, @p7, @p8)";

                        // xmlOriginal holds the whole request on every row, because nextAulaPS
                        // rebuilds its response from it.
                        execQuery(sqlInsert, aulaID[i], exerciceBlock[i], nextAula, position, idBloque.ToString(), serialNumber, hwid, xml, fileContents);
                    }
                }

                // The request file is removed only when no exception occurred, including in the
                // "no classrooms" case.
                if (File.Exists(path))
                    File.Delete(path);
            }
            catch (Exception e)
            {
                log.writeToLog("ERROR insertAulasPS\n" + e.Message + "\n" + e.StackTrace);
            }
        }

        /// <summary>
        /// Applies one event from updateStatusAulaPS.xml. A STATUS_SIM of 5 or 8 ends the whole
        /// block: every other aula of the same id_bloque not already at status 2 receives a
        /// status-5 request through changeStatus and gets a closing record queued. Then every row
        /// of the block, the given aula included, is deleted. Any other STATUS_SIM just stores
        /// STATUS, and a status of "2" also deletes the block once all of its rows are at 2.
        /// </summary>
        private static void updateStatusAulaPS()
        {
            string path = "";
            try
            {
                path = @"./Data/Prosimulador/updateStatusAulaPS.xml";
                StreamReader sr = new StreamReader(path);
                string fileContents = sr.ReadToEnd();
                sr.Close();

                XmlDocument doc = new XmlDocument();
                doc.LoadXml(fileContents);

                string aulaID = SMKCOM.XML.getElement(fileContents, "AULA_ID");
                string status = SMKCOM.XML.getElement(fileContents, "STATUS");
                string statusSim = SMKCOM.XML.getElement(fileContents, "STATUS_SIM");

                //Las sesiones terminadas o canceladas además de actualizar la tabla aulasPS se borran
                if (statusSim == "5" || statusSim == "8")
                {
                    //Recuperamos un aula concreto que ha sido cancelada o terminada
                    string sqlStatus = "SELECT id_bloque FROM aulasPS WHERE aula_id=@p0";
                    SQLiteCommand myCommandt = createCommand(sqlStatus, dbConn, aulaID);
                    SQLiteDataReader myReadert = myCommandt.ExecuteReader();
                    string idBloquet = string.Empty;
                    // The last matching row's id_bloque is kept. An unknown aula leaves idBloquet
                    // as "", and the block query below then matches only rows stored with an empty
                    // id_bloque.
                    while (myReadert.Read())
                    {
                        idBloquet = Convert.ToString(myReadert[0]);
                    }

                    /* INICIO: PARA LOS BLOQUES */

                    //Recuperamos el resto de aulas del bloque de nuestra base de datos
                    string sql = "SELECT aula_id, serial_number, status, hwid, exercice_block FROM aulasPS WHERE id_bloque=@p0 AND aula_id != @p1";
                    // The triggering aula is excluded because it needs no cancel request. It is
                    // deleted separately at the end.
                    SQLiteCommand myCommand = createCommand(sql, dbConn, idBloquet, aulaID);
                    SQLiteDataReader myReader = myCommand.ExecuteReader();

                    while (myReader.Read())
                    {
                        string aulaIDList = Convert.ToString(myReader[0]);
                        string serialNumberList = Convert.ToString(myReader[1]);
                        // A status of 2 marks an aula that is already cancelled, so it gets no new
                        // request, but it is still deleted below.
                        string statusList = Convert.ToString(myReader[2]);
                        string hwidList = Convert.ToString(myReader[3]);
                        string exerciceBlockList = Convert.ToString(myReader[4]);

                        //Cancelaremos solo las que no han sido ya cancelada, si está en 2 ya ha sido cancelada
                        if (statusList != "2")
                        {
                            //Cancelamos la simulación por lo que enviamos la petición a ProSimulador

                            var fecha = DateTime.Now;
                            var fechaTelemetria = fecha.ToString("yyyy-MM-dd HH:mm:ss");
                            // Built for the sibling aula, with status 5 and the current time in
                            // yyyyMMddHHmm form.
                            string xml = "<?xml version=\"1.0\"?><SESSION_STATUS_REQUEST><ID_SIMULATOR_SERIAL_CODE>" + serialNumberList + "</ID_SIMULATOR_SERIAL_CODE><ID_TRANSACTION_TYPE>2</ID_TRANSACTION_TYPE><IDENT_PARTNER>PARTNER_ID_PLACEHOLDER</IDENT_PARTNER><AULA_ID>" + aulaIDList + "</AULA_ID><STATUS>5</STATUS><NOW>" + String.Format("{0:yyyyMMddHHmm}", fecha) + "</NOW></SESSION_STATUS_REQUEST>";

                            log.writeToLog("[001] Cambio el estado del aula " + aulaIDList + "\n" + xml);
                            changeStatus(xml);

                            //Comprobamos si existe la sesión de Socrates en nuestra base de datos
                            //Se realizan tres comprobaciones: Si existe la sesión en nuestra tabla de la base de datos, si existe una conexión a Internet o si no existe una conexión a Internet.
                            string sqlSSocrates = "SELECT aula_id FROM sessionsPSSocrates WHERE aula_id=@p0";
                            SQLiteCommand myCommandSSocrates = createCommand(sqlSSocrates, dbConn, aulaIDList);
                            SQLiteDataReader myReaderSSocrates = myCommandSSocrates.ExecuteReader();
                            string existe = "N";
                            while (myReaderSSocrates.Read())
                            {
                                existe = "S";
                            }

                            // Where the closing record goes depends on three cases. If a
                            // sessionsPSSocrates row for this aula already exists, the close is
                            // queued there. Otherwise, if the service answers, LOG.writePSSession2
                            // receives the same fields. Otherwise the close is queued in
                            // sessionsPSSocrates for sendSessionsSQLite to post later. checkWS
                            // posts one probe per sibling that reaches the second test.
                            if (existe == "S")
                            {
                                //Ya ha habido sincronización. Existe en sessionsPSSocrates y guardamos el cierre de la sesión
                                log.writeToLog("[002] Existe la sesión " + aulaIDList + ". Guardo el registro en SQLite (sessionsPSSocrates)");
                                // A closeSession2 envelope with status 5 and the same time as
                                // begin and end. tipo 'Session_End' tells sendSessionsSQLite which
                                // service name to use.
                                string xmlWSSocrates = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><SOAP-ENV:Envelope SOAP-ENV:encodingStyle=\"http://schemas.xmlsoap.org/soap/encoding/\" xmlns:SOAP-ENV=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:SOAP-ENC=\"http://schemas.xmlsoap.org/soap/encoding/\"><SOAP-ENV:Body><ns6402:closeSession2 xmlns:ns6402=\"http://tempuri.org\"><__numeric_0><sessionName xsi:type=\"xsd:string\">" + aulaIDList + "</sessionName><beginTime xsi:type=\"xsd:string\">" + fechaTelemetria + "</beginTime><endTime xsi:type=\"xsd:string\">" + fechaTelemetria + "</endTime><status xsi:type=\"xsd:string\">5</status><serial_number xsi:type=\"xsd:string\">" + serialNumberList + "</serial_number><hwid xsi:type=\"xsd:string\">" + hwidList + "</hwid><exerciceType xsi:type=\"xsd:string\">" + exerciceBlockList + "</exerciceType></__numeric_0></ns6402:closeSession2></SOAP-ENV:Body></SOAP-ENV:Envelope>";
                                string sqlInsertSessionPS = "INSERT OR IGNORE INTO sessionsPSSocrates (aula_id, serial_number, hwid, xml, tipo)" +
                                " VALUES (@p0, @p1, @p2, @p3,'Session_End')";
                                execQuery(sqlInsertSessionPS, aulaIDList, serialNumberList, hwidList, xmlWSSocrates);
                            }
                            else if (checkWS() == 1)
                            {
                                //No existe. Existe conexión a Internet y guardo el registro en disco para que runapp lo recoja
                                log.writeToLog("[003] Hay conexión a Internet y no existe la sesión " + aulaIDList + ". Guardo el registro disco (.pss)");
                                LOG.writePSSession2(aulaIDList, fechaTelemetria, fechaTelemetria, "5", serialNumberList, hwidList, exerciceBlockList);
                            }
                            else
                            {
                                //No existe conexión a Internet. Guardo sesión en sqlite.
                                log.writeToLog("[004] No hay conexión a Internet. Guardo la sesión " + aulaIDList + " en SQLite (sessionsPSSocrates)");
                                string xmlWSSocratesF = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><SOAP-ENV:Envelope SOAP-ENV:encodingStyle=\"http://schemas.xmlsoap.org/soap/encoding/\" xmlns:SOAP-ENV=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:SOAP-ENC=\"http://schemas.xmlsoap.org/soap/encoding/\"><SOAP-ENV:Body><ns6402:closeSession2 xmlns:ns6402=\"http://tempuri.org\"><__numeric_0><sessionName xsi:type=\"xsd:string\">" + aulaIDList + "</sessionName><beginTime xsi:type=\"xsd:string\">" + fechaTelemetria + "</beginTime><endTime xsi:type=\"xsd:string\">" + fechaTelemetria + "</endTime><status xsi:type=\"xsd:string\">5</status><serial_number xsi:type=\"xsd:string\">" + serialNumberList + "</serial_number><hwid xsi:type=\"xsd:string\">" + hwidList + "</hwid><exerciceType xsi:type=\"xsd:string\">" + exerciceBlockList + "</exerciceType></__numeric_0></ns6402:closeSession2></SOAP-ENV:Body></SOAP-ENV:Envelope>";
                                string sqlInsertSessionPSF = "INSERT OR IGNORE INTO sessionsPSSocrates (aula_id, serial_number, hwid, xml, tipo)" +
                                " VALUES (@p0, @p1, @p2, @p3,'Session_End')";
                                execQuery(sqlInsertSessionPSF, aulaIDList, serialNumberList, hwidList, xmlWSSocratesF);
                            }
                        }

                        // Each sibling is deleted whatever its status, so the block leaves no rows
                        // behind.
                        string sqlDelete = "DELETE FROM aulasPS WHERE aula_id=@p0";
                        execQuery(sqlDelete, aulaIDList);
                    }
                    /* FIN: PARA LOS BLOQUES */
                    //Tenemos que borrar la sesión inicial
                    string sqlDeleteAula = "DELETE FROM aulasPS WHERE aula_id=@p0";
                    // The triggering aula goes last. When the block had no siblings, this is the
                    // only delete.
                    execQuery(sqlDeleteAula, aulaID);
                } else
                {
                    //Una vez recibido un evento actualizamos el status de la sesión
                    string sqlUpdate = "UPDATE aulasPS SET status=@p0 WHERE aula_id=@p1";
                    // STATUS is stored as text exactly as read. The update runs before the block
                    // check, so the triggering aula already counts as "2" below.
                    execQuery(sqlUpdate, status, aulaID);
                    if(status == "2")
                    {
                        //Recuperar aula bloqueada
                        string sqlStatus = "SELECT id_bloque FROM aulasPS WHERE aula_id=@p0";
                        SQLiteCommand myCommand = createCommand(sqlStatus, dbConn, aulaID);
                        SQLiteDataReader myReader = myCommand.ExecuteReader();
                        string idBloque = string.Empty;
                        while (myReader.Read())
                        {
                                idBloque = Convert.ToString(myReader[0]);
                        }

                        /*Comprobamos si no quedan más aulasPS en el bloque concreto*/
                        string cancelled = "S";
                        // Starts as "S" and flips to "N" for any row not at status 2. Statuses 2,
                        // 2, 0 keep the block; 2, 2 delete it. An aula that is not in aulasPS
                        // leaves idBloque as "" and skips the check.
                        if(idBloque != "")
                        {
                        //Recuperamos todas las sesiones del bloque de nuestra base de datos
                        string sqlx = "SELECT status FROM aulasPS WHERE id_bloque=@p0";
                        SQLiteCommand myCommandx = createCommand(sqlx, dbConn, idBloque);
                        SQLiteDataReader myReaderx = myCommandx.ExecuteReader();
                        while (myReaderx.Read())
                        {
                            string statusReader = Convert.ToString(myReaderx[0]);
                            if (statusReader != "2")
                            {
                                cancelled = "N";
                            }
                        }

                        if (cancelled == "S")
                        {
                            string sqlDeleteLast = "DELETE FROM aulasPS WHERE id_bloque=@p0";
                            execQuery(sqlDeleteLast, idBloque);
                        }
                        }
                    }
                }

                // Reached only without exceptions, so a failed event keeps its request file.
                if (File.Exists(path))
                    File.Delete(path);
            }
            catch (Exception e)
            {
                log.writeToLog("ERROR updateStatusAulaPS\n" + e.Message + "\n" + e.StackTrace);
            }
        }

        /// <summary>
        /// Cleans up aulasPS and answers with the next pending aula. Each block is classified by
        /// which of the statuses 0, 1 and 2 appear in it. A block with at least one 2, at least one
        /// 0 and no 1 is the candidate; every other block is cancelled and deleted. The first
        /// status-0 aula of the candidate, by posicion, is written into nextAulaPSResponse.xml.
        /// Without one, a fixed reply with COD_RETURN 106 is written instead.
        /// </summary>
        private static void nextAulaPS()
        {
            try
            {
                string aulaIDNext = "";
                string exerciceBlockNext = "";
                string nextAulaID = "";
                string xmlNext = "";

                List<bloqueAula> bloquesDel = new List<bloqueAula>();
                // GROUP BY returns one row per id_bloque.
                string sql2 = "SELECT id_bloque FROM aulasPS group by id_bloque";
                SQLiteCommand myCommand2 = new SQLiteCommand(sql2, dbConn);
                SQLiteDataReader myReader2 = myCommand2.ExecuteReader();

                // If several blocks qualify as candidates, the last one read wins.
                // Convert.ToUInt16 accepts ids up to 65535; a larger id throws, and the catch ends
                // the job before any response file is written.
                int idBloqueNext = 0;
                while (myReader2.Read())
                {
                    string idBloque = Convert.ToString(myReader2[0]);

                    //Compruebo los status del bloque...
                    string sql3 = "SELECT status FROM aulasPS WHERE id_bloque=@p0";
                    SQLiteCommand myCommand3 = createCommand(sql3, dbConn, idBloque);
                    SQLiteDataReader myReader3 = myCommand3.ExecuteReader();

                    string status0 = "N";
                    string status1 = "N";
                    string status2 = "N";

                    // Only 0, 1 and 2 set flags. Any other status text leaves all three flags at
                    // "N".
                    while (myReader3.Read())
                    {
                        string statusReader = Convert.ToString(myReader3[0]);
                        switch (statusReader)
                        {
                            case "0":
                                status0 = "S";
                                break;
                            case "1":
                                status1 = "S";
                                break;
                            case "2":
                                status2 = "S";
                                break;
                        }
                    }

                    // The four branches below cover every combination except "no 1, some 2, some
                    // 0". For example, a block with statuses 0, 0 (no 1, no 2) or 1, 2 is removed,
                    // while 2, 0, 0 becomes the candidate.
                    if (status1 == "N" && status2 == "S" && status0 == "N")
                    {
                        bloqueAula bloque = new bloqueAula();
                        bloque.idBloque = idBloque;
                        bloquesDel.Add(bloque);
                    }
                    else if (status1 == "S" && status2 == "N")
                    {
                        bloqueAula bloque = new bloqueAula();
                        bloque.idBloque = idBloque;
                        bloquesDel.Add(bloque);
                    }
                    else if (status1 == "N" && status2 == "N")
                    {
                        bloqueAula bloque = new bloqueAula();
                        bloque.idBloque = idBloque;
                        bloquesDel.Add(bloque);
                    }else if (status1 == "S" && status2 == "S")
                    {
                        bloqueAula bloque = new bloqueAula();
                        bloque.idBloque = idBloque;
                        bloquesDel.Add(bloque);
                    }

                    else if (status1 == "N" && status2 == "S" && status0 == "S")
                    {
                        //Recoger la info del bloque next
                        idBloqueNext = Convert.ToUInt16(idBloque);
                    }

                    
                }

                //Recorremos los aulasPS a borrar
                for (int i = 0; i < bloquesDel.Count; i++)
                {
                    // Reads the stored xml column, which holds the status-4 request prepared by
                    // insertAulasPS.
                    string sqlUpdate = "SELECT aula_id, status, serial_number, xml, hwid, exercice_block FROM aulasPS WHERE id_bloque=@p0";
                    SQLiteCommand myCommandUpdate = createCommand(sqlUpdate, dbConn, bloquesDel[i].idBloque);
                    SQLiteDataReader myReaderUpdate = myCommandUpdate.ExecuteReader();

                    while (myReaderUpdate.Read())
                    {
                        string aulaIDList = Convert.ToString(myReaderUpdate[0]);
                        string statusList = Convert.ToString(myReaderUpdate[1]);
                        string serialNumberList = Convert.ToString(myReaderUpdate[2]);
                        string xmlList = Convert.ToString(myReaderUpdate[3]);
                        string hwidList = Convert.ToString(myReaderUpdate[4]);
                        string exerciceBlockList = Convert.ToString(myReaderUpdate[5]);

                        // Aulas at status 2 were already cancelled and are skipped. Every other
                        // aula has its stored request sent and a closing record queued with status
                        // 4, using the same three-way rule as updateStatusAulaPS.
                        if (statusList != "2")
                        {
                            //Cancelamos la simulación enviando a Prosimulador el XML guardado del aula

                            log.writeToLog("[006] Cambio el estado del aula " + aulaIDList + "\n" + xmlList);
                            changeStatus(xmlList);

                            //Comprobamos si existe la sesión de Socrates en nuestra base de datos
                            //Se realizan tres comprobaciones: Si existe la sesión en nuestra tabla de la base de datos, si existe una conexión a Internet o si no existe una conexión a Internet.
                            string sqlSSocrates = "SELECT aula_id FROM sessionsPSSocrates WHERE aula_id=@p0";
                            SQLiteCommand myCommandSSocrates = createCommand(sqlSSocrates, dbConn, aulaIDList);
                            SQLiteDataReader myReaderSSocrates = myCommandSSocrates.ExecuteReader();
                            string existe = "N";
                            while (myReaderSSocrates.Read())
                            {
                                existe = "S";
                            }

                            // The queued envelope and the record on disk both use this single time
                            // as begin and end.
                            DateTime now = DateTime.Now;
                            string fechaTelemetria = now.ToString("yyyy-MM-dd HH:mm:ss");

                            if (existe == "S")
                            {
                                //Ya ha habido sincronización. Existe en sessionsPSSocrates y guardamos el cierre de la sesión
                                log.writeToLog("[007] Existe la sesión " + aulaIDList + ". Guardo el registro en SQLite (sessionsPSSocrates)");
                                string xmlWSSocrates = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><SOAP-ENV:Envelope SOAP-ENV:encodingStyle=\"http://schemas.xmlsoap.org/soap/encoding/\" xmlns:SOAP-ENV=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:SOAP-ENC=\"http://schemas.xmlsoap.org/soap/encoding/\"><SOAP-ENV:Body><ns6402:closeSession2 xmlns:ns6402=\"http://tempuri.org\"><__numeric_0><sessionName xsi:type=\"xsd:string\">" + aulaIDList + "</sessionName><beginTime xsi:type=\"xsd:string\">" + fechaTelemetria + "</beginTime><endTime xsi:type=\"xsd:string\">" + fechaTelemetria + "</endTime><status xsi:type=\"xsd:string\">4</status><serial_number xsi:type=\"xsd:string\">" + serialNumberList + "</serial_number><hwid xsi:type=\"xsd:string\">" + hwidList + "</hwid><exerciceType xsi:type=\"xsd:string\">" + exerciceBlockList + "</exerciceType></__numeric_0></ns6402:closeSession2></SOAP-ENV:Body></SOAP-ENV:Envelope>";
                                string sqlInsertSessionPS = "INSERT OR IGNORE INTO sessionsPSSocrates (aula_id, serial_number, hwid, xml, tipo)" +
                                " VALUES (@p0, @p1, @p2, @p3,'Session_End')";
                                execQuery(sqlInsertSessionPS, aulaIDList, serialNumberList, hwidList, xmlWSSocrates);
                            }
                            else if (checkWS() == 1)
                            {
                                //No existe. Existe conexión a Internet y guardo el registro en disco para que runapp lo recoja
                                log.writeToLog("[008] Hay conexión a Internet y no existe la sesión " + aulaIDList + ". Guardo el registro disco (.pss)");
                                // Status "4" here, where updateStatusAulaPS passes "5" for the
                                // same call.
                                LOG.writePSSession2(aulaIDList, fechaTelemetria, fechaTelemetria, "4", serialNumberList, hwidList, exerciceBlockList);
                            }
                            else
                            {
                                //No existe conexión a Internet. Guardo sesión en sqlite.
                                log.writeToLog("[009] No hay conexión a Internet. Guardo la sesión " + aulaIDList + " en SQLite (sessionsPSSocrates)");
                                string xmlWSSocratesF = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><SOAP-ENV:Envelope SOAP-ENV:encodingStyle=\"http://schemas.xmlsoap.org/soap/encoding/\" xmlns:SOAP-ENV=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:SOAP-ENC=\"http://schemas.xmlsoap.org/soap/encoding/\"><SOAP-ENV:Body><ns6402:closeSession2 xmlns:ns6402=\"http://tempuri.org\"><__numeric_0><sessionName xsi:type=\"xsd:string\">" + aulaIDList + "</sessionName><beginTime xsi:type=\"xsd:string\">" + fechaTelemetria + "</beginTime><endTime xsi:type=\"xsd:string\">" + fechaTelemetria + "</endTime><status xsi:type=\"xsd:string\">4</status><serial_number xsi:type=\"xsd:string\">" + serialNumberList + "</serial_number><hwid xsi:type=\"xsd:string\">" + hwidList + "</hwid><exerciceType xsi:type=\"xsd:string\">" + exerciceBlockList + "</exerciceType></__numeric_0></ns6402:closeSession2></SOAP-ENV:Body></SOAP-ENV:Envelope>";
                                string sqlInsertSessionPSF = "INSERT OR IGNORE INTO sessionsPSSocrates (aula_id, serial_number, hwid, xml, tipo)" +
                                " VALUES (@p0, @p1, @p2, @p3,'Session_End')";
                                execQuery(sqlInsertSessionPSF, aulaIDList, serialNumberList, hwidList, xmlWSSocratesF);
                            }
                        }
                    }

                    log.writeToLog("[010] Elimino las aulas del bloque " + bloquesDel[i].idBloque);
                    string sqlDelete = "DELETE FROM aulasPS WHERE id_bloque=@p0";
                    // The whole block is deleted after all of its aulas have been processed.
                    execQuery(sqlDelete, bloquesDel[i].idBloque);
                }

                // With no candidate, idBloqueNext stays 0. insertAulasPS numbers blocks from 1, so
                // the query finds no rows and the fallback reply is written.
                log.writeToLog("El idBloque que he recuperado es... " + idBloqueNext);
                string sqlNext = "SELECT aula_id, exercice_block, next_aula, status, xmlOriginal FROM aulasPS WHERE id_bloque=@p0 ORDER BY posicion ASC";
                SQLiteCommand myCommandNext = createCommand(sqlNext, dbConn, idBloqueNext.ToString());
                SQLiteDataReader myReaderNext = myCommandNext.ExecuteReader();

                //Recuperamos el siguiente aula pendiente (status 0)
                while (myReaderNext.Read() && (aulaIDNext == ""))
                {
                    String aulaIDListJunction = Convert.ToString(myReaderNext[0]);
                    String exerciceBlockListJunction = Convert.ToString(myReaderNext[1]);
                    String nextAulaListJunction = Convert.ToString(myReaderNext[2]);
                    String statusListJunction = Convert.ToString(myReaderNext[3]);
                    String xmlOriginalJunction = Convert.ToString(myReaderNext[4]);

                    // The loop condition stops reading once aulaIDNext is set, so the lowest
                    // posicion with status 0 is chosen and aulas at status 1 or 2 are passed over.
                    if (statusListJunction == "0")
                    {
                        aulaIDNext = aulaIDListJunction;
                        exerciceBlockNext = exerciceBlockListJunction;
                        nextAulaID = nextAulaListJunction;
                        xmlNext = xmlOriginalJunction;
                    }
                }
                using StreamWriter sw = File.CreateText(@"./Data/Prosimulador/nextAulaPSResponse.xml");
                // The response file was created just above, before either branch, so it is
                // rewritten on every run that gets this far.
                if (aulaIDNext != "")
                {
                    //Recuperar exercice_block del nextAula y construir el xml
                    string sqlNextEB = "SELECT exercice_block FROM aulasPS WHERE aula_id=@p0";
                    // NEXT_AULA is filled with the exercice_block of the aula named in next_aula,
                    // not with that aula's id. An empty next_aula finds no row and leaves "".
                    SQLiteCommand myCommandNextEB = createCommand(sqlNextEB, dbConn, nextAulaID);
                    SQLiteDataReader myReaderNextEB = myCommandNextEB.ExecuteReader();
                    string nextAulaXML = "";
                    while (myReaderNextEB.Read())
                    {
                        nextAulaXML = Convert.ToString(myReaderNextEB[0]);
                    }

                    XmlDocument xmlDoc = new XmlDocument();
                    // xmlOriginal is the full aulasPSRequest.xml. It must contain a PROSIMULADOR
                    // element with a LESSON child; otherwise node is null and the removal below
                    // throws into the catch.
                    xmlDoc.LoadXml(xmlNext);
                    // Instructor CPF and name are read from the original text before its LESSON
                    // node is replaced.
                    string assignedInstructorCPF = XML.getElement(xmlNext, "ASSIGNED_INSTRUCTOR_CPF");
                    string assignedInstructorName = XML.getElement(xmlNext, "ASSIGNED_INSTRUCTOR_NAME");

                    //Eliminamos el nodo LESSON
                    XmlNode node = xmlDoc.SelectSingleNode("//PROSIMULADOR/LESSON");
                    // LESSON is rebuilt so that LECTURE_CONFIG describes only the chosen aula, not
                    // every aula of the original request.
                    node.ParentNode.RemoveChild(node);

                    log.writeToLog("Creo el nodo LESSON...");
                    XmlNode root = xmlDoc.SelectSingleNode("//PROSIMULADOR");
                    XmlElement lessonNode = xmlDoc.CreateElement("LESSON");
                    XmlElement assignedInstructorCPFNode = xmlDoc.CreateElement("ASSIGNED_INSTRUCTOR_CPF");
                    assignedInstructorCPFNode.InnerText = assignedInstructorCPF;
                    lessonNode.AppendChild(assignedInstructorCPFNode);
                    XmlElement assignedInstructorNameNode = xmlDoc.CreateElement("ASSIGNED_INSTRUCTOR_NAME");
                    assignedInstructorNameNode.InnerText = assignedInstructorName;
                    lessonNode.AppendChild(assignedInstructorNameNode);
                    XmlElement lectureConfigNode = xmlDoc.CreateElement("LECTURE_CONFIG");
                    XmlElement aulaIDNode = xmlDoc.CreateElement("AULA_ID");
                    aulaIDNode.InnerText = aulaIDNext;
                    lectureConfigNode.AppendChild(aulaIDNode);
                    XmlElement exerciceBlockNode = xmlDoc.CreateElement("EXERCICE_BLOCK");
                    exerciceBlockNode.InnerText = exerciceBlockNext;
                    lectureConfigNode.AppendChild(exerciceBlockNode);
                    XmlElement nextAulaNode = xmlDoc.CreateElement("NEXT_AULA");
                    nextAulaNode.InnerText = nextAulaXML;
                    lectureConfigNode.AppendChild(nextAulaNode);

                    lessonNode.AppendChild(lectureConfigNode);
                    root.AppendChild(lessonNode);

                    xmlNext = xmlDoc.OuterXml;
                    log.writeToLog("xml_original\n" + xmlNext);
                }
                else
                {
                    // Fallback reply for when no pending aula exists: COD_RETURN 106 with empty
                    // profile and lesson fields, in the same envelope shape as the reply built
                    // above.
                    xmlNext = "<s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\"><s:Body xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\"><ExecuteTransactionResponse xmlns=\"http://tempuri.org/\"><ExecuteTransactionResult><PROSIMULADOR xmlns=\"\"><COD_RETURN>106</COD_RETURN><MSG_RETURN>No hay aulas múltiples pendientes</MSG_RETURN><DETALHE_RETORNO></DETALHE_RETORNO><COD_PROTOCOL></COD_PROTOCOL><ALUMN_PROFILE><CPF></CPF><NAME></NAME><AGE></AGE><GENDER></GENDER><POSTAL_CODE></POSTAL_CODE><PICTURE></PICTURE></ALUMN_PROFILE><INSTRUCTOR_PROFILE><CPF></CPF><NAME></NAME><PICTURE></PICTURE></INSTRUCTOR_PROFILE><LESSON><ASSIGNED_INSTRUCTOR_CPF></ASSIGNED_INSTRUCTOR_CPF><ASSIGNED_INSTRUCTOR_NAME></ASSIGNED_INSTRUCTOR_NAME><LECTURE_CONFIG><AULA_ID></AULA_ID><EXERCICE_BLOCK></EXERCICE_BLOCK><NEXT_AULA></NEXT_AULA></LECTURE_CONFIG></LESSON></PROSIMULADOR></ExecuteTransactionResult></ExecuteTransactionResponse></s:Body></s:Envelope>";
                }
                log.writeToLog("xmlOut\n" + xmlNext);
                sw.WriteLine(xmlNext);
                sw.Close();
            }
            catch (Exception e)
            {
                log.writeToLog("ERROR nextAulaPS\n" + e.Message + "\n" + e.StackTrace);
            }
        }

        /// <summary>
        /// Reads the serial code and AULA_ID from the request, takes the value of WMI.getHWID,
        /// sends the request with proSimSOAP.sendSOAPMessage and passes the outcome to LOG.sendLog
        /// under the "proSimBatch" tag. Errors are logged rather than rethrown, so callers go on to
        /// queue the closing record and delete rows whatever the send returned. The method always
        /// returns 0.
        /// </summary>
        private static int changeStatus(string fileContents)
        {
            DateTime now = DateTime.Now;
            string started_at = XML.getElement(fileContents, "NOW");
            string sim_id = XML.getElement(fileContents, "ID_SIMULATOR_SERIAL_CODE");
            string ssnid = XML.getElement(fileContents, "AULA_ID");

            WMI wmi = new WMI();
            string hwidSock = wmi.getHWID();

            try
            {
                proSimSOAP pS = new proSimSOAP();
                LOG.sendLog(sim_id, hwidSock, "Enviando sesión " + ssnid + " a ProSimulador", fileContents, now.ToString(), "proSimBatch");
                string result = pS.sendSOAPMessage(fileContents);
                // COD_RETURN is only logged; the caller never sees it.
                string COD_RETURN = XML.getElement(result, "COD_RETURN");
                LOG.sendLog(sim_id, hwidSock, "Resultado WebService ProSimulador (" + ssnid + ".ssn)", result, now.ToString(), "proSimBatch");
                LOG.sendLog(sim_id, hwidSock, "Encontrada sesión a cancelar: " + ssnid, "Sesión borrada de la base de datos local. El servidor devolvió " + COD_RETURN + ". Resultado: " + result, now.ToString(), "proSimBatch");
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                // If logging the failure also throws, one more log call is made with that second
                // error. An exception from that call leaves this method and reaches the caller's
                // catch.
                try
                {
                    LOG.sendLog(sim_id, hwidSock, "Sesión no borrada por error: " + ssnid + "; " + e.Message, fileContents, now.ToString(), "proSimBatch");
                }
                catch (Exception ex)
                {
                    LOG.sendLog(sim_id, hwidSock, "ERROR changeStatus sesión " + ssnid + ": " + ex.Message + "\n" + ex.StackTrace, fileContents, now.ToString(), "proSimBatch");
                }
            }
            return 0;
        }

        /// <summary>
        /// Queues one 'Login' row per AULA_ID from createPSSession.xml, each holding a
        /// createSession envelope for sendSessionsSQLite to post. AULA_ID and EXERCICE_BLOCK are
        /// paired by index. An empty SERIAL_NUMBER queues nothing, but the request file is still
        /// deleted.
        /// </summary>
        private static void createPSSession()
        {
            string path = "";
            try
            {
                path = @"./Data/Prosimulador/createPSSession.xml";
                StreamReader sr = new StreamReader(path);
                string fileContents = sr.ReadToEnd();
                sr.Close();

                XmlDocument doc = new XmlDocument();
                doc.LoadXml(fileContents);

                string serialNumber = SMKCOM.XML.getElement(fileContents, "SERIAL_NUMBER");
                string hwid = SMKCOM.XML.getElement(fileContents, "HWID");

                if(serialNumber != "")
                {
                    string[] aulaID = SMKCOM.XML.getAllElements(fileContents, "AULA_ID");
                    string[] exerciceBlock = SMKCOM.XML.getAllElements(fileContents, "EXERCICE_BLOCK");
                    for (var i = 0; i < aulaID.Length; i++)
                    {
                        //Petición que se enviará a nuestro servidor Webservice
                        string xmlSession = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><SOAP-ENV:Envelope SOAP-ENV:encodingStyle=\"http://schemas.xmlsoap.org/soap/encoding/\" xmlns:SOAP-ENV=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:SOAP-ENC=\"http://schemas.xmlsoap.org/soap/encoding/\"><SOAP-ENV:Body><ns1060:createSession xmlns:ns1060=\"http://tempuri.org\"><__numeric_0><sessionName xsi:type=\"xsd:string\">" + aulaID[i] + "</sessionName><serialNumber xsi:type=\"xsd:string\">" + serialNumber + "</serialNumber><hwid xsi:type=\"xsd:string\">" + hwid + "</hwid><exerciceType xsi:type=\"xsd:string\">" + exerciceBlock[i] + "</exerciceType></__numeric_0></ns1060:createSession></SOAP-ENV:Body></SOAP-ENV:Envelope>";

                        string sqlSessionPS = "INSERT OR IGNORE INTO sessionsPSSocrates (aula_id, serial_number, hwid, xml, tipo)" +
                            " VALUES (@p0, @p1, @p2, @p3,'Login')";
                        execQuery(sqlSessionPS, aulaID[i], serialNumber, hwid, xmlSession);
                    }
                }

                if (File.Exists(path))
                    File.Delete(path);
            }
            catch (Exception e)
            {
                log.writeToLog("ERROR createPSSession\n" + e.Message + "\n" + e.StackTrace);
            }
        }

        /// <summary>
        /// Queues a single 'Demo' row holding a createDemo envelope built from createPSDemo.xml.
        /// sendSessionsSQLite later posts it under the createDemo service name.
        /// </summary>
        private static void createPSDemo()
        {
            string path = "";
            try
            {
                path = @"./Data/Prosimulador/createPSDemo.xml";
                StreamReader sr = new StreamReader(path);
                string fileContents = sr.ReadToEnd();
                sr.Close();

                XmlDocument doc = new XmlDocument();
                doc.LoadXml(fileContents);

                string aulaID = SMKCOM.XML.getElement(fileContents, "AULA_ID");
                string beginTime = SMKCOM.XML.getElement(fileContents, "BEGIN_TIME");
                string serialNumber = SMKCOM.XML.getElement(fileContents, "SERIAL_NUMBER");
                string hwid = SMKCOM.XML.getElement(fileContents, "HWID");

                //Petición que se enviará a nuestro servidor Webservice
                string xmlSession = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><SOAP-ENV:Envelope SOAP-ENV:encodingStyle=\"http://schemas.xmlsoap.org/soap/encoding/\" xmlns:SOAP-ENV=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:SOAP-ENC=\"http://schemas.xmlsoap.org/soap/encoding/\"><SOAP-ENV:Body><ns1060:createDemo xmlns:ns1060=\"http://tempuri.org\"><__numeric_0><sessionName xsi:type=\"xsd:string\">" + aulaID + "</sessionName><serialNumber xsi:type=\"xsd:string\">" + serialNumber + "</serialNumber><hwid xsi:type=\"xsd:string\">" + hwid + "</hwid><beginTime xsi:type=\"xsd:string\">" + beginTime + "</beginTime></__numeric_0></ns1060:createDemo></SOAP-ENV:Body></SOAP-ENV:Envelope>";

                string sqlSessionPS = "INSERT OR IGNORE INTO sessionsPSSocrates (aula_id, serial_number, hwid, xml, tipo)" +
                    " VALUES (@p0, @p1, @p2, @p3,'Demo')";
                execQuery(sqlSessionPS, aulaID, serialNumber, hwid, xmlSession);

                if (File.Exists(path))
                    File.Delete(path);
            }
            catch (Exception e)
            {
                log.writeToLog("ERROR createPSDemo\n" + e.Message + "\n" + e.StackTrace);
            }
        }

        /// <summary>
        /// Queues a 'Session_End' row holding a closeSession2 envelope from writePSSession.xml.
        /// Unlike the closing envelopes built in updateStatusAulaPS and nextAulaPS, this one
        /// carries the file's own begin time, end time and status, and has no exerciceType element.
        /// </summary>
        private static void writePSSession()
        {
            string path = "";
            try
            {
                path = @"./Data/Prosimulador/writePSSession.xml";
                StreamReader sr = new StreamReader(path);
                string fileContents = sr.ReadToEnd();
                sr.Close();

                XmlDocument doc = new XmlDocument();
                doc.LoadXml(fileContents);

                string aulaID = SMKCOM.XML.getElement(fileContents, "AULA_ID");
                string beginTime = SMKCOM.XML.getElement(fileContents, "BEGIN_TIME");
                string endTime = SMKCOM.XML.getElement(fileContents, "END_TIME");
                string status = SMKCOM.XML.getElement(fileContents, "STATUS");
                string serialNumber = SMKCOM.XML.getElement(fileContents, "SERIAL_NUMBER");
                string hwid = SMKCOM.XML.getElement(fileContents, "HWID");

                //Petición que se enviará a nuestro servidor Webservice
                string xmlSession = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><SOAP-ENV:Envelope SOAP-ENV:encodingStyle=\"http://schemas.xmlsoap.org/soap/encoding/\" xmlns:SOAP-ENV=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:SOAP-ENC=\"http://schemas.xmlsoap.org/soap/encoding/\"><SOAP-ENV:Body><ns6402:closeSession2 xmlns:ns6402=\"http://tempuri.org\"><__numeric_0><sessionName xsi:type=\"xsd:string\">" + aulaID + "</sessionName><beginTime xsi:type=\"xsd:string\">" + beginTime + "</beginTime><endTime xsi:type=\"xsd:string\">" + endTime + "</endTime><status xsi:type=\"xsd:string\">" + status + "</status><serial_number xsi:type=\"xsd:string\">" + serialNumber + "</serial_number><hwid xsi:type=\"xsd:string\">" + hwid + "</hwid></__numeric_0></ns6402:closeSession2></SOAP-ENV:Body></SOAP-ENV:Envelope>";

                string sqlSessionPS = "INSERT OR IGNORE INTO sessionsPSSocrates (aula_id, serial_number, hwid, xml, tipo)" +
                    " VALUES (@p0, @p1, @p2, @p3,'Session_End')";
                execQuery(sqlSessionPS, aulaID, serialNumber, hwid, xmlSession);

                if (File.Exists(path))
                    File.Delete(path);
            }
            catch (Exception e)
            {
                log.writeToLog("ERROR writePSSession\n" + e.Message + "\n" + e.StackTrace);
            }
        }

        /// <summary>
        /// When checkWS succeeds, posts each queued sessionsPSSocrates row to the sessions service
        /// under the service name that matches its tipo, then deletes it. An exception from a post
        /// leaves the loop for the catch, so that row and all later rows stay queued for the next
        /// run. A tipo outside the three cases is not posted but is still deleted.
        /// </summary>
        private static void sendSessionsSQLite()
        {
            try
            {
                // Offline runs only write a log line and leave the whole queue in place.
                int connectedWS = checkWS();
                if (connectedWS == 1)
                {
                    //Comprobamos que existen registros en la tabla
                    string sql = "SELECT aula_id, xml, tipo FROM sessionsPSSocrates";
                    SQLiteCommand myCommand = new SQLiteCommand(sql, dbConn);
                    SQLiteDataReader myReader = myCommand.ExecuteReader();
                    while (myReader.Read())
                    {
                        string aulaIDList = Convert.ToString(myReader[0]);
                        string xmlList = Convert.ToString(myReader[1]);
                        string tipo = Convert.ToString(myReader[2]);

                        //Enviamos la información
                        switch (tipo)
                        {
                            case "Login":
                                performSOAPOperation(xmlList, "createSession", "http://central-server.example/ws/sessionsPS.php");
                                break;
                            case "Demo":
                                performSOAPOperation(xmlList, "createDemo", "http://central-server.example/ws/sessionsPS.php");
                                break;
                            case "Session_End":
                                performSOAPOperation(xmlList, "closeSession2", "http://central-server.example/ws/sessionsPS.php");
                                break;
                        }

                        //Borramos el registro sin comprobar la respuesta del servicio
                        string sqlDelSessionPS = "DELETE FROM sessionsPSSocrates WHERE aula_id=@p0 AND tipo=@p1";
                        // The delete matches both aula_id and tipo, so all repeated rows for that
                        // pair are removed once the first of them has been posted.
                        execQuery(sqlDelSessionPS, aulaIDList, tipo);
                    }
                } else
                {
                    log.writeToLog("sendSessionsSQLite\n No envío sesiones de Prosimulador a Sócrates ya que no hay conexión a internet...");
                }
            }
            catch (Exception e)
            {
                log.writeToLog("Error sendSessionsSQLite: " + e.Message + "\n" + e.StackTrace);
            }
        }

        /// <summary>
        /// The envelope from buildCheckWS goes through XML.buildSOAPMessage with checkWS.xsl and is
        /// then posted. The reply is only logged, so 1 means "the request completed" and 0 means
        /// "an exception occurred while building or posting".
        /// </summary>
        public static int checkWS()
        {
            try
            {
                string endpoint = "http://central-server.example/ws/index.php";
                string filterXSL = @"Data/Socrates/checkWS.xsl";
                string message = XML.buildSOAPMessage(buildCheckWS(), filterXSL, "utf-8");
                log.writeToLog("checkWS\n" + message);
                string SOAPResponse = performSOAPOperation(message, "checkWSSoc", endpoint);
                log.writeToLog("SOAPResponseWS\n" + SOAPResponse);
                return 1;
            } catch (Exception e)
            {
                log.writeToLog("Error checkWS: " + e.Message + "\n" + e.StackTrace);
                return 0;
            }
        }

        public static String buildCheckWS()
        {
            // Fixed probe envelope for the checkWSSoc operation; it takes no input.
            String valResponse = @"<?xml version=""1.0"" encoding=""utf-8""?><SOAP-ENV:Envelope SOAP-ENV:encodingStyle=""http://schemas.xmlsoap.org/soap/encoding/"" xmlns:SOAP-ENV=""http://schemas.xmlsoap.org/soap/envelope/"" xmlns:xsd=""http://www.w3.org/2001/XMLSchema"" xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"" xmlns:SOAP-ENC=""http://schemas.xmlsoap.org/soap/encoding/""><SOAP-ENV:Body><ns3715:checkWSSoc xmlns:ns3715=""http://tempuri.org""><__numeric_0><KEY xsi:type=""xsd:string"">0123456789</KEY></__numeric_0></ns3715:checkWSSoc></SOAP-ENV:Body></SOAP-ENV:Envelope>";
            return valResponse;
        }

        /// <summary>
        /// Answers whether an aula has a queued sessionsPSSocrates row. It reads AULA_ID from
        /// compSessionPSSocrates.xml and writes responseCompSessionPSSocrates.xml with EXISTE_AULA
        /// set to "S" or "N".
        /// </summary>
        private static void compSessionPSSocrates()
        {
            string path = "";
            try
            {
                path = @"./Data/Prosimulador/compSessionPSSocrates.xml";
                StreamReader sr = new StreamReader(path);
                string fileContents = sr.ReadToEnd();
                sr.Close();

                XmlDocument doc = new XmlDocument();
                doc.LoadXml(fileContents);

                string aulaID = SMKCOM.XML.getElement(fileContents, "AULA_ID");
                log.writeToLog("aulaIdPSE\n" + aulaID);

                string sql = "SELECT aula_id FROM sessionsPSSocrates WHERE aula_id=@p0";
                SQLiteCommand myCommand = createCommand(sql, dbConn, aulaID);
                SQLiteDataReader myReader = myCommand.ExecuteReader();
                string encontrado = "N";
                while (myReader.Read())
                {
                    encontrado = "S";
                }

                //Generamos el fichero XML de respuesta
                XmlTextWriter textWritter = new XmlTextWriter(@"./Data/Prosimulador/responseCompSessionPSSocrates.xml", System.Text.Encoding.UTF8);
                // Produces an indented UTF-8 document whose single compSessionPSSocrates element
                // holds, for example, <EXISTE_AULA>S</EXISTE_AULA>.
                textWritter.Formatting = Formatting.Indented;
                textWritter.WriteStartDocument();

                textWritter.WriteStartElement("compSessionPSSocrates");
                textWritter.WriteElementString("EXISTE_AULA", encontrado);
                textWritter.WriteEndElement();

                textWritter.WriteEndDocument();
                textWritter.Flush();
                textWritter.Close();

                if (File.Exists(path))
                    File.Delete(path);
            }
            catch(Exception e)
            {
                log.writeToLog("ERROR compSessionPSSocrates\n" + e.Message + "\n" + e.StackTrace);
            }
        }
        /// <summary>
        /// Expires and reports the active user. Rows older than one hour are deleted. The remaining
        /// row is then returned as a LOGIN_REQUEST that combines the request's SIM_INFO fields with
        /// the stored fingerprint, bio and CPF values. With no row, RETURN_CODE 106 is returned.
        /// The result is written to checkActiveUserResponse.xml.
        /// </summary>
        private static void checkActiveUser()
        {

            try
            {

                // Creamos solo una de las tablas por un problema fue no crearse la misma.
                string sql = "CREATE TABLE IF NOT EXISTS \"active_user\" (\"student_fingerprint\" TEXT NOT NULL, \"alumn_bio\" TEXT NOT NULL,\"alumn_cpf\" VARCHAR,\"instructor_fingerprint\" TEXT NOT NULL, \"instructor_bio\" TEXT NOT NULL, \"instructor_cpf\" VARCHAR, \"creation_date\" VARCHAR)";
                execQuery(sql);

                string path = "";
                path = @"./Data/Socrates/checkUserActive.xml";
                StreamReader sr = new StreamReader(path);
                string fileContents = sr.ReadToEnd();
                sr.Close();

                XmlDocument doc = new XmlDocument();
                doc.LoadXml(fileContents);

                string serialNumber = SMKCOM.XML.getElement(fileContents, "SERIAL_NUMBER");
                string hwid = SMKCOM.XML.getElement(fileContents, "HWID");
                string simIp = SMKCOM.XML.getElement(fileContents, "SIM_IP");
                string testMode = SMKCOM.XML.getElement(fileContents, "TEST_MODE");

                log.writeToLog("Comprobamos si hay una sesión con una fecha superior a una hora");
                var now = DateTime.Now;
                var oneHourBefore = now.AddHours(-1);
                var startDate = oneHourBefore.ToString("yyyy-MM-dd HH:mm:ss");
                // creation_date is text in year-month-day hour:minute:second form, so the string
                // comparison orders like time. At 10:30 the cutoff is 09:30: a row from 09:15 is
                // deleted and one from 09:45 stays. refreshUserActive resets the stamp to move
                // this window.
                string sqlDelete = "DELETE FROM \"active_user\" WHERE \"creation_date\" < @p0";
                log.writeToLog("sql: " + sqlDelete + " (" + startDate + ")");
                execQuery(sqlDelete, startDate);

                string strResponse = "";
                string sqlUserActive = "SELECT student_fingerprint,alumn_bio,alumn_cpf,instructor_fingerprint,instructor_bio,instructor_cpf FROM active_user";

                SQLiteCommand myCommandUserActive = new SQLiteCommand(sqlUserActive, dbConn);
                SQLiteDataReader myReaderUserActive = myCommandUserActive.ExecuteReader();

                // The request file is deleted as soon as its fields are read, before the response
                // is built, so a later failure does not leave it behind.
                if (File.Exists(path))
                    File.Delete(path);

                if (myReaderUserActive.HasRows)
                {
                    log.writeToLog("Existe un registro");
                    // insertActiveUser keeps at most one row. If more rows existed, the last one
                    // read would decide the response.
                    while (myReaderUserActive.Read())
                    {
                        var fingerprintStudent = Convert.ToString(myReaderUserActive[0]);
                        var alumnBio = Convert.ToString(myReaderUserActive[1]);
                        var alumnCpf = Convert.ToString(myReaderUserActive[2]);
                        var fingerprintInstructor = Convert.ToString(myReaderUserActive[3]);
                        var instructorBio = Convert.ToString(myReaderUserActive[4]);
                        var instructorCpf = Convert.ToString(myReaderUserActive[5]);
                        log.writeToLog("Devuelve este fingerprint:" + fingerprintStudent);
                        //Escribir xml de respuesta
                        strResponse = "<?xml version=\"1.0\" encoding=\"utf-8\"?><LOGIN_REQUEST><SIM_INFO><SERIAL_NUMBER>" + serialNumber + "</SERIAL_NUMBER><HWID>" + hwid + "</HWID><SIM_IP>" + simIp + "</SIM_IP><TEST_MODE>" + testMode + "</TEST_MODE></SIM_INFO><STUDENT_FINGERPRINT>" + fingerprintStudent + "</STUDENT_FINGERPRINT><INSTRUCTOR_FINGERPRINT>" + fingerprintInstructor + "</INSTRUCTOR_FINGERPRINT><ALUMN_BIO>" + alumnBio + "</ALUMN_BIO><ALUMN_CPF>" + alumnCpf + "</ALUMN_CPF><INSTRUCTOR_BIO>" + instructorBio + "</INSTRUCTOR_BIO><INSTRUCTOR_CPF>" + instructorCpf + "</INSTRUCTOR_CPF></LOGIN_REQUEST>";
                    }
                }
                else
                {
                    //No tenemos sesión activa
                    strResponse = "<?xml version=\"1.0\" encoding=\"utf-8\"?><LOGIN_REQUEST><RETURN_CODE>106</RETURN_CODE><RETURN_MESSAGE>Biometría del Alumno Vacía</RETURN_MESSAGE></LOGIN_REQUEST>";
                }
                log.writeToLog("strResponse\n" + strResponse);

                //Escribimos el fichero
                string pathResponse = @"./Data/Socrates/checkActiveUserResponse.xml";
                log.writeToLog("Creo el fichero " + pathResponse + "\n\n" + strResponse);
                StreamWriter sw = File.CreateText(pathResponse);
                sw.WriteLine(strResponse);
                sw.Close();
            }
            catch (Exception e)
            {
                log.writeToLog("Error checkActiveUser: " + e.Message + "\n" + e.StackTrace);
            }
        }

        /// <summary>
        /// Replaces the active user. Every existing row is deleted first, then a single row from
        /// insertUserActive.xml is inserted with the current time, so later reads in crearSesion
        /// and checkActiveUser see one row. The delete runs before the file is read, so a missing
        /// file still leaves the table empty.
        /// </summary>
        private static void insertActiveUser()
        {
            try
            {
                log.writeToLog("Insertamos el usuario activo en el simulador");
                // Creamos solo una de las tablas por un problema fue no crearse la misma.
                string sql = "CREATE TABLE IF NOT EXISTS \"active_user\" (\"student_fingerprint\" TEXT NOT NULL, \"alumn_bio\" TEXT NOT NULL,\"alumn_cpf\" VARCHAR,\"instructor_fingerprint\" TEXT NOT NULL, \"instructor_bio\" TEXT NOT NULL, \"instructor_cpf\" VARCHAR, \"creation_date\" VARCHAR)";
                execQuery(sql);
                //Borramos las sesiones previas
                log.writeToLog("Comprobamos si hay sesiones previas");
                string sqlDelete = "DELETE FROM \"active_user\"";
                log.writeToLog("sql: " + sqlDelete);
                execQuery(sqlDelete);

                //Leemos el fichero xml para recuperar lo que hemos enviado
                string path = "";
                path = @"./Data/Socrates/insertUserActive.xml";
                StreamReader sr = new StreamReader(path);
                string fileContents = sr.ReadToEnd();
                sr.Close();

                XmlDocument doc = new XmlDocument();
                doc.LoadXml(fileContents);

                string alumnBio = SMKCOM.XML.getElement(fileContents, "ALUMN_BIO");
                string fingperprintStudent = SMKCOM.XML.getElement(fileContents, "STUDENT_FINGERPRINT");
                string alumnCpf = SMKCOM.XML.getElement(fileContents, "ALUMN_CPF");
                string instructorBio = SMKCOM.XML.getElement(fileContents, "INSTRUCTOR_BIO");
                string fingperprintInstructor = SMKCOM.XML.getElement(fileContents, "INSTRUCTOR_FINGERPRINT");
                string instructorCpf = SMKCOM.XML.getElement(fileContents, "INSTRUCTOR_CPF");
                var nowDate = DateTime.Now;
                var fecha = nowDate.ToString("yyyy-MM-dd HH:mm:ss");

                if (File.Exists(path))
                    File.Delete(path);

                string sqlInsert = "INSERT OR IGNORE INTO active_user (student_fingerprint,alumn_bio,alumn_cpf,instructor_fingerprint,instructor_bio,instructor_cpf,creation_date)" +
                    " VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6)";
                log.writeToLog("sql" + sqlInsert);
                execQuery(sqlInsert, fingperprintStudent, alumnBio, alumnCpf, fingperprintInstructor, instructorBio, instructorCpf, fecha);
                log.writeToLog("Usuario insertado");
                log.closeLog();
            }
            catch (Exception e)
            {
                log.writeToLog("Error insertActiveUser: " + e.Message + "\n" + e.StackTrace);
                log.closeLog();
            }
        }

        /// <summary>
        /// Empties active_user and writes logoutUserActiveResponse.xml with RETURN_CODE 0. The
        /// response is written only when the delete succeeds, so a failure leaves no response file.
        /// </summary>
        public static void logoutUserActive()
        {
            log.writeToLog("Nos preparamos para vaciar la tabla active_user");
            try
            {
                string sqlDelete = "DELETE FROM \"active_user\"";
                execQuery(sqlDelete);
                string strResponse = "<?xml version=\"1.0\" encoding=\"utf-8\"?><LOGOUT_REQUEST><RETURN_CODE>0</RETURN_CODE><RETURN_MESSAGE>logout realizado correctamente</RETURN_MESSAGE></LOGOUT_REQUEST>";
                //Escribimos el fichero
                string pathResponse = @"./Data/Socrates/logoutUserActiveResponse.xml";
                StreamWriter sw = File.CreateText(pathResponse);
                sw.WriteLine(strResponse);
                sw.Close();
            }
            catch (Exception e)
            {
                log.writeToLog("Error logoutUserActive: " + e.Message + "\n" + e.StackTrace);
                log.closeLog();
            }
        }

        /// <summary>
        /// Sets creation_date of every active_user row to now, restarting the one-hour window that
        /// checkActiveUser enforces. With an empty table nothing changes, and execQuery only prints
        /// its zero-count message.
        /// </summary>
        public static void refreshUserActive()
        {
            log.writeToLog("Actualizamos la sesión activa actualizado la fecha con la hora actual");
            try
            {
                var now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                string sqlUpdate = "UPDATE \"active_user\" set creation_date = @p0";
                log.writeToLog("sql: " + sqlUpdate + " (" + now + ")");
                execQuery(sqlUpdate, now);
                log.writeToLog("Sesión actualizada");
                log.closeLog();
            }
            catch (Exception e)
            {
                log.writeToLog("Error refreshUserActive: " + e.Message + "\n" + e.StackTrace);
                log.closeLog();
            }

        }

        /// <summary>
        /// Queues one row in sessionsToProsimulador with the AULA_ID and XML values of
        /// insertSessionToProsimulador.xml. The table has no key, so a repeated aula adds another
        /// row. sendSessionToProsimulador posts the queue later.
        /// </summary>
        private static void insertSessionToProsimulador()
        {
            try
            {
                log.writeToLog("Insertamos la session");
                // Creamos solo una de las tablas por un problema fue no crearse la misma.
                string sql = "CREATE TABLE IF NOT EXISTS \"sessionsToProsimulador\" (\"aula_id\" VARCHAR NOT NULL, \"xml\" TEXT)";
                execQuery(sql);
                //Leemos el fichero xml para recuperar lo que hemos enviado
                string path = "";
                path = @"./Data/Prosimulador/insertSessionToProsimulador.xml";
                StreamReader sr = new StreamReader(path);
                string fileContents = sr.ReadToEnd();
                sr.Close();

                XmlDocument doc = new XmlDocument();
                doc.LoadXml(fileContents);

                string aulaId = SMKCOM.XML.getElement(fileContents, "AULA_ID");
                string xml = SMKCOM.XML.getElement(fileContents, "XML");

                // The request file is removed before the insert, so if the insert fails there is
                // no file left to retry.
                if (File.Exists(path))
                    File.Delete(path);

                string sqlInsert = "INSERT OR IGNORE INTO sessionsToProsimulador (aula_id,xml) VALUES (@p0, @p1)";
                log.writeToLog("sql" + sqlInsert);
                execQuery(sqlInsert, aulaId, xml);
                log.writeToLog("Sesión insertada");
                log.closeLog();

            }
            catch (Exception e)
            {
                log.writeToLog("Error insertSessionToProsimulador: " + e.Message + "\n" + e.StackTrace);
                log.closeLog();
            }
        }

        /// <summary>
        /// Removes every sessionsToProsimulador row with the AULA_ID from
        /// deleteSessionToProsimulador.xml. Despite the log text, the statement targets
        /// sessionsToProsimulador.
        /// </summary>
        public static void deleteSessionToProsimulador()
        {
            log.writeToLog("Nos preparamos para borrar una sesión de sessionsPSSocrates");
            try
            {
                string path = "";
                path = @"./Data/Prosimulador/deleteSessionToProsimulador.xml";
                StreamReader sr = new StreamReader(path);
                string fileContents = sr.ReadToEnd();
                sr.Close();

                XmlDocument doc = new XmlDocument();
                doc.LoadXml(fileContents);

                string aulaId = SMKCOM.XML.getElement(fileContents, "AULA_ID");

                if (File.Exists(path))
                    File.Delete(path);

                string sqlDelete = "DELETE FROM \"sessionsToProsimulador\" WHERE aula_id=@p0";
                log.writeToLog("sql: " + sqlDelete + " (" + aulaId + ")");
                execQuery(sqlDelete, aulaId);
                log.writeToLog("Sesión borrada");
                log.closeLog();
            }
            catch (Exception e)
            {
                log.writeToLog("Error deleteSessionToProsimulador: " + e.Message + "\n" + e.StackTrace);
                log.closeLog();
            }
        }

        /// <summary>
        /// Posts each queued row to a second service endpoint as an ISimulador/ExecuteTransaction
        /// call and deletes the row only when COD_RETURN is "00". There is no checkWS step here: an
        /// exception from a post ends the loop and keeps that row and all later ones.
        /// </summary>
        private static void sendSessionToProsimulador()
        {
            try
            {
                string sql = "SELECT aula_id, xml FROM sessionsToProsimulador";
                SQLiteCommand myCommand = new SQLiteCommand(sql, dbConn);
                SQLiteDataReader myReader = myCommand.ExecuteReader();
                string responseWS = string.Empty;
                while (myReader.Read())
                {   
                    string aulaIDList = Convert.ToString(myReader[0]);
                    string xmlList = Convert.ToString(myReader[1]);

                    responseWS = performSOAPOperation(xmlList, "ISimulador/ExecuteTransaction", "http://partner-simulator.example/Servicos/Simulador.svc?wsdl");
                    string COD_RETURN = XML.getElement(responseWS, "COD_RETURN");
                    //Si devolviera correctamente la información procedemos a borrarla si no volveríamos a intentarlo...
                    if (COD_RETURN == "00") { 
                        // The delete removes every row with this aula_id, including duplicates
                        // that have not been posted yet.
                        string sqlDelSession = "DELETE FROM sessionsToProsimulador WHERE aula_id=@p0";
                        execQuery(sqlDelSession, aulaIDList);
                    }
                }
            }
            catch (Exception e)
            {
                log.writeToLog("Error sendSessionToProsimulador: " + e.Message + "\n" + e.StackTrace);
            }
        }

        /// <summary>
        /// Queues one getLog envelope in logs from command-line arguments 1 to 6: serial number,
        /// hwid, title, message, timestamp and tag. With fewer than seven arguments an index
        /// throws, and the catch logs it.
        /// </summary>
        private static void insertLogToSQLite(string[] args)
        {
            try
            {
                log.writeToLog("BEGIN insertLogToSQLite: Insert the log");
                string serialNumber = args[1].Length > 0 ? args[1] : "";
                string hwid = args[2].Length > 0 ? args[2] : "";
                string title = args[3].Length > 0 ? args[3] : "";
                string message = args[4].Length > 0 ? args[4] : "";
                string timeStamp = args[5].Length > 0 ? args[5] : "";
                string sessionLog = args[6].Length > 0 ? args[6] : "";

                // In title, message, timeStamp and tag, every "~" becomes a space. Text elements
                // are escaped with SecurityElement.Escape, so "a<b" becomes "a&lt;b". The message
                // goes into CDATA, where each "]]>" is split across two sections: "x]]>y" becomes
                // "x]]]]><![CDATA[>y", which a parser reads back as "x]]>y".
                string responseWS = "<?xml version=\"1.0\"?><SOAP-ENV:Envelope SOAP-ENV:encodingStyle=\"http://schemas.xmlsoap.org/soap/encoding/\" xmlns:SOAP-ENV=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:SOAP-ENC=\"http://schemas.xmlsoap.org/soap/encoding/\"><SOAP-ENV:Body><ns9968:getLog xmlns:ns9968=\"http://tempuri.org\"><__numeric_0><serialNumber xsi:type=\"xsd:string\">"+SecurityElement.Escape(serialNumber)+"</serialNumber><hwid xsi:type=\"xsd:string\">"+SecurityElement.Escape(hwid)+"</hwid><title xsi:type=\"xsd:string\">"+SecurityElement.Escape(title.Replace("~"," "))+"</title><message xsi:type=\"xsd:string\"><![CDATA["+message.Replace("~"," ").Replace("]]>", "]]]]><![CDATA[>")+"]]></message><timeStamp xsi:type=\"xsd:string\">"+SecurityElement.Escape(timeStamp.Replace("~"," "))+"</timeStamp><tag xsi:type=\"xsd:string\">"+SecurityElement.Escape(sessionLog.Replace("~"," "))+"</tag></__numeric_0></ns9968:getLog></SOAP-ENV:Body></SOAP-ENV:Envelope>";
                string sqlInsert = @"INSERT OR IGNORE INTO logs (xml) VALUES (@p0)";
                log.writeToLog("SQL: " + sqlInsert + "\n" + responseWS);
                execQuery(sqlInsert, responseWS);
                log.writeToLog("END insertLogToSQLite: Log saved succesfully");
                log.closeLog();
            }
            catch (Exception e)
            {
                log.writeToLog("ERROR insertLogToSQLite: " + e.Message + "\n" + e.StackTrace);
                log.closeLog();
            }
        }

        /// <summary>
        /// Sends queued log envelopes in two passes: first from dbConn, then from the launcher
        /// database one directory up. Each row is posted as sendLog and deleted by rowid only when
        /// the reply's status element is "ok". Each pass has its own try, so a failure in the first
        /// pass does not stop the second. The finally block closes the launcher connection.
        /// </summary>
        private static void sendLogsToSFM()
        {
             
            //Enviamos los logs de la base de datos del simulador
            try
            {
                string sql = "SELECT rowid, xml FROM logs";
                SQLiteCommand myCommand = new SQLiteCommand(sql, dbConn);
                SQLiteDataReader myReader = myCommand.ExecuteReader();
                string responseWS = string.Empty;
                while (myReader.Read())
                {   
                    string rowId = Convert.ToString(myReader[0]);
                    string xmlList = Convert.ToString(myReader[1]);
                    log.writeToLog("Enviando fichero a performSOAPOperation >> "+xmlList+" >> sendLog >> http://log-server.example/ws/log.php");
                    // A post that throws ends the current pass, and the rows not yet sent stay for
                    // the next run.
                    responseWS = performSOAPOperation(xmlList, "sendLog", "http://log-server.example/ws/log.php");
                    log.writeToLog("Respuesta: " + responseWS);
                    string STATUS = XML.getElement(responseWS, "status");
                    Console.WriteLine("TTEXT: " + responseWS);
                    if (STATUS == "ok") { 
                        string sqlDelSession = "DELETE FROM logs WHERE rowid=@p0";
                        execQuery(sqlDelSession, rowId);
                    }
                }
            }
            catch (Exception e)
            {
                log.writeToLog("Error sendLogsToSFM: " + e.Message + "\n" + e.StackTrace);
            }

            //Enviamos los logs de la base de datos del Launcher
            try
            {
                abrirConexionLauncher();

                log.writeToLog("Ejecutando proceso de trazas del Launcher");

                string sql = "SELECT rowid, xml FROM logs";
                SQLiteCommand myCommand = new SQLiteCommand(sql, dbConnLauncher);
                SQLiteDataReader myReader = myCommand.ExecuteReader();
                string responseWS = string.Empty;
                while (myReader.Read())
                {
                    string rowId = Convert.ToString(myReader[0]);
                    string xmlList = Convert.ToString(myReader[1]);

                    log.writeToLog("Enviando fichero a performSOAPOperation - Launcher >> " + xmlList + " >> sendLog >> http://log-server.example/ws/log.php");
                    responseWS = performSOAPOperation(xmlList, "sendLog", "http://log-server.example/ws/log.php");
                    log.writeToLog("Respuesta: " + responseWS);
                    string STATUS = XML.getElement(responseWS, "status");
                    Console.WriteLine("TTEXT: " + responseWS);
                    if (STATUS == "ok")
                    {
                        string sqlDelSession = "DELETE FROM logs WHERE rowid=@p0";
                        // execQuery always uses dbConn, so the launcher delete builds its command
                        // on dbConnLauncher directly and skips execQuery's console output.
                        createCommand(sqlDelSession, dbConnLauncher, rowId).ExecuteNonQuery();
                    }
                }

                log.writeToLog("Fin de proceso de envío de Launcher");
            }
            catch (Exception e)
            {
                log.writeToLog("Error sendLogsToSFMLauncher: " + e.Message + "\n" + e.StackTrace);
            }
            finally
            {
                dbConnLauncher.Close();
            }
        }
        //Clases complementarias
        public class bloqueAula
        {
            /// <summary>
            /// Carries one id_bloque for nextAulaPS's list of blocks to cancel and delete.
            /// </summary>
            public string idBloque { get; set; }
        }
    }
}
