using System;
using System.Collections.Generic;
using System.Linq;

namespace DressmakerCoop {
    /// <summary>
    /// The shared campaign's rules on the host. Room rolls the whole state back when Apply returns
    /// an error, so an outcome a client must find in the state (a refused buy or stock change)
    /// travels in a receipt on a successful reply instead.
    /// </summary>
    public static class CampaignRules {
        const int MaxQueue = 32, MaxJournal = 10000;
        static readonly string[] HostOnly =
            { "campaign_start", "campaign_claim", "campaign_commit", "campaign_present" };
        /// <summary>
        /// Actions a connected partner approves before the host runs them.
        /// </summary>
        static readonly string[] Approved = { "finish", "submit", "sell", "gift" };

        public static string Apply(Snapshot state, string player, Message command) {
            if (Array.IndexOf(HostOnly, command.Kind) >= 0 && player != state.Host)
                return "not_host";
            var campaign = state.Campaign;
            if (command.Kind == "campaign_start") {
                if (campaign != null) return "campaign_exists";
                state.Campaign = Json.Copy(command.Campaign);
                return null;
            }
            if (campaign == null) return "no_campaign";
            switch (command.Kind) {
                case "campaign_request": return Request(state, campaign, player, command);
                case "campaign_approve": return Approve(state, campaign, player, command);
                case "campaign_claim": return Claim(state, campaign, command);
                case "campaign_present":
                    if (campaign.Busy == null) return "not_busy";
                    campaign.Presentation = Json.Copy(command.Presentation);
                    // Presenting with a control's id answers it, applied or not.
                    if (command.Target != null)
                        campaign.Controls.RemoveAll(c => c.Id == command.Target);
                    return null;
                case "campaign_control":
                    if (campaign.Busy == null) return "not_busy";
                    campaign.Controls.Add(new CampaignIntent {
                        Id = command.RequestId, Player = player, Action = command.Action,
                        Index = command.Index, PresentationRevision = command.Revision
                    });
                    return null;
                case "campaign_commit": return Commit(state, campaign, command);
                case "campaign_buy":
                    // A retried buy is recognised by its id and changes nothing.
                    if (campaign.Seen.Contains(command.RequestId)) return null;
                    if (campaign.Busy != null) return "campaign_busy";
                    if (JournalFull(campaign)) return "journal_full";
                    Record(campaign, command.RequestId, Buy(state, campaign, command));
                    return null;
                case "campaign_stock": return Stock(campaign, command);
                case "campaign_link": return Link(campaign, command);
                default: return "unknown_command";
            }
        }

        static bool JournalFull(CampaignState campaign) {
            return campaign.Seen.Count + campaign.Queue.Count >= MaxJournal;
        }

        static void Record(CampaignState campaign, string id, string error) {
            campaign.Seen.Add(id);
            campaign.Receipts.Add(new CampaignReceipt { Id = id, Error = error });
        }

        static bool Partnered(Snapshot state, string player) {
            return state.Players.Any(p => p.Id != player);
        }

        static string Request(Snapshot state, CampaignState campaign, string player, Message command) {
            var id = command.RequestId;
            if (campaign.Seen.Contains(id) || campaign.Busy == id ||
                campaign.Queue.Any(i => i.Id == id))
                return null;
            if (campaign.Queue.Count >= MaxQueue) return "campaign_queue_full";
            if (JournalFull(campaign)) return "journal_full";
            campaign.Queue.Add(new CampaignIntent {
                Id = id, Player = player, Action = command.Action, Asset = command.Asset,
                Index = command.Index, Design = Json.Copy(command.Design),
                Epoch = command.CampaignEpoch,
                Awaiting = Array.IndexOf(Approved, command.Action) >= 0 && Partnered(state, player)
            });
            return null;
        }

        /// <summary>
        /// The requester may approve its own request only once no partner is connected; either
        /// side may decline, which drops the request with a receipt naming who did.
        /// </summary>
        static string Approve(Snapshot state, CampaignState campaign, string player, Message command) {
            var intent = campaign.Queue.Find(i => i.Id == command.RequestId && i.Awaiting);
            if (intent == null) return "not_awaiting";
            if (command.Action == "decline") {
                campaign.Queue.Remove(intent);
                Record(campaign, intent.Id,
                    intent.Player == player ? "cancelled" : "declined_by_partner");
                return null;
            }
            if (intent.Player == player && Partnered(state, player)) return "partner_must_approve";
            intent.Awaiting = false;
            return null;
        }

        /// <summary>
        /// The claimed intent stays queued until its commit, so a claim cut off by a lost
        /// connection is claimed and run again.
        /// </summary>
        static string Claim(Snapshot state, CampaignState campaign, Message command) {
            if (campaign.Busy != null) return "campaign_busy";
            if (!campaign.Queue.Any(i => i.Id == command.RequestId && !i.Awaiting))
                return "not_found";
            if (state.Garments.Any(g => g.Cooperative && g.Parts.Any(p => p.Owner != null)))
                return "pieces_busy";
            campaign.Busy = command.RequestId;
            return null;
        }

