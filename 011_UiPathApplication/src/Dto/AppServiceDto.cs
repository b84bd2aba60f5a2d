/*
 * Carries an application service's name, which is stored in the column ApplicationServiceName, and
 * its URL configuration key.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace UiPath.Application.Dto
{
    public class AppServiceDto
    {
        [Column("ApplicationServiceName")]
        public string Name { get; set; }

        public string UrlConfigurationKey { get; set; }
    }
}
