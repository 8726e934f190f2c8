/*
 * Calls SOAP services without a prebuilt proxy. CreateInstance downloads the WSDL from EndPoint,
 * picks the binding whose name contains ContractName, records each operation's SOAP action, style,
 * parameter names and response element, and compiles a client proxy in memory, which is kept for
 * reflection and for its Url. GetMethods and GetParams pass operation names and parameter types
 * through Binary.Serialize into ReturnValue. InvokeService builds the envelope as text, can wrap
 * it in an MTOM multipart body, posts it with HttpWebRequest and extracts the result node from the
 * reply. Each public method except Dispose resets IsError and reports failures through IsError and
 * ErrorMessage rather than throwing, so callers check them after every call.
 */
using System;
using System.CodeDom;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security;
using System.Text;
using System.Web.Services.Description;
using System.Web.Services.Protocols;
using System.Xml;
using System.Xml.Serialization;

namespace SoapHelpers
{
    /// <summary>
    /// Settings are public properties read on each call; set EndPoint and ContractName before the
    /// first call, since the first successful CreateInstance builds the proxy once and reuses it.
    /// </summary>
    public class ClassMain : IDisposable
    {
        public bool IsError { get; set; } = false;
        public string ErrorMessage { get; set; } = "";
        public string ReturnValue { get; set; } = "";
        public string ReturnValueXml { get; set; } = "";
        /// <summary>
        /// Address the WSDL is downloaded from. It is also the request target when no proxy was
        /// built, and the URI the Basic credentials are registered under.
        /// </summary>
        public string EndPoint { get; set; } = null;
        /// <summary>
        /// When set, it replaces the address the generated proxy takes from the WSDL, so
        /// InvokeService posts there.
        /// </summary>
        public string ServiceUrl { get; set; } = null;
        private string EndPointFromWsdl { get; set; } = null;
        /// <summary>
        /// Matched case-insensitively as a substring of binding names, and the first match wins:
        /// "IService" selects "BasicHttpBinding_IService". It is also part of the fallback
        /// SOAPAction. If it is null, CreateInstance fails and reports an error.
        /// </summary>
        public string ContractName { get; set; } = null;
        public string Username { get; set; } = null;
        public string Password { get; set; } = null;
        /// <summary>
        /// Takes precedence over Username and Password when both are set.
        /// </summary>
        public bool UseWindowsCredentials { get; set; } = false;
        public bool UseSoap12 { get; set; } = false;
        /// <summary>
        /// When true, InvokeService sends the envelope as one MIME part of a multipart/related body
        /// instead of as a bare XML body.
        /// </summary>
        public bool UseMtom { get; set; } = true;
        /// <summary>
        /// Only affects wrapped bodies, where it decides whether the &lt;Op&gt; element gets a
        /// default xmlns.
        /// </summary>
        public bool UseMethodXmlns { get; set; } = true;
        /// <summary>
        /// In seconds. A value of zero or less is rewritten to 10 when a request is built.
        /// </summary>
        public int Timeout { get; set; } = 10;
        /// <summary>
        /// An empty path turns logging off.
        /// </summary>
        public string FileLog { get; set; } = "";

        /// <summary>
        /// Per-operation metadata that LoadOperations reads straight from the WSDL, used when the
        /// envelope is built and the reply is parsed.
        /// </summary>
        private class OperationInfo
        {
            /// <summary>
            /// True for document/literal operations whose parts are sent directly inside soap:Body
            /// with no &lt;Op&gt; wrapper.
            /// </summary>
            public bool IsBare = false;
            public string BodyNamespace = "";
            /// <summary>
            /// Stays null when the WSDL gives no action, so GetSoapAction falls back to a tempuri
            /// address.
            /// </summary>
            public string SoapAction = null;
            /// <summary>
            /// Name of the first output part's element, or of the part itself; the preferred result
            /// node for bare operations.
            /// </summary>
            public string ResponseNode = "";
            /// <summary>
            /// Parameter order taken from the WSDL. It is used only when the proxy gives no
            /// parameter list.
            /// </summary>
            public List<string> ParamNames = new List<string>();
            /// <summary>
            /// Filled only for bare operations. Lookups ignore case, matching the case-insensitive
            /// key matching in CreateParameters.
            /// </summary>
            public Dictionary<string, string> ParamNamespaces = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Operation names in binding order, cleared and refilled on each build attempt.
        /// </summary>
        private List<string> ListMethods = new List<string>();
        /// <summary>
        /// Keys ignore case, so metadata for "GetData" is found under "getdata".
        /// </summary>
        private Dictionary<string, OperationInfo> ListOperations = new Dictionary<string, OperationInfo>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Replaced by the WSDL targetNamespace in LoadOperations and used as the wrapper xmlns
        /// when an operation has no body namespace.
        /// </summary>
        private string TargetNamespace = "http://tempuri.org/";
        private Assembly ThisAssembly = null;
        /// <summary>
        /// Non-null means the proxy was built; CreateInstance then returns immediately. A failed
        /// build leaves it null, so the next call downloads the WSDL again.
        /// </summary>
        private SoapHttpClientProtocol ThisInstance = null;
        // The SOAP content type, shared by the MIME part in InvokeService and the request headers.
        private string SoapContentType
        {
            get { return this.UseSoap12 ? "application/soap+xml" : "text/xml"; }
        }

