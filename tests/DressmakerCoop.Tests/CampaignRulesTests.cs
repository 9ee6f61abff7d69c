/*
 * Tests the Room's campaign rules directly, with no network. A Shop helper joins a host and a
 * guest, numbers each player's commands and applies them, then reads the state back through a
 * snapshot command. The tests cover who may send host-only kinds, approving or declining queued
 * requests, the claim, present and commit cycle the host runs for a request, finishing dresses,
 * buying with shared gold and stock, invalidating decor leases, and crediting link totals. Request
 * ids go into Seen, so sending the same id again is accepted without being applied twice.
 */
using System.Collections.Generic;
using System.Linq;
using DressmakerCoop;
using Xunit;

public class CampaignRulesTests
{
    sealed class Shop
    {
        public readonly Room Room = new Room();
        public readonly string Host, Guest;
        readonly Dictionary<string, long> sequence = new Dictionary<string, long>();

        public Shop(bool started = true)
        {
            // The host's Join gets true and the guest's does not; Player is the id that later
            // commands are addressed from.
            Host = Room.Join("Host", true).Player;
            Guest = Room.Join("Guest").Player;
            // By default the host starts the campaign at once, and started: false lets a test send
            // the start itself.
            if (started) Assert.True(Do(Host, Start()).Ok);
        }

        public Reply Do(string player, Message command)
        {
            // A player with no entry reads 0, so each player's first command gets Sequence 1, then
            // 2, and so on, counted apart from the other player.
            sequence.TryGetValue(player, out var last);
            command.Sequence = sequence[player] = last + 1;
            return Room.Apply(player, command);
        }

        /// <summary>
        /// The snapshot goes straight to Room.Apply instead of through Do, so reading state takes
        /// no number from the host's sequence.
        /// </summary>
        public Snapshot State => Room.Apply(Host, new Message { Kind = "snapshot" }).State;
        public CampaignState Campaign => State.Campaign;
    }

    /// <summary>
    /// Starts a campaign with 100 gold and silk at 30 per unit, which the gold tests count from.
    /// </summary>
    static Message Start() => new Message
    {
        Kind = "campaign_start",
        Campaign = new CampaignState
        {
            Id = "0123456789abcdef", Progress = "fresh-coop-v1:x", Gold = 100,
            Catalog = { new ShopEntry { Key = "fabric/silk", Cost = 30 } }
        }
    };

    static Message Request(string id, string action) =>
        new Message { Kind = "campaign_request", RequestId = id, Action = action };

    static Message Buy(string id, float amount) =>
        new Message { Kind = "campaign_buy", RequestId = id, Asset = "fabric/silk", Amount = amount };

    /// <summary>
    /// This garment is sent as the working dress in commits; its payload encodes only a bodice.
    /// </summary>
    static Garment Dress() => new Garment
    {
        Payload = DressWire.Encode(new WireDress { Bodice = "b" }), Topology = new List<SeamTopology>(),
        Layout = new List<PanelLayout>(), Table = new CuttingTable()
    };

    [Fact]
    public void HostStartsACampaignAndGuestsMayNotSendHostKinds()
    {
        var shop = new Shop(started: false);
        // Each host-only kind sent by the guest gives not_host, even before any campaign exists.
        foreach (var kind in new[] { "campaign_start", "campaign_claim", "campaign_commit", "campaign_present" })
            Assert.Equal("not_host", shop.Do(shop.Guest, kind == "campaign_start" ? Start() : new Message { Kind = kind }).Error);
        var reply = shop.Do(shop.Host, Start());
        Assert.True(reply.Ok);
        Assert.Equal(100, reply.State.Campaign.Gold);
        // A second start is refused while a campaign is running.
        Assert.Equal("campaign_exists", shop.Do(shop.Host, Start()).Error);
    }

