using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;

namespace CosmixSetup
{
    //
    // The files Setup keeps and the manifests it downloads go through the serializer that
    // .NET Framework ships, so Setup stays one exe. The lines it prints for whatever reads its
    // output are written here, as flat objects of plain values.
    //
    internal static class Json
    {
        private static readonly DataContractJsonSerializerSettings Settings =
            new DataContractJsonSerializerSettings { UseSimpleDictionaryFormat = true };

        public static T Read<T>(Stream stream)
        {
            return (T)new DataContractJsonSerializer(typeof(T), Settings).ReadObject(stream);
        }

        public static T Read<T>(string path)
        {
            using (FileStream stream = File.OpenRead(path))
                return Read<T>(stream);
        }

        public static void Write<T>(string path, T value)
        {
            using (FileStream stream = File.Create(path))
                new DataContractJsonSerializer(typeof(T), Settings).WriteObject(stream, value);
        }

        // One line of JSON, with no line break in it.
        public static string Line(Dictionary<string, object> values)
        {
            StringBuilder line = new StringBuilder("{");
            foreach (KeyValuePair<string, object> pair in values)
            {
                if (line.Length > 1) line.Append(',');
                line.Append(Text(pair.Key)).Append(':').Append(Value(pair.Value));
            }
            return line.Append('}').ToString();
        }

        private static string Value(object value)
        {
            switch (value)
            {
                case null: return "null";
                case bool flag: return flag ? "true" : "false";
                case string text: return Text(text);
                case double number: return number.ToString("R", CultureInfo.InvariantCulture);
                default: return System.Convert.ToString(value, CultureInfo.InvariantCulture);
            }
        }

        private static string Text(string text)
        {
            StringBuilder quoted = new StringBuilder("\"");
            foreach (char c in text)
            {
                if (c == '"' || c == '\\') quoted.Append('\\').Append(c);
                else if (c < ' ') quoted.AppendFormat("\\u{0:x4}", (int)c);
                else quoted.Append(c);
            }
            return quoted.Append('"').ToString();
        }
    }
}
