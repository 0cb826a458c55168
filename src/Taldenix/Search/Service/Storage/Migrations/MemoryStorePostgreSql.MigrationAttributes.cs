#nullable disable

using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

namespace Taldenix.Search.Service.Storage.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(MemoryDbContext))]
    [Migration("20261104184750_MemoryStorePostgreSql")]
    public partial class MemoryStorePostgreSql : Migration
    {
    }
}
