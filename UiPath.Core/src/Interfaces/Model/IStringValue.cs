using System.Collections.Generic;
using UiPath.Core.Model.Assets;

namespace UiPath.Core.Interfaces.Model
{
    /// <summary>
    /// An asset value as stored: text, a credential or a key-value list, by its type.
    /// </summary>
    public interface IStringValue
    {
        AssetValueType ValueType { get; set; }

        string Value { get; set; }

        UiEncryptedCredential Credential { get; set; }

        IList<KeyValuePair<string, string>> KeyValueList { get; set; }
    }
}
