-- Membership tables (MembershipStore.Setup). One batch inside the setup transaction, no GO;
-- each table is created only when missing, so setup can run again.
IF OBJECT_ID(N'dbo.WebMembershipCompany', N'U') IS NULL
CREATE TABLE dbo.WebMembershipCompany(
    Id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    Title nvarchar(200) NOT NULL,
    TaxOffice nvarchar(100) NOT NULL,
    TaxNumber nvarchar(20) NOT NULL,
    Address nvarchar(1000) NOT NULL,
    Phone nvarchar(30) NOT NULL DEFAULT N'',
    Package int NOT NULL DEFAULT 0,
    Active bit NOT NULL DEFAULT 1,
    StartsOn date NULL,
    EndsOn date NULL,
    PaymentOverdue bit NOT NULL DEFAULT 0,
    ErpSetupCompleted bit NOT NULL DEFAULT 0,
    CreatedAt datetime2 NOT NULL DEFAULT SYSUTCDATETIME(),
    Version rowversion NOT NULL);

IF OBJECT_ID(N'dbo.WebMembershipAccount', N'U') IS NULL
CREATE TABLE dbo.WebMembershipAccount(
    Id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    CompanyId int NOT NULL REFERENCES dbo.WebMembershipCompany(Id),
    Email nvarchar(254) NOT NULL,
    NormalizedEmail nvarchar(254) NOT NULL UNIQUE,
    Name nvarchar(150) NOT NULL,
    Phone nvarchar(30) NULL,
    PasswordHash nvarchar(200) NOT NULL,
    EmailVerified bit NOT NULL DEFAULT 0,
    PhoneVerified bit NOT NULL DEFAULT 0,
    Owner bit NOT NULL DEFAULT 0,
    Active bit NOT NULL DEFAULT 1,
    ErpUserId int NULL,
    SecurityStamp uniqueidentifier NOT NULL DEFAULT NEWID(),
    CreatedAt datetime2 NOT NULL DEFAULT SYSUTCDATETIME(),
    Version rowversion NOT NULL);

IF OBJECT_ID(N'dbo.WebMembershipErpCompany', N'U') IS NULL
CREATE TABLE dbo.WebMembershipErpCompany(
    CompanyId int NOT NULL REFERENCES dbo.WebMembershipCompany(Id),
    ErpCompanyId int NOT NULL UNIQUE,
    PRIMARY KEY(CompanyId, ErpCompanyId));

IF OBJECT_ID(N'dbo.WebMembershipAccountCompany', N'U') IS NULL
CREATE TABLE dbo.WebMembershipAccountCompany(
    AccountId int NOT NULL REFERENCES dbo.WebMembershipAccount(Id),
    ErpCompanyId int NOT NULL,
    PRIMARY KEY(AccountId, ErpCompanyId));

IF OBJECT_ID(N'dbo.WebMembershipChallenge', N'U') IS NULL
CREATE TABLE dbo.WebMembershipChallenge(
    Id uniqueidentifier NOT NULL PRIMARY KEY,
    AccountId int NOT NULL REFERENCES dbo.WebMembershipAccount(Id),
    Purpose nvarchar(20) NOT NULL,
    CodeHash varbinary(32) NOT NULL,
    BindingHash varbinary(32) NOT NULL,
    Ready bit NOT NULL DEFAULT 0,
    Consumed bit NOT NULL DEFAULT 0,
    Attempts int NOT NULL DEFAULT 0,
    CreatedAt datetime2 NOT NULL DEFAULT SYSUTCDATETIME(),
    ExpiresAt datetime2 NOT NULL,
    INDEX IX_WebMembershipChallenge_Account (AccountId, CreatedAt));

IF OBJECT_ID(N'dbo.WebMembershipAudit', N'U') IS NULL
CREATE TABLE dbo.WebMembershipAudit(
    Id bigint IDENTITY(1,1) NOT NULL PRIMARY KEY,
    AccountId int NULL,
    CompanyId int NULL,
    Action nvarchar(200) NOT NULL,
    TargetId int NULL,
    CreatedAt datetime2 NOT NULL DEFAULT SYSUTCDATETIME());