        /// <summary>
        /// Holds no disposable resources; the in-memory proxy assembly is not released here.
        /// </summary>
        public void Dispose() { }

        public void GetMethods()
        {
            try
            {
                IsError = false;
                // Builds the proxy if needed. On failure ErrorMessage is already set, so the
                // method just returns.
                CreateInstance();
                if (IsError) return;

                // Copies the list so the serializer never sees the internal field.
                var methodNames = new List<string>(this.ListMethods);
                this.ReturnValue = Binary.Serialize(methodNames);
            }
            catch (Exception ex)
            {
                ErrorMessage = GetMessage(ex);
                IsError = true;
            }
        }

        public void GetParams(string methodName)
        {
            try
            {
                IsError = false;
                CreateInstance();
                if (IsError) return;

                // Maps each parameter name to its short type name, e.g. "id" → "Int32".
                var paramTypes = new Dictionary<string, string>();
                Type type = this.ThisInstance.GetType();
                ParameterInfo[] paramInfos = null;

                // Every public method with exactly this name is scanned. If two overloads share a
                // parameter name, Add throws and the catch reports it.
                MethodInfo[] methods = type.GetMethods();
                foreach (MethodInfo itemMethod in methods)
                {
                    if (methodName.Equals(itemMethod.Name))
                    {
                        paramInfos = itemMethod.GetParameters();
                        foreach (ParameterInfo param in paramInfos)
                        {
                            if (param.CustomAttributes != null && param.CustomAttributes.Count() > 0)
                            {
                                bool isIgnore = false;
                                foreach (CustomAttributeData attrData in param.CustomAttributes)
                                {
                                    // Skips parameters with any attribute whose text contains
                                    // "Ignore", such as XmlIgnoreAttribute, so they are never
                                    // reported or sent.
                                    if (attrData.ToString().Contains("Ignore"))
                                    {
                                        isIgnore = true;
                                        break;
                                    }
                                }
                                if (isIgnore)
                                {
                                    continue;
                                }
                            }
                            paramTypes.Add(param.Name, param.ParameterType.Name);
                        }
                    }
                }
                this.ReturnValue = Binary.Serialize(paramTypes);
            }
            catch (Exception ex)
            {
                ErrorMessage = GetMessage(ex);
                IsError = true;
            }
        }

        private string[] GetListParams(string methodName)
        {
            var result = new List<string>();
            try
            {
                // Used by CreateParameters for wire order. It swallows every error, and an empty
                // array tells the caller to fall back to WSDL names.
                if (this.ThisInstance == null) return result.ToArray();
                Type type = this.ThisInstance.GetType();
                ParameterInfo[] paramInfos = null;

                MethodInfo[] methods = type.GetMethods();
                foreach (MethodInfo itemMethod in methods)
                {
                    if (methodName.Equals(itemMethod.Name))
                    {
                        paramInfos = itemMethod.GetParameters();
                        foreach (ParameterInfo param in paramInfos)
                        {
                            if (param.CustomAttributes != null && param.CustomAttributes.Count() > 0)
                            {
                                bool isIgnore = false;
                                foreach (CustomAttributeData attrData in param.CustomAttributes)
                                {
                                    if (attrData.ToString().Contains("Ignore"))
                                    {
                                        isIgnore = true;
                                        break;
                                    }
                                }
                                if (isIgnore)
                                {
                                    continue;
                                }
                            }
                            result.Add(param.Name);
                        }
                    }
                }

            }
            catch
            {
            }
            return result.ToArray();
        }

