-- Sistema externo de gestión hospitalaria (SGH) de una clínica: la base a la que apunta la ConnectionString (y BD) de una
-- Empresa. PacientesSGHIO lee y escribe su tabla de pacientes.
CREATE TABLE PACIENTES (
    paciente_id INT IDENTITY(1,1) PRIMARY KEY,
    tipo_doc NVARCHAR(10) NOT NULL,
    nro_doc NVARCHAR(20) NOT NULL,
    nombre NVARCHAR(100) NULL,
    apellido NVARCHAR(100) NULL,
    fecha_nac DATETIME NULL,
    sexo NVARCHAR(1) NULL,
    email NVARCHAR(200) NULL,
    telefono NVARCHAR(30) NULL,
    cobertura_id INT NULL,
    planes NVARCHAR(20) NULL,
    nro_afiliado NVARCHAR(30) NULL,
    nro_socio NVARCHAR(30) NULL
);
CREATE INDEX IX_PACIENTES_nro_doc ON PACIENTES (nro_doc);
