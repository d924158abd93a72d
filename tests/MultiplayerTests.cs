/*
 * These tests cover network sync over the simulated PhotonNetwork. The master sends state calls to
 * the others with victim and descent arguments, and sends chute calls to all. A client accepts
 * state calls only from the master. A repeated state does not replay its entry effects, and a
 * client sends no state calls of its own.
 */
using System.Linq;
using Photon.Pun;
using Photon.Realtime;
using Pince;
using UnityEngine;
using Xunit;

public class MultiplayerTests
{
    [Fact]
    public void MasterSendsStateTargetsAndDescentToTheOthersAndEventsToAll()
    {
        var host = World.Level("[Pince]\nMissChance = 0\n");
        // Multiplayer mode with the default master keeps this instance as the master.
        GameManager.instance.gameMode = 1;
        var ai = World.Pince(new Vector3(6f, 0f, 3f));
        Assert.True(World.RunUntil(() => ai.state == PinceAI.State.Lift, 10f));
        var view = ai.GetComponent<PhotonView>().ViewID;
        var sent = PhotonNetwork.Outbox.Where(c => c.ViewID == view).ToList();
        Assert.Contains(sent, c => c.Method == "PinceChuteRPC" && c.Target == RpcTarget.All);
        var states = sent.Where(c => c.Method == "PinceStateRPC").ToList();
        Assert.All(states, c => Assert.Equal(RpcTarget.Others, c.Target));
        var lockCall = states.First(c => (int)c.Args[0] == (int)PinceAI.State.Lock);
        Assert.Equal(host.photonView.ViewID, lockCall.Args[1]);
        var descend = states.First(c => (int)c.Args[0] == (int)PinceAI.State.Descend);
        // The sixth argument is the descent length, which the client test shows ending up as
        // cableLen.
        Assert.True((float)descend.Args[5] > 3f);
        var lift = states.Last();
        // In the Lift call, the arguments after the state are the host's view ID, −1 and true.
        Assert.Equal(((int)PinceAI.State.Lift, host.photonView.ViewID, -1, true), ((int)lift.Args[0], (int)lift.Args[1], (int)lift.Args[2], (bool)lift.Args[3]));
    }

    [Fact]
    public void ClientFollowsTheMasterOnlyAndReplaysEntriesOnAChange()
    {
        var host = World.Level();
        var master = new Player(2);
        GameManager.instance.gameMode = 1;
        PhotonNetwork.MasterClient = master;
        var ai = World.Pince(new Vector3(6f, 0f, 3f));
        var view = ai.GetComponent<PhotonView>().ViewID;
        object[] State(PinceAI.State s, int victim, bool hold) => new object[] { (int)s, victim, -1, hold, new Vector3(3f, 0.9f, 3f), 3f };

        PhotonNetwork.Deliver(view, "PinceStateRPC", new Player(3), State(PinceAI.State.Lift, -1, true));
        // A state call from a player who is not the master is ignored, so the claw stays in Spawn.
        Assert.Equal(PinceAI.State.Spawn, ai.state);

        PhotonNetwork.Deliver(view, "PinceStateRPC", master, State(PinceAI.State.Descend, host.photonView.ViewID, false));
        PhotonNetwork.Deliver(view, "PinceStateRPC", master, State(PinceAI.State.Descend, host.photonView.ViewID, false));
        Assert.Equal(PinceAI.State.Descend, ai.state);
        Assert.Same(host, World.Field<PlayerAvatar>(ai, "victim"));
        // The same Descend delivered twice plays the drop sound only once.
        Assert.Single(AudioSource.Played, p => p.clip == "Drop drop.wav");
        Engine.Run(0.6f);
        Assert.Equal(3f, World.Field<float>(ai, "cableLen"), 2);

        PhotonNetwork.Deliver(view, "PinceStateRPC", master, State(PinceAI.State.Lift, 999, true));
        // An unknown view ID such as 999 leaves no victim.
        Assert.Null(World.Field<PlayerAvatar>(ai, "victim"));
        PhotonNetwork.Deliver(view, "PinceStateRPC", master, State(PinceAI.State.Carry, host.photonView.ViewID, true));
        Engine.Frame();
        // One frame into Carry, the victim's special grab powers are off.
        Assert.True(host.physGrabber.SpecialGrabPowersDisabled);

        PhotonNetwork.Deliver(view, "PinceEventRPC", master, 2);
        Assert.Contains(AudioSource.Played, p => p.clip == "Win win.wav");
        PhotonNetwork.Deliver(view, "PinceChuteRPC", master, new Vector3(20f, 0f, 20f));
        Assert.Contains(Engine.All<MeshFilter>(), f => f.name == "Pince Prize Chute" && f.transform.position == new Vector3(20f, 0f, 20f));
        // A client never sends state calls.
        Assert.DoesNotContain(PhotonNetwork.Outbox, c => c.ViewID == view && c.Method == "PinceStateRPC");
    }
}
