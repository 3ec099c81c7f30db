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
-- En la historia clínica (J27-J31) ID numera los actos, y un acto modificado guarda su versión anterior como otro acto.
CREATE TABLE Act (
    ID INT IDENTITY(1,1) NOT NULL,
    ActID NVARCHAR(50) NOT NULL,
    ActTypeID INT NOT NULL,
    ActMood INT NULL,
    ActDateFrom DATETIME NULL,
    XSDPath NVARCHAR(200) NULL,
    CreationDT DATETIME NOT NULL DEFAULT GETDATE(),
    LastUpdateDT DATETIME NULL,
    XMLData XML NULL,
    CONSTRAINT PK_Act PRIMARY KEY (ActID)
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

-- Historia clínica (J27-J31). Los tipos de acto, con el XSD según el que se escriben sus actos (en SchemasPath).
CREATE TABLE ActType (
    ActTypeID INT NOT NULL PRIMARY KEY,
    ActTypeDesc NVARCHAR(200) NOT NULL,
    RendererType INT NULL,
    ActTypePathJson NVARCHAR(200) NULL,
    ActTypeSchema NVARCHAR(200) NULL
);
INSERT INTO ActType (ActTypeID, ActTypeDesc, ActTypeSchema) VALUES
    (3, N'Remisión', 'File.xsd'), (134, N'Constancia', 'File.xsd'), (106371, N'Derivación', 'File.xsd'),
    (10636, N'Teleconsulta: nota de seguimiento', 'TeleConsulta_Seguimiento_V1.xsd'),
    (106375, N'Teleconsulta: nota de seguimiento', 'TeleConsulta_Seguimiento_V1.xsd'),
    (106374, N'Imágenes de estudios', NULL);

-- Los tipos de acto que puede registrar cada rol (api/Acts/GetAvailableActs).
CREATE TABLE ActTypeRole (
    ActTypeID INT NOT NULL,
    RoleID INT NOT NULL,
    CONSTRAINT PK_ActTypeRole PRIMARY KEY (ActTypeID, RoleID)
);

-- Problemas de salud (códigos CIE de ProblemCatalog) registrados en los actos de los pacientes.
CREATE TABLE ActProblem (
    EntityID NVARCHAR(50) NOT NULL PRIMARY KEY,
    ActID NVARCHAR(50) NOT NULL,
    PatientEntRoleID INT NOT NULL,
    Code NVARCHAR(20) NULL,
    Text NVARCHAR(500) NULL,
    Active BIT NOT NULL DEFAULT 1,
    OnsetDate DATETIME NULL,
    CreationDT DATETIME NOT NULL DEFAULT GETDATE()
);
CREATE INDEX IX_ActProblem_ActID ON ActProblem (ActID);
CREATE INDEX IX_ActProblem_PatientEntRoleID ON ActProblem (PatientEntRoleID);

CREATE TABLE ProblemCatalog (
    Clave NVARCHAR(20) NOT NULL PRIMARY KEY,
    Descripcion NVARCHAR(500) NOT NULL
);

-- Medicamentos indicados en los actos de los pacientes: CodingAlfabeta es su código en el manual farmacéutico (vacío en un genérico).
CREATE TABLE ActMedicament (
    EntityID NVARCHAR(50) NOT NULL PRIMARY KEY,
    ActID NVARCHAR(50) NOT NULL,
    PatientEntRoleID INT NOT NULL,
    CodingAlfabeta NVARCHAR(20) NULL,
    Text NVARCHAR(200) NULL,
    GenericName NVARCHAR(200) NULL,
    DosageInstruction NVARCHAR(500) NULL,
    ReasonCodeText NVARCHAR(500) NULL,
    Quantity INT NOT NULL DEFAULT 1,
    ProlongedTreatment BIT NOT NULL DEFAULT 0,
    CreationDT DATETIME NOT NULL DEFAULT GETDATE()
);
CREATE INDEX IX_ActMedicament_ActID ON ActMedicament (ActID);
CREATE INDEX IX_ActMedicament_PatientEntRoleID ON ActMedicament (PatientEntRoleID);

-- Contenido de los archivos de la historia clínica; ExternalId es su documento en GED cuando el contenido está allá.
CREATE TABLE tblFiles (
    id INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    FileName NVARCHAR(260) NOT NULL,
    FileDesc NVARCHAR(500) NULL,
    ContentType NVARCHAR(100) NULL,
    TipoArchivo NVARCHAR(50) NULL,
    Data VARBINARY(MAX) NULL,
    ExternalId INT NULL
);
