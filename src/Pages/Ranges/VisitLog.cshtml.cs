/*
 * Shows a paged, filtered visit history for one shooting range, or returns the whole filtered set
 * as an Excel or PDF file. OnGetAsync resolves the range id from the query or from the stored
 * current range and checks the Visits_Record permission. It then builds one filtered query with
 * lane, employees, weapons and issues loaded, and branches on the export value. The denial,
 * page-view and both export paths each write an audit event. The PDF path also saves a
 * VisitExportAudit row whose verification code goes into the document. MapToRow turns each loaded
 * visit into a display row through the builder helpers for weapons, identity document and
 * supervisor.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ClosedXML.Excel;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using RangeDesk.Data.Entities;
using RangeDesk.Models;
using RangeDesk.Services.Security;
using RangeDesk.Services.Visits;
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using RangeDesk.Services.Exports;
using RangeDesk.Services.Audit;

namespace RangeDesk.Pages.Ranges
{
    public class VisitLogModel : PageModel
    {
        private readonly ApplicationDbContext _db;
        private readonly RangeContextService _rangeContextService;
        private readonly UserManager<ApplicationUser> _userManager;
        private readonly IConfiguration _config;
        private readonly ExportVerificationService _exportVerification;
        private readonly IRangePermissionService _rangePermission;
        private readonly IAuditService _auditService;

        /// <summary>
        /// Bound from the query string on GET, so the date range, search text, page and page size
        /// all come from the URL and are echoed into every audit event below.
        /// </summary>
        [BindProperty(SupportsGet = true)]
        public VisitLogFilter Filter { get; set; } = new();

        public List<VisitLogRow> Rows { get; set; } = new();

        public VisitLogModel(
            ApplicationDbContext db,
            RangeContextService rangeContextService,
            UserManager<ApplicationUser> userManager,
            IConfiguration config,
            ExportVerificationService exportVerification,
            IRangePermissionService rangePermission,
            IAuditService auditService)
        {
            _db = db;
            _rangeContextService = rangeContextService;
            _userManager = userManager;
            _config = config;
            _exportVerification = exportVerification;
            _rangePermission = rangePermission;
            _auditService = auditService;
        }

        /// <summary>
        /// Also bound on GET. When it is absent or empty, OnGetAsync falls back to the range stored
        /// by the range context service.
        /// </summary>
        [BindProperty(SupportsGet = true)]
        public Guid? Id { get; set; }
        public ShootingRange Range { get; set; } = default!;

        // Kolik je všech záznamů odpovídajících filtru (bez stránkování)
        public int TotalCount { get; set; }

        // Kolik je stránek
        public int TotalPages =>
            (int)Math.Ceiling(TotalCount / (double)Filter.PageSize);

        /// <summary>
        /// Only the exact strings "excel" and "pdf" produce a file. Null or any other value renders
        /// the paged page.
        /// </summary>
        public async Task<IActionResult> OnGetAsync(string? export)
        {
            // The user can be null here. The audit events are still written, with a null user id,
            // and the PDF then falls back to a placeholder author name.
            var currentUser = await _userManager.GetUserAsync(User);
            var userId = currentUser?.Id;
            var ip = HttpContext.Connection.RemoteIpAddress?.ToString();

            // An explicit id is written into the range context so later requests without an id
            // reuse it. Without one, the stored id is read back and may itself be null or empty.
            if (Id == null || Id == Guid.Empty)
            {
                Id = _rangeContextService.GetCurrentRangeId();
            }
            else
            {
                _rangeContextService.SetCurrentRangeId(Id.Value);
            }

            // The permission is checked before the range row is loaded. A denied request therefore
            // gets Forbid even for an id that matches no range, and the denial is audited with the
            // requested id and export value.
            if (!await _rangePermission.HasAsync(ShootingRangePermission.Visits_Record))
            {
                await _auditService.LogAsync(new AuditEvent
                {
                    EventType = AuditEventType.VisitLogAccessDenied,
                    UserId = userId,
                    IpAddress = ip,
                    Message = $"Uživatel {userId} se pokusil přistoupit k historii návštěv, ale nemá oprávnění Visits_Record.",
                    DataJson = JsonSerializer.Serialize(new { QueryId = Id, Export = export })
                });

                return Forbid();
            }

            // Reached only after the permission check. It covers the case where neither the query
            // nor the range context supplied a range.
            if (Id == null || Id == Guid.Empty)
            {
                return RedirectToPage("/Ranges/Accessable");
            }

            var rangeId = Id.Value;

            // Načti střelnici a ověř, že existuje
            Range = await _db.ShootingRange
                .FirstOrDefaultAsync(r => r.Id == rangeId);
            // An unknown range id ends with 404 and writes no audit event.
            if (Range == null)
                return NotFound();

            // Základní query pro tuhle střelnici + navigační property
            var baseQuery = _db.ShootingRangeVisits
                .Include(v => v.RangeLane)
                .Include(v => v.CreatedByEmployee).ThenInclude(e => e.User)
                .Include(v => v.InstructorEmployee).ThenInclude(e => e!.User)
                .Include(v => v.Weapons).ThenInclude(w => w.RangeWeapon)
                .Include(v => v.Issues) 
                .Where(v => v.ShootingRangeId == rangeId)
                .AsQueryable();

            // Filtry
            if (Filter.From.HasValue)
            {
                // Both bounds are inclusive and compare directly against the stored StartAtUtc. No
                // time-zone conversion happens here.
                baseQuery = baseQuery.Where(v => v.StartAtUtc >= Filter.From.Value);
            }

            if (Filter.To.HasValue)
            {
                baseQuery = baseQuery.Where(v => v.StartAtUtc <= Filter.To.Value);
            }

            if (!string.IsNullOrWhiteSpace(Filter.Search))
            {
                // The trimmed text is matched as a substring. A visit matches if the visitor name,
                // notes or lane name contains it, or if any one of its weapons matches by
                // range-weapon name or personal description.
                var s = Filter.Search.Trim();
                baseQuery = baseQuery.Where(v =>
                    v.VisitorFullName.Contains(s) ||
                    (v.Notes != null && v.Notes.Contains(s)) ||
                    (v.RangeLane != null && v.RangeLane.Name.Contains(s)) ||
                    v.Weapons.Any(w =>
                        (w.RangeWeapon != null && w.RangeWeapon.Name.Contains(s)) ||
                        (!string.IsNullOrWhiteSpace(w.PersonalDescription) &&
                         w.PersonalDescription.Contains(s))));
            }

            // --- EXPORT DO EXCELU ---

            if (export == "excel")
            {
                // Exports ignore paging and load every matching visit, newest first.
                var visits = await baseQuery
                    .OrderByDescending(v => v.StartAtUtc)
                    .ToListAsync();

                var rows = visits.Select(MapToRow).ToList();

                var fileBytes = VisitLogExcelExporter.Generate(rows);
                // The timestamp is UTC, formatted as year, month, day, underscore, then hour and
                // minute.
                var fileName = $"navstevy_{DateTime.UtcNow:yyyyMMdd_HHmm}.xlsx";

                // The audit event records the filter and the row count. It is written after the
                // workbook bytes are built and before the file is returned.
                await _auditService.LogAsync(new AuditEvent
                {
                    EventType = AuditEventType.VisitLogExportExcel,
                    UserId = currentUser?.Id,
                    IpAddress = ip,
                    Message = $"Export evidence návštěv do Excelu pro střelnici {Range.Name}.",
                    DataJson = JsonSerializer.Serialize(new
                    {
                        RangeId = rangeId,
                        Filter.From,
                        Filter.To,
                        Filter.Search,
                        RecordCount = rows.Count
                    })
                });

                return File(
                    fileBytes,
                    "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
                    fileName
                );
            }

            // --- EXPORT DO PDF ---

            if (export == "pdf")
            {
                var visits = await baseQuery
                    .OrderByDescending(v => v.StartAtUtc)
                    .ToListAsync();

                var rows = visits.Select(MapToRow).ToList();
                var exportedAtUtc = DateTime.UtcNow;
                // This id is both the primary key of the VisitExportAudit row and an input to the
                // verification code, which ties the printed code to that stored record.
                var exportId = Guid.NewGuid();
                var recordCount = rows.Count;

                // The code is derived only from the export id, range id and record count. The
                // filter values and row contents are not among its inputs.
                var verificationCode = _exportVerification.GenerateCode(
                    exportId,
                    Range.Id,
                    recordCount);

                // The filter used and the code are stored so that a PDF can later be checked
                // against this record.
                var exportAudit = new VisitExportAudit
                {
                    Id = exportId,
                    ShootingRangeId = Range.Id,
                    ShootingRange = Range,
                    ExportedByUserId = currentUser?.Id,
                    ExportedAtUtc = exportedAtUtc,
                    From = Filter.From,
                    To = Filter.To,
                    Search = Filter.Search,
                    RecordCount = recordCount,
                    VerificationCode = verificationCode
                };

                _db.VisitExportAudits.Add(exportAudit);
                // The audit row is saved before the PDF is generated. If generation throws
                // afterwards, the row remains.
                await _db.SaveChangesAsync();

                await _auditService.LogAsync(new AuditEvent
                {
                    EventType = AuditEventType.VisitLogExportPdf,
                    UserId = currentUser?.Id,
                    IpAddress = ip,
                    Message = $"Export evidence návštěv do PDF pro střelnici {Range.Name}.",
                    DataJson = JsonSerializer.Serialize(new
                    {
                        RangeId = rangeId,
                        ExportId = exportId,
                        VerificationCode = verificationCode,
                        Filter.From,
                        Filter.To,
                        Filter.Search,
                        RecordCount = recordCount
                    })
                });

                // The author shown in the PDF falls back from full name to email to a fixed
                // placeholder. ExportedAt reuses the same instant stored in the audit row.
                var settings = new VisitLogPdfSettings
                {
                    RangeName = Range.Name,
                    ExportedBy = currentUser?.FullName ?? currentUser?.Email ?? "Neznámý uživatel",
                    ExportedAt = exportedAtUtc,
                    Filter = Filter,
                    ExportId = exportId,
                    VerificationCode = verificationCode,
                    RecordCount = recordCount
                };

                var fileBytes = VisitLogPdfExporter.Generate(rows, settings);
                // DateTime.UtcNow is read again here rather than reusing exportedAtUtc. Across a
                // minute boundary, the file name can therefore differ from the stored export time.
                var fileName = $"navstevy_{DateTime.UtcNow:yyyyMMdd_HHmm}.pdf";

                return File(
                    fileBytes,
                    "application/pdf",
                    fileName
                );
            }

            // --- OBYČEJNÁ ZOBRAZENÍ (s textovým filtrem) ---

            // Celkový počet po filtrech
            TotalCount = await baseQuery.CountAsync();

            // Pročti, která stránka je aktuální
            var page = Filter.Page <= 0 ? 1 : Filter.Page;

            // Page numbers start at 1. For example, page 3 with PageSize 20 skips 40 rows and
            // takes rows 41 to 60. TotalCount above is computed on the same filtered query,
            // without paging.
            var visitsForView = await baseQuery
                .OrderByDescending(v => v.StartAtUtc)
                .Skip((page - 1) * Filter.PageSize)
                .Take(Filter.PageSize)
                .ToListAsync();

            Rows = visitsForView.Select(MapToRow).ToList();

            // Each page render is audited, recording the page, the page size, the rows shown and
            // the total matching.
            await _auditService.LogAsync(new AuditEvent
            {
                EventType = AuditEventType.VisitLogViewed,
                UserId = currentUser?.Id,
                IpAddress = ip,
                Message = $"Zobrazení historie návštěv pro střelnici {Range.Name}.",
                DataJson = JsonSerializer.Serialize(new
                {
                    RangeId = rangeId,
                    Page = page,
                    PageSize = Filter.PageSize,
                    Filter.From,
                    Filter.To,
                    Filter.Search,
                    DisplayedRows = Rows.Count,
                    TotalMatching = TotalCount
                })
            });

            return Page();
        }

        /// <summary>
        /// Relies on the navigations included in baseQuery, so HasIssues and the weapon texts
        /// reflect the loaded Issues and Weapons collections. A missing lane becomes an empty name.
        /// The creator falls back from the user's full name to the employee email, then to empty.
        /// </summary>
        private VisitLogRow MapToRow(ShootingRangeVisit v)
        {
            var weaponsFull = BuildWeaponsSummaryFull(v.Weapons);
            var weaponsShort = BuildWeaponsSummaryShort(v.Weapons);

            return new VisitLogRow
            {
                Id = v.Id,
                StartAtUtc = v.StartAtUtc,
                EndAtUtc = v.EndAtUtc,
                VisitorName = v.VisitorFullName,
                LaneName = v.RangeLane?.Name ?? string.Empty,

                // plná verifikace dokladu totožnosti
                IdentityVerification = BuildIdentityVerification(v),

                WeaponsFull = weaponsFull,
                WeaponsShort = weaponsShort,

                Supervisor = BuildSupervisor(v),

                HasIssues = v.Issues.Any(),

                CreatedBy = v.CreatedByEmployee?.User?.FullName
                            ?? v.CreatedByEmployee?.Email
                            ?? string.Empty
            };
        }

        /// <summary>
        /// Range weapons appear by name. Other weapons appear as their description with the caliber
        /// in parentheses, and entries with neither are dropped. A weapon flagged as a range weapon
        /// whose RangeWeapon is null falls to the description branch.
        /// </summary>
        private string BuildWeaponsSummary(IEnumerable<ShootingRangeVisitWeapon> weapons)
        {
            var parts = new List<string>();

            foreach (var w in weapons)
            {
                if (w.IsRangeWeapon && w.RangeWeapon != null)
                {
                    parts.Add(w.RangeWeapon.Name);
                }
                else if (!string.IsNullOrWhiteSpace(w.PersonalDescription))
                {
                    parts.Add($"{w.PersonalDescription} ({w.PersonalCaliber})");
                }
            }

            return string.Join(", ", parts);
        }

        /// <summary>
        /// Like the plain summary, but serial numbers are added. A range weapon shows its name and
        /// "s/n" serial. A personal weapon shows description, caliber and serial. Personal entries
        /// without a description are skipped.
        /// </summary>
        private string BuildWeaponsSummaryFull(IEnumerable<ShootingRangeVisitWeapon> weapons)
        {
            var parts = new List<string>();

            foreach (var w in weapons)
            {
                string item;

                if (w.IsRangeWeapon && w.RangeWeapon != null)
                {
                    item = $"{w.RangeWeapon.Name} (s/n {w.RangeWeapon.SerialNumber})";
                }
                else
                {
                    if (string.IsNullOrWhiteSpace(w.PersonalDescription))
                        continue;

                    item = $"{w.PersonalDescription} {w.PersonalCaliber} (s/n {w.PersonalSerialNumber})";
                }

                parts.Add(item);
            }

            return string.Join(", ", parts);
        }

        /// <summary>
        /// Built from the full text split on ", ". With five weapons A to E it returns "A, B, C + 2
        /// dalších". With three or fewer it returns the full text unchanged.
        /// </summary>
        private string BuildWeaponsSummaryShort(IEnumerable<ShootingRangeVisitWeapon> weapons)
        {
            var full = BuildWeaponsSummaryFull(weapons);

            if (string.IsNullOrWhiteSpace(full))
                return string.Empty;

            var parts = full
                .Split(", ", StringSplitOptions.RemoveEmptyEntries)
                .ToList();

            if (parts.Count <= 3)
                return full;

            var firstThree = parts.Take(3);
            var rest = parts.Count - 3;

            return $"{string.Join(", ", firstThree)} + {rest} dalších";
        }

        /// <summary>
        /// Returns empty only when the type is Unknown and no number is present. Unknown with a
        /// number falls to the default arm, giving "doklad: number". A known type without a number
        /// gives just its label.
        /// </summary>
        private string BuildIdentityVerification(ShootingRangeVisit v)
        {
            if (v.IdentityDocumentType == VisitIdentityDocumentType.Unknown &&
                string.IsNullOrWhiteSpace(v.IdentityDocumentNumber))
            {
                return string.Empty;
            }

            var typeLabel = v.IdentityDocumentType switch
            {
                VisitIdentityDocumentType.NationalId => "občanský průkaz",
                VisitIdentityDocumentType.Passport => "cestovní pas",
                VisitIdentityDocumentType.GunLicense => "zbrojní průkaz",
                VisitIdentityDocumentType.Other => "jiný doklad",
                _ => "doklad"
            };

            if (string.IsNullOrWhiteSpace(v.IdentityDocumentNumber))
            {
                return typeLabel;
            }

            return $"{typeLabel}: {v.IdentityDocumentNumber}";
        }

        /// <summary>
        /// The instructor is shown by full name when the linked user has one, otherwise by the
        /// employee email. With no instructor, or neither value, it returns empty.
        /// </summary>
        private string BuildSupervisor(ShootingRangeVisit v)
        {
            if (v.InstructorEmployee == null)
                return string.Empty;

            if (v.InstructorEmployee.User != null &&
                !string.IsNullOrWhiteSpace(v.InstructorEmployee.User.FullName))
            {
                return v.InstructorEmployee.User.FullName;
            }

            if (!string.IsNullOrWhiteSpace(v.InstructorEmployee.Email))
            {
                return v.InstructorEmployee.Email;
            }

            return string.Empty;
        }
    }
}
