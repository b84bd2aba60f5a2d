/*
 * Pairs a permission name with a count statistic service.
 */
using UiPath.Application.Interfaces;

namespace UiPath.WebApi.Api.Models.Stats
{
    public class CountService
    {
        public string Permission { get; set; }

        public ICountStatService Service { get; set; }
    }
}
