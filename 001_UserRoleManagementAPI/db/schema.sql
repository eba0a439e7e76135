-- Tables that the UserRoleManagement API reads and writes (SQL Server). tblUserLogs is in
-- 002_Utility/db/schema.sql.

CREATE TABLE tblUserRole (
    RoleID INT IDENTITY(1,1) PRIMARY KEY,
    UserRoleName NVARCHAR(200) NOT NULL,
    IsActive BIT NOT NULL DEFAULT 1,
    InstituteID INT NOT NULL DEFAULT 0,
    isDefault BIT NOT NULL DEFAULT 0
);

CREATE TABLE tblUserRoleMapping (
    PermissionID INT IDENTITY(1,1) PRIMARY KEY,
    RoleID INT NOT NULL,
    EmployeeID INT NOT NULL,
    Institute_id INT NULL
);

CREATE TABLE tblUserRoleSettingMapping (
    SettingMappingID INT IDENTITY(1,1) PRIMARY KEY,
    RoleID INT NOT NULL,
    ApplicationTypeID INT NOT NULL,
    ModuleID INT NOT NULL,
    SubmoduleID INT NOT NULL,
    InstituteID INT NOT NULL DEFAULT 0
);

CREATE TABLE tblRoleFunctionality (
    RoleFunctionalityID INT IDENTITY(1,1) PRIMARY KEY,
    RoleFunctionality NVARCHAR(200) NULL,
    SubModuleID INT NOT NULL,
    IsActive BIT NOT NULL DEFAULT 1,
    InstituteID INT NOT NULL DEFAULT 0,
    FunctionalityId INT NOT NULL,
    RoleID INT NOT NULL
);

CREATE TABLE tblStudentRoleFunctionality (
    RoleFunctionalityID INT IDENTITY(1,1) PRIMARY KEY,
    RoleFunctionality NVARCHAR(200) NULL,
    SubModuleID INT NOT NULL,
    IsActive BIT NOT NULL DEFAULT 1,
    FunctionalityId INT NOT NULL,
    InstituteId INT NOT NULL DEFAULT 0
);

CREATE TABLE tblModule (
    ModuleID INT PRIMARY KEY,
    ModuleName NVARCHAR(200) NOT NULL,
    IsActive BIT NOT NULL DEFAULT 1,
    IsApp INT NOT NULL DEFAULT 0,
    ModuleOrder INT NOT NULL DEFAULT 0
);

CREATE TABLE tblSubModule (
    SubModuleID INT PRIMARY KEY,
    SubModuleName NVARCHAR(200) NOT NULL,
    ModuleID INT NOT NULL,
    Submodulemappingid INT NOT NULL DEFAULT 0,
    IsActive BIT NOT NULL DEFAULT 1,
    SubModuleOrder INT NOT NULL DEFAULT 0
);

CREATE TABLE tblFunctionality (
    FunctionalityID INT PRIMARY KEY,
    Functionality NVARCHAR(200) NOT NULL,
    SubModuleID INT NOT NULL,
    IsActive BIT NOT NULL DEFAULT 1
);

CREATE TABLE tblStudentModule (
    ModuleID INT PRIMARY KEY,
    ModuleName NVARCHAR(200) NOT NULL,
    IsActive BIT NOT NULL DEFAULT 1
);

CREATE TABLE tblStudentSubModule (
    SubModuleID INT PRIMARY KEY,
    SubModuleName NVARCHAR(200) NOT NULL,
    ModuleID INT NOT NULL,
    IsActive BIT NOT NULL DEFAULT 1
);

CREATE TABLE tblPackage (
    PackageID INT PRIMARY KEY,
    PackageName NVARCHAR(200) NOT NULL
);

CREATE TABLE tblInstitutePackage (
    InstitutePackageID INT IDENTITY(1,1) PRIMARY KEY,
    Institute_id INT NOT NULL,
    PackageID INT NOT NULL,
    IsActive BIT NOT NULL DEFAULT 1
);

CREATE TABLE tblPackageModuleMapping (
    PackageModuleMappingID INT IDENTITY(1,1) PRIMARY KEY,
    PackageID INT NOT NULL,
    ModuleID INT NOT NULL,
    SubModuleID INT NOT NULL
);

CREATE TABLE tbl_EmployeeProfileMaster (
    Employee_id INT PRIMARY KEY,
    Institute_id INT NOT NULL,
    First_Name NVARCHAR(100) NULL,
    Last_Name NVARCHAR(100) NULL,
    EmpPhoto NVARCHAR(500) NULL
);
