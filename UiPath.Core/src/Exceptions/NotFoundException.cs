using System;
using Abp.UI;

namespace UiPath.Core.Exceptions
{
    /// <summary>
    /// No entity of the type has the id that was asked for.
    /// </summary>
    [Serializable]
    public class NotFoundException : UserFriendlyException
    {
        public Type EntityType { get; }

        public NotFoundException(Type entityType)
            : base($"{entityType?.Name} not found.")
        {
            EntityType = entityType;
        }

        public NotFoundException(string message, params object[] args)
            : base(args == null || args.Length == 0 ? message : string.Format(message, args))
        {
        }
    }
}
