/*
 * Generic converters that take an audit row's stored JSON for an entity and produce the JSON shown
 * in audit details, mapped to the entity's DTO. The one-type base deserializes the JSON into the
 * Values slot of a view model; the two-type class maps that with AutoMapper and serializes it,
 * optionally pairing current and previous rows. AuditDetailsMapper.Create builds these by
 * reflection from a type map.
 */
using AutoMapper;
using Newtonsoft.Json;

namespace UiPath.Application.Dto.Mappings.Audit
{
    public class AuditEntityConverter<T>
    {
        public static AuditDetailsViewModel<T> ToEntity(string customData)
        {
            return new AuditDetailsViewModel<T>
            {
                Values = JsonConvert.DeserializeObject<T>(customData)
            };
        }
    }

    public class AuditEntityConverter<TEntity, TDto> : AuditEntityConverter<TEntity>, IAuditEntityConverter
    {
        public string ToDtoString(string customData, string previousCustomData)
        {
            var dto = ToDto(customData);
            // Each row is converted on its own and only its Values is kept, so the previous row's
            // data becomes OldValues.
            var previousDto = ToDto(previousCustomData);

            var jsonObj = new AuditDetailsViewModel<TDto>
            {
                Values = dto.Values,
                OldValues = previousDto.Values
            };

            return jsonObj.Serialize();
        }

        public string ToDtoString(string customData)
        {
            var dto = ToDto(customData);
            return dto.Serialize();
        }

        /// <summary>
        /// Maps Values with AutoMapper, and OldValues too when one is present.
        /// </summary>
        private static AuditDetailsViewModel<TDto> ToDto(AuditDetailsViewModel<TEntity> entity)
        {
            var values = new AuditDetailsViewModel<TDto>
            {
                Values = Mapper.Map<TEntity, TDto>(entity.Values)
            };

            if (entity.OldValues != null)
            {
                values.OldValues = Mapper.Map<TEntity, TDto>(entity.OldValues);
            }

            return values;
        }

        private static AuditDetailsViewModel<TDto> ToDto(string customData)
        {
            return ToDto(ToEntity(customData));
        }
    }
}
