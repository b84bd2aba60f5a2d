// Stand-in for Microsoft.AspNet.Identity.Core: UserManagerExtensions, the synchronous forms of the
// user manager's calls.
using System;
using System.Threading.Tasks;

namespace Microsoft.AspNet.Identity
{
    public static class UserManagerExtensions
    {
        public static TUser FindById<TUser, TKey>(this UserManager<TUser, TKey> manager, TKey userId)
            where TUser : class, IUser<TKey> where TKey : IEquatable<TKey>
            => Task.Run(() => manager.FindByIdAsync(userId)).GetAwaiter().GetResult();
    }
}
