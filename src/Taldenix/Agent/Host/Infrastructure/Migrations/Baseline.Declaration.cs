using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Taldenix.Agent.Host.Infrastructure.Migrations
{
    /// <inheritdoc />
    public partial class Baseline : Migration
    {
    }
}
