/*
 * Builds an ApplicationDbContext for EF Core design-time tools such as migrations. It reads the
 * DefaultConnection string from appsettings.json in the current working directory and hands that
 * string to the MySQL provider.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;
using Microsoft.Extensions.Configuration;
using System.IO;

namespace RangeDesk.Data
{
    public class ApplicationDbContextFactory : IDesignTimeDbContextFactory<ApplicationDbContext>
    {
        public ApplicationDbContext CreateDbContext(string[] args)
        {
            IConfigurationRoot configuration = new ConfigurationBuilder()
                .SetBasePath(Directory.GetCurrentDirectory())
                .AddJsonFile("appsettings.json", optional: true)
                .Build();

            var optionsBuilder = new DbContextOptionsBuilder<ApplicationDbContext>();
            
            // The JSON file is optional, so a missing file or a missing key both lead to this
            // built-in fallback string.
            var connectionString = configuration.GetConnectionString("DefaultConnection") ??
                "server=203.0.113.10;port=3306;database=rangedesk;user=rangedesk;password=<DB_PASSWORD>;";

            // AutoDetect connects to the server to read its version, so the database must be
            // reachable whenever design-time tools create the context.
            optionsBuilder.UseMySql(connectionString, ServerVersion.AutoDetect(connectionString));

            return new ApplicationDbContext(optionsBuilder.Options);
        }
    }
}
