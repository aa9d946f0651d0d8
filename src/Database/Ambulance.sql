-- Основная база данных программы (строка подключения CSTR в config.xml).
-- sqlcmd -S localhost -E -i Ambulance.sql

create database Ambulance collate Cyrillic_General_CI_AS
go
use Ambulance
go

-- UpdateDb reads max(version) and applies dbupdate.xml up to version 40.
create table updatelog (
    version int not null,
    progversion int not null,
    updatetime datetime not null
)
go
insert updatelog values (40, 40, CURRENT_TIMESTAMP)
go

create table Interop (
    agent int not null,
    month int not null,
    year int not null,
    num int not null
)
go

-- MainWindow.LoadPolis bulk-copies polis.dbf into these columns by position.
create table polis (
    SN nvarchar(50),
    FAMILY nvarchar(100),
    NAME nvarchar(100),
    FATHER nvarchar(100),
    SEX nvarchar(10),
    BIRTHDAY nvarchar(10),
    ADRES nvarchar(400)
)
go

create table MO (
    Code int not null primary key,
    ShortName nvarchar(200) not null,
    Address nvarchar(400) null,
    OGRN bigint null,
    EditingDate datetime null,
    ExpireDate datetime null,
    pos1 int not null default 0,
    rep_path nvarchar(400) null
)
go

create table SMO (
    Code int not null primary key,
    ShortName nvarchar(200) not null
)
go

create table Diags (
    Code nvarchar(10) not null,
    Name nvarchar(500) not null,
    year int not null,
    oms int not null
)
go

create table MSP (
    IDMSP int not null primary key,
    MSPNAME nvarchar(500) not null
)
go

create table DOC (
    IDDOC int not null primary key,
    DOCNAME nvarchar(200) not null,
    DOCSER nvarchar(20) null,
    DOCNUM nvarchar(20) null,
    DATEEND date null
)
go

create table IZ (
    IDIZ int not null primary key,
    IZNAME nvarchar(500) not null,
    DL_USLOV int not null
)
go