        // Основной метод для вызова
        public void InvokeService(string methodName, object parameters)
        {
            // Holds the WSDL error so it can be added to a later exception message instead of
            // stopping the call.
            string wsdlError = "";
            try
            {
                this.IsError = false;
                // A failed WSDL build does not stop the call. The request is still built from
                // whatever metadata was loaded, falling back to EndPoint and tempuri defaults.
                this.CreateInstance();
                if (this.IsError) wsdlError = this.ErrorMessage;
                this.IsError = false;

                this.ReturnValueXml = "";
                this.ReturnValue = "";

                // The same GUID goes into the MIME boundary here and into the Content-Type
                // boundary in CreateWebRequest; they must match for the server to split the parts.
                string guid = Guid.NewGuid().ToString().ToLower();
                string envelope = this.CreateSoapBody(methodName, parameters);

                string requestEnvelope = "";
                if (this.UseMtom)
                {
                        // Content-ID must equal the start parameter of the Content-Type header.
                        // The final boundary ends with "--" to close the multipart body.
                        requestEnvelope =
@"
--uuid:" + guid + @"+id=1
Content-ID: <http://tempuri.org/0>
Content-Transfer-Encoding: 8bit
Content-Type: application/xop+xml;charset=utf-8;type=""" + this.SoapContentType + @"""

" + envelope + @"
--uuid:" + guid + @"+id=1--";
                }
                else
                {
                    requestEnvelope = envelope;
                }

                var request = this.CreateWebRequest(this.GetSoapAction(methodName), guid);
                using (var writer = new StreamWriter(request.GetRequestStream(), Encoding.UTF8))
                    writer.Write(requestEnvelope);

                // GetResponse throws a WebException for HTTP error statuses, which lands in the
                // catch below.
                using (var resp = request.GetResponse())
                using (var reader = new StreamReader(resp.GetResponseStream()))
                {
                    this.ReturnValueXml = reader.ReadToEnd();
                    // The legacy name <Op>Result is passed so that node returns plain text, as it
                    // did before bare support.
                    this.ReturnValue = this.GetResponseResult(this.ReturnValueXml, this.GetResponseNodes(methodName), methodName + "Result");
                    // A non-empty extracted value is checked for either error marker; an empty one
                    // makes the raw reply the thing that is checked.
                    if (this.ReturnValue.Length > 0)
                        if (this.ReturnValue.Contains("Error.") || this.ReturnValue.Contains("Ошибка."))
                        {
                            this.ErrorMessage = this.ReturnValue;
                            this.IsError = true;
                        }
                    if (this.ReturnValue.Length == 0)
                        if (this.ReturnValueXml.Contains("Error.") || this.ReturnValueXml.Contains("Ошибка."))
                        {
                            this.ErrorMessage = this.ReturnValueXml;
                            this.IsError = true;
                        }
                }
            }
            catch (Exception ex)
            {
                this.ErrorMessage = this.GetMessage(ex);
                if (wsdlError.Length > 0) this.ErrorMessage += " ||| WSDL: " + wsdlError;
                this.IsError = true;
            }
        }

        // Достаём значение нужного узла из ответа по localName (без префиксов)
        private string GetResponseResult(string xmltext, List<string> nodesResult, string legacyNode)
        {
            try
            {
                // Cuts the envelope out of any surrounding MIME text. From "--uuid..<s:Envelope
                // ..>..</s:Envelope>--uuid..", the first ":Envelope" is found, then the next one
                // in the closing tag. The start is moved back to its '<' and the end forward past
                // its '>'. A reply with an unprefixed <Envelope> has no ":Envelope" and is
                // returned unchanged.
                int envelopeStart = xmltext.IndexOf(":Envelope");
                if (envelopeStart == -1) return xmltext;
                int envelopeEnd = xmltext.IndexOf(":Envelope", envelopeStart + ":Envelope".Length);
                if (envelopeEnd == -1) return xmltext;
                for (int i = envelopeStart; i >= 0; i--)
                    if (xmltext[i] == '<') { envelopeStart = i; break; }
                for (int i = envelopeEnd; i < xmltext.Length; i++)
                    if (xmltext[i] == '>') { envelopeEnd = i + 1; break; }

                xmltext = xmltext.Substring(envelopeStart, envelopeEnd - envelopeStart);
                XmlDocument xdoc = new XmlDocument();
                // Stops the parser from fetching any external resource the reply refers to.
                xdoc.XmlResolver = null;
                xdoc.LoadXml(xmltext);

                // Candidates are tried in priority order, not document order; the first name found
                // anywhere in the tree wins.
                foreach (string nodeResult in nodesResult)
                {
                    XmlNode node = FindNodeByLocalName(xdoc.DocumentElement, nodeResult);
                    if (node == null) continue;
                    if (string.Equals(nodeResult, legacyNode, StringComparison.Ordinal))
                        return node.InnerText;
                    // Structured results keep their child markup; simple ones return their text.
                    return HasElementChildren(node) ? node.InnerXml : node.InnerText;
                }
                // With no candidate found, the sliced envelope is returned so the caller still
                // gets the whole reply.
                return xmltext;
            }
            catch
            {
                // Returns the text as far as it had been cut when the error occurred.
                return xmltext;
            }
        }

