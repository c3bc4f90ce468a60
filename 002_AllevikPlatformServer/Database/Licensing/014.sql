-- Seats are counted per licence among the unexpired ones.
IF NOT EXISTS(SELECT 1 FROM sys.indexes WHERE object_id = OBJECT_ID(N'dbo.WebLicenseSession') AND name = N'IX_WebLicenseSession_License')
CREATE INDEX IX_WebLicenseSession_License ON dbo.WebLicenseSession(LicenseId, ExpiresAt);
