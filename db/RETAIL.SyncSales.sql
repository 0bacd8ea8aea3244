-- The SyncSales schema of the RETAIL database, a SQLite file of its own that the SQL Server
-- stand-in attaches as SyncSales. Id INTEGER PRIMARY KEY is the identity that SCOPE_IDENTITY() reads.
PRAGMA journal_mode = WAL;

CREATE TABLE Batch (Id INTEGER PRIMARY KEY, Date date NOT NULL, IP nvarchar(15), Store_Id uniqueidentifier NOT NULL,
  Terminal_Id uniqueidentifier NOT NULL, User_Id uniqueidentifier NOT NULL, RecordsCount int NOT NULL,
  InsertedOn datetime NOT NULL DEFAULT (strftime('%Y-%m-%d %H:%M:%f', 'now', 'localtime')));

CREATE TABLE Guid (Id INTEGER PRIMARY KEY, Value uniqueidentifier UNIQUE);

CREATE TABLE Literal (Id INTEGER PRIMARY KEY, Value nvarchar(256) UNIQUE);

CREATE TABLE SaleRecord (Batch_Id int NOT NULL, Batch_Ordinal int NOT NULL, SaleNumber nvarchar(16), IssueDate datetime,
  ProductGuid_Id int, ProductDescription_Id int, ProductCategoryGuid_Id int, ProductCategoryDescription_Id int,
  ProductBarcodeGuid_Id int, ProductBarcodeValue_Id int, Quantity decimal(18, 4), SalePrice decimal(18, 4),
  VatPercent decimal(18, 4), NetAmount decimal(18, 4), VatAmount decimal(18, 4), TotalAmount decimal(18, 4),
  PRIMARY KEY (Batch_Id, Batch_Ordinal));