        // Кандидаты имён результирующего узла (по убыванию приоритета): из bare-метаданных (имя response-элемента,
        // обычно <Op>Response или <Op>Return) и всегда legacy <Op>Result для обратной совместимости.
        private List<string> GetResponseNodes(string methodName)
        {
            // For a bare "GetData" whose ResponseNode is "GetDataResponse", the list is
            // [GetDataResponse, GetDataReturn, GetDataResult]. A wrapped or unknown operation gets
            // only [GetDataResult].
            var result = new List<string>();
            var info = this.GetOperationInfo(methodName);
            if (info != null && info.IsBare)
            {
                if (!string.IsNullOrEmpty(info.ResponseNode)) result.Add(info.ResponseNode);
                if (!result.Contains(methodName + "Return")) result.Add(methodName + "Return");
            }
            if (!result.Contains(methodName + "Result")) result.Add(methodName + "Result");
            return result;
        }

        // Обход дерева узлов по localName, игнорируя префиксы
        private static XmlNode FindNodeByLocalName(XmlNode root, string localName)
        {
            // Depth-first, pre-order search that also checks the root, so the first matching
            // element in document order is returned.
            if (root == null) return null;
            if (root.NodeType == XmlNodeType.Element && string.Equals(root.LocalName, localName, StringComparison.Ordinal))
                return root;
            foreach (XmlNode child in root.ChildNodes)
            {
                XmlNode found = FindNodeByLocalName(child, localName);
                if (found != null) return found;
            }
            return null;
        }

        private static bool HasElementChildren(XmlNode node)
        {
            foreach (XmlNode child in node.ChildNodes)
                if (child.NodeType == XmlNodeType.Element) return true;
            return false;
        }

        // Атрибут xmlns параметра по метаданным WSDL (bare: свой namespace для каждого параметра)
        private string GetParamXmlns(OperationInfo info, string paramName)
        {
            // Wrapped operations return "", because their parameters inherit the xmlns of the <Op>
            // element.
            if (info == null || !info.IsBare) return "";
            string xmlns = null;
            if (!info.ParamNamespaces.TryGetValue(paramName, out xmlns) || string.IsNullOrEmpty(xmlns))
            {
                xmlns = info.BodyNamespace;
            }
            // For parameter "order" in namespace "urn:a" this yields ` xmlns="urn:a"`, with a
            // leading space for direct insertion after the tag name.
            return string.IsNullOrEmpty(xmlns) ? "" : " xmlns=\"" + xmlns + "\"";
        }

        private OperationInfo GetOperationInfo(string methodName)
        {
            // Returns null for an unknown operation, including when the WSDL build failed before
            // LoadOperations.
            if (string.IsNullOrEmpty(methodName)) return null;
            OperationInfo info = null;
            this.ListOperations.TryGetValue(methodName, out info);
            return info;
        }

        private string GetSoapAction(string methodName)
        {
            OperationInfo info = this.GetOperationInfo(methodName);
            if (info != null && info.SoapAction != null) return info.SoapAction;
            return "http://tempuri.org/" + this.ContractName + "/" + methodName;
        }

        private string CreateSoapBody(string methodName, object parameters)
        {
            OperationInfo info = this.GetOperationInfo(methodName);
            string nodes = this.CreateParameters(methodName, parameters);
            // The envelope namespace must match the SOAP version named in the Content-Type, or the
            // server rejects the message.
            string soapNs = this.UseSoap12 ? "http://www.w3.org/2003/05/soap-envelope" : "http://schemas.xmlsoap.org/soap/envelope/";
            if (info != null && info.IsBare)
            {
                // document/literal bare: параметры идут без обёртки <Op>, каждый со своим namespace
                return "<soap:Envelope xmlns:soap=\"" + soapNs + "\"><soap:Body>"
                     + nodes + "</soap:Body></soap:Envelope>";
            }
            // Prefers the operation's soap:body namespace and falls back to the WSDL
            // targetNamespace.
            string bodyNs = info != null && !string.IsNullOrEmpty(info.BodyNamespace) ? info.BodyNamespace : this.TargetNamespace;
            string xmlns = this.UseMethodXmlns ? " xmlns=\"" + bodyNs + "\"" : "";
            return "<soap:Envelope xmlns:soap=\"" + soapNs + "\"><soap:Body><" + methodName + xmlns + ">"
                 + nodes + "</" + methodName + "></soap:Body></soap:Envelope>";
        }

