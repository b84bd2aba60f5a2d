/*
 * Carries an environment's id, name, description, robot list and type, with length and
 * required-field rules on the name, description and type.
 */
using Abp.Application.Services.Dto;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using UiPath.Core.Enums;

namespace UiPath.Application.Dto
{
    public class EnvironmentDto : EntityDto<long>
    {
        [Required]
        [StringLength(100)]
        public string Name { get; set; }
        [StringLength(500)]
        public string Description { get; set; }
        public IList<SimpleRobotDto> Robots { get; set; }
        [Required]
        [JsonConverter(typeof(StringEnumConverter))]
        public EnvironmentType Type { get; set; }
    }
}
