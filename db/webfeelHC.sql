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

CREATE TABLE GenericKey (
    GenericKeyID INT IDENTITY(1,1) PRIMARY KEY,
    KeyField NVARCHAR(100) NOT NULL,
    KeyValue NVARCHAR(200) NOT NULL,
    TargetType INT NOT NULL,
    TargetId NVARCHAR(50) NOT NULL
);
CREATE INDEX IX_GenericKey_KeyField_KeyValue ON GenericKey (KeyField, KeyValue);
