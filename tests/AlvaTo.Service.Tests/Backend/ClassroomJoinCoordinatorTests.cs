#pragma warning disable CA1416 // the coordinator is marked Windows-only; its logic runs anywhere
using System.Text.Json;
using AlvaTo.Service.Backend;
using AlvaTo.Service.Backend.Models;
using AlvaTo.Service.Policy;

namespace AlvaTo.Service.Tests.Backend;

public sealed class ClassroomJoinCoordinatorTests
{
    [Fact]
    public async Task Tick_JoinsLeavesAndSwitchesRoom_AsActiveClassroomChanges()
    {
        var tokens = await BackendTestData.TokensAsync();
        var socket = new FakeMediaSocket();
        await using var channel = await BackendTestData.ConnectedChannelAsync(tokens, socket);
        var rest = new FakeRestApiClient();
        using var policy = new PolicyEngine([], Serilog.Core.Logger.None);
        await using var coordinator = new ClassroomJoinCoordinator(channel, rest, tokens, policy, Serilog.Core.Logger.None);

        // The first tick joins r1 and switches the policy to FocusTime.
        rest.Active = new ActiveClassroomResponse { Classroom = new ActiveClassroom { ClassroomId = "r1", GroupId = "g1" } };
        await coordinator.TickAsync(CancellationToken.None);
        Assert.Equal("r1", coordinator.JoinedRoomId);
        Assert.Equal(PolicyMode.FocusTime, policy.Mode);

        // A different classroom must leave r1 before joining r2, as the emit order asserted below
        // shows.
        rest.Active = new ActiveClassroomResponse { Classroom = new ActiveClassroom { ClassroomId = "r2" } };
        await coordinator.TickAsync(CancellationToken.None);
        Assert.Equal("r2", coordinator.JoinedSession?.RoomId);

        // With no active classroom, the coordinator leaves the room and the policy returns to
        // Idle.
        rest.Active = null;
        await coordinator.TickAsync(CancellationToken.None);
        Assert.Null(coordinator.JoinedRoomId);
        Assert.Equal(PolicyMode.Idle, policy.Mode);

        // Every emitted payload must carry roomId; GetProperty throws if one does not.
        var sent = socket.Emitted.Select(e => $"{e.Event}:{JsonDocument.Parse(e.Payload).RootElement.GetProperty("roomId")}").ToArray();
        Assert.Equal(["join-room:r1", "leave-room:r1", "join-room:r2", "leave-room:r2"], sent);
        var join = JsonDocument.Parse(socket.Emitted.First().Payload).RootElement;
        // peerId and schoolId come from the token claims c1 and sch1.
        Assert.Equal("c1", join.GetProperty("peerId").GetString());
        Assert.Equal("sch1", join.GetProperty("schoolId").GetString());
    }

    [Fact]
    public async Task Tick_WithoutToken_JoinsNothing()
    {
        var tokens = await BackendTestData.TokensAsync();
        var socket = new FakeMediaSocket();
        await using var channel = await BackendTestData.ConnectedChannelAsync(tokens, socket);
        // The token is cleared after the socket is connected, so the only thing missing is the
        // token.
        await tokens.ClearAsync(CancellationToken.None);
        var rest = new FakeRestApiClient { Active = new ActiveClassroomResponse { Classroom = new ActiveClassroom { ClassroomId = "r1" } } };
        using var policy = new PolicyEngine([], Serilog.Core.Logger.None);
        await using var coordinator = new ClassroomJoinCoordinator(channel, rest, tokens, policy, Serilog.Core.Logger.None);

        await coordinator.TickAsync(CancellationToken.None);

        Assert.Null(coordinator.JoinedRoomId);
        Assert.Empty(socket.Emitted);
    }
}
