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

CREATE TABLE Act (
    ActID NVARCHAR(50) NOT NULL PRIMARY KEY,
    ActDateFrom DATETIME NULL,
    ActMood INT NOT NULL DEFAULT 10,
    ActTypeID INT NOT NULL,
    XSDPath NVARCHAR(200) NULL,
    CreationDT DATETIME NOT NULL DEFAULT GETDATE(),
    LastUpdateDT DATETIME NOT NULL DEFAULT GETDATE(),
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

-- Planes odontológicos de los beneficiarios, por credencial; los lee el procedimiento de WebfeelSettings.SPInfoPlanOdontologico.
CREATE TABLE InfoPlanOdontologico (
    Credencial NVARCHAR(30) NOT NULL,
    CodBeneficiario NVARCHAR(20) NOT NULL,
    Plano NVARCHAR(100) NOT NULL,
    Situacao NVARCHAR(30) NOT NULL,
    DataInicio DATETIME NOT NULL,
    DataFim DATETIME NULL,
    Carencia NVARCHAR(200) NULL
);
GO
CREATE PROCEDURE SPInfoPlanOdontologico @Credencial NVARCHAR(30), @CodBeneficiario NVARCHAR(20)
AS
BEGIN
    SELECT Credencial, CodBeneficiario, Plano, Situacao, DataInicio, DataFim, Carencia
    FROM InfoPlanOdontologico WHERE Credencial = @Credencial AND CodBeneficiario = @CodBeneficiario
    ORDER BY DataInicio DESC
END
GO
