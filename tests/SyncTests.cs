/*
 * Runs the flag sync over a loopback lobby, checking what this player sends and how flags from
 * others are handled. Join resets the game, joins once as player 1 and empties the peer socket.
 * Receive decodes one datagram as FlagData, and Count drains and counts them. Net.Send injects
 * messages as a player would, with kind 0 placing or moving a flag and kind 1 removing it. Remote
 * reads a kinematic rigidbody as a flag driven by another player.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using LabFusion.Network;
using UnityEngine;
using WelvaNex;
using Xunit;

public class SyncTests
{
    const int Port = 47321, PeerPort = 47322;
    // Another player's socket, reading what this one sends.
    static readonly UdpClient Peer = new UdpClient(new IPEndPoint(IPAddress.Loopback, PeerPort)) { Client = { ReceiveTimeout = 1000 } };

    // The lobby holds this player, as player 1, and the peer; what player 1 sends also comes back
    // to it, as another player's messages would.
    static void Join()
    {
        Game.Reset();
        // The server outlives each test, so only the first Join connects; later calls just reset
        // and drain leftover messages.
        if (!NetworkInfo.HasServer) NetworkInfo.Join(1, Port, Port, PeerPort);
        while (Peer.Available > 0) Receive();
    }

    static FlagData Receive()
    {
        IPEndPoint from = null;
        // Peer.Receive blocks for up to the one-second timeout, so a message that never comes
        // fails the test instead of hanging it.
        return new ReceivedMessage(Peer.Receive(ref from)).ReadData<FlagData>();
    }

    static int Count()
    {
        int n = 0;
        for (; Peer.Available > 0; n++) Receive();
        return n;
    }

    /// <summary>
    /// Twelve floats per pole: the position, an identity rotation as x, y, z, w, and five zeros.
    /// </summary>
    static float[] PoleAt(float x, float y, float z) => new float[] { x, y, z, 0, 0, 0, 1, 0, 0, 0, 0, 0 };

    static bool Remote(GameObject pole) => pole.GetComponent<Rigidbody>().isKinematic;

    [Fact]
    public void OwnFlagsGoToTheLobbyOftenerWhileHeldAndTheirDeletionToo()
    {
        Join();
        Host.Press("WelvaNex/Europe/Germany");
        Host.Frames(1, false);
        var d = Receive();
        Assert.Equal((0, 1, 1, "Germany"), (d.Kind, d.Owner, d.Pole, d.Country));
        // Rounding to four places lets the spawn pose compare exactly: position (0, 0.05, 0.75)
        // and identity rotation.
        Assert.Equal(new[] { 0, 0.05f, 0.75f, 0, 0, 0, 1 }, d.P.Take(7).Select(v => MathF.Round(v, 4)));

        Host.Frames(100, false);
        // Over 100 idle frames after the spawn message, only one more message comes.
        Assert.Equal(1, Count());
        Game.Grab("right", new Vector3(0.05f, 1.2f, 0.75f));
        // Messages sent around the grab itself are drained, so the next count covers only holding.
        Count();
        Host.Frames(90, false);
        // Held for 90 frames, the flag sends 13 to 17 messages, about one every six frames.
        Assert.InRange(Count(), 13, 17);

        Host.Press("WelvaNex/Delete All Flags");
        // Deleting sends kind 1 carrying the flag's own id.
        Assert.Equal((1, d.Id), (Receive().Kind, d.Id));
    }

    [Fact]
    public void AnotherPlayersFlagAppearsFollowsTheirMovesAndGoesWhenTheyRemoveIt()
    {
        Join();
        Net.Send(0, 2, 501, true, "Italy", PoleAt(1, 0, 2), true);
        Host.Frames(1, false);
        var flag = Game.Flag("WigglesFlag_Italy");
        Game.Near(new Vector3(1, 0, 2), flag.transform.position);
        Assert.True(Remote(flag));

        Net.Send(0, 2, 501, true, "Italy", PoleAt(1.5f, 0, 2), false);
        // After a move message, the flag reaches the new spot within 60 frames.
        Host.Frames(60, false);
        Game.Near(new Vector3(1.5f, 0, 2), flag.transform.position);

        Net.Send(1, 2, 501, true, "Italy", PoleAt(1.5f, 0, 2), true);
        Host.Frames(1, false);
        Assert.Empty(Host.Scene());
    }

    [Fact]
    public void EchoesBearingThisPlayersIdAreDropped()
    {
        Join();
        // A message whose owner is 1, this player's own id, creates nothing.
        Net.Send(0, 1, 502, true, "Spain", PoleAt(1, 0, 2), true);
        Host.Frames(1, false);
        Assert.Empty(Host.Scene());

        // Player 1's own flag comes back to it all the time, and stays its own.
        Host.Press("WelvaNex/Europe/Germany");
        Host.Frames(90, false);
        Assert.False(Remote(Assert.Single(Host.Scene())));
    }

    [Fact]
    public void ATakenFlagIsKeptThroughItsRemovalAndAnUnheardOneGoesAfter12Seconds()
    {
        Join();
        Net.Send(0, 2, 503, true, "Italy", PoleAt(0, 0.05f, 0.75f), true);
        Net.Send(0, 2, 504, true, "Spain", PoleAt(3, 0, 3), true);
        Host.Frames(1, false);
        var taken = Game.Flag("WigglesFlag_Italy");
        Game.Grab("right", new Vector3(0.05f, 1.2f, 0.75f));
        // Player 2 removes the flag while this player holds it, and the flag survives.
        Net.Send(1, 2, 503, true, "Italy", PoleAt(0, 0.05f, 0.75f), true);
        Host.Frames(1, false);
        Assert.True(taken != null);
        // Player 2's removal went to the peer as well; what follows is player 1's.
        Count();
        Host.Frames(6, false);
        // Within six frames this player announces flag 503 again, now under its own id, 1.
        var d = Receive();
        Assert.Equal((503, 1), (d.Id, d.Owner));

        Host.Frames(1090, false);
        // Spain has not been heard from since its first message and is gone by now, while the held
        // Italy stays.
        Assert.Equal(new[] { taken }, Host.Scene());
        Game.Hand("right", Vector3.one, 0);
        Host.Frames(1, false);
        // After the right hand changes, the flag stays this player's and is not remote.
        Assert.False(Remote(taken));
        // Its owner taking it back makes it theirs again.
        Net.Send(0, 2, 503, true, "Italy", PoleAt(0, 0.05f, 0.75f), true);
        Host.Frames(1, false);
        Assert.True(Remote(taken));
    }
}
