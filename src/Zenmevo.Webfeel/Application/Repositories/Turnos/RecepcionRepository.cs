using System;
using System.Collections.Generic;
using System.Linq;
using Zenmevo.Webfeel.Application.Services;
using Zenmevo.Webfeel.Models;
using Zenmevo.Webfeel.Models.Turnos;

namespace Zenmevo.Webfeel.Application.Repositories.Turnos
{
    /// <summary>Las recepciones de las sedes con sus puestos (EspacioFisico de tipo Recepcion y Puesto).</summary>
    public class RecepcionRepository : RepositoryBase
    {
        public RecepcionRepository(DBContext dbContext) : base(dbContext) { }

        /// <summary>Las recepciones de la sede (o sólo esa, si se da), cada una con sus puestos.</summary>
        public IEnumerable<EspacioFisico> GetSedesRecepcionesPuestos(int idSede, int? idRecepcion = null)
        {
            var espacios = Query<EspacioFisico>("SELECT ID, Codigo, Descripcion, Tipo, IDRecepcion FROM EspacioFisico WHERE IDSede = @idSede AND Tipo IN ('Recepcion', 'Puesto')"
                + (idRecepcion.HasValue ? " AND (ID = @idRecepcion OR IDRecepcion = @idRecepcion)" : "") + " ORDER BY Codigo, ID", new { idSede, idRecepcion });
            var recepciones = espacios.Where(e => e.Tipo == "Recepcion").ToList();
            recepciones.ForEach(r => r.Puestos = espacios.Where(p => p.Tipo == "Puesto" && p.IDRecepcion == r.ID).ToList());
            return recepciones;
        }

        /// <summary>El espacio de la sede (de ese tipo, si se da), o null.</summary>
        public EspacioFisico GetEspacio(int idSede, int id, string tipo) =>
            Query<EspacioFisico>("SELECT ID, Codigo, Descripcion, Tipo, IDRecepcion FROM EspacioFisico WHERE ID = @id AND IDSede = @idSede AND (@tipo IS NULL OR Tipo = @tipo)", new { id, idSede, tipo }).FirstOrDefault();
    
        /// <summary>Guarda los archivos que el profesional (por su matrícula) deja en la cita del paciente.</summary>
        public void InsertAdjuntos(int idCita, int idPaciente, string tipoMatricula, string nroMatricula, string usuario, IEnumerable<Files> files) =>
            Execute(@"INSERT INTO CitaAdjunto (IDCita, IDPaciente, TipoMatricula, NroMatricula, FileName, FileDesc, ContentType, TipoArchivo, Data, Usuario)
 VALUES (@idCita, @idPaciente, @tipoMatricula, @nroMatricula, @FileName, @FileDesc, @ContentType, @TipoArchivo, @Data, @usuario)",
                files.Select(f => new { idCita, idPaciente, tipoMatricula, nroMatricula, usuario, f.FileName, f.FileDesc, f.ContentType, f.TipoArchivo,
                    Data = f.BinaryData ?? Convert.FromBase64String(f.Data ?? "") }).ToList());

        /// <summary>Los archivos de la cita, con su contenido en base64.</summary>
        public List<Files> GetAdjuntos(int idCita) =>
            Query<Files>("SELECT ID, FileName, FileDesc, ContentType, TipoArchivo, Data AS BinaryData FROM CitaAdjunto WHERE IDCita = @idCita ORDER BY ID", new { idCita })
                .Select(f => { f.Data = Convert.ToBase64String(f.BinaryData); f.BinaryData = null; return f; }).ToList();

        public void DeleteAdjuntos(int idCita) => Execute("DELETE FROM CitaAdjunto WHERE IDCita = @idCita", new { idCita });
    }
}
