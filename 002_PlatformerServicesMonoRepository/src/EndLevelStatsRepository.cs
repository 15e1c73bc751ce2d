/*
 * Reads end-of-level results from the EndLevelStats container to build leaderboards for a single
 * level. Each query method runs a parameterized SQL query for the top entries of one level. It
 * reads every page of the feed iterator into a list and then returns only one score field. Points
 * are ranked highest first and times lowest first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Azure.Cosmos;
using PlatformerServices.Domain.Data;

namespace PlatformerServicesMono.Repository
{
    public class EndLevelStatsRepository : GenericRepository<Results>
    {
        private static readonly Lazy<EndLevelStatsRepository> lazy =
            new Lazy<EndLevelStatsRepository>(() => new EndLevelStatsRepository());

        public static EndLevelStatsRepository Instance => lazy.Value;

        private const string ContainerId = "EndLevelStats";

        public EndLevelStatsRepository() : base(ContainerId)
        {
        }

        public async Task<List<int>> GetTopResultsByPoints(int number, int levelID)
        {
            // Count and level are passed as query parameters, not joined into the text. For
            // example, with number 3 and levelID 2 the query returns at most three level-2
            // results, highest Points first.
            QueryDefinition queryText = new QueryDefinition("SELECT TOP @number * FROM c WHERE c.LevelId = @levelID ORDER BY c.Points DESC")
                .WithParameter("@number", number)
                .WithParameter("@levelID", levelID);
            FeedIterator<Results> queryResultSetIterator = _container.GetItemQueryIterator<Results>(queryText);

            var data = new List<Results>();

            // Results can arrive over several pages, so the loop reads until the iterator reports
            // that none are left; stopping after one page could drop entries.
            while (queryResultSetIterator.HasMoreResults)
            {
                foreach (Results item in await queryResultSetIterator.ReadNextAsync())
                {
                    data.Add(item);
                }
            }
            return data.Select(x => x.Points).ToList();
        }

        public async Task<List<long>> GetTopResultsByTime(int number, int levelID)
        {
            // Ascending order puts the fastest time first.
            QueryDefinition queryText = new QueryDefinition("SELECT TOP @number * FROM c WHERE c.LevelId = @levelID ORDER BY c.TimeMiliseconds ASC")
                .WithParameter("@number", number)
                .WithParameter("@levelID", levelID);
            FeedIterator<Results> queryResultSetIterator = _container.GetItemQueryIterator<Results>(queryText);

            var data = new List<Results>();

            while (queryResultSetIterator.HasMoreResults)
            {
                foreach (Results item in await queryResultSetIterator.ReadNextAsync())
                {
                    data.Add(item);
                }
            }
            return data.Select(x => x.TimeMiliseconds).ToList();
        }
    }
}
