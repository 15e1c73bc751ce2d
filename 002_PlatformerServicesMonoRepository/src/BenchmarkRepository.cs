/*
 * Stores benchmark results in the Benchmark container through the shared base class, adding a
 * result only when no stored item already has the same phone name.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using PlatformerServices.Domain;

namespace PlatformerServicesMono.Repository
{
    public class BenchmarkRepository : GenericRepository<BenchmarkData>
    {
        private static readonly Lazy<BenchmarkRepository> lazy =
            new Lazy<BenchmarkRepository>(() => new BenchmarkRepository());

        public static BenchmarkRepository Instance => lazy.Value;

        private const string ContainerId = "Benchmark";

        public BenchmarkRepository() : base(ContainerId)
        {
        }

        public async Task<object> CreateBenchResultIfMissing(BenchmarkData benchData)
        {
            // The duplicate check runs as a count query against the container.
            if (_container.GetItemLinqQueryable<BenchmarkData>(true).Count(item => item.PhoneName.Equals(benchData.PhoneName)) > 0)
            {
                return new Task<object>(() => null);
            }

            // A fresh GUID string becomes the Id before insert, so any Id the caller set is
            // replaced.
            benchData.Id = Guid.NewGuid().ToString();
            await CreateRecord(benchData);
            return new Task<object>(() => null);
        }
    }
}
