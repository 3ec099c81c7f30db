-- Base Security (Webfeel_Security, ASP.NET Identity sobre EF6): los usuarios, con las columnas que agregan las migraciones
-- AddUserID y ComputedDatetime (UserID identidad, CreationDate con valor por defecto).
CREATE TABLE AspNetUsers (
    Id NVARCHAR(128) NOT NULL,
    UserName NVARCHAR(256) NOT NULL,
    PasswordHash NVARCHAR(MAX) NULL,
    SecurityStamp NVARCHAR(MAX) NULL,
    UserID INT IDENTITY(1,1) NOT NULL,
    CreationDate DATETIME NOT NULL DEFAULT GETDATE(),
    CONSTRAINT PK_AspNetUsers PRIMARY KEY (Id)
);
CREATE UNIQUE INDEX UserNameIndex ON AspNetUsers (UserName);
