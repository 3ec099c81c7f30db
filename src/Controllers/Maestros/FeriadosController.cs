/*
 * Provides the holiday master over a FeriadosRepository built on the inherited dbContext. Get
 * filters by optional id and date range, and Insert rejects dates below the SQL Server datetime
 * minimum. Transferir copies a list of holidays one year forward. It checks every shifted date for
 * an existing holiday first, and only then inserts them all inside a single transaction.
 */
using Zenmevo.PrestadoresAPI.Models;
using Zenmevo.Webfeel;
using Zenmevo.Webfeel.Application;
using Zenmevo.Webfeel.Application.Repositories.Turnos;
using Zenmevo.Webfeel.Models;
using System;
using System.Collections.Generic;
using System.Data.SqlTypes;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;

namespace Zenmevo.PrestadoresAPI.Controllers.Maestros {
    /// <summary>
	/// Maestro de Feriados.
	/// Si el feriado es GLOBAL tiene que informar todos los parámetros del feriado en NULL
	/// </summary>
	public class FeriadosController : WAController
	{
		private readonly FeriadosRepository _feriadosRepository;

		public FeriadosController() : base()
		{
			_feriadosRepository = new FeriadosRepository(dbContext);
        }

		[HttpGet]
		public async Task<IEnumerable<Feriado>> Get(int? Id = null, DateTime? Desde = null, DateTime? Hasta = null)
		{
			try
			{
				return _feriadosRepository.Get(Id, Desde, Hasta);
			}
			catch (Exception e) {
				// Callers receive a plain Exception that carries only the original message.
				throw new Exception(e.Message);
            }
		}

		[HttpPost]
        public async Task<Feriado> Insert(Feriado feriado)
        {
			// SqlDateTime.MinValue is 1753-01-01, so an unset DateTime (0001-01-01) is rejected
			// here before reaching the database.
			if (feriado.Fecha < SqlDateTime.MinValue.Value)
				throw new BusinessException(Textos.FechaFeriadoInvalida);

			try
			{
                return _feriadosRepository.Insert(feriado);
            }
			catch (BusinessException e) {
				throw new BusinessException(e.Message);
            }			
        }

		[HttpPost]
        public async Task<Feriado> Update(Feriado feriado)
        {
			try
			{
                return _feriadosRepository.Update(feriado);
            }
			catch (BusinessException e)
			{
				throw new BusinessException(e.Message);
			}
        }

		[HttpPost]
		public Resultado Delete(Feriado feriado)
		{
			Resultado resultado = new Resultado();
			try
			{
				_feriadosRepository.Delete(feriado);
				resultado.setOK();
				return resultado;
            }
			catch (Exception e)
			{
				throw new Exception(e.Message);
			}
		}

		[HttpPost]
        public async Task<List<Feriado>> Transferir(List<Feriado> feriados)
        {
			List<Feriado> result = new List<Feriado>();

			try
			{
				//Control
				foreach (Feriado feriado in feriados)
				{
					// The date is shifted in place, so the objects inserted below carry the new
					// dates. For example, 25/12 of one year becomes 25/12 of the next, and
					// AddYears turns 29/02 into 28/02 when the next year is not a leap year.
					feriado.Fecha  = feriado.Fecha.AddYears(1);
					// An existing holiday on any shifted date aborts the whole transfer before
					// anything is written.
					if (_feriadosRepository.Get(null, feriado.Fecha, feriado.Fecha).FirstOrDefault() != null)
						throw new BusinessException("Ya existe feriado para la fecha " + feriado.Fecha.ToString("dd/MM/yyyy"));					
				}


				// Inserts start only after every date passed the check above, and all of them are
				// committed together.
				dbContext.BeginTransaction();
				foreach (Feriado feriado in feriados)
				{
					result.Add(_feriadosRepository.Insert(feriado));
				}
				dbContext.CommitTransaction();

				return result;
            }
			catch (BusinessException e)
			{
				throw new BusinessException(e.Message);
			}
		}
	}
}
