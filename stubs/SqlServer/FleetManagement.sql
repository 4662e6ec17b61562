-- A small made-up FleetManagement database at version 3.4.1, for the SQL Server stand-in.
CREATE DATABASE [FleetManagement]
USE [FleetManagement]
CREATE TABLE [dbo].[Version] (BuildVersion varchar(50))
INSERT INTO [dbo].[Version] (BuildVersion) VALUES ('3.4.1')
CREATE TABLE [dbo].[RadioFamilyKitNumber] (kitn varchar(50), RadioFamilyId int,
    FM bit, TIA4950 bit, UL2504Div2 bit, CSA157 bit, ATEX bit, NFPA bit)
INSERT INTO [dbo].[RadioFamilyKitNumber] VALUES
    ('PMNN4407A', 3, 1, 0, 1, 0, 0, 1),
    ('PMNN4409B', 5, 0, 1, 0, 1, 1, 0),
    ('PMNN4409C', 6, 1, 1, 1, 1, 1, 1)
CREATE TABLE [dbo].[battery] (kitn varchar(50), BatteryStatusTypeId int, RadioFamilyId int,
    FM bit, TIA4950 bit, UL2504Div2 bit, CSA157 bit, ATEX bit, NFPA bit)
INSERT INTO [dbo].[battery] VALUES
    ('PMNN4407A', 1, 9, 0, 0, 0, 0, 0, 0),
    ('PMNN4409R', 1, 9, 0, 0, 0, 0, 0, 0),
    ('PMNN4409X', 2, 9, 0, 0, 0, 0, 0, 0),
    ('NNTN7777A', 1, 9, 0, 0, 0, 0, 0, 0)
