-- Tables that the Utility library reads and writes (SQL Server): sessions, short URLs,
-- communications. vm_employee and vm_student stand as plain tables with the columns read here.

CREATE TABLE tblUserLogs (
    LogsId INT IDENTITY(1,1) PRIMARY KEY,
    Institute_id INT NOT NULL,
    UserTypeId INT NOT NULL,
    UserId INT NOT NULL,
    JwtToken NVARCHAR(MAX) NULL,
    RefreshToken NVARCHAR(500) NULL,
    Version INT NOT NULL DEFAULT 1,
    ExpireTime DATETIME2 NULL,
    DeviceToken NVARCHAR(500) NULL,
    IsActive BIT NOT NULL DEFAULT 1
);

CREATE TABLE tbltinyUrls (
    Id BIGINT IDENTITY(1,1) PRIMARY KEY,
    ShortCode NVARCHAR(16) NOT NULL UNIQUE,
    LongUrl NVARCHAR(2048) NOT NULL,
    AndroidLongUrl NVARCHAR(2048) NULL,
    IosLongUrl NVARCHAR(2048) NULL,
    LongUrlHash VARBINARY(32) NOT NULL,
    CreatedByUserId NVARCHAR(100) NULL,
    CreatedAtUtc DATETIME2 NOT NULL DEFAULT SYSUTCDATETIME(),
    ExpiresAtUtc DATETIME2 NULL,
    IsActive BIT NOT NULL DEFAULT 1,
    ClickCount BIGINT NOT NULL DEFAULT 0,
    MaxClicks INT NULL,
    LastAccessedUtc DATETIME2 NULL
);

CREATE TABLE tblCommTemplate (
    TemplateID INT IDENTITY(1,1) PRIMARY KEY,
    ChannelID INT NOT NULL,
    TemplateCode NVARCHAR(100) NULL,
    TemplateName NVARCHAR(200) NULL,
    Description NVARCHAR(MAX) NULL,
    UserTypeID INT NULL,
    IsActive BIT NOT NULL DEFAULT 1
);

CREATE TABLE tblDefaultCommTemplate (
    TemplateID INT PRIMARY KEY
);

CREATE TABLE tblDefaultTemplateData (
    TemplateDataID INT IDENTITY(1,1) PRIMARY KEY,
    TemplateID INT NOT NULL,
    ChannelID INT NOT NULL,
    Title NVARCHAR(200) NULL,
    Body NVARCHAR(MAX) NULL,
    TemplateCode NVARCHAR(100) NULL,
    IsActive BIT NOT NULL DEFAULT 1
);

CREATE TABLE tblComsTempSelections (
    SelectionID INT IDENTITY(1,1) PRIMARY KEY,
    TemplateID INT NOT NULL,
    ChannelID INT NOT NULL,
    InstituteID INT NOT NULL,
    IsActive BIT NOT NULL DEFAULT 1
);

CREATE TABLE tblSMSVendor (
    SMSVendorID INT IDENTITY(1,1) PRIMARY KEY,
    Address NVARCHAR(500) NOT NULL,
    UserName NVARCHAR(200) NULL,
    Password NVARCHAR(200) NULL,
    InstituteID INT NOT NULL DEFAULT 0,
    IsActive BIT NOT NULL DEFAULT 1
);

CREATE TABLE tblWhatsAppVendor (
    WhatsAppVendorID INT IDENTITY(1,1) PRIMARY KEY,
    Address NVARCHAR(500) NOT NULL,
    ApiKey NVARCHAR(500) NULL,
    PhoneNoID NVARCHAR(100) NULL,
    InstituteID INT NOT NULL DEFAULT 0,
    IsActive BIT NOT NULL DEFAULT 1
);

CREATE TABLE tblCommunications (
    CommunicationID INT IDENTITY(1,1) PRIMARY KEY,
    TemplateID INT NULL,
    InstituteID INT NOT NULL,
    UserTypeID INT NOT NULL,
    Title NVARCHAR(500) NULL,
    Body NVARCHAR(MAX) NULL,
    AcadamicYear NVARCHAR(20) NULL,
    ChannelID INT NOT NULL,
    ScheduleAt DATETIME2 NULL,
    CreatedBy INT NULL,
    CreatedAt DATETIME2 NOT NULL DEFAULT SYSUTCDATETIME()
);

CREATE TABLE tblCommuncationUsers (
    CommuncationUserID INT IDENTITY(1,1) PRIMARY KEY,
    UserID INT NOT NULL,
    CommunicationID INT NOT NULL,
    HangfireJobID NVARCHAR(100) NULL,
    Status INT NOT NULL DEFAULT 0,
    SentAt DATETIME2 NULL,
    ErrorMessage NVARCHAR(MAX) NULL,
    Title NVARCHAR(500) NULL,
    ContactID NVARCHAR(500) NULL,
    Description NVARCHAR(MAX) NULL
);

CREATE TABLE tblComsVariables (
    VariableID INT PRIMARY KEY,
    DbName NVARCHAR(200) NOT NULL,
    UserTypeID INT NOT NULL
);

CREATE TABLE vm_employee (
    EmployeeID INT PRIMARY KEY,
    EmployeeName NVARCHAR(200) NULL,
    EmailID NVARCHAR(200) NULL,
    MobileNo NVARCHAR(20) NULL,
    isActive BIT NOT NULL DEFAULT 1
);

CREATE TABLE vm_student (
    StudentID INT NOT NULL,
    StudentName NVARCHAR(200) NULL,
    AcademicYearCode NVARCHAR(20) NOT NULL,
    ParentEmailId NVARCHAR(200) NULL,
    ParentMobileNo NVARCHAR(20) NULL
);

CREATE TABLE tbl_InstituteDetails (
    Institute_id INT PRIMARY KEY,
    InstituteName NVARCHAR(200) NULL
);

CREATE TABLE tbl_SchoolContact (
    SchoolContactID INT IDENTITY(1,1) PRIMARY KEY,
    Institute_id INT NOT NULL,
    ContactType_id INT NOT NULL,
    EmailID NVARCHAR(200) NULL,
    MobileNo NVARCHAR(20) NULL
);

CREATE TABLE tbl_AffiliationInfo (
    AffiliationInfoID INT IDENTITY(1,1) PRIMARY KEY,
    Institute_id INT NOT NULL,
    AffiliationNumber NVARCHAR(100) NULL
);
