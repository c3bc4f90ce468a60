-- Licence states from the licence centre (WebSoapLicenseStore), one row per licence.
IF OBJECT_ID(N'dbo.WebSoapLicenseState', N'U') IS NULL
CREATE TABLE dbo.WebSoapLicenseState(
    LicenseId nvarchar(100) NOT NULL PRIMARY KEY,
    Handle nvarchar(40) NOT NULL,
    Payload nvarchar(max) NOT NULL,
    Selected bit NOT NULL DEFAULT 0,
    UpdatedAt datetime2 NOT NULL DEFAULT SYSUTCDATETIME());
