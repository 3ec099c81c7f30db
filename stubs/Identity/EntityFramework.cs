// Stand-in replacement for the package Microsoft.AspNet.Identity.EntityFramework (not served here): the user entity, its
// store and the context that maps it to the AspNetUsers table, on EntityFramework 6.
using System;
using System.Data.Entity;
using System.Threading.Tasks;

namespace Microsoft.AspNet.Identity.EntityFramework
{
    public class IdentityUser
    {
        public IdentityUser() { Id = Guid.NewGuid().ToString(); }

        public virtual string Id { get; set; }
        public virtual string UserName { get; set; }
        public virtual string PasswordHash { get; set; }
        public virtual string SecurityStamp { get; set; }
    }

    public class IdentityDbContext<TUser> : DbContext where TUser : IdentityUser
    {
        public IdentityDbContext(string nameOrConnectionString) : base(nameOrConnectionString) { }

        public virtual IDbSet<TUser> Users { get; set; }

        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            var users = modelBuilder.Entity<TUser>().ToTable("AspNetUsers");
            users.HasKey(u => u.Id);
            users.Property(u => u.UserName).IsRequired().HasMaxLength(256);
        }
    }

    public class UserStore<TUser> : IDisposable where TUser : IdentityUser
    {
        public UserStore(DbContext context) { Context = context ?? throw new ArgumentNullException(nameof(context)); }

        public DbContext Context { get; }

        private DbSet<TUser> Users => Context.Set<TUser>();

        public Task<TUser> FindByIdAsync(string userId) => Users.FirstOrDefaultAsync(u => u.Id == userId);

        public Task<TUser> FindByNameAsync(string userName) => Users.FirstOrDefaultAsync(u => u.UserName == userName);

        public Task CreateAsync(TUser user)
        {
            Users.Add(user);
            return Context.SaveChangesAsync();
        }

        public Task UpdateAsync(TUser user)
        {
            Context.Entry(user).State = EntityState.Modified;
            return Context.SaveChangesAsync();
        }

        /// <summary>The context belongs to the caller, as in Identity: it is not disposed here.</summary>
        public void Dispose() { }
    }
}
