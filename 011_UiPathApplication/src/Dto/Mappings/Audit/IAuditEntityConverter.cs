/*
 * Converts stored custom audit data, optionally with its previous value, into a DTO string.
 */
namespace UiPath.Application.Dto.Mappings.Audit
{
    public interface IAuditEntityConverter
    {
        string ToDtoString(string customData);

        string ToDtoString(string customData, string previousCustomData);
    }
}
