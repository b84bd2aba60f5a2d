/*
 * The transfer shape of an asset: its name, whether it can be deleted, its value scope and value
 * type, a value carried in several typed fields (text, bool, int, credential pair, key-value
 * list), and its per-robot values.
 */
using System;
using System.Collections.Generic;
using Abp.Application.Services.Dto;
using System.ComponentModel.DataAnnotations;
using UiPath.Core.Model.Assets;

namespace UiPath.Application.Dto.Assets
{
    public class AssetDto : EntityDto<long>, UiPath.Application.Interfaces.IMultiTypeValue
    {
        /// <summary>
        /// Data annotations require the name and cap it at 128 characters.
        /// </summary>
        [Required]
        [StringLength(128)]
        public string Name { get; set; }

        public bool CanBeDeleted { get; set; }

        public AssetValueScope ValueScope { get; set; }

        public AssetValueType ValueType { get; set; }

        public string Value { get; set; }

        public string StringValue { get; set; }

        public bool BoolValue { get; set; }

        public int IntValue { get; set; }

        public string CredentialUsername { get; set; }

        public string CredentialPassword { get; set; }

        public ICollection<CustomKeyValuePair> KeyValueList { get; set; }

        public ICollection<AssetRobotValueDto> RobotValues { get; set; }
    }
}
