//STAND-IN: servidor de sustitución de los tres servicios SOAP externos de DBFuncs:
//Sócrates (central-server.example/ws/...), el servidor de logs (log-server.example/ws/log.php)
//y ProSimulador (partner-simulator.example/Servicos/Simulador.svc).
//El programa llega a él por http_proxy. Escucha en 127.0.0.1:<puerto>, guarda en memoria lo que recibe
//y escribe una línea por petición.
using System.Net;
using System.Text.RegularExpressions;

string port = args.Length > 0 ? args[0] : "8080";
WebApplicationBuilder builder = WebApplication.CreateBuilder();
builder.Logging.ClearProviders();
WebApplication app = builder.Build();

object bloqueo = new object();
List<Dictionary<string, string>> sessions = new List<Dictionary<string, string>>();
List<Dictionary<string, string>> sessionsPS = new List<Dictionary<string, string>>();
List<Dictionary<string, string>> logs = new List<Dictionary<string, string>>();
Dictionary<string, string> aulas = new Dictionary<string, string>();

app.MapPost("/{**path}", async (HttpContext context) =>
{
    string body = await new StreamReader(context.Request.Body).ReadToEndAsync();
    string operacion = context.Request.Headers["SOAPAction"].ToString().Trim('"').Split('/').Last();
    string ruta = context.Request.Path.Value + " " + operacion;
    string respuesta;
    lock (bloqueo)
    {
        switch (ruta)
        {
            case "/ws/index.php checkWSSoc":
                string key = getElement(body, "KEY");
                Console.WriteLine("checkWSSoc KEY=" + key);
                respuesta = envelope("<ns1:checkWSSocResponse xmlns:ns1=\"http://tempuri.org\"><return><KEY>" + key + "</KEY></return></ns1:checkWSSocResponse>");
                break;
            case "/ws/DBFuncs.php updateSession":
                Dictionary<string, string> session = getElements(body, "XML_BEGIN", "XML_END", "ALUMN_ID", "INSTRUCTOR_ID", "FECHA");
                sessions.Add(session);
                session["id"] = sessions.Count.ToString();
                Console.WriteLine("updateSession id=" + session["id"] + " ALUMN_ID=" + session["ALUMN_ID"] + " INSTRUCTOR_ID=" + session["INSTRUCTOR_ID"] + " FECHA=" + session["FECHA"] + " XML_END=" + (session["XML_END"] != "" ? "S" : "N"));
                respuesta = envelope("<ns1:updateSessionResponse xmlns:ns1=\"http://tempuri.org\"><return><MESSAGE>" + session["id"] + "</MESSAGE></return></ns1:updateSessionResponse>");
                break;
            case "/ws/sessionsPS.php createSession":
            case "/ws/sessionsPS.php createDemo":
            case "/ws/sessionsPS.php closeSession2":
                Dictionary<string, string> sessionPS = getElements(body, "sessionName", "serialNumber", "serial_number", "hwid", "exerciceType", "beginTime", "endTime", "status");
                sessionPS["operacion"] = operacion;
                sessionsPS.Add(sessionPS);
                Console.WriteLine(operacion + " sessionName=" + sessionPS["sessionName"] + " status=" + sessionPS["status"]);
                respuesta = envelope("<ns1:" + operacion + "Response xmlns:ns1=\"http://tempuri.org\"><return><sessionName>" + sessionPS["sessionName"] + "</sessionName></return></ns1:" + operacion + "Response>");
                break;
            case "/ws/log.php sendLog":
                Dictionary<string, string> entrada = getElements(body, "serialNumber", "hwid", "title", "message", "timeStamp", "tag");
                logs.Add(entrada);
                Console.WriteLine("sendLog serialNumber=" + entrada["serialNumber"] + " title=" + entrada["title"] + " tag=" + entrada["tag"]);
                respuesta = envelope("<ns1:sendLogResponse xmlns:ns1=\"http://tempuri.org\"><return><status>ok</status></return></ns1:sendLogResponse>");
                break;
            case "/Servicos/Simulador.svc ExecuteTransaction":
                string aulaID = getElement(body, "AULA_ID");
                string status = getElement(body, "STATUS");
                string codReturn = "00";
                if (aulaID == "")
                {
                    codReturn = "99";
                }
                else
                {
                    aulas[aulaID] = status;
                }
                Console.WriteLine("ExecuteTransaction AULA_ID=" + aulaID + " STATUS=" + status + " COD_RETURN=" + codReturn);
                respuesta = "<s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\"><s:Body><ExecuteTransactionResponse xmlns=\"http://tempuri.org/\"><ExecuteTransactionResult><PROSIMULADOR xmlns=\"\"><COD_RETURN>" + codReturn + "</COD_RETURN><AULA_ID>" + aulaID + "</AULA_ID></PROSIMULADOR></ExecuteTransactionResult></ExecuteTransactionResponse></s:Body></s:Envelope>";
                break;
            default:
                Console.WriteLine("desconocida " + ruta);
                return Results.NotFound();
        }
    }
    return Results.Text(respuesta, "text/xml; charset=utf-8");
});

app.Run("http://127.0.0.1:" + port);

//Texto del primer elemento con ese nombre (con o sin prefijo, en CDATA o escapado como texto), "" si no existe
static string getElement(string body, string name)
{
    foreach (string texto in new string[] { body, WebUtility.HtmlDecode(body) })
    {
        Match match = Regex.Match(texto, "<(?:\\w+:)?" + name + "(?:\\s[^>]*)?>(?:<!\\[CDATA\\[)?(.*?)(?:\\]\\]>)?</(?:\\w+:)?" + name + ">", RegexOptions.Singleline);
        if (match.Success)
        {
            return match.Groups[1].Value;
        }
    }
    return "";
}

static Dictionary<string, string> getElements(string body, params string[] names)
{
    return names.ToDictionary(name => name, name => getElement(body, name));
}

static string envelope(string contenido)
{
    return "<?xml version=\"1.0\" encoding=\"UTF-8\"?><SOAP-ENV:Envelope xmlns:SOAP-ENV=\"http://schemas.xmlsoap.org/soap/envelope/\"><SOAP-ENV:Body>" + contenido + "</SOAP-ENV:Body></SOAP-ENV:Envelope>";
}
