-- Sample Symantec CMDB for the SQL Server stand-in: sent batch by batch (GO) by the tests.
CREATE TABLE Class (Guid uniqueidentifier PRIMARY KEY, Type nvarchar(250), Assembly nvarchar(500));
INSERT INTO Class VALUES ('9B4A2C10-6E1D-4F3B-8C55-2A7E0D1B3F01', 'Altiris.ITAnalytics.ITAnalyticsSolution', 'Altiris.ITAnalytics, Version=1.0.0.0, Culture=neutral, PublicKeyToken=null');

CREATE TABLE Item (Guid uniqueidentifier PRIMARY KEY, Name nvarchar(250), ClassGuid uniqueidentifier, State ntext);
INSERT INTO Item VALUES
    ('051BBF59-285B-4917-856F-D05A7374A858', 'IT Analytics Settings', '9B4A2C10-6E1D-4F3B-8C55-2A7E0D1B3F01', '<item><IncludeLocalCMDB>True</IncludeLocalCMDB></item>'),
    ('CE7C50D0-7F50-413D-BB4A-44E28B60245A', 'IT Analytics Cube Extension', '9B4A2C10-6E1D-4F3B-8C55-2A7E0D1B3F01', '<item />');
CREATE VIEW vItem AS SELECT Guid, Name, ClassGuid, State FROM Item;

CREATE TABLE DataClass (id int PRIMARY KEY, Guid uniqueidentifier, Name nvarchar(250), DataTableName nvarchar(250), MultiRow bit);
INSERT INTO DataClass VALUES
    (1, 'A1E7C9F2-0B3D-4A5E-9F10-1C2D3E4F5A61', 'AeX AC Identification', 'Inv_AeX_AC_Identification', 0),
    (2, 'B2F8DA03-1C4E-4B6F-8021-2D3E4F5A6B72', 'Serial Number', 'Inv_Serial_Number', 0),
    (3, 'C309EB14-2D5F-4C70-9132-3E4F5A6B7C83', 'Logical Disk', 'Inv_Logical_Disk', 1),
    (4, 'D41AFC25-3E60-4D81-A243-4F5A6B7C8D94', 'Virtual Machine Host', 'Inv_VM_Host', 0),
    (5, 'E52B0D36-4F71-4E92-B354-5A6B7C8D9EA5', 'Purchase Details', 'Inv_Purchase_Details', 0);
CREATE VIEW vResourceDataClass AS SELECT Guid AS DataClassGuid, Name FROM DataClass;

CREATE TABLE DataClassAttribute (InvClassId int, AttrName nvarchar(250));
INSERT INTO DataClassAttribute VALUES
    (1, 'Name'), (1, 'Domain'), (1, 'OS Name'),
    (2, 'Serial Number'), (2, 'Verified'), (2, 'Last Checked'), (2, 'Slot Count'), (2, 'Chassis Guid'),
    (3, 'Device ID'), (3, 'Size MB'),
    (4, 'Host Name'),
    (5, 'Vendor'), (5, 'Purchase Date');

-- Computer and Asset, and Virtual Machine, a kind of Computer
CREATE TABLE ResourceTypeHierarchy (ResourceTypeGuid uniqueidentifier, BaseResourceTypeGuid uniqueidentifier);
INSERT INTO ResourceTypeHierarchy VALUES
    ('493435f7-3b17-4c4c-b07f-c23e7ab7781f', '493435f7-3b17-4c4c-b07f-c23e7ab7781f'),
    ('b9ee0ab2-ae0e-4867-bf4c-41d4a382163b', 'b9ee0ab2-ae0e-4867-bf4c-41d4a382163b'),
    ('2c5b1e47-5a82-4fa3-8465-6b7c8d9eafb6', '2c5b1e47-5a82-4fa3-8465-6b7c8d9eafb6'),
    ('2c5b1e47-5a82-4fa3-8465-6b7c8d9eafb6', '493435f7-3b17-4c4c-b07f-c23e7ab7781f');
