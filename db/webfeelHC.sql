-- Base principal (webfeelHC): personas, roles y relaciones; cada issue agrega las tablas de sus trabajos.
CREATE TABLE Entity (
    EntityID NVARCHAR(50) NOT NULL PRIMARY KEY,
    CreationDate DATETIME NOT NULL DEFAULT GETDATE()
);

CREATE TABLE Person (
    EntityID NVARCHAR(50) NOT NULL PRIMARY KEY,
    Names NVARCHAR(200) NULL,
    FatherSurname NVARCHAR(200) NULL,
    SurNames NVARCHAR(200) NULL,
    DOB DATETIME NULL,
    Sex NVARCHAR(20) NULL
);

CREATE TABLE EntityRole (
    EntRoleID INT IDENTITY(1,1) PRIMARY KEY,
    EntityID NVARCHAR(50) NOT NULL,
    RoleID INT NOT NULL,
    ConsolidatedXML XML NULL,
    DateFrom DATETIME NOT NULL DEFAULT GETDATE(),
    DateTo DATETIME NULL
);
CREATE INDEX IX_EntityRole_EntityID ON EntityRole (EntityID);

CREATE TABLE EntityRelation (
    IdRelation INT IDENTITY(1,1) PRIMARY KEY,
    EntityID NVARCHAR(50) NOT NULL,
    RolID INT NOT NULL,
    EntityRelatedID NVARCHAR(50) NOT NULL,
    RolRelatedID INT NULL,
    RelationType NVARCHAR(50) NOT NULL,
    DateFrom DATETIME NOT NULL DEFAULT GETDATE(),
    DateTo DATETIME NULL,
    XMLData XML NULL,
    XMLDataNew XML NULL
);
CREATE INDEX IX_EntityRelation_EntityRelatedID ON EntityRelation (EntityRelatedID);

CREATE TABLE AuditoriaCambios (
    Id INT IDENTITY(1,1) PRIMARY KEY,
    Fecha DATETIME NOT NULL DEFAULT GETDATE(),
    Username NVARCHAR(100) NOT NULL,
    Grupo NVARCHAR(100) NOT NULL,
    Accion NVARCHAR(100) NOT NULL,
    EntidadId NVARCHAR(200) NOT NULL,
    EstadoInicial XML NULL,
    EstadoFinal XML NULL,
    Motivo NVARCHAR(100) NULL
);

CREATE TABLE Motivo (
    Id NVARCHAR(20) NOT NULL PRIMARY KEY,
    Descripcion NVARCHAR(200) NOT NULL,
    Tipo NVARCHAR(20) NOT NULL
);

-- Actos (registro de contactos, J37): un contacto es un Act con sus datos en XMLData, sus participaciones (paciente, usuario),
-- sus estados anteriores como actos relacionados en ActRelation, y un número de solicitud tomado de Counter.
CREATE TABLE Act (
    ActID NVARCHAR(50) NOT NULL PRIMARY KEY,
    ActTypeID INT NOT NULL,
    ActMood INT NULL,
    ActDateFrom DATETIME NULL,
    XSDPath NVARCHAR(200) NULL,
    CreationDT DATETIME NOT NULL DEFAULT GETDATE(),
    LastUpdateDT DATETIME NULL,
    XMLData XML NULL
);
CREATE INDEX IX_Act_ActTypeID ON Act (ActTypeID);

CREATE TABLE Participation (
    ActID NVARCHAR(50) NOT NULL,
    EntRoleID INT NOT NULL,
    ParticipationType INT NOT NULL
);
CREATE INDEX IX_Participation_EntRoleID ON Participation (EntRoleID);
CREATE INDEX IX_Participation_ActID ON Participation (ActID);

CREATE TABLE ActRelation (
    ActID NVARCHAR(50) NOT NULL,
    RelatedActID NVARCHAR(50) NOT NULL,
    RelationTypeID INT NOT NULL
);
CREATE INDEX IX_ActRelation_ActID ON ActRelation (ActID);

CREATE TABLE Counter (
    CounterID INT NOT NULL PRIMARY KEY,
    Value INT NOT NULL
);

