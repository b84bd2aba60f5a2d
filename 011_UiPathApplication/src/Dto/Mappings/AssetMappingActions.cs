/*
 * Converts assets between their stored form and their DTO form. The stored form holds one string
 * Value, plus a credential and a key-value list, for each value; the DTO form carries separate
 * bool, integer, string, credential and key-list fields. The two static helpers do the per-type
 * conversion in each direction, and the Process overloads apply them according to the asset's
 * scope: a Global asset uses a single value, and a PerRobot asset uses one value per robot. Going
 * from storage to DTO, connection-string passwords are masked, and only the robot-facing overload
 * copies the raw connection string and the unprotected credential password.
 */
using AutoMapper;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using UiPath.Application.Dto.Assets;
using UiPath.Application.Interfaces;
using UiPath.Application.Resources;
using UiPath.Core.Extensions;
using UiPath.Core.Interfaces.Model;
using UiPath.Core.Model.Assets;

namespace UiPath.Application.Dto.Mappings
{
    /// <summary>
    /// Each Process overload handles one source and destination pair, and the nested mapping calls
    /// go back through AutoMapper's static Mapper.
    /// </summary>
    internal class AssetMappingActions:
        IMappingAction<UiAsset, AssetDto>,
        IMappingAction<UiAssetValue, AssetRobotValueDto>,
        IMappingAction<AssetRobotValueDto, UiAssetValue>,
        IMappingAction<AssetDto, UiAsset>,
        IMappingAction<UiAssetValue, RobotAssetDto>
    {
        public void Process(UiAsset poco, AssetDto dto)
        {
            // A scope other than Global or PerRobot leaves the DTO as AutoMapper filled it.
            switch (poco.ValueScope)
            {
                case AssetValueScope.Global:
                    dto.RobotValues = new List<AssetRobotValueDto>();
                    // Only the first stored value is read; if there is none, the helper resets the
                    // typed fields to defaults and returns.
                    MapStringValueToMultiTypeValue(poco.AssetValues.FirstOrDefault(), dto);
                    break;
                case AssetValueScope.PerRobot:
                    // A placeholder replaces the single value, and the key list is emptied because
                    // each robot value carries its own.
                    dto.Value = "[Value per robot]";
                    dto.KeyValueList = new List<CustomKeyValuePair>();
                    dto.RobotValues = Mapper.Map<ICollection<UiAssetValue>, ICollection<AssetRobotValueDto>>(poco.AssetValues);
                    break;
            }
        }

        public void Process(UiAssetValue source, AssetRobotValueDto destination)
        {
            MapStringValueToMultiTypeValue(source, destination);
        }

        public void Process(AssetRobotValueDto dto, UiAssetValue poco)
        {
            MapMultiTypeValueToStringValue(dto, poco);
        }

        public void Process(AssetDto dto, UiAsset poco)
        {
            // A null collection is replaced so that the branches below can add and remove values.
            if (poco.AssetValues == null)
            {
                poco.AssetValues = new List<UiAssetValue>();
            }
            switch (dto.ValueScope)
            {
                case AssetValueScope.Global:
                    // The existing first value is reused so it keeps its Id; a new one is linked
                    // to the asset through AssetId.
                    var value = poco.AssetValues.FirstOrDefault();
                    if (value == null)
                    {
                        value = new UiAssetValue
                        {
                            ValueType = dto.ValueType, 
                            AssetId = dto.Id
                        };
                        poco.AssetValues.Add(value);
                    }
                    // This keeps the stored type in step with the DTO, since an existing value may
                    // have held another type.
                    value.ValueType = dto.ValueType;
                    MapMultiTypeValueToStringValue(dto, value);
                    break;
                case AssetValueScope.PerRobot:
                    foreach (var assetRobotValueDto in dto.RobotValues)
                    {
                        // The helper switches on the DTO's own ValueType, so each robot value
                        // takes the asset's type before it is mapped.
                        assetRobotValueDto.ValueType = dto.ValueType;
                    }
                    // Stored values whose Id is absent from the DTO list are removed; ToList takes
                    // a snapshot so that removing does not alter the sequence being enumerated.
                    // Example: stored Ids 3 and 5 with DTO Ids 5 and 0 remove 3.
                    poco.AssetValues
                        .Where(pav => !dto.RobotValues.Any(drv => drv.Id == pav.Id))
                        .ToList()
                        .ForEach(av => { poco.AssetValues.Remove(av); });

                    foreach (var dtoRobotValue in dto.RobotValues)
                    {
                        // An Id of zero or less marks a new value, and so does a positive Id with
                        // no stored match; both are mapped into a new UiAssetValue and added.
                        var robotValue = dtoRobotValue.Id > 0
                            ? poco.AssetValues.FirstOrDefault(pav => pav.Id == dtoRobotValue.Id)
                            : null;
                        if (robotValue == null)
                        {
                            robotValue = Mapper.Map<AssetRobotValueDto, UiAssetValue>(dtoRobotValue);
                            poco.AssetValues.Add(robotValue);
                        }
                        else
                        {
                            // An existing value is updated in place, which keeps its identity in
                            // the collection.
                            robotValue = Mapper.Map(dtoRobotValue, robotValue);
                        }
                    }
                    break;
            }
        }

        public void Process(UiAssetValue pocoAssetValue, RobotAssetDto dto)
        {
            MapStringValueToMultiTypeValue(pocoAssetValue, dto);
            // The helper masked the connection string's password, so the robot DTO gets the stored
            // string in full in both fields.
            if (pocoAssetValue.ValueType == AssetValueType.ConnectionString)
            {
                dto.StringValue = pocoAssetValue.Value;
                dto.Value = pocoAssetValue.Value;
            }
            // Unlike the general helper, which leaves CredentialPassword empty, this overload
            // unprotects and exposes the stored password.
            if (pocoAssetValue.Credential != null)
            {
                dto.CredentialPassword = pocoAssetValue.Credential.Password.Unprotect();
            }
        }

        /// <summary>
        /// Writes the typed DTO fields into the single string-based value, choosing the field by
        /// the DTO's ValueType; unknown types leave the target untouched.
        /// </summary>
        internal static void MapMultiTypeValueToStringValue(IMultiTypeValue newAssetDto, IStringValue newSimpleValue)
        {
            switch (newAssetDto.ValueType)
            {
                case AssetValueType.Bool:
                    // Writes "True" or "False", which bool.Parse reads back in the reverse
                    // mapping.
                    newSimpleValue.Value = newAssetDto.BoolValue.ToString();
                    newSimpleValue.Credential = null;
                    break;
                case AssetValueType.Integer:
                    newSimpleValue.Value = newAssetDto.IntValue.ToString();
                    newSimpleValue.Credential = null;
                    break;
                case AssetValueType.Text:
                case AssetValueType.Secure:
                case AssetValueType.ConnectionString:
                    newSimpleValue.Value = newAssetDto.StringValue;
                    newSimpleValue.Credential = null;
                    break;
                case AssetValueType.Credential:
                case AssetValueType.External:
                    // An existing credential is reused and its username is always overwritten, but
                    // an empty incoming password keeps the stored one.
                    if (newSimpleValue.Credential == null)
                    {
                        newSimpleValue.Credential = new UiEncryptedCredential();
                    }
                    newSimpleValue.Credential.Username = newAssetDto.CredentialUsername;
                    if (!string.IsNullOrEmpty(newAssetDto.CredentialPassword)) 
                    { 
                        newSimpleValue.Credential.Password = newAssetDto.CredentialPassword.Protect();
                    }
                    break;
                case AssetValueType.KeyValueList:
                    // Pairs are copied into a new list, and a null incoming list becomes an empty
                    // one.
                    newSimpleValue.KeyValueList = newAssetDto.KeyValueList != null
                        ? new List<KeyValuePair<string, string>>(newAssetDto.KeyValueList.Select(cKvp => 
                            new KeyValuePair<string, string>(cKvp.Key, cKvp.Value)))
                        : new List<KeyValuePair<string, string>>();
                    break;
            }
        }

        internal static void MapStringValueToMultiTypeValue(IStringValue newSimpleAsset, IMultiTypeValue newAssetDto)
        {
            // Resetting every typed field first means only the field for the current type carries
            // data, even when a reused DTO held another type.
            newAssetDto.BoolValue = false;
            newAssetDto.IntValue = 0;
            newAssetDto.StringValue = string.Empty;
            newAssetDto.CredentialUsername = string.Empty;
            newAssetDto.CredentialPassword = string.Empty;
            newAssetDto.KeyValueList = new List<CustomKeyValuePair>();

            // With a null source the defaults stay and Value is not assigned.
            if (newSimpleAsset == null)
            {
                return;
            }
            switch (newSimpleAsset.ValueType)
            {
                case AssetValueType.Bool:
                    // Parse throws if the stored text is not a valid bool, and the exception
                    // leaves this method; the Integer case below behaves the same way.
                    newAssetDto.BoolValue = bool.Parse(newSimpleAsset.Value);
                    newAssetDto.Value = newSimpleAsset.Value;
                    break;
                case AssetValueType.Integer:
                    newAssetDto.IntValue = int.Parse(newSimpleAsset.Value);
                    newAssetDto.Value = newSimpleAsset.Value;
                    break;
                case AssetValueType.Text:
                case AssetValueType.Secure:
                    newAssetDto.StringValue = newSimpleAsset.Value;
                    newAssetDto.Value = newSimpleAsset.Value;
                    break;
                case AssetValueType.ConnectionString:
                    // Passwords are masked before the string reaches the DTO.
                    var maskedString = RemoveSensitiveInformation(newSimpleAsset.Value);
                    newAssetDto.StringValue = maskedString;
                    newAssetDto.Value = maskedString;
                    break;
                case AssetValueType.Credential:
                case AssetValueType.External:
                    newAssetDto.CredentialUsername = newSimpleAsset.Credential != null ? newSimpleAsset.Credential.Username : string.Empty;
                    // This sets only a display value, for example username "bot" gives "username:
                    // bot"; the password is not copied.
                    newAssetDto.Value = string.Format("username: {0}", newAssetDto.CredentialUsername);
                    break;
                case AssetValueType.KeyValueList:
                    // A null stored list keeps the empty list set by the reset.
                    if (newSimpleAsset.KeyValueList != null)
                    {
                        newAssetDto.KeyValueList = new List<CustomKeyValuePair>(newSimpleAsset.KeyValueList.Select(kvp => new CustomKeyValuePair(kvp.Key, kvp.Value)));
                    }
                    break;
            }
        }

        /// <summary>
        /// Returns the connection string with any Pwd or Password entry set to the resource text,
        /// or an empty string if it cannot be processed.
        /// </summary>
        private static string RemoveSensitiveInformation(string connectionString)
        {
            var simpleConnection = string.Empty;
            if (!string.IsNullOrEmpty(connectionString))
            {
                // replace pass
                try
                {
                    // The builder parses the key=value pairs and throws on malformed input, which
                    // the catch turns into an empty result.
                    var conStr = new DbConnectionStringBuilder()
                    {
                        ConnectionString = connectionString
                    };
                    // Both keys are checked because either spelling can carry the password.
                    if (conStr.ContainsKey("Pwd"))
                    {
                        conStr["Pwd"] = Messages.YourPasswordHere;
                    }
                    if (conStr.ContainsKey("Password"))
                    {
                        conStr["Password"] = Messages.YourPasswordHere;
                    }
                    // The rebuilt string keeps the other entries' values unchanged.
                    simpleConnection = conStr.ToString();
                }
                catch
                {
                    //ignored
                }
            }

            // Empty for null, empty or unparsable input.
            return simpleConnection;
        }
    }
}
