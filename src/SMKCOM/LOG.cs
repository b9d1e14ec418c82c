/*
 * Keeps a local text log through one StreamWriter and builds two SOAP requests as strings. The
 * instance methods must run in order: setLogFile, then openLogFile, which opens the path that
 * setLogFile stored, then any number of writeToLog calls, then closeLog. Writes before opening or
 * after closing are dropped. The static writePSSession2 saves a closeSession2 envelope to a .pss
 * file named after the room id. The static sendLog posts a getLog envelope at once and discards
 * any exception from the HTTP request.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Security;
using System.Text;

//Log de los comandos de DBFuncs y envío de trazas al servidor de logs.

namespace SMKCOM
{
    public class LOG
    {
        /// <summary>
        /// Stays empty until setLogFile runs; with an empty path the StreamWriter constructor in
        /// openLogFile throws ArgumentException.
        /// </summary>
        private string logFile = "";
        /// <summary>
        /// Null whenever no file is open; writeToLog and closeLog check it, and closeLog sets it
        /// back to null.
        /// </summary>
        private StreamWriter sw;

        public void setLogFile(string path)
        {
            logFile = path;
        }

        //append = false: el fichero empieza de nuevo en cada ejecución
        public void openLogFile(bool append)
        {
            // With append false an existing file is overwritten from the start. In both modes a
            // missing file is created, but its folder must already exist.
            sw = new StreamWriter(logFile, append);
            // Every line is flushed as it is written, so it reaches the disk even if closeLog is
            // never called.
            sw.AutoFlush = true;
        }

        //Sin fichero abierto (o ya cerrado) no se escribe nada
        public void writeToLog(string text)
        {
            if (sw != null)
            {
                // Each line starts with the local time to the second on a 24-hour clock, then one
                // space, then the text unchanged.
                sw.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + text);
            }
        }

        public void closeLog()
        {
            if (sw != null)
            {
                sw.Close();
                // Clearing the writer makes a second closeLog a no-op and keeps writeToLog from
                // touching the closed stream.
                sw = null;
            }
        }

        /*
         * Guarda en disco (Data/Prosimulador/<aulaID>.pss) la petición closeSession2 para que runapp la envíe a Sócrates
         */
        public static void writePSSession2(string aulaID, string beginTime, string endTime, string status, string serialNumber, string hwid, string exerciceBlock)
        {
            // exerciceBlock fills the exerciceType element, and aulaID is used both as sessionName
            // and, below, as the file name.
            string xmlWSSocrates = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><SOAP-ENV:Envelope SOAP-ENV:encodingStyle=\"http://schemas.xmlsoap.org/soap/encoding/\" xmlns:SOAP-ENV=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:SOAP-ENC=\"http://schemas.xmlsoap.org/soap/encoding/\"><SOAP-ENV:Body><ns6402:closeSession2 xmlns:ns6402=\"http://tempuri.org\"><__numeric_0><sessionName xsi:type=\"xsd:string\">" + aulaID + "</sessionName><beginTime xsi:type=\"xsd:string\">" + beginTime + "</beginTime><endTime xsi:type=\"xsd:string\">" + endTime + "</endTime><status xsi:type=\"xsd:string\">" + status + "</status><serial_number xsi:type=\"xsd:string\">" + serialNumber + "</serial_number><hwid xsi:type=\"xsd:string\">" + hwid + "</hwid><exerciceType xsi:type=\"xsd:string\">" + exerciceBlock + "</exerciceType></__numeric_0></ns6402:closeSession2></SOAP-ENV:Body></SOAP-ENV:Envelope>";
            // The relative path resolves against the current working directory. File.WriteAllText
            // replaces an earlier file for the same room and does not create missing folders.
            File.WriteAllText("./Data/Prosimulador/" + aulaID + ".pss", xmlWSSocrates);
        }

        /*
         * Envía una traza al servidor de logs (sendLog). Sin conexión no hace nada.
         */
        public static void sendLog(string serialNumber, string hwid, string title, string message, string timeStamp, string tag)
        {
            // Every field but message is escaped with SecurityElement.Escape. The message goes in
            // CDATA, where each ]]> is split across two sections: a]]>b becomes
            // <![CDATA[a]]]]><![CDATA[>b]]>, which a parser reads back as a]]>b. Replace runs
            // outside the try, so message must not be null.
            string xmlLog = "<?xml version=\"1.0\"?><SOAP-ENV:Envelope SOAP-ENV:encodingStyle=\"http://schemas.xmlsoap.org/soap/encoding/\" xmlns:SOAP-ENV=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:SOAP-ENC=\"http://schemas.xmlsoap.org/soap/encoding/\"><SOAP-ENV:Body><ns9968:getLog xmlns:ns9968=\"http://tempuri.org\"><__numeric_0><serialNumber xsi:type=\"xsd:string\">" + SecurityElement.Escape(serialNumber) + "</serialNumber><hwid xsi:type=\"xsd:string\">" + SecurityElement.Escape(hwid) + "</hwid><title xsi:type=\"xsd:string\">" + SecurityElement.Escape(title) + "</title><message xsi:type=\"xsd:string\"><![CDATA[" + message.Replace("]]>", "]]]]><![CDATA[>") + "]]></message><timeStamp xsi:type=\"xsd:string\">" + SecurityElement.Escape(timeStamp) + "</timeStamp><tag xsi:type=\"xsd:string\">" + SecurityElement.Escape(tag) + "</tag></__numeric_0></ns9968:getLog></SOAP-ENV:Body></SOAP-ENV:Envelope>";
            try
            {
                using (HttpClient client = new HttpClient())
                {
                    client.DefaultRequestHeaders.Add("SOAPAction", "http://tempuri.org/sendLog");
                    // .Result blocks until the reply arrives. A network failure surfaces as an
                    // exception caught below, while a reply with an error status raises nothing
                    // and is disposed like any other.
                    client.PostAsync("http://log-server.example/ws/log.php", new StringContent(xmlLog, Encoding.UTF8, "text/xml")).Result.Dispose();
                }
            }
            catch (Exception)
            { }
        }
    }
}
