/*
 * Reports the file version of the executing assembly together with build and last-commit
 * timestamps. Both timestamps are parsed from the assembly's informational version string by the
 * ReflectionExtension helpers.
 */
using System;
using System.Reflection;
using System.Web.Http;

namespace Zenmevo.PrestadoresAPI.Controllers.Agendas
{

    public class VersionController : ApiController
    {

        [HttpGet]
        public VersionInfo GetVersionBuildInfo()
        {
            VersionInfo info = new VersionInfo
            {
                Version = System.Diagnostics.FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetAssembly(this.GetType()).Location)
                    .FileVersion,
                LastCompilationDate = ReflectionExtension.GetBuildDateTime(System.Reflection.Assembly.GetAssembly(this.GetType())),
                LastCommitDate = ReflectionExtension.GetLastCommitDateTime(System.Reflection.Assembly.GetAssembly(this.GetType()))
            };

            return info;
        }

    }

    /// <summary>
    /// Both helpers split InformationalVersion on ';' and skip a fixed-length label before the
    /// date. They return null when the remaining text does not parse.
    /// </summary>
    public static class ReflectionExtension
    {
        public static DateTimeOffset? GetBuildDateTime(this System.Reflection.Assembly assembly)
        {
            var attribute = assembly.GetCustomAttribute(typeof(System.Reflection.AssemblyInformationalVersionAttribute)) as System.Reflection.AssemblyInformationalVersionAttribute;
            // Uses the first segment and skips its first 12 characters.
            if (DateTimeOffset.TryParse(attribute.InformationalVersion.Split(';')[0].Substring(12), out DateTimeOffset rDate))
                return rDate;
            return null;
        }

        public static DateTimeOffset? GetLastCommitDateTime(this System.Reflection.Assembly assembly)
        {
            var attribute = assembly.GetCustomAttribute(typeof(System.Reflection.AssemblyInformationalVersionAttribute)) as System.Reflection.AssemblyInformationalVersionAttribute;
            // Uses the second segment and skips its first 16 characters. There must be at least
            // two segments.
            if (DateTimeOffset.TryParse(attribute.InformationalVersion.Split(';')[1].Substring(16), out DateTimeOffset rDate))
                return rDate;
            return null;
        }
    }

    /// <summary>
    /// Response shape for GetVersionBuildInfo. A timestamp is null when it could not be parsed.
    /// </summary>
    public class VersionInfo
    {
        public DateTimeOffset? LastCompilationDate;
        public DateTimeOffset? LastCommitDate;
        public string Version;
    }
}
