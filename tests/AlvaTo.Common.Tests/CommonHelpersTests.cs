using AlvaTo.Common.Logging;
using AlvaTo.Common.Text;

namespace AlvaTo.Common.Tests;

public sealed class CommonHelpersTests
{
    [Theory]
    [InlineData("https://User:pw@Exam.Example.COM:8443/path?q=1#top", "exam.example.com")]
    [InlineData("  example.com.  ", "example.com")]
    [InlineData("example.com\\windows\\path", "example.com")]
    [InlineData("*.Example.com", "*.example.com")]
    [InlineData("https://bücher.de/", "xn--bcher-kva.de")]
    [InlineData("https:///only-a-path", null)]
    [InlineData(":8080", null)]
    [InlineData(" ", null)]
    public void Domain_normalizer_keeps_only_the_bare_lower_case_host(string raw, string? expected)
    {
        Assert.Equal(expected, UrlPolicyDomainNormalizer.Normalize(raw));
    }

    [Fact]
    public void NormalizeMany_drops_unusable_values_and_repeats_in_order()
    {
        Assert.Equal(
            new[] { "b.example", "a.example" },
            UrlPolicyDomainNormalizer.NormalizeMany(new[] { "B.example", null, "", "https://a.example/x", "b.EXAMPLE." }));
    }

    [Fact]
    public void Serilog_bootstrap_writes_one_log_file_named_after_the_process()
    {
        var folder = Path.Combine(Path.GetTempPath(), "alvato-log-test-" + Guid.NewGuid().ToString("N"));
        try
        {
            using (var logger = SerilogBootstrap.Configure("unit-proc", folder))
            {
                logger.Information("Ping {Result}", "ok");
            }

            var file = Assert.Single(Directory.GetFiles(folder));
            Assert.StartsWith("unit-proc-", Path.GetFileName(file));
            Assert.Contains("[INF] Ping ok", File.ReadAllText(file));
        }
        finally
        {
            if (Directory.Exists(folder)) Directory.Delete(folder, recursive: true);
        }
    }
}
