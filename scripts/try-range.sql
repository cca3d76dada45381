-- For trying RangeDesk by hand: makes an approved range created by @owner_email (its owner employee)
-- and grants @admin_email the global role "Administrátor". Both accounts must be registered first.
-- The range starts with no subscription (status and plan None); the owner starts the trial on the
-- Subscription page. Run: mariadb -uroot rangedesk < scripts/try-range.sql
SET @owner_email = 'owner@example.com';
SET @admin_email = 'admin@example.com';
SET @range_name = 'Střelnice Pod Lesem';
SET @range_address = 'Lesní 12, 110 00 Praha';

SET @owner_id = (SELECT Id FROM AspNetUsers WHERE NormalizedEmail = UPPER(@owner_email));
-- A random id: UUID() differs only in its first digits here, and the billing symbol comes from the last ones.
SET @range_id = LOWER(INSERT(INSERT(INSERT(INSERT(HEX(RANDOM_BYTES(16)), 9, 0, '-'), 14, 0, '-'), 19, 0, '-'), 24, 0, '-'));

INSERT INTO ShootingRange (Id, Name, Address, Status, CreatedByUserId, CreatedAtUtc, ApprovedAtUtc,
    SubscriptionStatus, SubscriptionPlan, AutoRenewSubscription, SubscriptionCancelled, IsDeleted, SubscriptionTermsAccepted)
VALUES (@range_id, @range_name, @range_address, 1, @owner_id, UTC_TIMESTAMP(), UTC_TIMESTAMP(), 0, 0, 0, 0, 0, 0);

INSERT INTO ShootingRangeEmployee (Id, ShootingRangeId, Email, UserId, InvitationSent, CreatedAtUtc, IsOwner)
VALUES (UUID(), @range_id, LOWER(@owner_email), @owner_id, 0, UTC_TIMESTAMP(), 1);

INSERT IGNORE INTO AspNetUserRoles (UserId, RoleId)
SELECT u.Id, r.Id FROM AspNetUsers u JOIN AspNetRoles r ON r.Name = 'Administrátor'
WHERE u.NormalizedEmail = UPPER(@admin_email);

SELECT @range_id AS range_id;
