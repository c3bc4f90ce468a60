-- The licence holder's name shown in the licence summary.
IF COL_LENGTH(N'dbo.WebSoapLicenseState', N'CustomerName') IS NULL
ALTER TABLE dbo.WebSoapLicenseState ADD CustomerName nvarchar(200) NULL;
