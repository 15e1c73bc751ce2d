/*
 * Gives one shared instance, created on first use, for the Death container, where DeathInformation
 * records are inserted through the base class's CreateRecord.
 */
using System;
using PlatformerServices.Domain.Data;

namespace PlatformerServicesMono.Repository
{
    public class DeathRepository : GenericRepository<DeathInformation>
    {
        private static readonly Lazy<DeathRepository> lazy =
            new Lazy<DeathRepository>(() => new DeathRepository());

        public static DeathRepository Instance => lazy.Value;

        private const string ContainerId = "Death";

        public DeathRepository(): base(ContainerId)
        {
        }
    }
}
