-- Base principal (webfeelHC): personas, roles y relaciones.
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

-- Red de Confianza: la invitación del médico al paciente (el token del link guardado como su SHA-256) y la auditoría de cada evento.
CREATE TABLE RedConfianzaInvitaciones (
    Id BIGINT IDENTITY(1,1) PRIMARY KEY,
    TokenHash BINARY(32) NOT NULL,
    MedicoEntRoleID INT NOT NULL,
    PacienteEntRoleID INT NOT NULL,
    FechaCreacionUtc DATETIME2 NOT NULL,
    FechaExpiracionUtc DATETIME2 NOT NULL,
    FechaRespuestaUtc DATETIME2 NULL,
    Estado NVARCHAR(20) NOT NULL,
    IntentosFallidos INT NOT NULL DEFAULT 0,
    Canal NVARCHAR(20) NULL
);
CREATE UNIQUE INDEX IX_RedConfianzaInvitaciones_TokenHash ON RedConfianzaInvitaciones (TokenHash);
CREATE INDEX IX_RedConfianzaInvitaciones_Par ON RedConfianzaInvitaciones (MedicoEntRoleID, PacienteEntRoleID);

CREATE TABLE RedConfianzaAuditoria (
    Id BIGINT IDENTITY(1,1) PRIMARY KEY,
    TipoEvento NVARCHAR(20) NOT NULL,
    FechaHora DATETIME2 NOT NULL,
    MedicoEntRoleID INT NULL,
    MedicoEntityID NVARCHAR(50) NULL,
    MedicoNombre NVARCHAR(200) NULL,
    MedicoApellido NVARCHAR(200) NULL,
    MedicoDNI NVARCHAR(20) NULL,
    MedicoMN NVARCHAR(20) NULL,
    MedicoMP NVARCHAR(20) NULL,
    MedicoCodSisa NVARCHAR(30) NULL,
    MedicoCodEges NVARCHAR(30) NULL,
    MedicoEmail NVARCHAR(200) NULL,
    PacienteEntRoleID INT NULL,
    PacienteNombreApellido NVARCHAR(200) NULL,
    PacienteDNI NVARCHAR(20) NULL,
    PacienteEmail NVARCHAR(200) NULL,
    Canal NVARCHAR(30) NULL,
    IP NVARCHAR(45) NULL,
    UserAgent NVARCHAR(500) NULL,
    Resultado NVARCHAR(20) NULL
);

CREATE TABLE Motivo (
    Id NVARCHAR(20) NOT NULL PRIMARY KEY,
    Descripcion NVARCHAR(200) NOT NULL,
    Tipo NVARCHAR(20) NOT NULL
);

-- Actos (registro de contactos): un contacto es un Act con sus datos en XMLData, sus participaciones (paciente, usuario),
-- sus estados anteriores como actos relacionados en ActRelation, y un número de solicitud tomado de Counter.
-- En la historia clínica, ID numera los actos, y un acto modificado guarda su versión anterior como otro acto.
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
-- Reclamos: la fila de cada cita en el data warehouse de citas, con la cobertura y el plan (EntityID), el afiliado,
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

-- Agendas: una sede, sus agendables, especialidades y prestaciones, vigente de DateFrom a DateTo; Web = se ofrece en el portal.
CREATE TABLE Agenda (
    ID INT IDENTITY(1,1) PRIMARY KEY,
    SedeID INT NOT NULL,
    DateFrom DATETIME NOT NULL,
    DateTo DATETIME NULL,
    Web BIT NOT NULL DEFAULT 1,
    Usuario NVARCHAR(100) NULL,
    FechaModificacion DATETIME NOT NULL DEFAULT GETDATE()
);

CREATE TABLE AgendaAgendable (
    AgendaID INT NOT NULL,
    AgendableID INT NOT NULL,
    PRIMARY KEY (AgendaID, AgendableID)
);
CREATE INDEX IX_AgendaAgendable_AgendableID ON AgendaAgendable (AgendableID);

