-- The user seats of the server licence (WebLicenseSessions, WebLicenseSessionStore).
IF OBJECT_ID(N'dbo.WebLicenseSession', N'U') IS NULL
CREATE TABLE dbo.WebLicenseSession(
    SessionId uniqueidentifier NOT NULL PRIMARY KEY,
    LicenseId nvarchar(100) NOT NULL,
    UserId int NOT NULL,
    CompanyId int NULL,
    CreatedAt datetime2 NOT NULL,
    LastSeenAt datetime2 NOT NULL,
    ExpiresAt datetime2 NOT NULL,
    LockedAt datetime2 NULL);
