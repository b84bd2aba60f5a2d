/*
 * Holds a titled count value, one statistic to report.
 */
using UiPath.Application.Interfaces;

namespace UiPath.WebApi.Api.Models.Stats
{
    public class CountStats
    {
        public string Title { get; set; }
        public long Count { get; set; }
    }
}
