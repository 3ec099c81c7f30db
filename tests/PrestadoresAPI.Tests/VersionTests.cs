/*
 * Calls the version endpoint with no token and checks the file version, and that both the build
 * date and the last commit date parse as DateTimeOffset.
 */
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace PrestadoresAPI.Tests
{
    /// <summary>The version, build date and last commit date stamped by the build.</summary>
    [Collection("api")]
    public class VersionTests
    {
        private readonly Api api;

        public VersionTests(Api api) { this.api = api; }

        [Fact]
        public async Task AnswersFileVersionBuildDateAndCommitDate()
        {
            var info = JObject.Parse(await (await api.Get("api/Version/GetVersionBuildInfo", null)).Content.ReadAsStringAsync());
            Assert.Equal("1.0.0.0", (string)info["Version"]);
            // ?. turns a missing field into null, so the assertion fails instead of throwing.
            Assert.NotNull(info["LastCompilationDate"]?.ToObject<System.DateTimeOffset?>());
            Assert.NotNull(info["LastCommitDate"]?.ToObject<System.DateTimeOffset?>());
        }
    }
}
