// Stand-in for the identity module of the application framework Ixtetor.Galralin (a sign-in service, which
// no registry serves): users kept in the in-memory repository, found by id.
using Ixtetor.Galralin.DependencyInjection;
using Ixtetor.Galralin.Domain.Entities.Auditing;
using Ixtetor.Galralin.Domain.Repositories;
using Ixtetor.Galralin.Modularity;

namespace Ixtetor.Galralin.Identity
{
    public class IdentityUser : FullAuditedAggregateRoot<Guid>
    {
        public virtual string PhoneNumber { get; set; }

        public IdentityUser()
        {
        }

        public IdentityUser(Guid id, string phoneNumber)
        {
            Id = id;
            PhoneNumber = phoneNumber;
        }
    }

    public class IdentityUserManager : ITransientDependency
    {
        private readonly IRepository<IdentityUser, Guid> _userRepository;

        public IdentityUserManager(IRepository<IdentityUser, Guid> userRepository)
        {
            _userRepository = userRepository;
        }

        public virtual Task<IdentityUser> GetByIdAsync(Guid id)
        {
            return _userRepository.GetAsync(id);
        }
    }

    public static class VcpIdentityDbProperties
    {
        public static string DbTablePrefix { get; set; } = "Vcp";
        public static string DbSchema { get; set; } = null;
    }

    public class VcpIdentityDomainModule : VcpModule
    {
    }
}
