/*
 * Maps the application's tables on top of the Identity schema in a MySQL database with the utf8mb4
 * character set. It also states the relationships that EF Core conventions would not infer,
 * because of non-standard foreign key names or a different delete rule. It seeds the two Identity
 * roles and the two subscription plans. The rest of the app reaches the tables through the DbSet
 * properties.
 */
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;
using RangeDesk.Data.Entities;
using RangeDesk.Models;
using RangeDesk.Services.Security;

namespace RangeDesk.Data
{
    public class ApplicationDbContext : IdentityDbContext<ApplicationUser>
    {
        public ApplicationDbContext(DbContextOptions<ApplicationDbContext> options)
            : base(options)
        {
        }

        /// <summary>
        /// Each property returns the context's own set for the entity, so repeated access yields
        /// the same tracked set.
        /// </summary>
        public DbSet<ShootingRange> ShootingRange => Set<ShootingRange>();
        public DbSet<ShootingRangeEmployee> ShootingRangeEmployee => Set<ShootingRangeEmployee>();
        public DbSet<ShootingRangeRole> ShootingRangeRoles => Set<ShootingRangeRole>();
        public DbSet<ShootingRangeEmployeeRole> ShootingRangeEmployeeRole => Set<ShootingRangeEmployeeRole>();
        public DbSet<RangeLane> RangeLanes => Set<RangeLane>();
        public DbSet<RangeWeapon> RangeWeapons => Set<RangeWeapon>();
        public DbSet<ShootingRangeVisit> ShootingRangeVisits => Set<ShootingRangeVisit>();
        public DbSet<ShootingRangeVisitIssue> ShootingRangeVisitIssues => Set<ShootingRangeVisitIssue>();
        public DbSet<VisitExportAudit> VisitExportAudits => Set<VisitExportAudit>();
        public DbSet<Invoice> Invoices => Set<Invoice>();
        public DbSet<SubscriptionPlanDefinition> SubscriptionPlanDefinition => Set<SubscriptionPlanDefinition>();
        public DbSet<AuditLog> AuditLogs => Set<AuditLog>();

        protected override void OnModelCreating(ModelBuilder builder)
        {
            // Must run first so the Identity tables are configured before the app's own mappings.
            base.OnModelCreating(builder);
            // Uses the MySQL provider's character set setting. utf8mb4 stores the full Unicode
            // range, including four-byte characters.
            builder.HasCharSet("utf8mb4");

            // Composite keys allow one row per pair. A second row for the same range and user, or
            // the same lane and weapon, violates the key.
            builder.Entity<ShootingRangeUser>().HasKey(u => new { u.ShootingRangeId, u.UserId });
            builder.Entity<RangeLaneAllowedWeapon>().HasKey(a => new { a.RangeLaneId, a.RangeWeaponId });

            // The foreign key is RangeId rather than the conventional ShootingRangeId, so it has
            // to be named explicitly.
            builder.Entity<Invoice>()
                .HasOne(i => i.ShootingRange).WithMany(r => r.Invoices).HasForeignKey(i => i.RangeId);
            // One-to-one with the key on the license side. EF Core gives that key a unique index,
            // so a range has at most one license.
            builder.Entity<RangeLicense>()
                .HasOne(l => l.ShootingRange).WithOne(r => r.License).HasForeignKey<RangeLicense>(l => l.RangeId);
            // Employee-to-role join rows. Both keys use non-conventional names, so both ends are
            // mapped by hand.
            builder.Entity<ShootingRangeEmployeeRole>()
                .HasOne(er => er.Employee).WithMany(e => e.EmployeeRoles).HasForeignKey(er => er.ShootingRangeEmployeeId);
            builder.Entity<ShootingRangeEmployeeRole>()
                .HasOne(er => er.RangeRole).WithMany(r => r.EmployeeRoles).HasForeignKey(er => er.RangeRoleId);

            // History keeps its rows when a lane, weapon or employee it points at is deleted.
            builder.Entity<ShootingRangeVisit>(v =>
            {
                // SetNull needs nullable key columns. Deleting a lane nulls RangeLaneId on its
                // visits instead of removing them. WithMany() leaves the principal with no
                // collection back to the visits.
                v.HasOne(x => x.RangeLane).WithMany().HasForeignKey(x => x.RangeLaneId).OnDelete(DeleteBehavior.SetNull);
                v.HasOne(x => x.CreatedByEmployee).WithMany().HasForeignKey(x => x.CreatedByEmployeeId).OnDelete(DeleteBehavior.SetNull);
                v.HasOne(x => x.InstructorEmployee).WithMany().HasForeignKey(x => x.InstructorEmployeeId).OnDelete(DeleteBehavior.SetNull);
            });
            builder.Entity<ShootingRangeVisitWeapon>()
                .HasOne(w => w.RangeWeapon).WithMany().HasForeignKey(w => w.RangeWeaponId).OnDelete(DeleteBehavior.SetNull);
            builder.Entity<ShootingRangeVisitIssue>(i =>
            {
                i.HasOne(x => x.RangeWeapon).WithMany().HasForeignKey(x => x.RangeWeaponId).OnDelete(DeleteBehavior.SetNull);
                i.HasOne(x => x.LoggedByEmployee).WithMany().HasForeignKey(x => x.LoggedByEmployeeId).OnDelete(DeleteBehavior.SetNull);
            });

            // HasData identifies seed rows by key, so the Ids and concurrency stamps must stay
            // fixed. With EnsureCreated in Program, these rows are inserted only when the database
            // is first created. NormalizedName is upper-cased to match how Identity looks roles
            // up.
            builder.Entity<IdentityRole>().HasData(
                new IdentityRole { Id = "6a0f4d0e-7d7b-4c57-9b0e-0a8f1d2c3b01", Name = RoleNames.Admin, NormalizedName = RoleNames.Admin.ToUpperInvariant(), ConcurrencyStamp = "seed-admin" },
                new IdentityRole { Id = "6a0f4d0e-7d7b-4c57-9b0e-0a8f1d2c3b02", Name = RoleNames.User, NormalizedName = RoleNames.User.ToUpperInvariant(), ConcurrencyStamp = "seed-user" });

            // Prices in hundredths of a crown (299 Kč and 499 Kč a month), 10 % off a yearly period.
            builder.Entity<SubscriptionPlanDefinition>().HasData(
                new SubscriptionPlanDefinition { Id = 1, Plan = SubscriptionPlan.Basic, Name = "Basic", MonthlyPrice = 29900, Currency = "CZK", YearlyDiscountPercent = 10m },
                new SubscriptionPlanDefinition { Id = 2, Plan = SubscriptionPlan.Pro, Name = "Pro", MonthlyPrice = 49900, Currency = "CZK", YearlyDiscountPercent = 10m });
        }
    }
}
