INSERT INTO vm_employee (EmployeeID, EmployeeName, EmailID, MobileNo, isActive) VALUES (71, 'Asha', 'asha@school.example', '9000000071', 1);
INSERT INTO vm_student (StudentID, StudentName, AcademicYearCode, ParentEmailId, ParentMobileNo) VALUES (75, 'Ravi', '2026-27', 'parent75@home.example', '9000000075');
INSERT INTO tblUserLogs (Institute_id, UserTypeId, UserId, DeviceToken, IsActive) VALUES (700, 1, 71, 'fcm-71', 1);
INSERT INTO tbl_InstituteDetails (Institute_id, InstituteName) VALUES (700, 'Green Valley');
INSERT INTO tblComsVariables (VariableID, DbName, UserTypeID) VALUES (1, 'EmployeeName', 1), (2, 'StudentName', 2), (3, 'InstituteName', 0);
INSERT INTO tblSMSVendor (Address, UserName, Password, InstituteID, IsActive) VALUES ('{providers}/sms', 'school', 'secret', 0, 1), ('{providers}/sms', 'school', '', 701, 1);
INSERT INTO tblWhatsAppVendor (Address, ApiKey, PhoneNoID, InstituteID, IsActive) VALUES ('{providers}/whatsapp', 'wa-key', '1555000', 0, 1);
INSERT INTO tblCommTemplate (ChannelID, TemplateCode, TemplateName, Description, UserTypeID, IsActive) VALUES (2, 'FEE_DUE', 'Fee reminder', 'Fees for {~2~} are due.', 2, 1);
