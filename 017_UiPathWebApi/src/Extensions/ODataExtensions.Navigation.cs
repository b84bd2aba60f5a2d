using Microsoft.OData.UriParser;

namespace UiPath.WebApi.Extensions
{
    public static partial class ODataExtensions
    {
        /// <summary>
        /// The navigation property a sorted property is reached through (Robot in Robot/Name), or null
        /// for a property of the entity itself.
        /// </summary>
        private static string GetNavigationProperty(SingleValuePropertyAccessNode node)
            => (node.Source as SingleNavigationNode)?.NavigationProperty.Name;
    }
}