create table RMP (
    IDRMP int not null primary key,
    RMPNAME nvarchar(500) not null,
    DL_USLOV int not null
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

-- Тарифы на вызов: стоимость вызова - тариф, в период которого попадает дата вызова.
create table Tarifs (
    Id int identity primary key,
    DateBeg date not null,
    DateEnd date null,
    Sum decimal(18,2) not null
)
go

create table PlanG (
    id int identity primary key,
    MOcode int not null,
    NCalls decimal(18,2) not null,
    Summ decimal(18,2) not null,
    month int not null,
    year int not null
)
go

create table SpPodushNorm (
    Id int identity primary key,
    Year int not null,
    Month int not null,
    PodushNorm decimal(18,2) not null,
    -- insured headcounts: whole numbers, read with GetDecimal and passed through Norm_*.xml as text
    kolvo_Astra decimal(18,0) not null default 0,
    kolvo_RGS decimal(18,0) not null default 0,
    MOCode int not null
)
go

create table Reports (
    Id int identity primary key,
    Payer int null,
    Month tinyint not null,
    Year int not null,
    InteropCount int not null default 0,
    Number nvarchar(15) null,
    csCount int not null default 0,
    State int not null default 0,
    MOCode int not null,
    Sum decimal(18,2) not null default 0
)
go

-- Id must stay the first column: AmbWorker.Cases.Include splits the joined row at it.
create table PersonalData (
    Id int identity primary key,
    BirthDate date null,
    DocId int not null default 0,
    PolSN nvarchar(50) null,
    IsMale bit not null,
    DocSN nvarchar(50) null,
    LastName nvarchar(100) null,
    FirstName nvarchar(100) null,
    SecondName nvarchar(100) null
)
go

-- Id must stay the first column: AmbWorker.Cases.Include splits the joined row at it.
create table Doctors (
    Id int identity primary key,
    Code int not null,
    FullName nvarchar(200) null,
    Spec int not null,
    MOCode int not null,
    RemoveDate datetime null
)
go

-- A report's cases go with it when the report is deleted and loaded again.
create table Cases (
    Id int identity primary key,
    HistoryNumber int not null,
    StartDate datetime not null,
    ArrivalDate datetime null,
    EndDate datetime null,
    DiagCode nvarchar(10) null,
    IDRMP int not null,
    IDIZ int not null,
    PatientId int not null,
    DoctId int not null,
    BrigId int not null default 0,
    Flags int not null default 0,
    HType tinyint not null,
    SMOCode int null,
    Comment nvarchar(1000) null,
    ReportId int null references Reports(Id) on delete cascade,
    exp int not null default 0,
    Sum decimal(18,2) not null default 0,
    AdHistoryNumber tinyint not null default 0,
    IsFrozen bit not null default 0,
    IsRemoved bit not null default 0,
    Trombolisis bit not null default 0,
    MOCode int not null,
    SANK_MEK decimal(18,2) null,
    SANK_MEE decimal(18,2) null,
    SANK_EKMP decimal(18,2) null,
    InputDate datetime null,
    prNov bit null default 0,
    moID nvarchar(20) null,
    ils_doc nvarchar(20) null,
    mcod_pric int null
)
go

create table _Persons (
    LastName nvarchar(100) null,
    FirstName nvarchar(100) null,
    SecondName nvarchar(100) null,
    BirthDate date null,
    IsMale bit not null,
    Payer int not null,
    MOCode int not null,
    Month tinyint not null,
    Year int not null
)
go

create table SprSum (
    ID int identity primary key,
    Date datetime not null,
    Dstart datetime not null,
    Dend datetime not null,
    LastName nvarchar(100) null,
    FirstName nvarchar(100) null,
    SecondName nvarchar(100) null,
    BirthDate date null
)
go

-- Санкции по вызовам (для МО; у СМО и ТФОМС они в базе актов MyDb).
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

create type SumTable as table (
    Id int not null,
    Sum decimal(18,2) not null
)
go

-- AmbDb.CalcTarif: the recalculated sums of the cases.
create procedure UpdateSums @tbl SumTable readonly
as
begin
    set nocount on
    update Cases set Sum = t.Sum from Cases join @tbl t on t.Id = Cases.Id
end
go

-- The SMO directory (F002): insCompany elements with smocod and nam_smok.
create procedure UpdateSMO @xml xml
as
begin
    set nocount on
    merge SMO as t
    using (select c.value('(smocod)[1]', 'int') Code, c.value('(nam_smok)[1]', 'nvarchar(200)') ShortName
           from @xml.nodes('//insCompany') as x(c)) as s
    on t.Code = s.Code
    when matched then update set ShortName = s.ShortName
    when not matched then insert (Code, ShortName) values (s.Code, s.ShortName);
end
go

-- The identification answer (H file ZL_LIST as Order79Writer writes it): each case gets the
-- insurer found for it and moves to the report of its month for its payer - the local insurer,
-- 45 for other regions, 0 when not identified; emptied reports without a payer go.
create procedure LoadIdentResponse @h xml, @l xml
as
begin
    set nocount on
    declare @ident table (Id int primary key, SMOCode int null)
    insert @ident (Id, SMOCode)
    select z.value('(SLUCH/IDCASE)[1]', 'int'), isnull(cast(nullif(z.value('(PACIENT/SMO)[1]', 'nvarchar(10)'), '') as int), 0)
    from @h.nodes('/ZL_LIST/ZAP') as x(z)

    update Cases set SMOCode = i.SMOCode from Cases join @ident i on i.Id = Cases.Id

    declare @moved table (Id int primary key, MOCode int, Month tinyint, Year int, Payer int)
    insert @moved (Id, MOCode, Month, Year, Payer)
    select c.Id, r.MOCode, r.Month, r.Year,
        case when c.SMOCode between 45000 and 45999 then c.SMOCode when isnull(c.SMOCode, 0) = 0 then 0 else 45 end
    from Cases c join @ident i on i.Id = c.Id join Reports r on r.Id = c.ReportId

    insert Reports (Month, Year, MOCode, Payer)
    select distinct m.Month, m.Year, m.MOCode, m.Payer from @moved m
    where not exists (select * from Reports r where r.MOCode = m.MOCode and r.Month = m.Month and r.Year = m.Year and r.Payer = m.Payer)

    update Cases set ReportId = r.Id
    from Cases join @moved m on m.Id = Cases.Id
    join Reports r on r.MOCode = m.MOCode and r.Month = m.Month and r.Year = m.Year and r.Payer = m.Payer

    delete Reports where Payer is null and not exists (select * from Cases where ReportId = Reports.Id)
end
go

-- A registry archive (H file ZL_LIST, L file PERS_LIST, doctors.xml as MainWindowMOView writes
-- it) replaces the report of its MO, period and payer; @ret is the new report's Id.
create procedure LoadData @h xml, @l xml, @d xml, @ret int output
as
begin
    set nocount on
    declare @mo int, @year int, @month int, @payer int, @number nvarchar(15), @sum decimal(18,2)
    select @mo = s.value('(CODE_MO)[1]', 'int'),
        @year = s.value('(YEAR)[1]', 'int'),
        @month = s.value('(MONTH)[1]', 'int'),
        @payer = s.value('(PLAT)[1]', 'int'),
        @number = left(s.value('(NSCHET)[1]', 'nvarchar(100)'), 15),
        @sum = s.value('(SUMMAV)[1]', 'decimal(18,2)')
    from @h.nodes('/ZL_LIST/SCHET') as x(s)

    delete Reports where MOCode = @mo and Month = @month and Year = @year and Payer = @payer
    insert Reports (Month, Year, Sum, State, MOCode, Number, Payer, csCount) values (@month, @year, @sum, 0, @mo, @number, @payer, 0)
    set @ret = scope_identity()

    declare @cases table (
        ID_PAC int, PR_NOV bit, SPOLIS nvarchar(20), NPOLIS nvarchar(30), SMO nvarchar(10),
        NHISTORY int, DATE_1 nvarchar(10), DATE_2 nvarchar(8), DS1 nvarchar(10), RSLT int, ISHOD int,
        PRVS int, IDDOKT int, SUMV decimal(18,2), USL bit, HTYPE tinyint, NHISTORYEX tinyint,
        INPUTDATE nvarchar(19), ARRIVALDATE nvarchar(19), ENDDATE nvarchar(19))
    insert @cases
    select z.value('(PACIENT/ID_PAC)[1]', 'int'),
        z.value('(PR_NOV)[1]', 'int'),
        z.value('(PACIENT/SPOLIS)[1]', 'nvarchar(20)'),
        z.value('(PACIENT/NPOLIS)[1]', 'nvarchar(30)'),
        z.value('(PACIENT/SMO)[1]', 'nvarchar(10)'),
        z.value('(SLUCH/NHISTORY)[1]', 'int'),
        z.value('(SLUCH/DATE_1)[1]', 'nvarchar(10)'),
        z.value('(SLUCH/DATE_2)[1]', 'nvarchar(8)'),
        z.value('(SLUCH/DS1)[1]', 'nvarchar(10)'),
        z.value('(SLUCH/RSLT)[1]', 'int'),
        z.value('(SLUCH/ISHOD)[1]', 'int'),
        z.value('(SLUCH/PRVS)[1]', 'int'),
        z.value('(SLUCH/IDDOKT)[1]', 'int'),
        z.value('(SLUCH/SUMV)[1]', 'decimal(18,2)'),
        z.exist('SLUCH/USL'),
        z.value('(SLUCH/HTYPE)[1]', 'tinyint'),
        z.value('(SLUCH/NHISTORYEX)[1]', 'tinyint'),
        z.value('(SLUCH/INPUTDATE)[1]', 'nvarchar(19)'),
        z.value('(SLUCH/ARRIVALDATE)[1]', 'nvarchar(19)'),
        z.value('(SLUCH/ENDDATE)[1]', 'nvarchar(19)')
    from @h.nodes('/ZL_LIST/ZAP') as x(z)

    insert Doctors (Code, FullName, Spec, MOCode)
    select d.value('@Code', 'int'), d.value('@FullName', 'nvarchar(200)'), d.value('@Spec', 'int'), @mo
    from @d.nodes('/root/doctor') as x(d)
    where not exists (select * from Doctors where MOCode = @mo and Code = d.value('@Code', 'int'))

    -- a doctor that doctors.xml does not list is added from the case's IDDOKT and PRVS
    insert Doctors (Code, FullName, Spec, MOCode)
    select IDDOKT, '', max(PRVS), @mo from @cases c
    where not exists (select * from Doctors where MOCode = @mo and Code = c.IDDOKT)
    group by IDDOKT

    declare @patients table (ID_PAC int, Id int)
    merge PersonalData using (
        select p.value('(ID_PAC)[1]', 'int') ID_PAC,
            p.value('(FAM)[1]', 'nvarchar(100)') FAM,
            p.value('(IM)[1]', 'nvarchar(100)') IM,
            p.value('(OT)[1]', 'nvarchar(100)') OT,
            p.value('(W)[1]', 'int') W,
            p.value('(DR)[1]', 'nvarchar(10)') DR,
            p.value('(DOCTYPE)[1]', 'int') DOCTYPE,
            p.value('(DOCSER)[1]', 'nvarchar(20)') DOCSER,
            p.value('(DOCNUM)[1]', 'nvarchar(30)') DOCNUM,
            c.SPOLIS, c.NPOLIS
        from @l.nodes('/PERS_LIST/PERS') as x(p)
        left join @cases c on c.ID_PAC = p.value('(ID_PAC)[1]', 'int')) as s
    on 1 = 0
    when not matched then insert (BirthDate, DocId, PolSN, IsMale, DocSN, LastName, FirstName, SecondName)
        values (cast(nullif(s.DR, '') as date),
            s.DOCTYPE,
            case when s.SPOLIS = '' and s.NPOLIS = '' then null else s.SPOLIS + ' ' + s.NPOLIS end,
            case when s.W = 1 then 1 else 0 end,
            case when s.DOCSER = '' and s.DOCNUM = '' then null else s.DOCSER + '|' + s.DOCNUM end,
            s.FAM, s.IM, s.OT)
    output s.ID_PAC, inserted.Id into @patients;

    insert Cases (HistoryNumber, StartDate, ArrivalDate, EndDate, DiagCode, IDRMP, IDIZ, PatientId, DoctId, HType, SMOCode,
        ReportId, Sum, AdHistoryNumber, Trombolisis, MOCode, InputDate, prNov)
    select c.NHISTORY,
        cast(c.DATE_1 + 'T' + c.DATE_2 as datetime),
        convert(datetime, nullif(c.ARRIVALDATE, ''), 104),
        convert(datetime, nullif(c.ENDDATE, ''), 104),
        nullif(c.DS1, ''),
        c.RSLT, c.ISHOD, p.Id,
        (select min(Id) from Doctors where MOCode = @mo and Code = c.IDDOKT),
        c.HTYPE,
        cast(nullif(c.SMO, '') as int),
        @ret, c.SUMV, c.NHISTORYEX, c.USL, @mo,
        convert(datetime, c.INPUTDATE, 104),
        c.PR_NOV
    from @cases c join @patients p on p.ID_PAC = c.ID_PAC

    update Reports set csCount = (select count(1) from Cases where ReportId = @ret) where Id = @ret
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
