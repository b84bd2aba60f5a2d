namespace UiPath.Core.Model.Assets
{
    /// <summary>
    /// One pair of a key-value list asset, as clients edit it.
    /// </summary>
    public class CustomKeyValuePair
    {
        public CustomKeyValuePair()
        {
        }

        public CustomKeyValuePair(string key, string value)
        {
            Key = key;
            Value = value;
        }

        public string Key { get; set; }

        public string Value { get; set; }
    }
}