CREATE TABLE AgendaEspecialidad (
    AgendaID INT NOT NULL,
    EspecialidadID INT NOT NULL,
    PRIMARY KEY (AgendaID, EspecialidadID)
);

CREATE TABLE AgendaPrestacion (
    AgendaID INT NOT NULL,
    PrestacionID NVARCHAR(50) NOT NULL,
    PRIMARY KEY (AgendaID, PrestacionID)
);

-- Lugares de una sede; Tipo: Consultorio, Recepcion o Puesto (de la recepción IDRecepcion).
CREATE TABLE EspacioFisico (
    ID INT IDENTITY(1,1) PRIMARY KEY,
    IDSede INT NOT NULL,
    Tipo NVARCHAR(20) NOT NULL,
    Codigo NVARCHAR(50) NULL,
    Descripcion NVARCHAR(200) NULL,
    IDRecepcion INT NULL
);

-- Esquemas: turnos de Frecuencia minutos entre HoraDesde y HoraHasta un día de la semana (1 domingo .. 7 sábado).
CREATE TABLE Esquema (
    ID INT IDENTITY(1,1) PRIMARY KEY,
    AgendaID INT NOT NULL,
    DiaSemana INT NOT NULL,
    HoraDesde TIME NOT NULL,
    HoraHasta TIME NOT NULL,
    Frecuencia INT NOT NULL,
    DateFrom DATETIME NOT NULL,
    DateTo DATETIME NULL,
    EspacioFisicoID INT NULL,
    TurnoAcordado BIT NOT NULL DEFAULT 0,
    Usuario NVARCHAR(100) NULL,
    FechaModificacion DATETIME NOT NULL DEFAULT GETDATE()
);
CREATE INDEX IX_Esquema_AgendaID ON Esquema (AgendaID);

-- Recesos: días y horario en que una agenda no da turnos.
CREATE TABLE Receso (
    IDReceso INT IDENTITY(1,1) PRIMARY KEY,
    AgendaID INT NOT NULL,
    IDSede INT NOT NULL,
    IDProfesional INT NOT NULL,
    IDEspecialidad INT NULL,
    FechaDesde DATETIME NOT NULL,
    FechaHasta DATETIME NOT NULL,
    HoraDesde TIME NOT NULL,
    HoraHasta TIME NOT NULL,
    MotivoID NVARCHAR(20) NULL,
    Observacion NVARCHAR(500) NULL,
    Usuario NVARCHAR(100) NULL,
    FechaModificacion DATETIME NOT NULL DEFAULT GETDATE()
);
CREATE INDEX IX_Receso_AgendaID ON Receso (AgendaID);

-- Citas (turnos dados) de una agenda, en el horario de uno de sus esquemas.
CREATE TABLE Cita (
    ID INT IDENTITY(1,1) PRIMARY KEY,
    AgendaID INT NOT NULL,
    EsquemaID INT NULL,
    Fecha DATETIME NOT NULL,
    Hora TIME NOT NULL,
    PacienteID INT NULL,
    Estado NVARCHAR(2) NULL,
    FechaHora_Estado DATETIME NULL,
    Sobreturno BIT NOT NULL DEFAULT 0,
    TurnoAcordado BIT NOT NULL DEFAULT 0,
    Observacion NVARCHAR(MAX) NULL,
    Usuario NVARCHAR(100) NULL,
    Origen NVARCHAR(100) NULL,
    -- dada por encima de las reglas de turnos: con avisos (FueraRango) o con un código de excepción
    CodigoExcepcion NVARCHAR(50) NULL,
    FueraRango BIT NOT NULL DEFAULT 0,
    -- motivo de cancelación (Motivo de tipo Cita)
    MotivoID NVARCHAR(20) NULL,
    IdSesion INT NULL
);
CREATE INDEX IX_Cita_AgendaID ON Cita (AgendaID, Fecha);
CREATE INDEX IX_Cita_PacienteID ON Cita (PacienteID);