        private string CreateParameters(string methodName, object parameters)
        {
            string result = "";
            OperationInfo info = this.GetOperationInfo(methodName);
            // The argument is enumerated dynamically, so any collection whose items expose Key and
            // Value works, such as a Dictionary<string, object>.
            dynamic pairs = parameters;
            string[] _ListParams = this.GetListParams(methodName);
            // Order source, in priority: proxy method parameters, then WSDL parameter names, then
            // the caller's own enumeration order.
            if (_ListParams.Length == 0 && info != null && info.ParamNames.Count > 0)
            {
                _ListParams = info.ParamNames.ToArray();
            }

            if (_ListParams.Length == 0)
            {
                foreach (var key in pairs)
                {
                    string _Key = string.Format("{0}", key.Key);
                    string _Value = string.Format("{0}", key.Value);
                    object _ValueObj = key.Value;
                    // DateTime values use the round-trip "O" format (e.g.
                    // 2000-01-02T03:04:05.0000000Z), which XML schema dateTime accepts; other
                    // values use their default string form.
                    if (_ValueObj.GetType().Name == "DateTime")
                    {
                        _Value = ((DateTime)_ValueObj).ToString("O");
                    }
                    // Values are XML-escaped. The element name is the caller's key as given.
                    result += "<" + _Key + this.GetParamXmlns(info, _Key) + ">" + SecurityElement.Escape(_Value) + "</" + _Key + ">";
                }
            }
            else
            {
                // The outer loop fixes element order to the parameter list. Keys not in the list
                // are never sent, and matching ignores case.
                foreach (var _Param in _ListParams)
                {
                    foreach (var key in pairs)
                    {
                        string _Key = string.Format("{0}", key.Key);
                        if ((_Param.ToLower()) == _Key.ToLower())
                        {
                            string _Value = string.Format("{0}", key.Value);
                            object _ValueObj = key.Value;
                            if (_ValueObj.GetType().Name == "DateTime")
                            {
                                _Value = ((DateTime)_ValueObj).ToString("O");
                            }
                            // The element is named with the caller's spelling of the key, not the
                            // WSDL's, so a key "ID" matched to parameter "id" is sent as <ID>.
                            result += "<" + _Key + this.GetParamXmlns(info, _Key) + ">" + SecurityElement.Escape(_Value) + "</" + _Key + ">";
                        }
                    }
                }
            }

            return result;
        }

        // Создаём валидный WebRequest
        private HttpWebRequest CreateWebRequest(string action, string guid)
        {
            string endPoint = this.EndPoint;

            if (this.ThisInstance != null)
            {
                // Prefers the proxy's address, which is the WSDL's service address or the
                // ServiceUrl override, over EndPoint.
                endPoint = this.ThisInstance.Url;
            }

            this.AddLog("_EndPoint: " + endPoint);

            HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(endPoint);
            // SOAP 1.1 servers read the action from this quoted header.
            webRequest.Headers.Add("SOAPAction", "\"" + action + "\"");

            if (this.UseWindowsCredentials)
            {
                webRequest.Credentials = CredentialCache.DefaultNetworkCredentials;
            }
            else if (!string.IsNullOrEmpty(this.Username) || !string.IsNullOrEmpty(this.Password))
            {
                webRequest.Credentials = this.GetBasicCredentials();
            }
            // Writes the corrected value back, so later calls also see 10.
            if (this.Timeout <= 0) this.Timeout = 10;
            webRequest.Timeout = this.Timeout * 1000;

            // SOAP 1.2 carries the action as a parameter of its content type.
            string actionParam = this.UseSoap12 ? ";action=\"" + action + "\"" : "";
            if (this.UseMtom)
            {
                // start and boundary must equal the Content-ID and the "uuid:<guid>+id=1" boundary
                // written in InvokeService. start-info names the SOAP content type carried inside.
                webRequest.ContentType = "multipart/related; type=\"application/xop+xml\";start=\"<http://tempuri.org/0>\";boundary=\"uuid:" + guid + "+id=1\";start-info=\"" + this.SoapContentType + "\"" + actionParam;
                webRequest.Headers.Add("Accept-Encoding", "gzip, deflate");
                // Lets the response stream be decompressed transparently, matching the
                // Accept-Encoding just sent.
                webRequest.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
                webRequest.Headers.Add("MIME-Version", "1.0");
            }
            else
            {
                // A plain body carries only the SOAP content type plus the SOAP 1.2 action
                // parameter, if any.
                webRequest.ContentType = this.SoapContentType + ";charset=\"utf-8\"" + actionParam;
                webRequest.Accept = "text/xml";
            }

            webRequest.Method = "POST";

            return webRequest;
        }

