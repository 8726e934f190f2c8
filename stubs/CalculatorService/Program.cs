// Stand-in for a real SOAP web service, for ClassMain's runs and tests: a small calculator that
// publishes Calculator.wsdl and computes every answer from the request.
using System;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;

namespace CalculatorService
{
    public static class Program
    {
        private const string Tns = "http://tempuri.org/";

        public static void Main(string[] args)
        {
            string prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:8731/";
            Start(prefix, args.Length > 1 ? args[1] : null);
            Console.WriteLine("Listening on " + prefix);
            Thread.Sleep(Timeout.Infinite);
        }

        // Listens on prefix; credentials "user:password" makes every request need them as Basic.
        public static HttpListener Start(string prefix, string credentials)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            string wsdl;
            using (var reader = new StreamReader(typeof(Program).Assembly.GetManifestResourceStream("Calculator.wsdl")))
            {
                wsdl = reader.ReadToEnd().Replace("http://127.0.0.1:8731/", prefix);
            }
            var thread = new Thread(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try
                    {
                        context = listener.GetContext();
                    }
                    catch (Exception)
                    {
                        return;
                    }
                    Handle(context, wsdl, credentials);
                }
            });
            thread.IsBackground = true;
            thread.Start();
            return listener;
        }

        private static void Handle(HttpListenerContext context, string wsdl, string credentials)
        {
            HttpListenerRequest request = context.Request;
            string action = request.Headers["SOAPAction"] ?? "";
            Console.WriteLine("{0} {1} {2}", request.HttpMethod, request.Url.AbsolutePath, action);
            if (credentials != null && request.Headers["Authorization"] != "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(credentials)))
            {
                context.Response.StatusCode = 401;
                context.Response.AddHeader("WWW-Authenticate", "Basic realm=\"Calculator\"");
                context.Response.Close();
                return;
            }
            if (request.HttpMethod == "GET")
            {
                Send(context, 200, "text/xml; charset=utf-8", wsdl);
                return;
            }

            string body;
            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
            {
                body = reader.ReadToEnd();
            }
            string contentType = request.ContentType ?? "";
            bool mtom = contentType.StartsWith("multipart/related", StringComparison.OrdinalIgnoreCase);
            if (mtom)
            {
                // The root part is the first one; its content follows the first blank line.
                string boundary = Regex.Match(contentType, "boundary=\"?([^\";]+)").Groups[1].Value;
                string part = body.Split(new string[] { "--" + boundary }, StringSplitOptions.None)[1];
                Match blank = Regex.Match(part, "\r?\n\r?\n");
                body = part.Substring(blank.Index + blank.Length);
            }

            // The port at .../ws is SOAP 1.2 only: it takes the 1.2 envelope and content type alone.
            bool soap12 = request.Url.AbsolutePath.EndsWith("/ws");
            string soapType = soap12 ? "application/soap+xml" : "text/xml";
            string soapNs = soap12 ? "http://www.w3.org/2003/05/soap-envelope" : "http://schemas.xmlsoap.org/soap/envelope/";
            if (!(mtom ? contentType.Contains("start-info=\"" + soapType + "\"") : contentType.StartsWith(soapType)))
            {
                Send(context, 415, "text/plain", "Expected " + soapType);
                return;
            }

            int status = 200;
            string reply;
            string operation = action.Trim('"');
            operation = operation.Substring(operation.LastIndexOf('/') + 1);
            string ns = operation == "Subtract" ? Tns + "rpc" : Tns;
            try
            {
                var doc = new XmlDocument();
                doc.LoadXml(body.Trim());
                if (doc.DocumentElement.NamespaceURI != soapNs)
                {
                    throw new InvalidOperationException("VersionMismatch: expected an envelope of " + soapNs);
                }
                XmlElement soapBody = Child(doc.DocumentElement, "Body", soapNs);
                string result;
                switch (operation)
                {
                    case "Add":
                        XmlElement add = Child(soapBody, "Add", Tns);
                        result = (Operand(add, "a") + Operand(add, "b")).ToString(CultureInfo.InvariantCulture);
                        break;
                    case "Divide":
                        XmlElement divide = Child(soapBody, "Divide", Tns);
                        int divisor = Operand(divide, "b");
                        result = divisor == 0 ? "Error. Division by zero." : ((double)Operand(divide, "a") / divisor).ToString(CultureInfo.InvariantCulture);
                        break;
                    case "Multiply":
                        result = (Operand(soapBody, "x") * Operand(soapBody, "y")).ToString(CultureInfo.InvariantCulture);
                        break;
                    case "Subtract":
                        XmlElement subtract = Child(soapBody, "Subtract", ns);
                        result = (Operand(subtract, "a") - Operand(subtract, "b")).ToString(CultureInfo.InvariantCulture);
                        break;
                    default:
                        throw new InvalidOperationException("Unknown operation: " + operation);
                }
                if (operation == "Multiply")
                {
                    reply = "<Product xmlns=\"" + Tns + "\">" + result + "</Product>";
                }
                else
                {
                    reply = "<" + operation + "Response xmlns=\"" + ns + "\"><" + operation + "Result>" + result + "</" + operation + "Result></" + operation + "Response>";
                }
            }
            catch (Exception ex)
            {
                status = 500;
                reply = "<s:Fault><faultcode>s:Client</faultcode><faultstring>" + SecurityElement.Escape(ex.Message) + "</faultstring></s:Fault>";
            }
            string envelope = "<s:Envelope xmlns:s=\"" + soapNs + "\"><s:Body>" + reply + "</s:Body></s:Envelope>";
            if (!mtom)
            {
                Send(context, status, soapType + "; charset=utf-8", envelope);
                return;
            }
            string replyBoundary = "uuid:" + Guid.NewGuid() + "+id=1";
            Send(context, status,
                "multipart/related; type=\"application/xop+xml\"; start=\"<http://tempuri.org/0>\"; boundary=\"" + replyBoundary + "\"; start-info=\"" + soapType + "\"",
                "--" + replyBoundary + "\r\nContent-ID: <http://tempuri.org/0>\r\nContent-Transfer-Encoding: 8bit\r\n"
                + "Content-Type: application/xop+xml;charset=utf-8;type=\"" + soapType + "\"\r\n\r\n" + envelope + "\r\n--" + replyBoundary + "--\r\n");
        }

        private static XmlElement Child(XmlElement parent, string localName, string ns)
        {
            foreach (XmlNode node in parent.ChildNodes)
            {
                if (node.LocalName == localName && node.NamespaceURI == ns)
                {
                    return (XmlElement)node;
                }
            }
            throw new ArgumentException("Missing element " + localName + " of " + ns);
        }

        private static int Operand(XmlElement parent, string localName)
        {
            foreach (XmlNode node in parent.ChildNodes)
            {
                if (node.LocalName == localName)
                {
                    return int.Parse(node.InnerText, CultureInfo.InvariantCulture);
                }
            }
            throw new ArgumentException("Missing operand " + localName);
        }

        // Replies are gzip-compressed when the request accepts gzip.
        private static void Send(HttpListenerContext context, int status, string contentType, string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            if ((context.Request.Headers["Accept-Encoding"] ?? "").Contains("gzip"))
            {
                using (var compressed = new MemoryStream())
                {
                    using (var gzip = new GZipStream(compressed, CompressionMode.Compress))
                    {
                        gzip.Write(bytes, 0, bytes.Length);
                    }
                    bytes = compressed.ToArray();
                }
                context.Response.AddHeader("Content-Encoding", "gzip");
            }
            context.Response.StatusCode = status;
            context.Response.ContentType = contentType;
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }
    }
}
