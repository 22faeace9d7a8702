-- SQL Server tables that the server's SQL statements use.
create table dbo.Users (
	UserId int identity(1, 1) primary key,
	UserType nvarchar(50) not null,
	UserKey nvarchar(450) not null,
	Username nvarchar(450) not null,
	DisplayName nvarchar(450) null,
	DisplayNameOverride bit not null default 0,
	Email nvarchar(450) null,
	GroupText nvarchar(max) null,
	DateLastSeen datetime2 null,
	EndOfContract datetime2 null,
	Password nvarchar(450) null,
	Token nvarchar(450) null,
	CookieSecret nvarchar(450) null,
	PasswordResetSecret nvarchar(450) null,
	PasswordResetDate datetime2 null,
	MailError nvarchar(max) null,
	Deleted bit not null default 0
);
create unique index IX_Users_UserType_UserKey on dbo.Users (UserType, UserKey);
create table dbo.UserOperations (UserId int not null references dbo.Users (UserId), Text nvarchar(100) not null);
create table dbo.ExclusiveOperations (Text nvarchar(100) not null);
create table dbo.WorkTimeSettings (UserId int not null, Settings nvarchar(max) null);
create table dbo.Timelines (TimelineKey nvarchar(100) primary key, UserId int null);
create table dbo.Attributes (Name nvarchar(100) primary key, Value nvarchar(max) null);
create table dbo.UsernameRenames (
	Username nvarchar(450) not null,
	OriginalUsername nvarchar(450) not null,
	NewUsername nvarchar(450) not null,
	Domain nvarchar(450) null,
	UserId int not null,
	IsDirectoryAccount bit not null
);
