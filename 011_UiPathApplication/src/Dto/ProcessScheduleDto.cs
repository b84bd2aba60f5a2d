/*
 * Carries a process schedule: its name, release, environment, cron start rule, start strategy,
 * executor robots, stop rule and time zone. Several fields are hidden from JSON, while computed
 * read-only properties expose text for display. These include a description of the cron
 * expression, a label for the start strategy and an IANA time zone id. The computed properties
 * have empty setters, so values arriving in incoming JSON are ignored. Custom validation requires
 * a stop strategy whenever a stop expression is given.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Abp.Dependency;
using Abp.Runtime.Validation;
using Abp.Timing.Timezone;
using CronExpressionDescriptor;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Castle.Core.Logging;
using UiPath.Application.Dto.Robots;
using UiPath.Core.Enums;
using UiPath.Core.Extensions;

namespace UiPath.Application.Dto
{
    public class ProcessScheduleDto :  Abp.Application.Services.Dto.EntityDto<long>,ICustomValidate
    {
        public bool Enabled { get; set; }
        [Required]
        [MaxLength(255)]
        public string Name { get; set; }
        /// <summary>
        /// JsonIgnore keeps this and the other marked members out of the JSON that Newtonsoft reads
        /// and writes.
        /// </summary>
        [JsonIgnore]
        public long ReleaseId { get; set; }
        [JsonIgnore]
        public string ReleaseKey { get; set; }
        public string ReleaseName { get; set; }
        public string PackageName { get; set; }
        public string EnvironmentName { get; set; }
        [JsonIgnore]
        public string EnvironmentId { get; set; }
        [JsonIgnore]
        public string StartProcessCron { get; set; }
        [JsonIgnore]
        public string StartProcessCronDetails { get; set; }
        /// <summary>
        /// Computed on each read from StartProcessCron through CronExpressionDescriptor. Any
        /// exception is logged and turns into an empty string, so a bad or null expression never
        /// fails serialization.
        /// </summary>
        public string StartProcessCronSummary
        {
            get
            {
                try
                {
                    return ExpressionDescriptor.GetDescription(StartProcessCron);
                }
                catch(Exception e)
                {
                    // The logger is resolved from the global IoC container only when needed and is
                    // released in finally after logging.
                    var iocResolver = IocManager.Instance;
                    ILogger logger = null;
                    try
                    {
                        logger = iocResolver.Resolve<ILogger>();
                        logger.Error(e);
                        return string.Empty;
                    }
                    finally
                    {
                        iocResolver.Release(logger);
                    }
                }
            }

            set { }
        }
        [JsonIgnore]
        public DateTime? StartProcessNextOccurrence { get; set; }
        [JsonIgnore]
        public int StartStrategy { get; set; }
        /// <summary>
        /// Turns the StartStrategy number into a label. The three named strategies give fixed text.
        /// Any other value is printed as a count, so if 5 matched none of them it would read "5
        /// robots".
        /// </summary>
        public string TargetRobots
        {
            get
            {
                switch (StartStrategy)
                {
                    case (int)StartStrategies.All:
                        {
                            return "All robots";
                        }
                    case (int)StartStrategies.Specific:
                        {
                            return "Custom robots";
                        }
                    case (int)StartStrategies.OnlyOne:
                        {
                            return "1 robot";
                        }
                    default:
                        {
                            return $"{ StartStrategy} robots";
                        }
                }
            }
        }
        public virtual ICollection<RobotExecutorDto> ExecutorRobots { get; set; }
        public string StopProcessExpression { get; set; }
        [JsonConverter(typeof(StringEnumConverter))]
        public StopStrategy? StopStrategy { get; set; }
        [JsonIgnore]
        public string ExternalJobKey { get; set; }
        /// <summary>
        /// A non-blank stop expression without a stop strategy adds an error. With no expression, a
        /// missing strategy is allowed.
        /// </summary>
        public void AddValidationErrors(CustomValidationContext context)
        {
            
            if (!string.IsNullOrWhiteSpace(StopProcessExpression))
            {
                if (!StopStrategy.HasValue)
                {
                    context.Results.Add(new ValidationResult("The stop action cannot be empty."));
                }
            }
        }
        [MaxLength(80)]
        public string TimeZoneId { get; set; }
        /// <summary>
        /// Converted from the Windows TimeZoneId on each read through TimezoneHelper, and null when
        /// no id is set.
        /// </summary>
        public string TimeZoneIana {
            get => TimeZoneId != null ? TimezoneHelper.WindowsToIana(TimeZoneId) : null;
            set {}
        }
    }
}