        // Создаём динамический объект класса прокси
        public void CreateInstance()
        {
            try
            {
                this.IsError = false;
                // Reuses the existing proxy; settings changed afterwards, such as EndPoint or
                // ContractName, take effect only when a new object is used.
                if (this.ThisInstance != null) return;

                this.ListMethods.Clear();
                this.ListOperations.Clear();

                // Downloads the WSDL with an ordinary GET, using the same credential and timeout
                // rules as the SOAP request.
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(this.EndPoint);
                if (this.UseWindowsCredentials)
                {
                    request.Credentials = CredentialCache.DefaultNetworkCredentials;
                }
                else if (!string.IsNullOrEmpty(this.Username) || !string.IsNullOrEmpty(this.Password))
                {
                    request.Credentials = this.GetBasicCredentials();
                }

                if (this.Timeout <= 0) this.Timeout = 10;
                request.Timeout = this.Timeout * 1000;

                ServiceDescription sd;
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                using (Stream stream = response.GetResponseStream())
                {
                    sd = ServiceDescription.Read(stream);
                }
                string bindingAll = "";
                Binding binding = null;
                // Binding names are also collected so the error message can list every binding
                // when nothing matches.
                foreach (Binding _Binding in sd.Bindings)
                {
                    bindingAll += _Binding.Name + "; ";
                    if (_Binding.Name.ToLower().Contains(this.ContractName.ToLower()))
                    {
                        binding = _Binding;
                        break;
                    }
                }

                if (binding == null)
                {
                    this.ErrorMessage = "Not found Binding for ContractName. Available: " + bindingAll.Trim();
                    this.IsError = true;
                    return;
                }

                foreach (OperationBinding operation in binding.Operations)
                {
                    this.ListMethods.Add(operation.Name);
                }

                // Metadata is loaded before code generation, so InvokeService still has actions
                // and parameter names if compiling or instantiating fails later.
                LoadOperations(sd, binding);

                // Сгенерируем код
                ServiceDescriptionImporter sdl = new ServiceDescriptionImporter();
                // Tells the importer to generate a proxy for the SOAP 1.2 binding instead of the
                // default SOAP 1.1 one.
                if (this.UseSoap12)
                {
                    sdl.ProtocolName = "Soap12";
                }
                sdl.Style = ServiceDescriptionImportStyle.Client;
                sdl.AddServiceDescription(sd, null, null);
                sdl.CodeGenerationOptions = CodeGenerationOptions.None;

                CodeNamespace codeNameSpace = new CodeNamespace();
                CodeCompileUnit codeUnit = new CodeCompileUnit();
                codeUnit.Namespaces.Add(codeNameSpace);

                // The proxy class is first looked up by the WSDL's name attribute. If that fails
                // and the WSDL has exactly one service, by that service's name. The generated code
                // sits in an unnamed namespace, so the simple name is the full type name.
                string QualifiedName = binding.ServiceDescription.Name;


                string QualifiedName_Port = "";
                if ((binding.ServiceDescription.Services != null) && (binding.ServiceDescription.Services.Count == 1))
                {
                    foreach (Service service in binding.ServiceDescription.Services)
                    {
                        QualifiedName_Port = service.Name;
                        break;
                    }
                }

                sdl.Import(codeNameSpace, codeUnit);

                StringWriter stringWriter = new StringWriter();
                try
                {
                    CodeDomProvider provider = CodeDomProvider.CreateProvider("C#");
                    provider.GenerateCodeFromCompileUnit(codeUnit, stringWriter, new CodeGeneratorOptions());
                    string source = stringWriter.ToString();
                    // Assemblies the generated proxy code needs to compile.
                    string[] assemblyReferences = new string[] { "System.dll", "System.Data.dll", "System.Web.Services.dll", "System.Xml.dll" };
                    CompilerParameters parameters = new CompilerParameters(assemblyReferences);
                    parameters.GenerateInMemory = true;
                    parameters.TreatWarningsAsErrors = false;
                    CompilerResults results = provider.CompileAssemblyFromSource(parameters, new string[] { source });
                    // Only the first compiler error is reported.
                    if (results.Errors.Count > 0)
                    {
                        this.ErrorMessage = results.Errors[0].ErrorNumber + ": " + results.Errors[0].ErrorText;
                        this.IsError = true;
                        return;
                    }

                    this.ThisAssembly = results.CompiledAssembly;

                    if (!string.IsNullOrEmpty(QualifiedName))
                    {
                        this.ThisInstance = (SoapHttpClientProtocol)this.ThisAssembly.CreateInstance(QualifiedName);
                    }
                    if ((this.ThisInstance == null) && (!string.IsNullOrEmpty(QualifiedName_Port)))
                    {
                        this.ThisInstance = (SoapHttpClientProtocol)this.ThisAssembly.CreateInstance(QualifiedName_Port);
                    }
                    if (this.ThisInstance == null)
                    {
                        this.ErrorMessage = "Error get instance";
                        this.IsError = true;
                        return;
                    }

                    // Applied after creation so it overrides the address the proxy took from the
                    // WSDL.
                    if (!string.IsNullOrEmpty(this.ServiceUrl))
                    {
                        this.ThisInstance.Url = this.ServiceUrl;
                    }
                }
                finally
                {
                    stringWriter.Dispose();
                }
            }
            catch (Exception ex)
            {
                this.ErrorMessage = this.GetMessage(ex);
                this.IsError = true;
            }
        }

