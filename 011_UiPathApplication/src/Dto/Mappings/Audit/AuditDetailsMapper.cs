/*
 * Extension helpers that turn an audit row's JSON CustomData into entities and DTOs through
 * Newtonsoft.Json and the static AutoMapper configuration, and that pick a converter for an entity
 * name by searching the configured type maps.
 */
using System.Linq;
using System;
using AutoMapper;
using Newtonsoft.Json;

namespace UiPath.Application.Dto.Mappings.Audit
{
    public static class AuditDetailsMapper
    {
        public static TEntity ToEntity<TEntity>(this string customData)
        {
            return JsonConvert.DeserializeObject<TEntity>(customData);
        }

        public static TDto ToDto<TEntity, TDto>(this string customData)
        {
            return ToDto<TEntity, TDto>(ToEntity<TEntity>(customData));
        }

        public static TDto ToDto<TEntity,TDto>(TEntity entity)
        {
            return Mapper.Map<TEntity, TDto>(entity);
        }

        /// <summary>
        /// Matches on the source type's short name and takes the first map found, so two mapped
        /// types sharing a name resolve to whichever comes first; returns null when no map fits.
        /// </summary>
        public static IAuditEntityConverter Create(string entityName)
        {
            var typeMap = Mapper.Configuration.GetAllTypeMaps()
                .FirstOrDefault(x => x.SourceType.Name == entityName);

            if (typeMap == null)
            {
                return null;
            }

            // Closes the generic converter over the map's source and destination types, so the
            // result maps exactly that pair.
            var childType = typeof(AuditEntityConverter<,>).MakeGenericType(typeMap.SourceType, typeMap.DestinationType);

            // Create an instance of the child type
            return Activator.CreateInstance(childType) as IAuditEntityConverter;
        }
    }
}
