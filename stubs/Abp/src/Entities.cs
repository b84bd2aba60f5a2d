// Stand-in for ASP.NET Boilerplate (Abp.dll): Abp.Domain.Entities and Abp.Domain.Entities.Auditing,
// the entity base classes and the marker interfaces the data filters and audit stamping act on.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Abp.Domain.Entities
{
    public interface IEntity<TPrimaryKey>
    {
        TPrimaryKey Id { get; set; }
        bool IsTransient();
    }

    public interface IEntity : IEntity<int> { }

    [Serializable]
    public abstract class Entity<TPrimaryKey> : IEntity<TPrimaryKey>
    {
        public virtual TPrimaryKey Id { get; set; }

        public virtual bool IsTransient()
        {
            if (EqualityComparer<TPrimaryKey>.Default.Equals(Id, default(TPrimaryKey))) return true;
            if (typeof(TPrimaryKey) == typeof(int)) return Convert.ToInt32(Id) <= 0;
            if (typeof(TPrimaryKey) == typeof(long)) return Convert.ToInt64(Id) <= 0;
            return false;
        }

        public override bool Equals(object obj)
        {
            if (!(obj is Entity<TPrimaryKey> other)) return false;
            if (ReferenceEquals(this, other)) return true;
            if (IsTransient() && other.IsTransient()) return false;
            var typeOfThis = GetType();
            var typeOfOther = other.GetType();
            if (!typeOfThis.IsAssignableFrom(typeOfOther) && !typeOfOther.IsAssignableFrom(typeOfThis)) return false;
            if (this is IMayHaveTenant && other is IMayHaveTenant && ((IMayHaveTenant)this).TenantId != ((IMayHaveTenant)other).TenantId) return false;
            if (this is IMustHaveTenant && other is IMustHaveTenant && ((IMustHaveTenant)this).TenantId != ((IMustHaveTenant)other).TenantId) return false;
            return Id.Equals(other.Id);
        }

        public override int GetHashCode() => Id == null ? 0 : Id.GetHashCode();
        public static bool operator ==(Entity<TPrimaryKey> left, Entity<TPrimaryKey> right) => Equals(left, null) ? Equals(right, null) : left.Equals(right);
        public static bool operator !=(Entity<TPrimaryKey> left, Entity<TPrimaryKey> right) => !(left == right);
        public override string ToString() => $"[{GetType().Name} {Id}]";
    }

    [Serializable]
    public abstract class Entity : Entity<int>, IEntity { }

    public interface ISoftDelete
    {
        bool IsDeleted { get; set; }
    }

    public interface IMayHaveTenant
    {
        int? TenantId { get; set; }
    }

    public interface IMustHaveTenant
    {
        int TenantId { get; set; }
    }

    public interface IPassivable
    {
        bool IsActive { get; set; }
    }

    public interface IExtendableObject
    {
        string ExtensionData { get; set; }
    }

    public interface IAggregateRoot<TPrimaryKey> : IEntity<TPrimaryKey> { }
    public interface IAggregateRoot : IAggregateRoot<int>, IEntity { }

    /// <summary>
    /// This class is empty here, while ABP's AggregateRoot carries a DomainEvents collection for
    /// the events the aggregate raises; FullAuditedAggregateRoot below lacks it as well.
    /// </summary>
    public class AggregateRoot<TPrimaryKey> : Entity<TPrimaryKey>, IAggregateRoot<TPrimaryKey> { }
    public class AggregateRoot : AggregateRoot<int>, IAggregateRoot { }

    public static class EntityHelper
    {
        public static bool IsEntity(Type type) => IsEntity(type, out _);

        private static bool IsEntity(Type type, out Type entityInterface)
        {
            foreach (var interfaceType in type.GetInterfaces())
                if (interfaceType.IsGenericType && interfaceType.GetGenericTypeDefinition() == typeof(IEntity<>))
                {
                    entityInterface = interfaceType;
                    return true;
                }
            entityInterface = null;
            return false;
        }

        public static Type GetPrimaryKeyType<TEntity>() => GetPrimaryKeyType(typeof(TEntity));

        public static Type GetPrimaryKeyType(Type entityType)
        {
            if (IsEntity(entityType, out var entityInterface)) return entityInterface.GetGenericArguments()[0];
            throw new AbpException("Can not find primary key type of given entity type: " + entityType + ". Be sure that this entity type implements IEntity<TPrimaryKey> interface");
        }

        public static object GetEntityId(object entity)
        {
            if (!IsEntity(entity.GetType())) throw new AbpException(entity.GetType() + " is not an Entity !");
            return entity.GetType().GetProperty("Id").GetValue(entity, null);
        }
    }
}