-- Citas: sus prácticas (Prestacion.EntityID) y los mensajes de su seguimiento.
CREATE TABLE CitaPrestacion (
    ID INT IDENTITY(1,1) PRIMARY KEY,
    IDCita INT NOT NULL,
    PrestacionID NVARCHAR(50) NOT NULL,
    Cantidad INT NOT NULL DEFAULT 1,
    NroAfiliado NVARCHAR(50) NULL
);
CREATE INDEX IX_CitaPrestacion_IDCita ON CitaPrestacion (IDCita);

CREATE TABLE CitaMensaje (
    ID INT IDENTITY(1,1) PRIMARY KEY,
    IDCita INT NOT NULL,
    Fecha DATETIME NOT NULL,
    Usuario NVARCHAR(100) NULL,
    Mensaje NVARCHAR(MAX) NOT NULL
);
CREATE INDEX IX_CitaMensaje_IDCita ON CitaMensaje (IDCita);

-- Log de las operaciones de turnos (las que registra la API y las que envía el turnero).
CREATE TABLE LogTurnos (
    ID INT IDENTITY(1,1) PRIMARY KEY,
    Fecha DATETIME NOT NULL,
    IdCita INT NULL,
    Usuario NVARCHAR(100) NULL,
    Aplicacion NVARCHAR(100) NULL,
    Metodo NVARCHAR(100) NULL,
    IdSede INT NULL,
    IdPaciente INT NULL,
    IdAgendable INT NULL,
    FechaTurno NVARCHAR(30) NULL,
    Estado NVARCHAR(20) NULL,
    Mensaje NVARCHAR(MAX) NULL,
    Oficina NVARCHAR(50) NULL
);

-- Sala de espera: los números de la cola de cada sede (Letra y Numero por día), con su paciente, su cita, la recepción
-- (o el espacio físico, en la demanda espontánea) y el puesto o consultorio que lo llamó, y cada estado por el que pasó cada número.
CREATE TABLE RecepcionCola (
    Id INT IDENTITY(1,1) PRIMARY KEY,
    IdSede INT NOT NULL,
    IdRecepcion INT NULL,
    IdEspacioFisico INT NULL,
    IdPuesto INT NULL,
    IdPaciente INT NULL,
    IdCita INT NULL,
    Letra NVARCHAR(5) NULL,
    Numero INT NOT NULL,
    Servicio NVARCHAR(100) NULL,
    Estado NVARCHAR(30) NOT NULL,
    FechaGenerado DATETIME NOT NULL,
    FechaEstado DATETIME NOT NULL,
    Usuario NVARCHAR(100) NULL,
    ExtraInfo NVARCHAR(MAX) NULL
);
CREATE INDEX IX_RecepcionCola_IdSede ON RecepcionCola (IdSede, FechaGenerado);
CREATE INDEX IX_RecepcionCola_IdCita ON RecepcionCola (IdCita);

CREATE TABLE RecepcionColaHistorico (
    Id INT IDENTITY(1,1) PRIMARY KEY,
    IdColaItem INT NOT NULL,
    Estado NVARCHAR(30) NOT NULL,
    FechaEstado DATETIME NOT NULL,
    IdPuesto INT NULL,
    Usuario NVARCHAR(100) NULL
);
CREATE INDEX IX_RecepcionColaHistorico_IdColaItem ON RecepcionColaHistorico (IdColaItem);

-- Sesiones periódicas de un paciente en una agenda (Periodicidad S semanal, Q quincenal, M mensual).
CREATE TABLE Sesion (
    IdSesion INT IDENTITY(1,1) PRIMARY KEY,
    AgendaID INT NOT NULL,
    PacienteID INT NOT NULL,
    DiaSemana INT NOT NULL,
    Hora TIME NOT NULL,
    VigenciaDesde DATETIME NOT NULL,
    VigenciaHasta DATETIME NOT NULL,
    Periodicidad NCHAR(1) NOT NULL DEFAULT 'S',
    Activa BIT NOT NULL DEFAULT 1
);

