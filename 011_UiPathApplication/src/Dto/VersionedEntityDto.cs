/*
 * Adds a RowVersion byte array to an entity DTO of any key type. LongVersionedEntity fixes that
 * key type to a 64-bit integer.
 */
using System;
using Abp.Application.Services.Dto;

namespace UiPath.Application.Dto
{
    public class VersionedEntityDto<TPrimaryKey> : EntityDto<TPrimaryKey>
    {
        public byte[] RowVersion { get; set; }
    }

    public class LongVersionedEntity : VersionedEntityDto<Int64>
    {
    }
}