        static string Commit(Snapshot state, CampaignState campaign, Message command) {
            if (campaign.Busy == null || campaign.Busy != command.RequestId) return "not_claimed";
            // Buys, stock changes and credits are refused while busy, so the host's copy is
            // still current.
            if (command.Revision != campaign.Revision) return "stale_revision";
            var intent = campaign.Queue.Find(i => i.Id == command.RequestId);
            campaign.Queue.Remove(intent);
            campaign.Busy = null;
            campaign.Presentation.Active = false;
            campaign.Controls.Clear();
            if (command.Action == "reject") {
                Record(campaign, command.RequestId,
                    string.IsNullOrEmpty(command.Target) ? "native_action_failed" : command.Target);
                return null;
            }
            var sent = Json.Copy(command.Campaign);
            var shape = Shape(state);
            if (sent.Progress != campaign.Progress) campaign.ProgressRevision++;
            campaign.Progress = sent.Progress;
            campaign.Gold = sent.Gold;
            campaign.Completed = sent.Completed;
            campaign.ActiveQuest = sent.ActiveQuest;
            campaign.ActiveName = sent.ActiveName;
            campaign.ProposedQuest = sent.ProposedQuest;
            campaign.Stock = sent.Stock;
            // A new catalog list tells Room to deliver it again, so an unchanged one is kept.
            if (!Json.Encode(sent.Catalog).SequenceEqual(Json.Encode(campaign.Catalog)))
                campaign.Catalog = sent.Catalog;
            campaign.Revision++;
            if (command.ReplaceDress) ReplaceWorkbench(state, command.WorkingDress);
            // Players merge a commit into the shop they have open, except one that changes the
            // commission or the dress's make: that one they reload.
            if (Shape(state) != shape) campaign.Epoch++;
            if (intent.Action == "finish") campaign.Finished++;
            Record(campaign, command.RequestId, null);
            return null;
        }

        static string Shape(Snapshot state) {
            var campaign = state.Campaign;
            var workbench = state.Garments.Find(g => g.Id == "workbench");
            var dress = workbench == null ? null : DressWire.Decode(workbench.Payload);
            return string.Join("|", campaign.ActiveQuest, campaign.ProposedQuest, campaign.Completed,
                dress == null ? "" : string.Join("/", dress.Bodice, dress.BodiceVariant,
                    dress.Skirt, dress.SkirtVariant, dress.Collar, dress.CollarVariant,
                    dress.Sleeves, dress.SleeveVariant, dress.Finished, dress.Panels.Count,
                    dress.Joins.Count));
        }

        static void ReplaceWorkbench(Snapshot state, Garment dress) {
            var index = state.Garments.FindIndex(g => g.Id == "workbench");
            long revision = 0;
            if (index >= 0) {
                revision = state.Garments[index].Revision;
                state.Garments.RemoveAt(index);
            } else {
                index = state.Garments.Count;
            }
            if (dress == null) return;
            var garment = Collaboration.Create(new Message {
                Garment = "workbench", Payload = dress.Payload, Topology = dress.Topology,
                Layout = dress.Layout, Table = dress.Table
            });
            // Clients skip a revision they have already applied.
            garment.Revision = revision + 1;
            state.Garments.Insert(index, garment);
        }

        static string Buy(Snapshot state, CampaignState campaign, Message command) {
            var entry = campaign.Catalog.Find(e => e.Key == command.Asset);
            if (entry == null) return "item_unavailable";
            var cost = (long)Math.Ceiling(entry.Cost * (double)command.Amount);
            if (cost > campaign.Gold) return "not_enough_gold";
            // The roll on the cutting table is the whole stock of its fabric.
            var workbench = state.Garments.Find(g => g.Id == "workbench");
            var onTable = workbench != null && "fabric/" + workbench.Table.Fabric == command.Asset;
            if (onTable && workbench.Parts.Any(p => p.Resource == "table" && p.Owner != null))
                return "fabric_in_use";
            campaign.Gold -= (int)cost;
            var stock = campaign.Stock.Find(s => s.Key == command.Asset);
            if (stock == null) campaign.Stock.Add(stock = new StockEntry { Key = command.Asset });
            stock.Quantity += command.Amount;
            if (onTable) {
                workbench.Table.Length = stock.Quantity;
                workbench.Revision++;
            }
            campaign.Revision++;
            return null;
        }

        /// <summary>
        /// A change that would take more than is in stock is refused in a receipt, and its decor
        /// lease is marked so that the lease's next edit fails.
        /// </summary>
        static string Stock(CampaignState campaign, Message command) {
            if (campaign.Busy != null) return "campaign_busy";
            var stock = campaign.Stock.Find(s => s.Key == command.Asset);
            var quantity = (stock == null ? 0f : stock.Quantity) + command.Amount;
            if (quantity < -0.001f) {
                campaign.Receipts.Add(new CampaignReceipt {
                    Id = command.RequestId, Error = "not_enough_stock"
                });
                if (!campaign.InvalidLeases.Contains(command.Lease))
                    campaign.InvalidLeases.Add(command.Lease);
                return null;
            }
            if (stock == null) campaign.Stock.Add(stock = new StockEntry { Key = command.Asset });
            stock.Quantity = Math.Max(0f, quantity);
            campaign.Revision++;
            return null;
        }

        /// <summary>
        /// A credit carries the link's full total, so only the part above what was credited
        /// before is paid.
        /// </summary>
        static string Link(CampaignState campaign, Message command) {
            var link = campaign.Links == null ? null :
                campaign.Links.Find(l => l.Id == command.Target);
            switch (command.Action) {
                case "set":
                    if (campaign.Links == null) campaign.Links = new List<ExternalLink>();
                    if (link == null)
                        campaign.Links.Add(link = new ExternalLink { Id = command.Target });
                    link.Code = command.Asset;
                    link.Credited = command.Total;
                    return null;
                case "remove":
                    if (link != null) campaign.Links.Remove(link);
                    return null;
                case "credit":
                    if (link == null) return "not_found";
                    if (campaign.Busy != null) return "campaign_busy";
                    if (command.Total <= link.Credited) return null;
                    campaign.Gold = (int)Math.Min(int.MaxValue, campaign.Gold + command.Total - link.Credited);
                    link.Credited = command.Total;
                    campaign.Revision++;
                    return null;
                default:
                    return "unknown_command";
            }
        }
    }
}