    [Fact]
    public void PartnerApprovesOrDeclinesARequestThatAwaitsApproval()
    {
        var shop = new Shop();
        Assert.True(shop.Do(shop.Guest, Request("a", "submit")).Ok);
        // The repeated id is accepted, but the queue still holds only one entry.
        Assert.True(shop.Do(shop.Guest, Request("a", "submit")).Ok);
        var queued = Assert.Single(shop.Campaign.Queue);
        Assert.True(queued.Awaiting);
        // The player who made the request can't approve it; only the partner can.
        Assert.Equal("partner_must_approve", shop.Do(shop.Guest, new Message { Kind = "campaign_approve", RequestId = "a", Action = "approve" }).Error);
        Assert.True(shop.Do(shop.Host, new Message { Kind = "campaign_approve", RequestId = "a", Action = "approve" }).Ok);
        Assert.False(shop.Campaign.Queue[0].Awaiting);
        // An approved request no longer awaits approval, so declining it now fails.
        Assert.Equal("not_awaiting", shop.Do(shop.Host, new Message { Kind = "campaign_approve", RequestId = "a", Action = "decline" }).Error);

        shop.Do(shop.Guest, Request("b", "sell"));
        // A decline drops the request from the queue but records its id in Seen, with a receipt
        // giving the reason.
        Assert.True(shop.Do(shop.Host, new Message { Kind = "campaign_approve", RequestId = "b", Action = "decline" }).Ok);
        var campaign = shop.Campaign;
        Assert.DoesNotContain(campaign.Queue, i => i.Id == "b");
        Assert.Contains("b", campaign.Seen);
        Assert.Equal("declined_by_partner", campaign.Receipts.Single(r => r.Id == "b").Error);
    }

    [Fact]
    public void HostClaimsPresentsTakesControlAndCommits()
    {
        var shop = new Shop();
        shop.Do(shop.Guest, Request("bell", "bell"));
        // A bell request doesn't wait for approval.
        Assert.False(shop.Campaign.Queue[0].Awaiting);
        // Presenting is refused until a request has been claimed.
        Assert.Equal("not_busy", shop.Do(shop.Host, new Message { Kind = "campaign_present", Presentation = new CampaignPresentation() }).Error);
        Assert.True(shop.Do(shop.Host, new Message { Kind = "campaign_claim", RequestId = "bell" }).Ok);
        Assert.Equal("campaign_busy", shop.Do(shop.Host, new Message { Kind = "campaign_claim", RequestId = "bell" }).Error);
        // While a claim is open, a second claim and a guest's buy are both refused as
        // campaign_busy.
        Assert.Equal("campaign_busy", shop.Do(shop.Guest, Buy("x", 1)).Error);

        // The guest's dialogue choice is stored with the presentation revision it answered, here
        // 7.
        Assert.True(shop.Do(shop.Guest, new Message { Kind = "campaign_control", RequestId = "c", Action = "option", Index = 1, Revision = 7 }).Ok);
        var control = Assert.Single(shop.Campaign.Controls);
        Assert.Equal(7, control.PresentationRevision);
        var shown = new CampaignPresentation { Active = true, Revision = 8, Text = "Hello", Options = { "Yes" } };
        // Presenting with Target set to the control's id clears that control.
        Assert.True(shop.Do(shop.Host, new Message { Kind = "campaign_present", Presentation = shown, Target = "c" }).Ok);
        var campaign = shop.Campaign;
        Assert.Empty(campaign.Controls);
        Assert.Equal("Hello", campaign.Presentation.Text);

        var captured = Json.Copy(campaign);
        captured.Gold = 250;
        captured.ProposedQuest = "quest";
        // A commit must carry the current revision; one ahead is rejected as stale.
        var stale = new Message { Kind = "campaign_commit", RequestId = "bell", Revision = campaign.Revision + 1, Campaign = captured };
        Assert.Equal("stale_revision", shop.Do(shop.Host, stale).Error);
        var commit = new Message
        {
            Kind = "campaign_commit", RequestId = "bell", Revision = campaign.Revision, Campaign = captured,
            ReplaceDress = true, WorkingDress = Dress()
        };
        // The commit applies the captured gold and quest, ends the claim and presentation, and
        // moves both Revision and Epoch up by one. It also turns the workbench garment
        // cooperative.
        var reply = shop.Do(shop.Host, commit);
        Assert.True(reply.Ok);
        var after = reply.State.Campaign;
        Assert.Null(after.Busy);
        Assert.Empty(after.Queue);
        Assert.False(after.Presentation.Active);
        Assert.Equal(new[] { "bell" }, after.Seen);
        Assert.Null(after.Receipts.Single(r => r.Id == "bell").Error);
        Assert.Equal((250, "quest"), (after.Gold, after.ProposedQuest));
        Assert.Equal(campaign.Revision + 1, after.Revision);
        Assert.Equal(campaign.Epoch + 1, after.Epoch);
        Assert.True(reply.State.Garments.Single(g => g.Id == "workbench").Cooperative);
    }

