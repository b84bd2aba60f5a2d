using System.IO;
using System.Text;
using Newtonsoft.Json;

namespace UiPath.Shared
{
    /// <summary>
    /// JSON used between the robot's processes and with the server. DeserializeObject also fills
    /// members that have non-public setters or constructors; SimpleDeserializeObject uses the
    /// defaults.
    /// </summary>
    public static class JsonParser
    {
        private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            ConstructorHandling = ConstructorHandling.AllowNonPublicDefaultConstructor,
            MissingMemberHandling = MissingMemberHandling.Ignore,
        };

        public static string SerializeObject(object value) => JsonConvert.SerializeObject(value, Settings);

        public static T DeserializeObject<T>(string json) => JsonConvert.DeserializeObject<T>(json, Settings);

        public static T SimpleDeserializeObject<T>(string json) => JsonConvert.DeserializeObject<T>(json);

        public static Stream SerializeObjectToStream(object value) => new MemoryStream(Encoding.UTF8.GetBytes(SerializeObject(value)));
    }
}