namespace Abp.Domain.Entities.Auditing
{
    public interface IHasCreationTime { DateTime CreationTime { get; set; } }
    public interface ICreationAudited : IHasCreationTime { long? CreatorUserId { get; set; } }
    public interface ICreationAudited<TUser> : ICreationAudited where TUser : IEntity<long> { TUser CreatorUser { get; set; } }
    public interface IHasModificationTime { DateTime? LastModificationTime { get; set; } }
    public interface IModificationAudited : IHasModificationTime { long? LastModifierUserId { get; set; } }
    public interface IModificationAudited<TUser> : IModificationAudited where TUser : IEntity<long> { TUser LastModifierUser { get; set; } }
    public interface IHasDeletionTime : ISoftDelete { DateTime? DeletionTime { get; set; } }
    public interface IDeletionAudited : IHasDeletionTime { long? DeleterUserId { get; set; } }
    public interface IDeletionAudited<TUser> : IDeletionAudited where TUser : IEntity<long> { TUser DeleterUser { get; set; } }
    public interface IAudited : ICreationAudited, IModificationAudited { }
    public interface IAudited<TUser> : IAudited, ICreationAudited<TUser>, IModificationAudited<TUser> where TUser : IEntity<long> { }
    public interface IFullAudited : IAudited, IDeletionAudited { }
    public interface IFullAudited<TUser> : IAudited<TUser>, IFullAudited, IDeletionAudited<TUser> where TUser : IEntity<long> { }

    [Serializable]
    public abstract class CreationAuditedEntity<TPrimaryKey> : Entity<TPrimaryKey>, ICreationAudited
    {
        public virtual DateTime CreationTime { get; set; }
        public virtual long? CreatorUserId { get; set; }
        protected CreationAuditedEntity() { CreationTime = Timing.Clock.Now; }
    }

    [Serializable]
    public abstract class CreationAuditedEntity : CreationAuditedEntity<int>, IEntity { }

    [Serializable]
    public abstract class CreationAuditedEntity<TPrimaryKey, TUser> : CreationAuditedEntity<TPrimaryKey>, ICreationAudited<TUser> where TUser : IEntity<long>
    {
        [System.ComponentModel.DataAnnotations.Schema.ForeignKey("CreatorUserId")]
        public virtual TUser CreatorUser { get; set; }
    }

    [Serializable]
    public abstract class AuditedEntity<TPrimaryKey> : CreationAuditedEntity<TPrimaryKey>, IAudited
    {
        public virtual DateTime? LastModificationTime { get; set; }
        public virtual long? LastModifierUserId { get; set; }
    }

    [Serializable]
    public abstract class AuditedEntity : AuditedEntity<int>, IEntity { }

    [Serializable]
    public abstract class AuditedEntity<TPrimaryKey, TUser> : AuditedEntity<TPrimaryKey>, IAudited<TUser> where TUser : IEntity<long>
    {
        [System.ComponentModel.DataAnnotations.Schema.ForeignKey("CreatorUserId")]
        public virtual TUser CreatorUser { get; set; }
        [System.ComponentModel.DataAnnotations.Schema.ForeignKey("LastModifierUserId")]
        public virtual TUser LastModifierUser { get; set; }
    }

    [Serializable]
    public abstract class FullAuditedEntity<TPrimaryKey> : AuditedEntity<TPrimaryKey>, IFullAudited
    {
        public virtual bool IsDeleted { get; set; }
        public virtual long? DeleterUserId { get; set; }
        public virtual DateTime? DeletionTime { get; set; }
    }

    [Serializable]
    public abstract class FullAuditedEntity : FullAuditedEntity<int>, IEntity { }

    [Serializable]
    public abstract class FullAuditedEntity<TPrimaryKey, TUser> : AuditedEntity<TPrimaryKey, TUser>, IFullAudited<TUser> where TUser : IEntity<long>
    {
        public virtual bool IsDeleted { get; set; }
        [System.ComponentModel.DataAnnotations.Schema.ForeignKey("DeleterUserId")]
        public virtual TUser DeleterUser { get; set; }
        public virtual long? DeleterUserId { get; set; }
        public virtual DateTime? DeletionTime { get; set; }
    }

    [Serializable]
    public abstract class FullAuditedAggregateRoot<TPrimaryKey> : FullAuditedEntity<TPrimaryKey>, IAggregateRoot<TPrimaryKey> { }
}
