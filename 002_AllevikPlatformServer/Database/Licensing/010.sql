-- A licence is also read by its handle.
IF NOT EXISTS(SELECT 1 FROM sys.indexes WHERE object_id = OBJECT_ID(N'dbo.WebSoapLicenseState') AND name = N'UX_WebSoapLicenseState_Handle')
CREATE UNIQUE INDEX UX_WebSoapLicenseState_Handle ON dbo.WebSoapLicenseState(Handle);
