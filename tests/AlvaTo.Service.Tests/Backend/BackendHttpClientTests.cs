using AlvaTo.Service.Backend;
using AlvaTo.Service.Checkin;

namespace AlvaTo.Service.Tests.Backend;

/// <summary>The backend HTTP jobs against an HttpListener on 127.0.0.1.</summary>
public sealed class BackendHttpClientTests
{
    /// <summary>Smallest JPEG the uploader's structural check accepts: SOI, SOF0 1x1, SOS, one scan byte, EOI.</summary>
    private static readonly string Jpeg = Convert.ToBase64String([
        0xFF, 0xD8, 0xFF, 0xC0, 0x00, 0x0B, 0x08, 0x00, 0x01, 0x00, 0x01, 0x01, 0x01, 0x11, 0x00,
        0xFF, 0xDA, 0x00, 0x08, 0x01, 0x01, 0x00, 0x00, 0x3F, 0x00, 0x12, 0xFF, 0xD9]);

    [Fact]
    public async Task WebBlocklistClient_FetchesEffectiveList_WithBearerToken()
    {
        // The inactive row is kept with isActive false, the program-type row is skipped without
        // spoiling the list, and the row without isActive gets the record's default.
        using var server = new LocalHttpServer(_ => (200, """
            [{"id":"1","scope":"session","category":"web","urlPattern":"cheat.example","isActive":false},
             {"type":"program","id":"2"},
             {"id":"3","scope":"school","category":"ai","urlPattern":"*.chat.example"}]
            """));
        var token = BackendTestData.Token();
        using var http = new HttpClient { BaseAddress = server.BaseUrl };
        var client = new ProctoringWebBlocklistClient(http, await BackendTestData.TokensAsync(token));

        // The space in the session id is percent-encoded in the query.
        var entries = await client.FetchAsync("S 1");

        Assert.Equal([new("session", "web", "cheat.example", false), new ProctoringBlocklistEntry("school", "ai", "*.chat.example")], entries);
        var request = Assert.Single(server.Requests);
        Assert.Equal(("GET", "/proctoring/blocklist/effective?sessionId=S%201", "Bearer " + token), (request.Method, request.Url, request.Authorization));
    }

    [Fact]
    public async Task WebBlocklistClient_OneMalformedRow_DiscardsWholeList()
    {
        // A web row without a urlPattern.
        using var server = new LocalHttpServer(_ => (200, """[{"id":"1","scope":"session","category":"web"}]"""));
        using var http = new HttpClient { BaseAddress = server.BaseUrl };
        var client = new ProctoringWebBlocklistClient(http, await BackendTestData.TokensAsync());

        // Null, not an empty list, so a failed fetch stays distinct from a session with no blocked
        // entries.
        Assert.Null(await client.FetchAsync("S1"));
    }

    [Fact]
    public async Task CheckinPhotoUploader_PostsPhotoToSessionStudentRoute()
    {
        using var server = new LocalHttpServer(_ => (201, "{}"));
        var token = BackendTestData.Token();
        var rig = new ProctoringRig("waiting");
        // No BaseAddress: the uploader builds its URL from RestApiOptions.
        using var http = new HttpClient();
        var uploader = new CheckinPhotoUploader(http, await BackendTestData.TokensAsync(token),
            new RestApiOptions { BaseUrl = server.BaseUrl }, rig.Sessions);

        var result = await uploader.UploadAsync("S1", "c1", Jpeg, CancellationToken.None);

        // 201 Created counts as uploaded.
        Assert.Equal(new CheckinPhotoUploadResult(true, "uploaded"), result);
        var request = Assert.Single(server.Requests);
        Assert.Equal(("POST", "/proctoring/S1/students/c1/photo", "Bearer " + token), (request.Method, request.Url, request.Authorization));
        // The base64 photo appears in the body as given.
        Assert.Contains(Jpeg, request.Body);
    }

    [Fact]
    public async Task CheckinPhotoUploader_RejectedStatus_IsNotRetried()
    {
        using var server = new LocalHttpServer(_ => (403, "{}"));
        using var http = new HttpClient();
        var uploader = new CheckinPhotoUploader(http, await BackendTestData.TokensAsync(),
            new RestApiOptions { BaseUrl = server.BaseUrl }, new ProctoringRig().Sessions);

        var result = await uploader.UploadAsync("S1", "c1", Jpeg, CancellationToken.None);

        Assert.Equal(new CheckinPhotoUploadResult(false, "upload_rejected"), result);
        // One request only: a 403 is final.
        Assert.Single(server.Requests);
    }

    [Fact]
    public async Task CheckinPhotoUploader_NotAJpeg_SendsNothing()
    {
        using var server = new LocalHttpServer(_ => (201, "{}"));
        using var http = new HttpClient();
        var uploader = new CheckinPhotoUploader(http, await BackendTestData.TokensAsync(),
            new RestApiOptions { BaseUrl = server.BaseUrl }, new ProctoringRig().Sessions);

        var result = await uploader.UploadAsync("S1", "c1", Convert.ToBase64String("GIF89a"u8.ToArray()), CancellationToken.None);

        Assert.Equal(new CheckinPhotoUploadResult(false, "invalid_photo"), result);
        // The structural check fails before any request is made.
        Assert.Empty(server.Requests);
    }

    [Fact]
    public async Task RestApiClient_ResolvesRoutesUnderBasePath_WithBearerToken()
    {
        // screenLocked comes as the string "1" and reads as true below.
        using var server = new LocalHttpServer(url => url.StartsWith("/v3/classrooms/active")
            ? (200, """{"classroom":{"classroomId":"r1","groupId":"g1","screenLocked":"1"}}""")
            : url.StartsWith("/v3/programs") ? (200, """{"programs":[]}""") : (404, ""));
        var token = BackendTestData.Token();
        // The base ends in "v3" with no trailing slash, and the request URLs below show routes
        // still go under it.
        var options = RestApiOptions.FromEnvironment(name => name == RestApiOptions.ApiBaseUrlEnvVar ? server.BaseUrl + "v3" : null);
        using var http = new HttpClient();
        var rest = new RestApiClient(http, await BackendTestData.TokensAsync(token), options);

        var active = await rest.GetActiveClassroomAsync("c 1", CancellationToken.None);
        var programs = await rest.GetProgramsAsync(CancellationToken.None);
        var configs = await rest.GetProgramconfigsByGroupIdAsync("g1", CancellationToken.None);

        Assert.Equal(("r1", "g1", true), (active?.Classroom?.ClassroomId, active?.Classroom?.GroupId, active?.Classroom?.ScreenLocked == true));
        Assert.Empty(programs);
        Assert.Empty(configs); // 404 reads as no rows
        // The space in the client id is percent-encoded too.
        Assert.Equal(["/v3/classrooms/active?clientId=c%201", "/v3/programs", "/v3/programconfigs?groupId=g1"], server.Requests.Select(r => r.Url));
        Assert.All(server.Requests, r => Assert.Equal("Bearer " + token, r.Authorization));
    }
}
