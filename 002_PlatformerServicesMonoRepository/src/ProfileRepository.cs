/*
 * Gives one shared instance, created on first use, for the Profile container, where
 * ProfileInformation records are inserted through the base class's CreateRecord.
 */
using System;
using PlatformerServices.Domain.Data;

namespace PlatformerServicesMono.Repository
{
    public class ProfileRepository : GenericRepository<ProfileInformation>
    {
        private static readonly Lazy<ProfileRepository> lazy =
            new Lazy<ProfileRepository>(() => new ProfileRepository());

        public static ProfileRepository Instance => lazy.Value;

        private const string ContainerId = "Profile";

        public ProfileRepository() : base(ContainerId)
        {
        }
    }
}
