-- edoka_dms: the tables that OnDoc_Paketversand reads (SQL Server and PostgreSQL alike).
create table dbo.nlog_parameter (ID int primary key, LogLevel varchar(100), LogUserID varchar(200));
insert into dbo.nlog_parameter (ID, LogLevel, LogUserID) values (4, 'Info,Warning,Error', '*');
create table dbo.mitarbeiter (mitarbeiternr int primary key, email varchar(200));
create table dbo.Ondoc_Versandstrasse_Paket (
    id int primary key,
    paket text,
    ersteller int,
    versendet int default 0,
    geloescht int default 0,
    aktiv int default 1,
    signed int,
    Versandoption varchar(50));
