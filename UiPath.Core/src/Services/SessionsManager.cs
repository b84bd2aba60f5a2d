using UiPath.Core.Interfaces.Repositories;
using UiPath.Core.Model;

namespace UiPath.Core.Services
{
    /// <summary>
    /// The robots' sessions (state, current job, last report).
    /// </summary>
    public class SessionsManager : EntityManager<UiSession>
    {
        public SessionsManager(IUiPathRepository<UiSession> repository)
            : base(repository)
        {
        }
    }
}