    [Fact]
    public void FinishCommitCountsADressAndRejectRecordsTheReason()
    {
        var shop = new Shop();
        // This first collaborate creates the workbench garment.
        var dress = new Message { Kind = "collaborate", Garment = "workbench", Payload = Dress().Payload, Topology = new List<SeamTopology>(), Layout = new List<PanelLayout>(), Table = new CuttingTable() };
        Assert.True(shop.Do(shop.Host, dress).Ok);
        var revision = shop.State.Garments[0].Revision;
        shop.Do(shop.Host, Request("f", "finish"));
        shop.Do(shop.Host, Request("g", "finish"));
        // The host's own finish waits for the connected guest, who approves it.
        shop.Do(shop.Guest, new Message { Kind = "campaign_approve", RequestId = "f", Action = "approve" });
        var locked = shop.Do(shop.Guest, new Message { Kind = "part_lock", Garment = "workbench", Resources = new[] { "decor" } });
        // While any piece of the garment is locked, the host can't claim the finish.
        Assert.Equal("pieces_busy", shop.Do(shop.Host, new Message { Kind = "campaign_claim", RequestId = "f" }).Error);
        var token = locked.State.Garments[0].Parts.Single(p => p.Resource == "decor").Token;
        // The lease token from the lock reply is what unlocks the piece.
        shop.Do(shop.Guest, new Message { Kind = "part_unlock", Garment = "workbench", Lease = token });

        shop.Do(shop.Host, new Message { Kind = "campaign_claim", RequestId = "f" });
        var campaign = shop.Campaign;
        // A finish commit counts the dress and bumps the garment's revision but leaves Epoch as it
        // was, unlike the bell commit.
        var reply = shop.Do(shop.Host, new Message { Kind = "campaign_commit", RequestId = "f", Revision = campaign.Revision, Campaign = Json.Copy(campaign), ReplaceDress = true, WorkingDress = Dress() });
        Assert.Equal(1, reply.State.Campaign.Finished);
        Assert.Equal(campaign.Epoch, reply.State.Campaign.Epoch);
        Assert.True(reply.State.Garments[0].Revision > revision);

        shop.Do(shop.Guest, new Message { Kind = "campaign_approve", RequestId = "g", Action = "approve" });
        shop.Do(shop.Host, new Message { Kind = "campaign_claim", RequestId = "g" });
        campaign = shop.Campaign;
        // A reject sends its reason in Target. It is accepted, and the reason is stored as the
        // receipt's error.
        reply = shop.Do(shop.Host, new Message { Kind = "campaign_commit", RequestId = "g", Revision = campaign.Revision, Action = "reject", Target = "Finish cutting first" });
        Assert.True(reply.Ok);
        Assert.Equal("Finish cutting first", reply.State.Campaign.Receipts.Single(r => r.Id == "g").Error);
        // A rejection changes neither the finished count nor the revision.
        Assert.Equal((1, campaign.Revision), (reply.State.Campaign.Finished, reply.State.Campaign.Revision));
    }

