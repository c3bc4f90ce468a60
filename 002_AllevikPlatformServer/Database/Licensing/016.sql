-- The server licence checks (WebServerLicenseStore.Save), one row per licence.
IF OBJECT_ID(N'dbo.WebServerLicense', N'U') IS NULL
CREATE TABLE dbo.WebServerLicense(
    LicenseId nvarchar(100) NOT NULL PRIMARY KEY,
    ServerKey nvarchar(400) NOT NULL,
    DatabaseBinding nvarchar(64) NOT NULL,
    Allowed bit NOT NULL,
    Payload nvarchar(max) NULL,
    Signature nvarchar(max) NULL,
    CheckedAt datetime2 NOT NULL,
    Source nvarchar(50) NOT NULL);
