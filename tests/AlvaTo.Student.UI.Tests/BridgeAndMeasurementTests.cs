using AlvaTo.Common.Bridge;
using AlvaTo.Service.Auth;
using AlvaTo.Service.Tests.Core;
using AlvaTo.Student.UI.Bridge;
using AlvaTo.Student.UI.Checkin.Gaze;
using AlvaTo.Student.UI.Checkin.Typing;

namespace AlvaTo.Student.UI.Tests;

public class BridgeAndMeasurementTests
{
    [Fact]
    public void FpHost_request_envelope_accepts_req_and_rejects_other_kinds_and_bad_json()
    {
        var ok = FpHostRequestEnvelopePolicy.Resolve("""{"kind":"req","id":"7","method":"fpHost.info","params":{}}""");
        Assert.True(ok.Accepted);
        Assert.Equal("fpHost.info", ok.Request!.Method);

        var wrongKind = FpHostRequestEnvelopePolicy.Resolve("""{"kind":"res","id":"7","method":"fpHost.info"}""");
        // With the wrong kind the request id "7" is still answered, with code bad_request.
        Assert.Equal(("7", "bad_request"), (wrongKind.Error!.Id, wrongKind.Error.Code));

        var broken = FpHostRequestEnvelopePolicy.Resolve("{not json");
        // Unparsable JSON yields no id, so "?" stands in its place.
        Assert.Equal(("?", "bad_json"), (broken.Error!.Id, broken.Error.Code));
    }

    [Fact]
    public async Task CApi_auth_token_reaches_the_service_token_store()
    {
        var ipc = new RecordingIpcServer();
        var store = new InMemoryTokenStore();
        await new AuthIpcHandlers(ipc, store, Serilog.Core.Logger.None).StartAsync(default);
        var pipe = new FakePipe();

        // CApi only writes to the pipe; the test replays the sent method and parameters into the
        // service handler.
        new CApi(pipe, FpHostInfo.CreateDefault, Serilog.Core.Logger.None).setAuthToken("abc.def.ghi");
        var (method, parameters) = Assert.Single(pipe.Sent);
        await ipc.CallAsync(method, parameters);

        Assert.Equal("abc.def.ghi", await store.GetAsync(default));
    }

    [Theory]
    [InlineData("""{"t":"abc"}""", "abc")]
    [InlineData("\"{\\\"t\\\":\\\"abc\\\"}\"", "abc")]
    [InlineData("""{"t":"  "}""", null)]
    [InlineData("""{"T":"abc"}""", null)]
    public void Session_payload_parser_reads_the_t_token_from_objects_and_json_strings(string raw, string? expected)
    {
        Assert.Equal(expected, SessionPayloadParser.TryExtractToken(raw));
    }

    [Fact]
    public void Typing_baseline_is_median_and_mad_of_intervals_within_a_step()
    {
        // Median of 10, 20, 30, 40, 1000 is 30; absolute deviations 20, 10, 0, 10, 970 give a MAD
        // of 10; count 5. The 1000 moves neither.
        Assert.Equal(new BaselineMetric("x", 30, 10, 5), BaselineStatistics.Build("x", [10, 20, 30, 40, 1000]));

        var typing = new TypingSessionCollector();
        foreach (var at in new[] { 0.0, 100, 250 }) typing.AddKeystroke(at);
        // The gap from 250 to 5000 crosses the break and is not counted: intervals 100, 150, 120
        // give median 120, deviations 20, 30, 0 give MAD 20, count 3.
        typing.BreakSequence();
        foreach (var at in new[] { 5000.0, 5120 }) typing.AddKeystroke(at);

        Assert.Equal(new BaselineMetric("inter_key_interval", 120, 20, 3), typing.BuildMetric());
    }

    [Fact]
    public void Gaze_fit_recovers_a_known_quadratic_and_needs_six_samples()
    {
        // Six terms, 1, x, y, xy, x² and y², so at least six samples; the 3 by 3 grid gives nine.
        static double Truth(double x, double y) => 0.1 + 0.8 * x - 0.3 * y + 0.2 * x * y + 0.5 * x * x - 0.4 * y * y;
        var samples = new List<GazePolynomialFit.Sample>();
        foreach (var x in new[] { -1.0, 0, 1 })
            foreach (var y in new[] { -1.0, 0, 1 })
                samples.Add(new(x, y, Truth(x, y)));

        var coefficients = GazePolynomialFit.Fit(samples);

        Assert.NotNull(coefficients);
        // Compared to three decimal places.
        Assert.Equal(Truth(0.5, -0.25), GazePolynomialFit.Predict(coefficients, 0.5, -0.25), 3);
        // Five samples are fewer than the six coefficients, so Fit returns null.
        Assert.Null(GazePolynomialFit.Fit(samples.Take(5).ToArray()));
    }
}