        // Разбираем WSDL напрямую: SoapAction, стиль, параметры и узел ответа для каждой операции
        private void LoadOperations(ServiceDescription desc, Binding binding)
        {
            // An empty targetNamespace falls back to the tempuri default.
            this.TargetNamespace = string.IsNullOrEmpty(desc.TargetNamespace) ? "http://tempuri.org/" : desc.TargetNamespace;
            SoapBinding soapBinding = FindExtension<SoapBinding>(binding.Extensions);
            // Binding-level style is the default for each operation. An operation's own style
            // overrides it unless it is Default.
            bool isRpc = soapBinding != null && soapBinding.Style == SoapBindingStyle.Rpc;
            PortType portType = null;
            if (binding.Type != null)
            {
                foreach (PortType pt in desc.PortTypes)
                {
                    // Port types and messages are matched by local name only.
                    if (pt.Name == binding.Type.Name)
                    {
                        portType = pt;
                        break;
                    }
                }
            }
            foreach (OperationBinding ob in binding.Operations)
            {
                OperationInfo info = new OperationInfo();
                info.BodyNamespace = this.TargetNamespace;
                bool isRpcOperation = isRpc;
                SoapOperationBinding soapOp = FindExtension<SoapOperationBinding>(ob.Extensions);
                if (soapOp != null)
                {
                    if (!string.IsNullOrEmpty(soapOp.SoapAction)) info.SoapAction = soapOp.SoapAction;
                    if (soapOp.Style != SoapBindingStyle.Default) isRpcOperation = soapOp.Style == SoapBindingStyle.Rpc;
                }
                SoapBodyBinding soapBody = ob.Input == null ? null : FindExtension<SoapBodyBinding>(ob.Input.Extensions);
                // The soap:body namespace replaces the target namespace for this operation's
                // wrapper.
                if (soapBody != null && !string.IsNullOrEmpty(soapBody.Namespace)) info.BodyNamespace = soapBody.Namespace;

                Operation portOperation = null;
                if (portType != null)
                {
                    foreach (Operation op in portType.Operations)
                    {
                        if (op.Name == ob.Name)
                        {
                            portOperation = op;
                            break;
                        }
                    }
                }

                Message inputMessage = (portOperation == null || portOperation.Messages.Input == null) ? null : FindMessage(desc, portOperation.Messages.Input.Message);
                if (inputMessage != null)
                {
                    List<MessagePart> bodyParts = GetBodyParts(inputMessage, ob.Input, soapBody);
                    if (isRpcOperation)
                    {
                        foreach (MessagePart part in bodyParts) info.ParamNames.Add(part.Name);
                    }
                    else
                    {
                        // Bare means every body part is an element part and not the one wrapper
                        // element named after the operation. Op "Add" with a single part element
                        // "Add" is wrapped and keeps no names. Op "Add" with parts a and b becomes
                        // bare with ParamNames [a, b].
                        bool allElements = bodyParts.Count > 0;
                        foreach (MessagePart part in bodyParts)
                        {
                            if (part.Element == null || part.Element.IsEmpty) { allElements = false; break; }
                        }
                        bool wrapper = allElements && bodyParts.Count == 1 && bodyParts[0].Element.Name == ob.Name;
                        if (allElements && !wrapper)
                        {
                            info.IsBare = true;
                            foreach (MessagePart part in bodyParts)
                            {
                                info.ParamNames.Add(part.Element.Name);
                                if (!string.IsNullOrEmpty(part.Element.Namespace))
                                {
                                    info.ParamNamespaces[part.Element.Name] = part.Element.Namespace;
                                    // The first part with a namespace sets the body namespace,
                                    // which GetParamXmlns uses when a later part has none.
                                    if (info.ParamNames.Count == 1) info.BodyNamespace = part.Element.Namespace;
                                }
                            }
                        }
                    }
                }

                Message outputMessage = (portOperation == null || portOperation.Messages.Output == null) ? null : FindMessage(desc, portOperation.Messages.Output.Message);
                if (outputMessage != null && outputMessage.Parts.Count > 0)
                {
                    MessagePart outPart = outputMessage.Parts[0];
                    // Only the first output part is considered.
                    info.ResponseNode = (outPart.Element != null && !outPart.Element.IsEmpty) ? outPart.Element.Name : outPart.Name;
                }

                // Assigning by key means a later operation with the same name replaces an earlier
                // one.
                this.ListOperations[ob.Name] = info;
            }
        }

