/*
 * Wraps the request text in a SOAP 1.1 ExecuteTransaction envelope, posts it synchronously over
 * HTTP and returns the raw response envelope as a string.
 */
using System.Net;
using System.Net.Http;
using System.Text;

//Cliente SOAP del servicio ProSimulador (ExecuteTransaction).

namespace ProSimuladorDLL
{
    public class proSimSOAP
    {
        //Envía la petición (SESSION_STATUS_REQUEST) y devuelve la respuesta. Un error lanza una excepción.
        public string sendSOAPMessage(string request)
        {
            // HtmlEncode escapes the request's markup, so it travels as the text of the xml
            // element rather than as nested XML.
            string envelope = "<s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\"><s:Body><ExecuteTransaction xmlns=\"http://tempuri.org/\"><xml>" + WebUtility.HtmlEncode(request) + "</xml></ExecuteTransaction></s:Body></s:Envelope>";
            using (HttpClient client = new HttpClient())
            {
                client.DefaultRequestHeaders.Add("SOAPAction", "http://tempuri.org/ISimulador/ExecuteTransaction");
                HttpResponseMessage response = client.PostAsync("http://partner-simulator.example/Servicos/Simulador.svc", new StringContent(envelope, Encoding.UTF8, "text/xml")).Result;
                // A non-success status, such as 500 with a SOAP fault, throws HttpRequestException
                // before the body is read.
                response.EnsureSuccessStatusCode();
                return response.Content.ReadAsStringAsync().Result;
            }
        }
    }
}
