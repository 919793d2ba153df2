// Stand-in for the activation server, which can't be had here. Like any licence server's stand-in it always
// refuses: it reads the GetHash parameters of each SOAP request and answers "ERROR:" and a reason, never a hash.
// Usage: mono ActivationServer.exe <port>   (listens on http://127.0.0.1:<port>/)
using System;
using System.Net;
using System.Text;
using System.Xml;

namespace ActivationServer
{
    class Program
    {
        static void Main(string[] args)
        {
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + int.Parse(args[0]) + "/");
            listener.Start();
            Console.WriteLine("Activation stand-in listening on http://127.0.0.1:" + args[0] + "/");
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                XmlDocument request = new XmlDocument();
                request.Load(context.Request.InputStream);
                string programId = Parameter(request, "programId"), activationId = Parameter(request, "activationid");
                Console.WriteLine("GetHash programId={0} email={1} uniqueid={2} activationid={3} appid={4}",
                    programId, Parameter(request, "email"), Parameter(request, "uniqueid"), activationId, Parameter(request, "appid"));

                context.Response.ContentType = "text/xml; charset=utf-8";
                XmlTextWriter response = new XmlTextWriter(context.Response.OutputStream, new UTF8Encoding(false));
                response.WriteStartDocument();
                response.WriteStartElement("soap", "Envelope", "http://schemas.xmlsoap.org/soap/envelope/");
                response.WriteAttributeString("xmlns", "xsi", null, "http://www.w3.org/2001/XMLSchema-instance");
                response.WriteAttributeString("xmlns", "xsd", null, "http://www.w3.org/2001/XMLSchema");
                response.WriteStartElement("Body", "http://schemas.xmlsoap.org/soap/envelope/");
                response.WriteAttributeString("encodingStyle", "http://schemas.xmlsoap.org/soap/envelope/", "http://schemas.xmlsoap.org/soap/encoding/");
                response.WriteStartElement("GetHashResponse");
                response.WriteStartElement("return");
                response.WriteAttributeString("type", "http://www.w3.org/2001/XMLSchema-instance", "xsd:string");
                response.WriteString("ERROR:Activation id " + activationId + " is not valid for program " + programId + ".");
                response.WriteEndDocument();
                response.Close();
            }
        }

        static string Parameter(XmlDocument request, string name)
        {
            XmlNodeList nodes = request.GetElementsByTagName(name);
            return nodes.Count > 0 ? nodes[0].InnerText : string.Empty;
        }
    }
}
