using System.Threading.Tasks;
using Abp.Application.Services.Dto;

namespace UiPath.Application.Interfaces
{
    /// <summary>
    /// Lets the auditor load an entity by key and read its display name.
    /// </summary>
    public interface IAuditedService<TKey>
    {
        Task<EntityDto<TKey>> GetInstanceAsync(TKey id);

        /// <summary>
        /// This is required because property names can be changed by the client service
        /// For example, OrganizationUnitDto.DisplayName is returned as OrganizationUnit.Name
        /// </summary>
        string GetNamePropertyOfDto();
    }
}
