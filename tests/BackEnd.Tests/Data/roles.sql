SET IDENTITY_INSERT tblUserRole ON;
INSERT INTO tblUserRole (RoleID, UserRoleName, IsActive, InstituteID, isDefault) VALUES
 (13, 'Student', 1, 0, 1), (310, 'Principal', 1, 0, 1), (301, 'Teacher', 1, 300, 0), (302, 'Clerk', 1, 300, 0), (303, 'Driver', 1, 300, 0);
SET IDENTITY_INSERT tblUserRole OFF;
INSERT INTO tbl_EmployeeProfileMaster VALUES (30, 300, 'Asha', 'Rao', 'a.jpg'), (31, 300, 'Ben', 'Das', NULL);
INSERT INTO tblUserRoleMapping (RoleID, EmployeeID, Institute_id) VALUES (301, 30, 300), (301, 31, 300), (302, 30, 300);
INSERT INTO tblModule VALUES (31, 'Academics', 1, 0, 1), (32, 'Finance', 1, 0, 2), (33, 'App Home', 1, 1, 1), (34, 'App Fees', 1, 1, 2);
INSERT INTO tblSubModule VALUES (311, 'Attendance', 31, -1, 1, 1), (312, 'Marks', 31, 0, 1, 2), (313, 'Marks Entry', 31, 312, 1, 3),
 (314, 'Leave', 31, 999, 1, 4), (321, 'Fees', 32, 0, 1, 1), (331, 'Timetable', 33, -1, 1, 1), (332, 'Diary', 33, -1, 1, 2), (341, 'Pay Fees', 34, -1, 1, 1);
INSERT INTO tblFunctionality VALUES (3101, 'View', 311, 1), (3102, 'Edit', 311, 1), (3103, 'View', 312, 1), (3104, 'View', 331, 1), (3105, 'Pay', 341, 1);
INSERT INTO tblPackage VALUES (30, 'Basic'), (31, 'Plus');
INSERT INTO tblInstitutePackage (Institute_id, PackageID, IsActive) VALUES (300, 30, 1);
INSERT INTO tblPackageModuleMapping (PackageID, ModuleID, SubModuleID) VALUES (30, 31, 311), (30, 31, 312), (30, 31, 313), (30, 31, 999), (31, 32, 321);
INSERT INTO tblUserRoleSettingMapping (RoleID, ApplicationTypeID, ModuleID, SubmoduleID, InstituteID) VALUES
 (301, 0, 31, 311, 0), (301, 0, 31, 312, 0), (301, 0, 31, 314, 0),
 (301, 0, 31, 311, 300), (301, 0, 31, 312, 300), (302, 0, 31, 313, 300), (301, 1, 33, 331, 300),
 (13, 1, 33, 331, 0), (13, 1, 34, 341, 0), (13, 1, 33, 332, 300);
INSERT INTO tblRoleFunctionality (RoleFunctionality, SubModuleID, IsActive, InstituteID, FunctionalityId, RoleID) VALUES
 ('View', 311, 1, 300, 3101, 301), ('Edit', 311, 0, 300, 3102, 301);
INSERT INTO tblStudentRoleFunctionality (RoleFunctionality, SubModuleID, IsActive, FunctionalityId, InstituteId) VALUES
 ('View', 331, 1, 3104, 0), ('Pay', 341, 1, 3105, 0), ('View', 332, 1, 3104, 300);
INSERT INTO tblStudentModule VALUES (33, 'App Home', 1), (34, 'App Fees', 1);
INSERT INTO tblStudentSubModule VALUES (331, 'Timetable', 33, 1), (341, 'Pay Fees', 34, 1);
