using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;

namespace Taldenix.Agent.Host.Infrastructure;

/// <summary>Lets the EF CLI tools (dotnet ef migrations add/remove) construct the context
/// without booting the host: the schema model does not depend on the database behind the
/// connection, so an in-memory one is sufficient — and never touches anyone's data file.</summary>
internal sealed class DesignTimeContextFactory : IDesignTimeDbContextFactory<AgentDbContext>
{
    public AgentDbContext CreateDbContext(string[] args)
    {
        ArgumentNullException.ThrowIfNull(args);
        var options = new DbContextOptionsBuilder<AgentDbContext>()
            .UseSqlite("Data Source=:memory:")
            .Options;
        return new AgentDbContext(options);
    }
}
