/*
 * Names the kinds of audit events, from email delivery, registration, login and role changes
 * through email confirmation resends. It goes on through range approval, employees and roles,
 * lanes, weapons, visits and visit log exports, then subscriptions, export verification and
 * incoming payment emails.
 */
namespace RangeDesk.Services.Audit
{
    /// <summary>
    /// Every member has an explicit number from 0 to 81, so reordering members leaves each value
    /// unchanged; a new member needs an unused number.
    /// </summary>
    public enum AuditEventType
    {
        EmailSent = 0,
        EmailFailed = 1,

        UserRegistered = 2,
        UserLoginSuccess = 3,
        UserLoginFailed = 4,

        UserLogout = 5,

        UserRoleChanged = 6,

        // Email confirmation resend
        EmailConfirmationResendPageViewed = 7,
        EmailConfirmationResendRequested = 8,
        EmailConfirmationResendRecaptchaFailed = 9,
        EmailConfirmationResendSent = 10,
        EmailConfirmationResendNoAction = 11,

        // ShootingRanges
        ShootingRangeAccessableShown = 12,
        ShootingRangeCreated = 13,
        ShootingRangeDetailShown = 14,
        ShootingRangeDetailViewed = 15,
        ShootingRangeAccessGranted = 16,
        ShootingRangeAccessDenied = 17,
        ShootingRangeUpdateValidationFailed = 18,
        ShootingRangeUpdated = 19,
        ShootingRangeAdminListViewed = 20,
        ShootingRangeApproveRequested = 21,
        ShootingRangeApproved = 22,
        /// <summary>
        /// Approval failures are split by cause into separate members: range not found, a status
        /// that does not allow approval, and no creator.
        /// </summary>
        ShootingRangeApproveFailed_NotFound = 23,
        ShootingRangeApproveFailed_InvalidStatus = 24,
        ShootingRangeApproveFailed_NoCreator = 25,
        ShootingRangePendingListViewed = 26,
        RangeEmployeesAccessDenied = 27,
        RangeEmployeesPageViewed = 28,
        RangeEmployeeInviteValidationFailed = 29,
        RangeEmployeeInvited = 30,
        RangeEmployeeInviteResent = 31,
        RangeRoleValidationFailed = 32,
        RangeRoleCreated = 33,
        RangeRoleUpdated = 34,
        RangeRoleEditOpened = 35,
        RangeEmployeeRolesChanged = 36,
        RangeEmployeeRemoved = 37,
        RangeLanesAccessDenied = 38,
        RangeLanesPageViewed = 39,
        RangeLaneSaveValidationFailed = 40,
        RangeLaneCreated = 41,
        RangeLaneUpdated = 42,
        RangeLaneDeleted = 43,
        RangeLaneBasicLimitHit = 44,
        WeaponsAccessDenied = 45,
        WeaponsPageViewed = 46,
        WeaponCreateValidationFailed = 47,
        WeaponCreated = 48,
        WeaponNotFound = 49,
        WeaponDeleted = 50,
        WeaponStatusToggled = 51,
        VisitsAccessDenied = 52,
        VisitsPageViewed = 53,
        VisitCreateValidationFailed = 54,
        VisitCreated = 55,
        VisitEndNotFound = 56,
        VisitEnded = 57,
        VisitLogAccessDenied = 58,
        VisitLogViewed = 59,
        VisitLogExportExcel = 60,
        VisitLogExportPdf = 61,
        SubscriptionAccessDenied = 62,
        SubscriptionPageViewed = 63,
        SubscriptionTrialStarted = 64,
        /// <summary>
        /// Trial start denials are split by reason: a subscription already active, or a trial that
        /// has already run.
        /// </summary>
        SubscriptionTrialStartDeniedAlreadyActive = 65,
        SubscriptionTrialStartDeniedAlreadyRan = 66,
        SubscriptionSettingsValidationFailed = 67,
        SubscriptionSettingsChanged = 68,
        SubscriptionAutoRenewCancelled = 69,
        VisitExportVerificationPageViewed = 70,
        VisitExportVerificationRequested = 71,
        VisitExportVerificationMissingCode = 72,
        VisitExportVerificationNotFound = 73,
        VisitExportVerificationFailed = 74,
        VisitExportVerificationSuccess = 75,
        VisitExportVerificationPdfIssued = 76,

        /// <summary>
        /// Payment email events cover a general error, a sender mismatch and a parse failure. They
        /// also record whether a proforma invoice was matched or not found.
        /// </summary>
        PaymentEmailError = 77,
        PaymentEmailSenderMismatch = 78,
        PaymentEmailParseFailed = 79,
        PaymentEmailProformaMatched = 80,
        PaymentEmailProformaNotFound = 81,
    }
}
