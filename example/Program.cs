/*
 * Runs a command-line SOAP client: a ClassMain is given a WSDL address and contract name, then
 * prints the contract's operations, then the parameters of one operation, then calls it with
 * name=value arguments. After each call, IsError and ErrorMessage are checked. GetMethods and
 * GetParams hand back a Base64 string, which Decode turns into the list or dictionary.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using SoapHelpers;

namespace Example
{
    // Usage: Example.exe <wsdl address> <contract name> <operation> [name=value ...]
    public static class Program
    {
        /// <summary>
        /// Needs at least three arguments, because args[0] to args[2] are read without checks.
        /// </summary>
        public static void Main(string[] args)
        {
            using (var client = new ClassMain())
            {
                client.EndPoint = args[0];
                client.ContractName = args[1];

                client.GetMethods();
                if (client.IsError)
                {
                    Console.WriteLine("Error: " + client.ErrorMessage);
                }
                else
                {
                    foreach (string name in (List<string>)Decode(client.ReturnValue))
                    {
                        Console.WriteLine(name);
                    }
                }

                client.GetParams(args[2]);
                if (client.IsError)
                {
                    Console.WriteLine("Error: " + client.ErrorMessage);
                }
                else
                {
                    // Each pair is a parameter name and its type name, such as "a: Int32".
                    foreach (KeyValuePair<string, string> param in (Dictionary<string, string>)Decode(client.ReturnValue))
                    {
                        Console.WriteLine(param.Key + ": " + param.Value);
                    }
                }

                var parameters = new Dictionary<string, object>();
                for (int i = 3; i < args.Length; i++)
                {
                    // Splits at the first '=', so "s=x=y" gives name "s" and value "x=y". An
                    // argument without '=' gives -1, and Substring(0, -1) throws.
                    int split = args[i].IndexOf('=');
                    // Values stay strings, and a repeated name keeps its last value.
                    parameters[args[i].Substring(0, split)] = args[i].Substring(split + 1);
                }
                client.InvokeService(args[2], parameters);
                Console.WriteLine(client.IsError ? "Error: " + client.ErrorMessage : client.ReturnValue);
            }
        }

        /// <summary>
        /// Reverses Binary.Serialize: Base64 text to bytes, then BinaryFormatter deserialization.
        /// </summary>
        private static object Decode(string value)
        {
            using (var stream = new MemoryStream(Convert.FromBase64String(value)))
            {
                return new BinaryFormatter().Deserialize(stream);
            }
        }
    }
}
