using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Taldenix.Search.Service.Storage.Migrations
{
    /// <inheritdoc />
    public partial class MemoryStorePostgreSql : Migration
    {
    }
}
