using System;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;

namespace SoapHelpers
{
    // Результаты GetMethods и GetParams: значение, записанное BinaryFormatter, в виде строки Base64
    public static class Binary
    {
        public static string Serialize(object value)
        {
            using (var stream = new MemoryStream())
            {
                new BinaryFormatter().Serialize(stream, value);
                return Convert.ToBase64String(stream.ToArray());
            }
        }
    }
}
