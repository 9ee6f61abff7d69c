/*
 * Exercises Room's part-locking protocol on a shared "workbench" garment, driving every command
 * through Send, which fills in the garment and a per-player sequence number before calling
 * Room.Apply. The tests expect several behaviours. A seam lock also claims the panels its topology
 * joins. A partner's overlapping lock is refused as part_busy, and the whole request fails. An
 * edit changes only the parts its lease covers. Release, part_unlock and Leave free parts, and
 * malformed payloads or indices give invalid_part_state. The last test repeats the busy check over
 * a SessionHost with two SessionClients on loopback.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using DressmakerCoop;
using Xunit;

public class CollaborationTests
{
    /// <summary>
    /// xUnit builds a new instance for each Fact, so every test starts with an empty Room and empty
    /// sequence counters.
    /// </summary>
    readonly Room room = new Room();
    /// <summary>
    /// Last sequence number sent by each player; a missing entry reads as 0, so a player's first
    /// counted command carries 1.
    /// </summary>
    readonly Dictionary<string, long> sequences = new Dictionary<string, long>();
    readonly string a, b;

    public CollaborationTests()
    {
        // a and b are the player ids that Join returns, and they are the keys Send uses.
        a = room.Join("Ada", true).Player;
        b = room.Join("Bea").Player;
    }

    // Three panels, seam 0 joins panels 0 and 1, seam 1 joins panel 2 to nothing.
    static WireDress Dress()
    {
        var dress = new WireDress { Bodice = "bodice", MannequinColor = "white", Bust = 80 };
        for (var i = 0; i < 3; i++) dress.Panels.Add(new WirePanel { Fabric = "silk" });
        for (var i = 0; i < 2; i++) dress.Joins.Add(new WireJoin());
        dress.Accessories.Add(new WireAccessory { Definition = "bow", Scale = 1 });
        return dress;
    }

    static List<PanelLayout> Layout(float x) =>
        Enumerable.Range(0, 3).Select(i => new PanelLayout { Index = i, Position = new WireVector { X = x } }).ToList();

    static Message Collaborate(string payload) => new Message
    {
        Kind = "collaborate", Garment = "workbench", Payload = payload,
        Topology = new List<SeamTopology> { new SeamTopology { A = 0, B = 1 }, new SeamTopology { A = 2, B = -1 } },
        Layout = Layout(0), Table = new CuttingTable { Fabric = "silk", Length = 3 }
    };

    Reply Send(string player, Message command)
    {
        // ??= keeps a garment the caller set explicitly and defaults only when none was given.
        command.Garment ??= "workbench";
        sequences.TryGetValue(player, out var sequence);
        // Snapshots neither carry nor advance a sequence; any other kind gets the previous value
        // plus one, counted separately per player (Ada 1, 2, 3 while Bea has her own 1, 2).
        if (command.Kind != "snapshot") command.Sequence = sequences[player] = sequence + 1;
        return room.Apply(player, command);
    }

    /// <summary>
    /// Single throws unless exactly one garment has the workbench id.
    /// </summary>
    static Garment Bench(Reply reply) => reply.State.Garments.Single(g => g.Id == "workbench");

    string Lock(string player, params string[] resources)
    {
        var reply = Send(player, new Message { Kind = "part_lock", Resources = resources });
        Assert.True(reply.Ok, reply.Error);
        return Bench(reply).Parts.First(p => p.Owner == player && resources.Contains(p.Resource)).Token;
    }

    static string Owner(Reply reply, string resource) => Bench(reply).Parts.Single(p => p.Resource == resource).Owner;

    [Fact]
    public void SharedDressLocksRefusePartner()
    {
        var created = Send(a, Collaborate(DressWire.Encode(Dress())));
        Assert.True(created.Ok, created.Error);
        // Parts are listed as panels, seams, decor, fit, table, then one per accessory, each by
        // index.
        Assert.Equal(new[] { "panel/0", "panel/1", "panel/2", "seam/0", "seam/1", "decor", "fit", "table", "accessory/0" },
            Bench(created).Parts.Select(p => p.Resource));
        Assert.All(Bench(created).Parts, p => Assert.Null(p.Owner));

        var before = Bench(Send(b, new Message { Kind = "snapshot" })).Revision;
        var token = Lock(a, "seam/0");
        var seen = Send(b, new Message { Kind = "snapshot" });
        Assert.True(Bench(seen).Revision > before);
        // Topology entry A = 0, B = 1 makes the seam/0 lock also claim panel/0 and panel/1.
        Assert.All(new[] { "seam/0", "panel/0", "panel/1" }, r => Assert.Equal(a, Owner(seen, r)));
        Assert.All(Bench(seen).Parts.Where(p => p.Owner == a), p => Assert.Equal(token, p.Token));

        Assert.Equal("part_busy", Send(b, new Message { Kind = "part_lock", Resources = new[] { "panel/1" } }).Error);
        Assert.Equal("part_busy", Send(b, new Message { Kind = "part_lock", Resources = new[] { "seam/1", "panel/0" } }).Error);
        Assert.Null(Owner(Send(b, new Message { Kind = "snapshot" }), "seam/1"));
        // seam/1 touches only panel 2 (B = -1), which nobody holds, so Bea can take it.
        Lock(b, "seam/1");

        Lock(a, "decor");
        // While Ada holds decor, an accessory is busy for Bea as well.
        Assert.Equal("part_busy", Send(b, new Message { Kind = "part_lock", Resources = new[] { "accessory/0" } }).Error);
    }

    [Fact]
    public void EditLandsOnlyWithinLease()
    {
        Send(a, Collaborate(DressWire.Encode(Dress())));
        var token = Lock(a, "panel/0");
        var changed = Dress();
        foreach (var panel in changed.Panels) panel.Cut = true;
        changed.Joins[0].Stitched = true;
        changed.Bust = 90;
        var patch = new DressPatch { Fit = true, Bust = 90, Accessories = new List<WireAccessory>() };
        patch.Panels.AddRange(changed.Panels.Select((p, i) => new IndexedPanel { Index = i, Panel = p }));
        patch.Joins.Add(new IndexedJoin { Index = 0, Join = changed.Joins[0] });
        var edit = Send(a, new Message
        {
            Kind = "part_edit", Lease = token, Patch = patch, LayoutPatch = Layout(5),
            Table = new CuttingTable { Fabric = "wool", Length = 1 }
        });
        Assert.True(edit.Ok, edit.Error);
        var shared = DressWire.Decode(Bench(edit).Payload);
        // Only panel 0, the leased one, becomes cut. Join 0 stays unstitched, bust stays 80, the
        // accessory list is not emptied and the table stays silk, because seam/0, fit, decor and
        // table were not leased.
        Assert.Equal(new[] { true, false, false }, shared.Panels.Select(p => p.Cut));
        Assert.False(shared.Joins[0].Stitched);
        Assert.Equal(80, shared.Bust);
        Assert.Single(shared.Accessories);
        // Layout moves only for index 0, to 5; panels 1 and 2 keep x = 0.
        Assert.Equal(new[] { 5f, 0f, 0f }, Bench(edit).Layout.Select(l => l.Position.X));
        Assert.Equal("silk", Bench(edit).Table.Fabric);

        // The full form, sent by a client that no longer sees its parts, is held to the lease too.
        var full = Send(a, new Message
        {
            Kind = "part_edit", Lease = Lock(a, "table", "fit"), Payload = DressWire.Encode(changed),
            Layout = Layout(7), Table = new CuttingTable { Fabric = "wool", Length = 1 }
        });
        // This lease covers table and fit, so bust 90 and the wool table land. The panel cuts stay
        // [true, false, false], and the layout stays at 5, 0, 0 although Layout(7) was sent.
        Assert.True(full.Ok, full.Error);
        shared = DressWire.Decode(Bench(full).Payload);
        Assert.Equal(90, shared.Bust);
        Assert.Equal(new[] { true, false, false }, shared.Panels.Select(p => p.Cut));
        Assert.Equal(new[] { 5f, 0f, 0f }, Bench(full).Layout.Select(l => l.Position.X));
        Assert.Equal("wool", Bench(full).Table.Fabric);
    }

    [Fact]
    public void SewingAndDecorFollowTheDress()
    {
        Send(a, Collaborate(DressWire.Encode(Dress())));
        var done = Dress();
        foreach (var panel in done.Panels) panel.Placed = true;
        foreach (var join in done.Joins) join.Stitched = true;
        var patch = new DressPatch();
        patch.Panels.AddRange(done.Panels.Select((p, i) => new IndexedPanel { Index = i, Panel = p }));
        patch.Joins.AddRange(done.Joins.Select((j, i) => new IndexedJoin { Index = i, Join = j }));
        var sewn = Send(a, new Message { Kind = "part_edit", Lease = Lock(a, "seam/0", "seam/1", "panel/2"), Patch = patch });
        // Locking both seams and panel/2 covers all three panels and both joins, so the fully
        // placed and stitched dress decodes with SewingComplete set.
        Assert.True(DressWire.Decode(Bench(sewn).Payload).SewingComplete);

        // Three beads replace the single bow; the decor lease covers the accessory list.
        var decor = new DressPatch { Accessories = Enumerable.Range(0, 3).Select(i => new WireAccessory { Definition = "bead" }).ToList() };
        var grown = Send(a, new Message { Kind = "part_edit", Lease = Lock(a, "decor"), Patch = decor, Release = true });
        Assert.Equal(3, DressWire.Decode(Bench(grown).Payload).Accessories.Count);
        // The part list follows the new accessory count, adding accessory/1 and accessory/2.
        Assert.Equal(3, Bench(grown).Parts.Count(p => p.Resource.StartsWith("accessory/")));
        // Release = true on the edit freed decor, so Bea can lock a new accessory.
        Lock(b, "accessory/2");
    }

    [Fact]
    public void ReleaseUnlockAndLeaveFreeParts()
    {
        Send(a, Collaborate(DressWire.Encode(Dress())));
        var token = Lock(a, "seam/0");
        var released = Send(a, new Message { Kind = "part_edit", Lease = token, Patch = new DressPatch(), Release = true });
        Assert.All(Bench(released).Parts, p => Assert.Null(p.Owner));
        // After release the old token no longer matches any part, and the edit is answered
        // lease_lost.
        Assert.Equal("lease_lost", Send(a, new Message { Kind = "part_edit", Lease = token, Patch = new DressPatch() }).Error);

        token = Lock(a, "seam/0");
        var revision = Bench(Send(b, new Message { Kind = "snapshot" })).Revision;
        // part_unlock frees the lease without an edit and still raises the revision.
        var unlocked = Send(a, new Message { Kind = "part_unlock", Lease = token });
        Assert.All(Bench(unlocked).Parts, p => Assert.Null(p.Owner));
        Assert.True(Bench(unlocked).Revision > revision);

        Lock(a, "panel/2", "table");
        room.Leave(a);
        // seam/1 claims panel 2, and Ada held both panel 2 and the table; this only succeeds
        // because Leave freed Ada's locks.
        Lock(b, "seam/1", "table");
    }

    [Fact]
    public void MalformedCommandsAreRefused()
    {
        Assert.Equal("invalid_part_state", Send(a, Collaborate("not a dress")).Error);
        var mismatched = Collaborate(DressWire.Encode(Dress()));
        // With one topology entry for a dress with two joins, the collaborate is refused.
        mismatched.Topology.RemoveAt(1);
        Assert.Equal("invalid_part_state", Send(a, mismatched).Error);
        // The failed collaborates created no garment.
        Assert.Empty(Send(a, new Message { Kind = "snapshot" }).State.Garments);

        Send(a, Collaborate(DressWire.Encode(Dress())));
        Assert.Equal("invalid_part_state", Send(a, new Message { Kind = "part_lock", Resources = new[] { "panel/-1" } }).Error);
        var lease = Lock(a, "panel/0");
        Assert.Equal("invalid_part_state", Send(a, new Message { Kind = "part_edit", Lease = lease, Payload = "not a dress" }).Error);
        var patch = new DressPatch();
        patch.Panels.Add(new IndexedPanel { Index = 0, Panel = new WirePanel { GrainQuality = float.NaN } });
        Assert.Equal("invalid_part_state", Send(a, new Message { Kind = "part_edit", Lease = lease, Patch = patch }).Error);
        // On the workbench garment, which Send fills in, the kind "update" is refused as
        // unknown_command.
        Assert.Equal("unknown_command", Send(a, new Message { Kind = "update" }).Error);
    }

    [Fact]
    public void SessionPeersShareLocks()
    {
        const string key = "collaboration-test-key";
        // Port 0 lets the host take a free port, read back through host.Port.
        using var host = new SessionHost(IPAddress.Loopback, 0, key, "build");
        using var ada = new SessionClient("127.0.0.1", host.Port, key, "build", "Ada");
        using var bea = new SessionClient("127.0.0.1", host.Port, key, "build", "Bea");
        Assert.True(ada.Send(Collaborate(DressWire.Encode(Dress()))).Ok);
        // SessionClient.Send does not go through this class's Send, so the garment is named
        // explicitly.
        Assert.True(ada.Send(new Message { Kind = "part_lock", Garment = "workbench", Resources = new[] { "seam/0" } }).Ok);
        var refused = bea.Send(new Message { Kind = "part_lock", Garment = "workbench", Resources = new[] { "panel/0" } });
        Assert.Equal("part_busy", refused.Error);
        // The refused reply still carries state, showing panel/0 owned by Ada's id from her
        // Welcome.
        Assert.Equal(ada.Welcome.Player, Bench(refused).Parts.Single(p => p.Resource == "panel/0").Owner);
    }
}
