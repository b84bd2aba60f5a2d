namespace UiPath.Core
{
    /// <summary>
    /// An entity that belongs to one organization unit; queries on it are scoped by the
    /// "MustHaveOrganizationUnit" data filter.
    /// </summary>
    public interface IMustHaveOrganizationUnit
    {
        long OrganizationUnitId { get; set; }
    }
}
