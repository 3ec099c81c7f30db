using System;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Zenmevo.Webfeel.Application.Messaging;
using Zenmevo.Webfeel.Application.Repositories;
using Zenmevo.Webfeel.Models;
using Zenmevo.Webfeel.Models.Models;

namespace Zenmevo.Webfeel.Application.Services.Security
{
    /// <summary>
    /// Cuentas del portal de pacientes: alta (queda inactiva, DateTo del rol cargado, hasta usar el enlace del mail de activación),
    /// activación, recupero y cambio de clave, datos de contacto. Los enlaces llevan un token de un solo uso, guardado en el XML
    /// del rol con su vencimiento ("hex.yyyyMMddHHmmss").
    /// </summary>
    public class PatientWebUserService : ServiceWithDbContext
    {
        private static readonly TimeSpan ValidezActivacion = TimeSpan.FromDays(2), ValidezReset = TimeSpan.FromHours(2);
        private readonly WebUsersRepository webUsers;

        public PatientWebUserService(DBContext dbContext) : base(dbContext)
        {
            webUsers = new WebUsersRepository(dbContext);
        }

        /// <summary>
        /// Crea la cuenta sobre la persona del paciente con ese documento (o una persona nueva) y manda el mail de activación;
        /// con activado = true queda activa sin mail. Devuelve el usuario sin clave ni token.
        /// </summary>
        public async Task<UsuarioWeb> RegistrarAsync(PatientWebUserRegistrationModel model, ManejoPaciente manejoPaciente, bool activado, string urlCliente, EmailSenderConfig emailConfig, string remitente)
        {
            if (model == null || string.IsNullOrWhiteSpace(model.Alias) || string.IsNullOrWhiteSpace(model.Email) || string.IsNullOrWhiteSpace(model.Clave))
                throw new BusinessException(Textos.FaltanCompletarDatosObligatorios);
            if (webUsers.GetUsuarioByAliasOMail(model.Alias).Any() || webUsers.GetUsuarioByAliasOMail(model.Email).Any())
                throw new BusinessException(ErroresInternos.AliasOMailRepetido);

            var pacientes = string.IsNullOrWhiteSpace(model.NroDoc) ? new System.Collections.Generic.List<Paciente>() : new PatientRepository(dbContext).Search(model.NroDoc, model.TipoDoc);
            if (pacientes.Count > 1) throw new BusinessException(ErroresInternos.BusquedaPacienteDocumentoRepetido);
            var paciente = pacientes.SingleOrDefault();
            if (paciente != null && webUsers.GetByEntityID(paciente.EntityID).Any()) throw new BusinessException(Textos.UsuarioYaExiste);

            var usuario = new UsuarioWeb
            {
                EntityID = paciente?.EntityID,
                Names = paciente?.Names ?? model.Names,
                SurNames = paciente?.SurNames ?? model.SurNames,
                DOB = paciente?.DOB ?? model.DOB ?? default(DateTime),
                Sexo = paciente?.Sexo ?? model.Sexo,
                Alias = model.Alias.Trim(),
                Email = model.Email.Trim(),
                Celular = model.Celular,
                HashedPassword = SecurityService.HashPassword(model.Clave),
                ActivationToken = activado ? null : NuevoToken(ValidezActivacion),
                DateTo = activado ? (DateTime?)null : DateTime.Now,
            };
            dbContext.BeginTransaction();
            webUsers.Insert(usuario);
            if (!activado)
                await Enviar(usuario, "Activación de su cuenta", "Para activar su cuenta", urlCliente, "activar-cuenta", emailConfig, remitente);
            dbContext.CommitTransaction();
            return SinSecretos(usuario);
        }

        /// <summary>Activa la cuenta del token y lo da por usado.</summary>
        public Task Activar(string token)
        {
            var usuario = GetUserByToken(token) ?? throw new BusinessException(ErroresInternos.TokenInvalido);
            usuario.ActivationToken = "";
            usuario.DateTo = null;
            webUsers.Update(usuario);
            return Task.CompletedTask;
        }

