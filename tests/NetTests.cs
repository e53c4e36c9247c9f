/*
 * Checks the host side of the bots' Photon traffic through hooks on PhotonNetwork: AddPlayer adds
 * a client, SentEvents records outgoing events, and Deliver injects incoming ones. Event codes are
 * offsets from BotConfig.EventCodeBase: the base code carries bot state, and the base plus 3
 * carries a version hello.
 */
using System.Linq;
using ExitGames.Client.Photon;
using Example;
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace RepoBots.Tests;

[Collection("Game")]
public class NetTests
{
    [Fact]
    public void TheHostStreamsBotsHearsHellosAndWarnsAboutOtherVersionsAndUnmoddedPlayers()
    {
        var world = Bots.World(botCount: 1);
        world.Wait(7f);
        var bot = BotRegistry.Bots.Single();
        var client = PhotonNetwork.AddPlayer("Client");
        // Counting the sent events first lets the check look only at events sent after the client
        // joined.
        int sent = PhotonNetwork.SentEvents.Count;
        world.Wait(1f);
        // In the last state event, element 0 is the bot's view ID and element 1 is a position
        // within 0.5 units of the bot.
        var state = PhotonNetwork.SentEvents.Skip(sent).Last(e => e.code == BotConfig.EventCodeBase.Value);
        var data = (object[])state.content;
        Assert.Equal(bot.ViewId, data[0]);
        Assert.True(Vector3.Distance(bot.Avatar.transform.position, (Vector3)data[1]) < 0.5f);
        Assert.Equal(Photon.Realtime.ReceiverGroup.Others, state.receivers);

        // A hello of another version: the host warns.
        PhotonNetwork.Deliver(new EventData { Code = (byte)(BotConfig.EventCodeBase.Value + 3), CustomData = new object[] { "0.7.1" }, Sender = client.ActorNumber });
        Assert.True(world.Logged($"Player #{client.ActorNumber} runs RepoBots 0.7.1, you run 0.7.2. Versions should match."));

        // A state event from a player who is not the master is ignored.
        var at = bot.Avatar.transform.position;
        // This has the same shape as a state event but would move the bot far away. It is sent by
        // the client, not the master.
        var fake = new object[] { bot.ViewId, new Vector3(50f, 0f, 50f), Quaternion.identity, Vector3.zero, Quaternion.identity, Vector3.zero, Vector3.zero, Vector3.zero, 0 };
        PhotonNetwork.Deliver(new EventData { Code = BotConfig.EventCodeBase.Value, CustomData = fake, Sender = client.ActorNumber });
        world.Frame();
        Assert.True(Vector3.Distance(at, bot.Avatar.transform.position) < 1f);

        // A player without the mod is named after the next roster fill.
        world.Run("join Sam");
        // Sam is added by command without a hello, and loading a level triggers the roster fill
        // that names him.
        world.Run("level level");
        Assert.True(world.WaitUntil(() => world.Logged("These players don't seem to have RepoBots (bots will look frozen for them): Sam"), 10f));
    }
}
