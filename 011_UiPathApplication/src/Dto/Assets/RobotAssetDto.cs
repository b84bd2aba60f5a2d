/*
 * A robot-facing asset record with get/set properties and no logic; the Id comes from
 * EntityDto<long>, and the value appears in several typed properties side by side rather than in
 * one field.
 */
using System;
using System.Collections.Generic;
using Abp.Application.Services.Dto;
using UiPath.Core.Model.Assets;

namespace UiPath.Application.Dto.Assets
{
    public class RobotAssetDto : EntityDto<long>, UiPath.Application.Interfaces.IMultiTypeValue
    {
        public string Name { get; set; }

        public AssetValueType ValueType { get; set; }

        public string Value { get; set; }

        public string StringValue { get; set; }

        public bool BoolValue { get; set; }

        /// <summary>
        /// Non-nullable, so an unset value reads 0 and cannot be told apart from a stored 0;
        /// BoolValue likewise defaults to false.
        /// </summary>
        public int IntValue { get; set; }

        public string CredentialUsername { get; set; }

        public string CredentialPassword { get; set; }

        public ICollection<CustomKeyValuePair> KeyValueList { get; set; }
    }
}
