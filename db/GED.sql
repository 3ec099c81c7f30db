-- GED (gestión electrónica de documentos), un sistema externo: las imágenes de los documentos, que se leen por su procedimiento.
CREATE TABLE GED_DocumentoImagem (
    id_DocumentoImagem INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    id_Documento INT NOT NULL,
    dh_DocumentoImagem DATETIME NOT NULL DEFAULT GETDATE(),
    im_DocumentoImagem VARBINARY(MAX) NOT NULL
);
GO
CREATE PROCEDURE sp_s_GED_DocumentoImagem @id_DocumentoImagem DECIMAL(18, 0) = NULL, @id_Documento DECIMAL(18, 0) = NULL, @dh_DocumentoImagem DATETIME = NULL
AS
SELECT id_DocumentoImagem, id_Documento, dh_DocumentoImagem, im_DocumentoImagem FROM GED_DocumentoImagem
WHERE (@id_DocumentoImagem IS NULL OR id_DocumentoImagem = @id_DocumentoImagem)
  AND (@id_Documento IS NULL OR id_Documento = @id_Documento)
  AND (@dh_DocumentoImagem IS NULL OR dh_DocumentoImagem = @dh_DocumentoImagem)
ORDER BY dh_DocumentoImagem DESC
GO
