/*
 * Plain data holder for a named asset: a value type tag plus slots for its string, boolean,
 * integer and credential forms.
 */
namespace UiPath.Models
{
    public class AssetModel
    {
        public string Name { get; set; }

        public AssetValueType ValueType { get; set; }

        public string Value { get; set; }

        public string StringValue { get; set; }

        public bool BoolValue { get; set; }

        public int IntValue { get; set; }

        public string CredentialUsername { get; set; }

        public string CredentialPassword { get; set; }
    }
}
