-- DALRetail's schema: the four tables that RetailDataContext reads and writes, in the main database.
CREATE TABLE SyncInfo (ID int IDENTITY(1,1) PRIMARY KEY, XML text, Description varchar(255));
CREATE TABLE SyncServer (ID int IDENTITY(1,1) PRIMARY KEY, Description varchar(255), IP varchar(255), Port varchar(50), InstanceName varchar(255));
CREATE TABLE SyncTable (ID int IDENTITY(1,1) PRIMARY KEY, Description varchar(255), SyncServerID int, TableName varchar(255), RemoteTableName varchar(255));
CREATE TABLE SyncColumn (ID int IDENTITY(1,1) PRIMARY KEY, Description varchar(255), TableID int, ColumnName varchar(255), RemoteColumnName varchar(255));
