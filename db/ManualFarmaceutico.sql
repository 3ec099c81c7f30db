-- Manual farmacéutico: los medicamentos (catálogo Alfabeta) con su forma y su vía, y las indicaciones de uso de cada uno.
-- Formas y vías: Alfabeta = 1 las del catálogo Alfabeta (UseCatalogMWAlfabeta), 0 las propias.
CREATE TABLE Forma (
    ID INT NOT NULL PRIMARY KEY,
    Descripcion NVARCHAR(100) NOT NULL,
    Alfabeta BIT NOT NULL DEFAULT 1
);

CREATE TABLE Via (
    ID INT NOT NULL PRIMARY KEY,
    Descripcion NVARCHAR(100) NOT NULL,
    Alfabeta BIT NOT NULL DEFAULT 1
);

CREATE TABLE Medicamento (
    Codigo NVARCHAR(20) NOT NULL PRIMARY KEY,
    Nombre NVARCHAR(200) NOT NULL,
    PrincipioActivo NVARCHAR(200) NULL,
    Presentacion NVARCHAR(200) NULL,
    Laboratorio NVARCHAR(100) NULL,
    IDForma INT NULL,
    IDVia INT NULL
);
CREATE INDEX IX_Medicamento_Nombre ON Medicamento (Nombre);
CREATE INDEX IX_Medicamento_PrincipioActivo ON Medicamento (PrincipioActivo);

CREATE TABLE Indicacion (
    ID INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    CodItem NVARCHAR(20) NULL,
    Descripcion NVARCHAR(500) NOT NULL
);