        private static List<MessagePart> GetBodyParts(Message message, InputBinding input, SoapBodyBinding body)
        {
            // Parts bound to soap:header are excluded. When soap:body lists parts, only those are
            // kept.
            var headerParts = new List<string>();
            if (input != null && input.Extensions != null)
            {
                foreach (var ext in input.Extensions)
                {
                    SoapHeaderBinding hb = ext as SoapHeaderBinding;
                    if (hb != null && !string.IsNullOrEmpty(hb.Part)) headerParts.Add(hb.Part);
                }
            }
            string[] bodyPartNames = body == null ? null : body.Parts;
            var result = new List<MessagePart>();
            foreach (MessagePart part in message.Parts)
            {
                if (bodyPartNames != null && bodyPartNames.Length > 0 && Array.IndexOf(bodyPartNames, part.Name) < 0) continue;
                if (headerParts.Contains(part.Name)) continue;
                result.Add(part);
            }
            return result;
        }

        private static Message FindMessage(ServiceDescription desc, XmlQualifiedName name)
        {
            // Compares only local names, so messages from other namespaces with the same name are
            // not told apart.
            if (name == null || name.IsEmpty) return null;
            foreach (Message m in desc.Messages)
            {
                if (m.Name == name.Name) return m;
            }
            return null;
        }

        /// <summary>
        /// Returns the first extension of type T, or null when the collection is missing or has
        /// none.
        /// </summary>
        private static T FindExtension<T>(ServiceDescriptionFormatExtensionCollection extensions) where T : class
        {
            if (extensions == null) return null;
            foreach (var ext in extensions)
            {
                T t = ext as T;
                if (t != null) return t;
            }
            return null;
        }

        // Запись в лог
        private void AddLog(string text)
        {
            try
            {
                if (string.IsNullOrEmpty(this.FileLog)) return;
                // Each entry is one timestamped line. Write failures are swallowed so logging can
                // never break a call.
                File.AppendAllText(this.FileLog, string.Format("{0:yyyy-MM-dd HH:mm:ss} : {1}{2}", DateTime.Now, text, Environment.NewLine), Encoding.UTF8);
            }
            catch
            {
            }
        }


        // Генерация сообщения об ошибке
        private string GetMessage(Exception ex)
        {
            // Uses the full exception text, stack trace included, and appends the inner exception
            // after " ||| ".
            string result = string.Format("{0}", ex);
            if (ex.InnerException != null)
            {
                result += " ||| " + string.Format("{0}", ex.InnerException);
            }
            return result;
        }

        // Создаём базовую авторизацию
        private ICredentials GetBasicCredentials()
        {
            CredentialCache myCache = new CredentialCache();
            // The credentials are stored for EndPoint's URI with the Basic scheme, so the cache
            // offers them for requests whose URI falls under that prefix.
            myCache.Add(new Uri(this.EndPoint), "Basic", new NetworkCredential(this.Username, this.Password));
            return myCache;
        }
    }
}
