-- The RETAIL database (without its SyncSales schema, see RETAIL.SyncSales.sql), in SQLite for the
-- SQL Server stand-in, with SQL Server's column types.
PRAGMA journal_mode = WAL;

CREATE TABLE Instance (Id uniqueidentifier PRIMARY KEY, IsCentralDataBase bit NOT NULL);

CREATE TABLE VatState (Id uniqueidentifier PRIMARY KEY, Enum tinyint NOT NULL, Description nvarchar(64));

CREATE TABLE Provider (Id uniqueidentifier PRIMARY KEY, Code nvarchar(16) NOT NULL, CreatedOn datetime NOT NULL);

CREATE TABLE StoreType (Id uniqueidentifier PRIMARY KEY, Code nvarchar(16), Description nvarchar(64),
  CreatedBy uniqueidentifier, CreatedOn datetime, ModifiedBy uniqueidentifier, ModifiedOn datetime);
CREATE TABLE StoreGroup (Id uniqueidentifier PRIMARY KEY, Code nvarchar(16), Description nvarchar(64),
  CreatedBy uniqueidentifier, CreatedOn datetime, ModifiedBy uniqueidentifier, ModifiedOn datetime);
CREATE TABLE Doy (Id uniqueidentifier PRIMARY KEY, Code nvarchar(16), Description nvarchar(64),
  CreatedBy uniqueidentifier, CreatedOn datetime, ModifiedBy uniqueidentifier, ModifiedOn datetime);
CREATE TABLE City (Id uniqueidentifier PRIMARY KEY, Code nvarchar(16), Description nvarchar(64),
  CreatedBy uniqueidentifier, CreatedOn datetime, ModifiedBy uniqueidentifier, ModifiedOn datetime);
CREATE TABLE County (Id uniqueidentifier PRIMARY KEY, Description nvarchar(64));

CREATE TABLE Store (Id uniqueidentifier PRIMARY KEY, StoreGroup_Id uniqueidentifier NOT NULL, StoreType_Id uniqueidentifier NOT NULL,
  VatState_Id uniqueidentifier NOT NULL, Code nvarchar(16), Description nvarchar(64), AFM nvarchar(9), Address1 nvarchar(64),
  Telephone1 nvarchar(64), Telephone2 nvarchar(64), email1 nvarchar(64), email2 nvarchar(64),
  CreatedBy uniqueidentifier, CreatedOn datetime, ModifiedBy uniqueidentifier, ModifiedOn datetime,
  Doy_Id uniqueidentifier, County_Id uniqueidentifier, Region_Id uniqueidentifier, City_Id uniqueidentifier,
  PostalCode nvarchar(16), Activity nvarchar(64), Active bit NOT NULL);

CREATE TABLE Terminal (Id uniqueidentifier PRIMARY KEY, Store_Id uniqueidentifier NOT NULL, TerminalType nvarchar(64),
  TerminalModel nvarchar(64), SerialNumber nvarchar(64), ActivationCode nvarchar(64), Topup_StationId int,
  Topup_User nvarchar(64), Topup_Password nvarchar(64), Active bit NOT NULL,
  CreatedBy uniqueidentifier, CreatedOn datetime, ModifiedBy uniqueidentifier, ModifiedOn datetime, Instance_Id uniqueidentifier);

CREATE TABLE [User] (Id uniqueidentifier PRIMARY KEY, Provider_Id uniqueidentifier, Username nvarchar(30), UserPassword nvarchar(20),
  AdminUser bit, User_Level nvarchar(20), FirstName nvarchar(20), LastName nvarchar(40), Topup_User nvarchar(64),
  Topup_Password nvarchar(64), Active bit NOT NULL, IsApproved bit NOT NULL,
  CreatedBy uniqueidentifier, CreatedOn datetime, ModifiedBy uniqueidentifier, ModifiedOn datetime);

CREATE TABLE TerminalUser (Id uniqueidentifier PRIMARY KEY, Terminal_Id uniqueidentifier NOT NULL, User_Id uniqueidentifier NOT NULL,
  CreatedBy uniqueidentifier, CreatedOn datetime, ModifiedBy uniqueidentifier, ModifiedOn datetime);

-- The rows that the settings name: DS_NEW_STORE_CREATED_BY, DS_NEW_STORE_VATSTATE_ENUM and
-- DS_NEW_USER_PROVIDER_CODE, and the central instance.
INSERT INTO Instance (Id, IsCentralDataBase) VALUES ('00000000-0000-0000-0000-00000000000a', 1);
INSERT INTO VatState (Id, Enum, Description) VALUES ('00000000-0000-0000-0000-00000000000b', 1, 'Normal');
INSERT INTO Provider (Id, Code, CreatedOn) VALUES ('00000000-0000-0000-0000-00000000000c', 'DEFAULT', '2020-01-01 00:00:00');
INSERT INTO [User] (Id, Provider_Id, Username, AdminUser, User_Level, Active, IsApproved, CreatedOn)
VALUES ('00000000-0000-0000-0000-00000000000d', '00000000-0000-0000-0000-00000000000c', 'admin', 1, 'ADMIN', 1, 1, '2020-01-01 00:00:00');