-- Feriados: los globales no tienen sede, especialidad ni agendable.
CREATE TABLE Feriado (
    ID INT IDENTITY(1,1) PRIMARY KEY,
    Fecha DATETIME NOT NULL,
    Descripcion NVARCHAR(200) NULL,
    IDSede INT NULL,
    IDEspecialidad INT NULL,
    IDAgendable INT NULL
);
CREATE INDEX IX_Feriado_Fecha ON Feriado (Fecha);
-- Reclamos (J25, J26): la fila de cada cita en el data warehouse de citas, con la cobertura y el plan (EntityID), el afiliado,
-- el prestador (EntRoleID), el número de bono y las respuestas de autorización en XMLData; los bonos con sus prácticas,
-- y los costos de copago de cada plan (EntRoleID) por práctica (o para todas, sin IDPrestacion).
CREATE TABLE DWCitas (
    IDCita INT NOT NULL PRIMARY KEY,
    IDClient NVARCHAR(50) NULL,
    IDPlan NVARCHAR(50) NULL,
    NroAfiliado NVARCHAR(50) NULL,
    ProviderID INT NULL,
    idTransaccion INT NULL,
    NroFactura INT NULL,
    NroAutorizacion NVARCHAR(50) NULL,
    XMLData XML NULL
);

CREATE TABLE Prestacion (
    EntityID NVARCHAR(50) NOT NULL PRIMARY KEY,
    Code INT NULL,
    Description NVARCHAR(200) NULL
);

-- Agendas: de una sede (EntRoleID); sus participantes (agendables y especialidades, por EntRoleID), prestaciones y esquemas.
CREATE TABLE Agenda (
    ID INT IDENTITY(1,1) PRIMARY KEY,
    IDSede INT NOT NULL,
    DateFrom DATETIME NOT NULL,
    DateTo DATETIME NULL
);

CREATE TABLE AgendaParticipante (
    IDAgenda INT NOT NULL,
    EntRoleID INT NOT NULL,
    PRIMARY KEY (IDAgenda, EntRoleID)
);

CREATE TABLE AgendaPrestacion (
    IDAgenda INT NOT NULL,
    IDPrestacion NVARCHAR(50) NOT NULL,
    PRIMARY KEY (IDAgenda, IDPrestacion)
);

-- Lugares de una sede; Tipo: Consultorio, Recepcion o Puesto.
CREATE TABLE EspacioFisico (
    ID INT IDENTITY(1,1) PRIMARY KEY,
    IDSede INT NOT NULL,
    Tipo NVARCHAR(20) NOT NULL,
    Codigo NVARCHAR(50) NULL,
    Descripcion NVARCHAR(200) NULL
);

CREATE TABLE Esquema (
    ID INT IDENTITY(1,1) PRIMARY KEY,
    IDAgenda INT NOT NULL,
    DiaSemana INT NOT NULL,
    HoraDesde TIME NOT NULL,
    HoraHasta TIME NOT NULL,
    Frecuencia INT NOT NULL,
    DateFrom DATETIME NOT NULL,
    DateTo DATETIME NULL,
    IDEspacioFisico INT NULL
);
CREATE TABLE GenericKey (
    GenericKeyID INT IDENTITY(1,1) PRIMARY KEY,
    KeyField NVARCHAR(100) NOT NULL,
    KeyValue NVARCHAR(200) NOT NULL,
    TargetType INT NOT NULL,
    TargetId NVARCHAR(50) NOT NULL
);
CREATE INDEX IX_GenericKey_KeyField_KeyValue ON GenericKey (KeyField, KeyValue);
CREATE TABLE Bono (
    NroBono INT IDENTITY(1,1) PRIMARY KEY,
    IDCita INT NOT NULL,
    Fecha DATETIME NOT NULL,
    CondIVA NVARCHAR(50) NULL,
    IDControlFinanciador NVARCHAR(50) NULL,
    NroCola NVARCHAR(50) NULL,
    CodServicio NVARCHAR(50) NULL,
    IDCobertura INT NULL,
    IvaPaciente NVARCHAR(50) NULL,
    CuitCuil NVARCHAR(20) NULL
);
CREATE INDEX IX_Bono_IDCita ON Bono (IDCita);

CREATE TABLE BonoPrestacion (
    NroBono INT NOT NULL,
    PrestacionID NVARCHAR(50) NOT NULL,
    PrestacionCode INT NOT NULL,
    Cantidad DECIMAL(18,2) NOT NULL,
    CostoUnitario DECIMAL(18,2) NULL,
    Copago DECIMAL(18,2) NULL
);

CREATE TABLE CopagoPlan (
    ID INT IDENTITY(1,1) PRIMARY KEY,
    IDPlan INT NOT NULL,
    IDPrestacion NVARCHAR(50) NULL,
    Costo DECIMAL(18,2) NOT NULL,
    DateFrom DATETIME NULL,
    DateTo DATETIME NULL
);