        /// <summary>Guarda un token nuevo y manda al mail del usuario el enlace para elegir otra clave.</summary>
        public async Task InitResetPassword(UsuarioWeb usuario, string urlCliente, EmailSenderConfig emailConfig, string remitente)
        {
            if (string.IsNullOrWhiteSpace(usuario.Email)) throw new BusinessException("El usuario no tiene mail registrado.");
            usuario.ActivationToken = NuevoToken(ValidezReset);
            dbContext.BeginTransaction();
            webUsers.Update(usuario);
            await Enviar(usuario, "Cambio de clave", "Para elegir una nueva clave", urlCliente, "restablecer-clave", emailConfig, remitente);
            dbContext.CommitTransaction();
        }

        /// <summary>El usuario (activo o por activar) de un token vigente, o null.</summary>
        public UsuarioWeb GetUserByToken(string token)
        {
            if (string.IsNullOrWhiteSpace(token)) return null;
            var usuario = webUsers.GetByToken(token);
            var partes = token.Split('.');
            return usuario != null && partes.Length == 2 && DateTime.TryParseExact(partes[1], "yyyyMMddHHmmss", CultureInfo.InvariantCulture, DateTimeStyles.None, out var vence) && vence > DateTime.Now
                ? usuario : null;
        }

        /// <summary>
        /// Guarda la nueva clave (ya con hash) y da por usado el token; una cuenta por activar queda activa, porque el enlace
        /// llegó a su mail. Sin usuario (token inválido o vencido) es un error de negocio.
        /// </summary>
        public Task<bool> ChangePassword(UsuarioWeb usuario, string hashedPassword)
        {
            if (usuario == null) throw new BusinessException(ErroresInternos.TokenInvalido);
            usuario.HashedPassword = hashedPassword;
            usuario.ActivationToken = "";
            usuario.DateTo = null;
            webUsers.Update(usuario);
            return Task.FromResult(true);
        }

        /// <summary>Cambia mail y/o celular de la cuenta activa; el mail no puede ser el de otra cuenta.</summary>
        public Task UpdateContacto(string alias, string email, string celular, bool approvedSubscriber)
        {
            var usuario = webUsers.GetByAlias(alias).FirstOrDefault() ?? throw new BusinessException(Textos.UsuarioNoAutorizado);
            if (!string.IsNullOrWhiteSpace(email) && webUsers.GetUsuarioByAliasOMail(email).Any(u => u.EntRoleID != usuario.EntRoleID))
                throw new BusinessException(ErroresInternos.AliasOMailRepetido);
            usuario.Email = string.IsNullOrWhiteSpace(email) ? usuario.Email : email.Trim();
            usuario.Celular = string.IsNullOrWhiteSpace(celular) ? usuario.Celular : celular.Trim();
            webUsers.Update(usuario);
            return Task.CompletedTask;
        }

        private static string NuevoToken(TimeSpan validez)
        {
            var bytes = new byte[24];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(bytes);
            return string.Concat(bytes.Select(b => b.ToString("x2"))) + "." + DateTime.Now.Add(validez).ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture);
        }

        private static Task Enviar(UsuarioWeb usuario, string asunto, string accion, string urlCliente, string pagina, EmailSenderConfig emailConfig, string remitente)
        {
            if (emailConfig == null || string.IsNullOrWhiteSpace(urlCliente)) throw new BusinessException(ErroresInternos.ConfiguracionIncorrecta);
            var link = urlCliente.TrimEnd('/') + "/" + pagina + "?t=" + Uri.EscapeDataString(usuario.ActivationToken);
            var cuerpo = $"<p>Hola {WebUtility.HtmlEncode(usuario.Names ?? usuario.Alias)}:</p><p>{accion} ({WebUtility.HtmlEncode(usuario.Alias)}) ingrese a <a href=\"{link}\">{link}</a></p>";
            return EmailSender.SendAsync(emailConfig, remitente, usuario.Email, asunto, cuerpo);
        }

        private static UsuarioWeb SinSecretos(UsuarioWeb usuario)
        {
            usuario.HashedPassword = null;
            usuario.ActivationToken = null;
            usuario.ConsolidatedXml = null;
            return usuario;
        }
    }
}