CREATE TABLE ResourceTypeDataClass (ResourceTypeGuid uniqueidentifier, ResourceDataClassGuid uniqueidentifier);
INSERT INTO ResourceTypeDataClass VALUES
    ('493435f7-3b17-4c4c-b07f-c23e7ab7781f', 'a1e7c9f2-0b3d-4a5e-9f10-1c2d3e4f5a61'),
    ('493435f7-3b17-4c4c-b07f-c23e7ab7781f', 'b2f8da03-1c4e-4b6f-8021-2d3e4f5a6b72'),
    ('493435f7-3b17-4c4c-b07f-c23e7ab7781f', 'c309eb14-2d5f-4c70-9132-3e4f5a6b7c83'),
    ('2c5b1e47-5a82-4fa3-8465-6b7c8d9eafb6', 'd41afc25-3e60-4d81-a243-4f5a6b7c8d94'),
    ('b9ee0ab2-ae0e-4867-bf4c-41d4a382163b', 'e52b0d36-4f71-4e92-b354-5a6b7c8d9ea5');

CREATE TABLE Inv_AeX_AC_Identification (_id int, _ResourceGuid uniqueidentifier, [Name] nvarchar(250), [Domain] nvarchar(250), [OS Name] nvarchar(250));
INSERT INTO Inv_AeX_AC_Identification VALUES
    (1, '6f1a2b3c-4d5e-4f60-8a71-b2c3d4e5f601', 'WKS-001', 'CORP', 'Windows 10 Enterprise'),
    (2, '6f1a2b3c-4d5e-4f60-8a71-b2c3d4e5f602', 'WKS-002', 'CORP', 'Windows 11 Enterprise');
CREATE TABLE Inv_Serial_Number (_id int, _ResourceGuid uniqueidentifier, [Serial Number] nvarchar(64), [Verified] bit, [Last Checked] datetime, [Slot Count] int, [Chassis Guid] uniqueidentifier);
INSERT INTO Inv_Serial_Number VALUES
    (1, '6f1a2b3c-4d5e-4f60-8a71-b2c3d4e5f601', 'SN-4471', 1, '2024-03-01 08:30:00', 4, '7a8b9c0d-1e2f-4a3b-9c4d-5e6f7a8b9c01'),
    (2, '6f1a2b3c-4d5e-4f60-8a71-b2c3d4e5f602', 'SN-4472', 0, '2024-03-02 09:45:00', 2, '7a8b9c0d-1e2f-4a3b-9c4d-5e6f7a8b9c02');
CREATE TABLE Inv_Logical_Disk (_id int, _ResourceGuid uniqueidentifier, [Device ID] nvarchar(64), [Size MB] int);
INSERT INTO Inv_Logical_Disk VALUES
    (1, '6f1a2b3c-4d5e-4f60-8a71-b2c3d4e5f601', 'C:', 240000),
    (2, '6f1a2b3c-4d5e-4f60-8a71-b2c3d4e5f601', 'D:', 960000);
CREATE TABLE Inv_VM_Host (_id int, _ResourceGuid uniqueidentifier, [Host Name] nvarchar(250));
INSERT INTO Inv_VM_Host VALUES (1, '6f1a2b3c-4d5e-4f60-8a71-b2c3d4e5f602', 'ESX-01');
CREATE TABLE Inv_Purchase_Details (_id int, _ResourceGuid uniqueidentifier, [Vendor] nvarchar(250), [Purchase Date] datetime);
INSERT INTO Inv_Purchase_Details VALUES (1, '8b9c0d1e-2f3a-4b4c-8d5e-6f7a8b9c0d01', 'Contoso', '2023-11-15 00:00:00');
GO
CREATE PROCEDURE spItemClassGet @ItemGuid uniqueidentifier
AS
IF NOT EXISTS (SELECT 1 FROM Item WHERE Guid = @ItemGuid) RAISERROR('The item does not exist.', 16, 1);
SELECT ClassGuid FROM Item WHERE Guid = @ItemGuid
