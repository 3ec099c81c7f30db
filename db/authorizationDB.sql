-- Autorizaciones sin POS (authorizationDB): cada solicitud al financiador (E elegibilidad, A autorización, M autorización manual,
-- C anulación) y su respuesta; Conectividad dice qué coberturas operan en línea con cada prestador (EntRoleIDs de webfeelHC).
CREATE TABLE Request (
    ID INT IDENTITY(1,1) PRIMARY KEY,
    RequestType CHAR(1) NOT NULL,
    RequestDateTime DATETIME NOT NULL,
    TestOProdu NVARCHAR(1) NULL,
    UserID NVARCHAR(50) NULL,
    ProviderID INT NULL,
    EffectorID INT NULL,
    PatientID INT NULL,
    HealthCoverageID INT NULL,
    HealthPlanID INT NULL,
    AffiliateNumber NVARCHAR(50) NULL,
    Observations NVARCHAR(500) NULL,
    -- en una anulación, el código de la autorización anulada
    AuthorizationControlCode NVARCHAR(50) NULL,
    XMLRequest NVARCHAR(MAX) NULL
);
CREATE INDEX IX_Request_RequestDateTime ON Request (RequestDateTime);

CREATE TABLE Response (
    ID INT IDENTITY(1,1) PRIMARY KEY,
    RequestID INT NOT NULL,
    ResponseDateTime DATETIME NOT NULL,
    Success BIT NOT NULL,
    ElegibilityStatus BIT NULL,
    IsAuthorized BIT NULL,
    AuthorizedQuantity DECIMAL(18,2) NULL,
    CondIVA NVARCHAR(50) NULL,
    AuthorizationControlCode NVARCHAR(50) NULL,
    ResponseCode NVARCHAR(10) NULL,
    Message NVARCHAR(500) NULL,
    Cancelled BIT NOT NULL DEFAULT 0,
    XMLResponse NVARCHAR(MAX) NULL
);
CREATE INDEX IX_Response_RequestID ON Response (RequestID);
CREATE INDEX IX_Response_AuthorizationControlCode ON Response (AuthorizationControlCode);

CREATE TABLE Conectividad (
    ID INT IDENTITY(1,1) PRIMARY KEY,
    HealthCoverageID INT NOT NULL,
    ProviderID INT NOT NULL,
    EmpresaID INT NULL,
    SedeID INT NULL,
    DateFrom DATETIME NOT NULL DEFAULT GETDATE(),
    DateTo DATETIME NULL
);