-- Reglas de turnos: de un tipo (Schema), para un efector, especialidad y sede (NULL = todos), vigentes de FechaDesde a FechaHasta.
CREATE TABLE Regla (
    ID INT IDENTITY(1,1) PRIMARY KEY,
    [Schema] NVARCHAR(100) NOT NULL,
    Descripcion NVARCHAR(200) NULL,
    Mensaje NVARCHAR(500) NULL,
    Parametros NVARCHAR(MAX) NULL,
    EfectorID INT NULL,
    EspecialidadID INT NULL,
    SedeID INT NULL,
    FechaDesde DATETIME NOT NULL,
    FechaHasta DATETIME NULL,
    Bloqueante BIT NOT NULL DEFAULT 1,
    Activa BIT NOT NULL DEFAULT 1,
    ProcesoExterno BIT NOT NULL DEFAULT 0,
    Usuario NVARCHAR(100) NULL,
    FechaModificacion DATETIME NOT NULL DEFAULT GETDATE()
);

-- Versiones anteriores de cada regla.
CREATE TABLE ReglaHistorico (
    IDHistorico INT IDENTITY(1,1) PRIMARY KEY,
    ReglaID INT NOT NULL,
    [Schema] NVARCHAR(100) NOT NULL,
    Descripcion NVARCHAR(200) NULL,
    Mensaje NVARCHAR(500) NULL,
    Parametros NVARCHAR(MAX) NULL,
    EfectorID INT NULL,
    EspecialidadID INT NULL,
    SedeID INT NULL,
    FechaDesde DATETIME NOT NULL,
    FechaHasta DATETIME NULL,
    Bloqueante BIT NOT NULL,
    Activa BIT NOT NULL,
    ProcesoExterno BIT NOT NULL,
    Usuario NVARCHAR(100) NULL,
    FechaModificacion DATETIME NOT NULL
);
CREATE INDEX IX_ReglaHistorico_ReglaID ON ReglaHistorico (ReglaID);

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

-- Historia clínica. Los tipos de acto, con el XSD según el que se escriben sus actos (en SchemasPath).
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
    (106374, N'Imágenes de estudios', NULL), (106380, N'Orden', NULL), (106381, N'Orden de laboratorio', NULL),
    (106382, N'Receta', NULL), (106383, N'Indicación', NULL);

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

-- Catálogo de análisis de laboratorio que se piden en las órdenes (api/Ordenes/GetAnalisis).
CREATE TABLE Analisis (
    ID INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    Codigo NVARCHAR(20) NOT NULL,
    Descripcion NVARCHAR(200) NOT NULL
);
INSERT INTO Analisis (Codigo, Descripcion) VALUES (N'HEM', N'Hemograma completo'), (N'GLU', N'Glucemia'), (N'COL', N'Colesterol total'), (N'ORI', N'Orina completa');

-- Adjuntos de las citas: archivos que el profesional (por su matrícula) deja en la cita de un paciente.
CREATE TABLE CitaAdjunto (
    ID INT IDENTITY(1,1) PRIMARY KEY,
    IDCita INT NOT NULL,
    IDPaciente INT NOT NULL,
    TipoMatricula NVARCHAR(20) NULL,
    NroMatricula NVARCHAR(50) NULL,
    FileName NVARCHAR(260) NOT NULL,
    FileDesc NVARCHAR(500) NULL,
    ContentType NVARCHAR(100) NULL,
    TipoArchivo NVARCHAR(50) NULL,
    Data VARBINARY(MAX) NOT NULL,
    Usuario NVARCHAR(100) NULL,
    Fecha DATETIME NOT NULL DEFAULT GETDATE()
);
CREATE INDEX IX_CitaAdjunto_IDCita ON CitaAdjunto (IDCita);

-- Actos de las citas: el consentimiento de videoconsulta y la atestación de asistencia de cada cita.
CREATE TABLE CitaAct (
    IDCita INT NOT NULL,
    ActID NVARCHAR(50) NOT NULL,
    CONSTRAINT PK_CitaAct PRIMARY KEY (IDCita, ActID)
);
INSERT INTO ActType (ActTypeID, ActTypeDesc, ActTypeSchema) VALUES
    (102, N'Consentimiento de videoconsulta', 'DisclaimerVideoConsulta.xsd'), (103, N'Atestación de asistencia', 'Attestation.xsd');
