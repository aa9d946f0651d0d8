-- База актов и санкций (строка подключения actsconstr в config.xml); программа обращается к ней
-- и по имени MyDb.
-- sqlcmd -S localhost -E -i MyDb.sql

create database MyDb collate Cyrillic_General_CI_AS
go
use MyDb
go

-- Санкции по вызовам основной базы: IDCASE - Cases.Id, ID_REPORT - Reports.Id.
create table sank (
    S_CODE int identity primary key,
    IDCASE int not null,
    USL_OK int not null,
    ID_REPORT int null,
    DATE_REPORT datetime null,
    MCOD int null,
    SMO int null,
    S_SUM decimal(18,2) not null,
    S_PENALTY decimal(18,2) not null default 0,
    S_TIP int not null,
    S_OSN smallint not null,
    S_COM varchar(250) null,
    S_IST tinyint not null,
    ID_AKT int null,
    SUMV decimal(18,2) null,
    PARAM_GROUP int not null default 0
)
go

create table Sanctions (
    Id int identity primary key,
    Kod int not null,
    Code nvarchar(20) not null,
    nfpMultiplier decimal(18,4) not null,
    FineMultiplier decimal(18,4) not null,
    Description nvarchar(1000) not null,
    Type int not null,
    DSsank datetime not null,
    DEsank datetime null
)
go

create table Acts (
    Id int identity primary key,
    MedOrgCode int not null,
    ExpertId int not null,
    ExpTypeId int not null,
    MTypeId int not null,
    ReasonId int not null,
    ActNumber nvarchar(50) null,
    Month smallint not null,
    Year smallint not null,
    OwnerId int not null,
    DateStarts datetime null
)
go

create table Expertises (
    Id int identity primary key,
    SanctionId int not null,
    ActId int not null,
    UseFine bit not null,
    ForeignId int not null
)
go

create table ParamGroups (
    ID int identity primary key,
    FullName nvarchar(200) not null
)
go
-- Группа 0 - та, с которой программа записывает санкции (PARAM_GROUP по умолчанию).
set identity_insert ParamGroups on
insert into ParamGroups (ID, FullName) values (0, N'Без группы')
set identity_insert ParamGroups off
go

create procedure sp_set_sank
    @usl_ok int,
    @id_report int = null,
    @date_report datetime,
    @mcod int,
    @smo int = null,
    @idcase int,
    @s_sum decimal(18,2),
    @s_penalty decimal(18,2),
    @s_tip int,
    @s_osn smallint,
    @s_com varchar(250),
    @s_ist tinyint,
    @id_akt int,
    @sumv decimal(18,2),
    @param_group int
as
begin
    set nocount on
    insert sank (IDCASE, USL_OK, ID_REPORT, DATE_REPORT, MCOD, SMO, S_SUM, S_PENALTY, S_TIP, S_OSN, S_COM, S_IST, ID_AKT, SUMV, PARAM_GROUP)
    values (@idcase, @usl_ok, @id_report, @date_report, @mcod, @smo, @s_sum, @s_penalty, @s_tip, @s_osn, @s_com, @s_ist, @id_akt, @sumv, @param_group)
end
go

-- Санкции отчета снимаются, только если ни одна из них не вошла в акт; @is_done - сняты ли.
create procedure sp_del_sank @is_done bit output, @usl_ok int, @id_report int, @date_report datetime
as
begin
    set nocount on
    if exists (select * from sank where ID_REPORT = @id_report and USL_OK = @usl_ok and ID_AKT is not null)
        set @is_done = 0
    else
    begin
        delete sank where ID_REPORT = @id_report and USL_OK = @usl_ok
        set @is_done = 1
    end
end
go

-- After a sanction of the case is removed: a second sanction of a case is recorded with S_SUM 0
-- (Exp.SetSank), so when none of the remaining ones carries a sum, the first takes @s_sum.
create procedure sp_recalc_sum @usl_ok int, @id_report int, @date_report datetime, @idcase int, @s_sum decimal(18,2)
as
begin
    set nocount on
    update sank set S_SUM = @s_sum
    where S_CODE = (select min(S_CODE) from sank where IDCASE = @idcase and USL_OK = @usl_ok and S_TIP = 1)
        and not exists (select * from sank where IDCASE = @idcase and USL_OK = @usl_ok and S_TIP = 1 and S_SUM <> 0)
end
go
