/*
 * Holds assets and their values: an asset has a name, a scope, a type and a collection of values,
 * and each value keeps its content as text in Value. For key-value lists, KeyValueList turns that
 * text into JSON and back. The two enums below set the scope and type.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Abp.Domain.Entities;
using Abp.Domain.Entities.Auditing;

namespace UiPath.Core.Model.Assets
{
    /// <summary>
    /// Stored as a number, so each existing number must keep its meaning.
    /// </summary>
    public enum AssetValueScope
    {
        Global = 0,
        PerRobot = 1
    }

    /// <summary>
    /// Stored as a number on both assets and values, so existing numbers must not be renumbered.
    /// </summary>
    public enum AssetValueType
    {
        DBConnectionString = 0,
        HttpConnectionString = 1,
        Text = 2,
        Bool = 3,
        Integer = 4,
        Credential = 5,
        WindowsCredential = 6,
        KeyValueList = 7,
        ConnectionString = 8,
        Secure = 9,
        External = 10
    }

    [Table("Assets")]
    public class UiAsset : FullAuditedEntity<long>, IMustHaveTenant, IMustHaveOrganizationUnit
    {
        [Required]
        [StringLength(128)]
        public string Name { get; set; }

        public bool CanBeDeleted { get; set; }

        public AssetValueScope ValueScope { get; set; }

        public AssetValueType ValueType { get; set; }

        public virtual ICollection<UiAssetValue> AssetValues { get; set; }

        public int TenantId { get; set; }

        public long OrganizationUnitId { get; set; }
    }

    /// <summary>
    /// A value of an asset, global or for one robot; credentials are kept as an encrypted JSON
    /// <see cref="UiEncryptedCredential"/>.
    /// </summary>
    [Table("AssetValues")]
    public class UiAssetValue : FullAuditedEntity<long>, UiPath.Core.Interfaces.Model.IStringValue
    {
        /// <summary>
        /// The asset's type, copied on each of its values.
        /// </summary>
        public AssetValueType ValueType { get; set; }

        /// <summary>
        /// A key-value list asset's pairs, kept as JSON in Value.
        /// </summary>
        [NotMapped]
        public IList<KeyValuePair<string, string>> KeyValueList
        {
            // Each read parses Value into a new list, so adding pairs to the returned list doesn't
            // change Value; assign the list back instead. For example, Value
            // [{"Key":"a","Value":"1"}] reads as one pair a=1. If ValueType isn't KeyValueList,
            // the result is empty even when Value has text.
            get => ValueType == AssetValueType.KeyValueList && !string.IsNullOrEmpty(Value)
                ? Newtonsoft.Json.JsonConvert.DeserializeObject<List<KeyValuePair<string, string>>>(Value)
                : new List<KeyValuePair<string, string>>();
            // Writes Value whatever ValueType is, and a null list is stored as "[]".
            set => Value = Newtonsoft.Json.JsonConvert.SerializeObject(value ?? new List<KeyValuePair<string, string>>());
        }

        public long AssetId { get; set; }

        public long? RobotId { get; set; }

        [ForeignKey(nameof(RobotId))]
        public virtual UiRobot Robot { get; set; }

        public long? ReleaseId { get; set; }

        [ForeignKey(nameof(ReleaseId))]
        public virtual UiRelease Release { get; set; }

        public string Value { get; set; }

        /// <summary>
        /// Has no column, so it holds only what code sets on the loaded object.
        /// </summary>
        [NotMapped]
        public virtual UiEncryptedCredential Credential { get; set; }
    }

    public class UiEncryptedCredential
    {
        public string Username { get; set; }

        /// <summary>
        /// Encrypted (see <see cref="Extensions.EncryptionExtensions.Protect"/>).
        /// </summary>
        public string Password { get; set; }
    }
}
