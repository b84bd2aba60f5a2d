using System.Data.Entity;
using System.Threading.Tasks;
using Abp.EntityFramework;
using UiPath.Core.Interfaces.Repositories;

namespace UiPath.EntityFramework.Repositories
{
    /// <summary>
    /// The database health check: a query that needs nothing but a working connection.
    /// </summary>
    public class StatusRepository : IStatusRepository
    {
        private readonly IDbContextProvider<UiPathDbContext> _dbContextProvider;

        public StatusRepository(IDbContextProvider<UiPathDbContext> dbContextProvider)
        {
            _dbContextProvider = dbContextProvider;
        }

        public async Task TestConnection()
        {
            await _dbContextProvider.GetDbContext().Database.SqlQuery<int>("SELECT 1").FirstAsync();
        }
    }
}