    [Fact]
    public void BuyChargesOnceAndReportsTooLittleGoldInAReceipt()
    {
        var shop = new Shop();
        // 2 units × 30 = 60 from 100 leaves 40; repeating the id "one" charges nothing more.
        Assert.True(shop.Do(shop.Guest, Buy("one", 2)).Ok);
        shop.Do(shop.Guest, Buy("one", 2));
        var campaign = shop.Campaign;
        Assert.Equal(40, campaign.Gold);
        Assert.Equal(2f, campaign.Stock.Single(s => s.Key == "fabric/silk").Quantity);

        // Another 60 exceeds the 40 left. The reply is still Ok, but the receipt records
        // not_enough_gold and the gold is unchanged.
        var reply = shop.Do(shop.Guest, Buy("two", 2));
        Assert.True(reply.Ok);
        Assert.Contains("two", reply.State.Campaign.Seen);
        Assert.Equal("not_enough_gold", reply.State.Campaign.Receipts.Single(r => r.Id == "two").Error);
        Assert.Equal(40, reply.State.Campaign.Gold);
    }

    [Fact]
    public void BuyOfTheRollOnTheTableGrowsItUnlessItIsBeingCut()
    {
        var shop = new Shop();
        // Putting silk on the table makes it match the bought asset fabric/silk.
        shop.Do(shop.Host, new Message { Kind = "collaborate", Garment = "workbench", Payload = Dress().Payload, Topology = new List<SeamTopology>(), Layout = new List<PanelLayout>(), Table = new CuttingTable { Fabric = "silk" } });
        var reply = shop.Do(shop.Guest, Buy("one", 1));
        // The roll on the table grows by the unit bought.
        Assert.Equal(1f, reply.State.Garments[0].Table.Length);
        // Locking the table marks the roll as being cut.
        shop.Do(shop.Host, new Message { Kind = "part_lock", Garment = "workbench", Resources = new[] { "table" } });
        reply = shop.Do(shop.Guest, Buy("two", 1));
        Assert.Equal("fabric_in_use", reply.State.Campaign.Receipts.Single(r => r.Id == "two").Error);
        // Only the first buy was charged: 100 − 30 = 70.
        Assert.Equal(70, reply.State.Campaign.Gold);
    }

    [Fact]
    public void StockShortfallMarksTheDecorLeaseInAReceipt()
    {
        var shop = new Shop();
        var reply = shop.Do(shop.Guest, new Message { Kind = "campaign_stock", RequestId = "s", Asset = "accessory/bow", Amount = 3, Lease = "t" });
        Assert.Equal(3f, reply.State.Campaign.Stock.Single(s => s.Key == "accessory/bow").Quantity);
        // Taking 4 from a stock of 3 fails. The failure is noted in the receipt, and the lease t
        // is listed as invalid.
        reply = shop.Do(shop.Guest, new Message { Kind = "campaign_stock", RequestId = "u", Asset = "accessory/bow", Amount = -4, Lease = "t" });
        Assert.True(reply.Ok);
        Assert.Equal("not_enough_stock", reply.State.Campaign.Receipts.Single(r => r.Id == "u").Error);
        Assert.Equal(new[] { "t" }, reply.State.Campaign.InvalidLeases);
        Assert.Equal(3f, reply.State.Campaign.Stock.Single(s => s.Key == "accessory/bow").Quantity);
    }

    [Fact]
    public void LinkCreditedTwiceWithTheSameTotalAddsGoldOnce()
    {
        var shop = new Shop();
        // Crediting an unknown link fails as not_found.
        Assert.Equal("not_found", shop.Do(shop.Guest, new Message { Kind = "campaign_link", Action = "credit", Target = "l", Total = 50 }).Error);
        // Setting the link at a total of 20 credits those 20 at once.
        Assert.True(shop.Do(shop.Guest, new Message { Kind = "campaign_link", Action = "set", Target = "l", Asset = "code", Total = 20 }).Ok);
        shop.Do(shop.Guest, new Message { Kind = "campaign_link", Action = "credit", Target = "l", Total = 50 });
        // The first credit at a total of 50 adds only the 30 beyond 20, and the repeat adds
        // nothing: 100 + 20 + 30 = 130.
        var reply = shop.Do(shop.Guest, new Message { Kind = "campaign_link", Action = "credit", Target = "l", Total = 50 });
        Assert.True(reply.Ok);
        Assert.Equal(130, reply.State.Campaign.Gold);
        Assert.Equal(50, reply.State.Campaign.Links.Single().Credited);
    }
}
