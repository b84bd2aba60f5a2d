// Stand-in for ASP.NET Boilerplate (Abp.dll): the service base classes (Abp, Abp.Domain.Services,
// Abp.Application.Services) and the DTOs of Abp.Application.Services.Dto.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using Abp.Authorization;
using Abp.Configuration;
using Abp.Dependency;
using Abp.Domain.Uow;
using Abp.Localization;
using Abp.Localization.Sources;
using Abp.Runtime.Session;
using Castle.Core.Logging;

namespace Abp
{
    /// <summary>What every service has: settings, units of work, localization and a logger, all property-injected.</summary>
    public abstract class AbpServiceBase
    {
        public ISettingManager SettingManager { get; set; }
        public ILocalizationManager LocalizationManager { get; set; }
        public ILogger Logger { protected get; set; } = NullLogger.Instance;
        protected string LocalizationSourceName { get; set; }
        private IUnitOfWorkManager _unitOfWorkManager;
        private ILocalizationSource _localizationSource;

        public IUnitOfWorkManager UnitOfWorkManager
        {
            get => _unitOfWorkManager ?? throw new AbpException("Must set UnitOfWorkManager before use it.");
            set => _unitOfWorkManager = value;
        }

        protected IActiveUnitOfWork CurrentUnitOfWork => UnitOfWorkManager.Current;

        protected ILocalizationSource LocalizationSource
        {
            get
            {
                if (LocalizationSourceName == null) throw new AbpException("Must set LocalizationSourceName before, in order to get LocalizationSource");
                if (_localizationSource == null || _localizationSource.Name != LocalizationSourceName)
                    _localizationSource = LocalizationManager.GetSource(LocalizationSourceName);
                return _localizationSource;
            }
        }

        protected AbpServiceBase() { LocalizationManager = NullLocalizationManager.Instance; }

        protected virtual string L(string name) => LocalizationSource.GetString(name);
        protected string L(string name, params object[] args) => LocalizationSource.GetString(name, args);
        protected virtual string L(string name, CultureInfo culture) => LocalizationSource.GetString(name, culture);
        protected string L(string name, CultureInfo culture, params object[] args) => LocalizationSource.GetString(name, culture, args);
    }
}

namespace Abp.Domain.Services
{
    public interface IDomainService : ITransientDependency { }

    public abstract class DomainService : AbpServiceBase, IDomainService { }
}

namespace Abp.Application.Services
{
    public interface IApplicationService : ITransientDependency { }

    public abstract class ApplicationService : AbpServiceBase, IApplicationService
    {
        public IAbpSession AbpSession { get; set; } = NullAbpSession.Instance;
        public IPermissionManager PermissionManager { protected get; set; }
        public IPermissionChecker PermissionChecker { protected get; set; } = NullPermissionChecker.Instance;

        protected virtual Task<bool> IsGrantedAsync(string permissionName) => PermissionChecker.IsGrantedAsync(permissionName);
        protected virtual bool IsGranted(string permissionName) => PermissionChecker.IsGranted(permissionName);
    }
}

namespace Abp.Application.Services.Dto
{
    public interface IEntityDto<TPrimaryKey> { TPrimaryKey Id { get; set; } }
    public interface IEntityDto : IEntityDto<int> { }

    [Serializable]
    public class EntityDto<TPrimaryKey> : IEntityDto<TPrimaryKey>
    {
        public TPrimaryKey Id { get; set; }
        public EntityDto() { }
        public EntityDto(TPrimaryKey id) { Id = id; }
    }

    [Serializable]
    public class EntityDto : EntityDto<int>, IEntityDto
    {
        public EntityDto() { }
        public EntityDto(int id) : base(id) { }
    }

    public interface IListResult<T> { IReadOnlyList<T> Items { get; set; } }

    [Serializable]
    public class ListResultDto<T> : IListResult<T>
    {
        private IReadOnlyList<T> _items;
        public IReadOnlyList<T> Items { get => _items ?? (_items = new List<T>()); set => _items = value; }
        public ListResultDto() { }
        public ListResultDto(IReadOnlyList<T> items) { Items = items; }
    }

    public interface IHasTotalCount { int TotalCount { get; set; } }
    public interface IPagedResult<T> : IListResult<T>, IHasTotalCount { }

    [Serializable]
    public class PagedResultDto<T> : ListResultDto<T>, IPagedResult<T>
    {
        public int TotalCount { get; set; }
        public PagedResultDto() { }
        public PagedResultDto(int totalCount, IReadOnlyList<T> items) : base(items) { TotalCount = totalCount; }
    }

    [Serializable]
    public class NameValueDto : NameValueDto<string>
    {
        public NameValueDto() { }
        public NameValueDto(string name, string value) : base(name, value) { }
    }

    [Serializable]
    public class NameValueDto<T> : NameValue<T>
    {
        public NameValueDto() { }
        public NameValueDto(string name, T value) : base(name, value) { }
    }
}
