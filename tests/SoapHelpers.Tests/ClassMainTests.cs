/*
 * Tests ClassMain against the calculator service running in-process. Through IClassFixture, xUnit
 * creates one ServiceFixture for the test class and disposes it at the end. The fixture holds two
 * listeners, one open and one requiring Basic credentials. Each test builds its own client against
 * the open service's WSDL unless it needs the secured one. It then checks IsError, ErrorMessage,
 * ReturnValue and ReturnValueXml. Some tests also check the address that a FileLog line records
 * for the call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Serialization.Formatters.Binary;
using Xunit;

namespace SoapHelpers.Tests
{
    // Starts the stand-in service twice on free ports: open, and requiring Basic user:secret.
    public class ServiceFixture : IDisposable
    {
        /// <summary>
        /// Field initializers run before the constructor, so both prefixes exist when Start is
        /// called.
        /// </summary>
        public readonly string Base = FreePrefix();
        public readonly string SecuredBase = FreePrefix();
        private readonly HttpListener open;
        private readonly HttpListener secured;

        public ServiceFixture()
        {
            this.open = CalculatorService.Program.Start(this.Base, null);
            this.secured = CalculatorService.Program.Start(this.SecuredBase, "user:secret");
        }

        private static string FreePrefix()
        {
            // Port 0 lets the system pick a free port. The probe is stopped right away so that
            // HttpListener can bind that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return "http://127.0.0.1:" + port + "/";
        }

        /// <summary>
        /// Closing a listener makes its GetContext throw, which ends that service thread's loop.
        /// </summary>
        public void Dispose()
        {
            this.open.Close();
            this.secured.Close();
        }
    }

    public class ClassMainTests : IClassFixture<ServiceFixture>
    {
        private readonly ServiceFixture service;

        public ClassMainTests(ServiceFixture service)
        {
            this.service = service;
        }

        /// <summary>
        /// The service answers any GET with its WSDL, so the "?wsdl" address works as the
        /// description source.
        /// </summary>
        private ClassMain Client(string contractName = "ICalculator")
        {
            return new ClassMain { EndPoint = this.service.Base + "Calculator.svc?wsdl", ContractName = contractName };
        }

        private static object Decode(string value)
        {
            using (var stream = new MemoryStream(Convert.FromBase64String(value)))
            {
                return new BinaryFormatter().Deserialize(stream);
            }
        }

        /// <summary>
        /// Operands are boxed ints, not strings as in the example program.
        /// </summary>
        private static Dictionary<string, object> Operands(string first, int a, string second, int b)
        {
            return new Dictionary<string, object> { { first, a }, { second, b } };
        }

        // Calls Add(2, 3) with a log file and returns the address that the log says was called.
        private static string AddAndReadEndPoint(ClassMain client)
        {
            // GetTempFileName creates an empty file. After one call the log must hold exactly one
            // line, or Single throws.
            client.FileLog = Path.GetTempFileName();
            client.InvokeService("Add", Operands("a", 2, "b", 3));
            Assert.False(client.IsError, client.ErrorMessage);
            Assert.Equal("5", client.ReturnValue);
            string line = File.ReadAllLines(client.FileLog).Single();
            File.Delete(client.FileLog);
            // Returns the rest of the line after "_EndPoint: ".
            return line.Substring(line.IndexOf("_EndPoint: ") + "_EndPoint: ".Length);
        }

        [Fact]
        public void CreateInstancePicksTheBindingByContractName()
        {
            var client = this.Client();
            client.CreateInstance();
            Assert.False(client.IsError, client.ErrorMessage);

            client = this.Client("IMissing");
            client.CreateInstance();
            Assert.True(client.IsError);
            // When no binding matches, the message lists the bindings found in the WSDL, each
            // followed by a semicolon.
            Assert.Equal("Not found Binding for ContractName. Available: BasicHttpBinding_ICalculator; WSHttpBinding_ICalculator;", client.ErrorMessage);
        }

        [Fact]
        public void GetMethodsListsTheOperations()
        {
            var client = this.Client();
            client.GetMethods();
            Assert.False(client.IsError, client.ErrorMessage);
            // Assert.Equal compares the sequences in order, so the operations must come back in
            // this order.
            Assert.Equal(new[] { "Add", "Divide", "Multiply", "Subtract" }, (List<string>)Decode(client.ReturnValue));
        }

        [Fact]
        public void GetParamsListsNamesAndTypes()
        {
            var client = this.Client();
            client.GetParams("Add");
            Assert.False(client.IsError, client.ErrorMessage);
            var expected = new Dictionary<string, string> { { "a", "Int32" }, { "b", "Int32" } };
            Assert.Equal(expected, (Dictionary<string, string>)Decode(client.ReturnValue));
        }

        [Theory]
        [InlineData(true, "--uuid:")]
        [InlineData(false, "<s:Envelope")]
        public void InvokeServiceReturnsTheResultAndTheRawReply(bool useMtom, string replyStart)
        {
            var client = this.Client();
            client.UseMtom = useMtom;
            client.InvokeService("Add", Operands("a", 2, "b", 3));
            Assert.False(client.IsError, client.ErrorMessage);
            Assert.Equal("5", client.ReturnValue);
            Assert.StartsWith(replyStart, client.ReturnValueXml);
            Assert.Contains("<AddResult>5</AddResult>", client.ReturnValueXml);
        }

        [Fact]
        public void FileLogNamesTheAddressCalled()
        {
            // The call address is the service address named in the WSDL, without "?wsdl".
            Assert.Equal(this.service.Base + "Calculator.svc", AddAndReadEndPoint(this.Client()));
        }

        [Theory]
        [InlineData("Multiply", "x", 4, "y", 5, "20")]
        [InlineData("Subtract", "a", 9, "b", 4, "5")]
        public void BareAndRpcOperationsAreSentWhereTheWsdlPutsTheirParts(string operation, string first, int a, string second, int b, string expected)
        {
            var client = this.Client();
            client.InvokeService(operation, Operands(first, a, second, b));
            Assert.False(client.IsError, client.ErrorMessage);
            Assert.Equal(expected, client.ReturnValue);
        }

        [Fact]
        public void ErrorInsideAReplySetsIsError()
        {
            var client = this.Client();
            // With b = 0, the service returns the text "Error. Division by zero." as a normal
            // result, not a fault. ClassMain is expected to report that text as an error.
            client.InvokeService("Divide", Operands("a", 1, "b", 0));
            Assert.True(client.IsError);
            Assert.Equal("Error. Division by zero.", client.ErrorMessage);
        }

        [Fact]
        public void CallGoesToEndPointWhenTheWsdlFailed()
        {
            // With no matching binding, the call is expected to go to EndPoint itself, "?wsdl"
            // included.
            Assert.Equal(this.service.Base + "Calculator.svc?wsdl", AddAndReadEndPoint(this.Client("IMissing")));
        }

        [Theory]
        [InlineData("secret", false)]
        [InlineData("wrong", true)]
        public void BasicCredentialsAreSent(string password, bool isError)
        {
            // The secured listener accepts only user:secret as Basic credentials.
            var client = new ClassMain { EndPoint = this.service.SecuredBase + "Calculator.svc?wsdl", ContractName = "ICalculator", Username = "user", Password = password };
            client.InvokeService("Add", Operands("a", 2, "b", 3));
            Assert.Equal(isError, client.IsError);
            // A rejected call is expected to leave ReturnValue empty.
            Assert.Equal(isError ? "" : "5", client.ReturnValue);
        }

        [Fact]
        public void ServiceUrlAndSoap12ChooseTheAddress()
        {
            var client = this.Client();
            // ServiceUrl is expected to override the address taken from the WSDL.
            client.ServiceUrl = this.service.Base + "Other.svc";
            Assert.Equal(this.service.Base + "Other.svc", AddAndReadEndPoint(client));

            client = this.Client();
            client.UseSoap12 = true;
            // The SOAP 1.2 port is the one ending in "/ws". The same address is expected again
            // after MTOM is turned off.
            Assert.Equal(this.service.Base + "Calculator.svc/ws", AddAndReadEndPoint(client));
            client.UseMtom = false;
            Assert.Equal(this.service.Base + "Calculator.svc/ws", AddAndReadEndPoint(client));
        }
    }
}
