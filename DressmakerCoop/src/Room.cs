/*
 * Holds a shared room of at most two players as one Snapshot guarded by a single lock, and applies
 * each player's commands to it. Join and Leave manage seats and the host. Apply stores presence
 * updates directly. Every other command goes through per-player sequence checks, Mutate, a
 * rollback copy and optional persistence. Five version counters record which sections changed, so
 * Result can send a caller holding a Delivery only the garments and campaign pieces it has not yet
 * seen. Restored strips session-bound data from a saved snapshot, and Flush writes deferred
 * campaign changes through the persist callback.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace DressmakerCoop {
    public sealed class Room {
        /// <summary>
        /// Upper bound on one command payload's character length, checked in Mutate before any
        /// decoding; 128 * 1024 is 131072 characters.
        /// </summary>
        public const int MaxPayloadCharacters = 128 * 1024;
        /// <summary>
        /// Every public method takes this lock, directly or through Flush, so reads and writes of
        /// state, history and the version counters never interleave.
        /// </summary>
        readonly object gate = new object();
        /// <summary>
        /// When set, Mutate requires create/update/offer payloads to decode as dresses, and Leave
        /// deletes the garment whose id is "dress-" followed by the leaving player's id.
        /// </summary>
        readonly bool dressesOnly;
        /// <summary>
        /// Optional save callback. Apply calls it synchronously after campaign changes, and Flush
        /// calls it for deferred saves. Its IO and access exceptions become checkpoint_failed in
        /// Apply and are swallowed in Flush.
        /// </summary>
        readonly Action<Snapshot> persist;
        /// <summary>
        /// Set when a committed non-campaign command changed a room that has a campaign and a
        /// persist callback, but was not saved at once; cleared only after persist returns or on
        /// Replace.
        /// </summary>
        bool unsaved;
        /// <summary>
        /// Optional observer for unexpected exceptions thrown while applying a command; anything it
        /// throws itself is swallowed.
        /// </summary>
        public Action<Exception> Faults;
        Snapshot state = new Snapshot();
        /// <summary>
        /// Change counters compared with a caller's Delivery in Result; a bump marks that section
        /// as needing to be resent.
        /// </summary>
        long garmentsVersion, campaignVersion, catalogVersion, progressVersion, journalVersion;
        /// <summary>
        /// Per player id, the last accepted sequence, its encoded request and its reply. An id
        /// counts as joined exactly while it has an entry here.
        /// </summary>
        readonly Dictionary<string, History> history = new Dictionary<string, History>();

        /// <summary>
        /// A restore snapshot is sanitized by Restored; otherwise the room starts from a new
        /// Snapshot.
        /// </summary>
        public Room(bool dressesOnly = false, Snapshot restore = null,
                    Action<Snapshot> persist = null) {
            this.dressesOnly = dressesOnly;
            this.persist = persist;
            if (restore != null) state = Restored(restore);
        }

        static Snapshot Restored(Snapshot restore) {
            // Later steps modify the result of Json.Copy rather than restore itself.
            var snapshot = Json.Copy(restore);
            // Host, players, part owners and part tokens belong to the previous session, so they
            // are cleared, and only cooperative garments are kept.
            snapshot.Host = null;
            snapshot.Players.Clear();
            snapshot.Garments.RemoveAll(g => !g.Cooperative);
            foreach (var garment in snapshot.Garments) {
                foreach (var part in garment.Parts) {
                    part.Owner = null;
                    part.Token = null;
                }
                try {
                    // If normalization throws, the garment keeps its payload as stored and
                    // restoring continues.
                    garment.Payload = DressWire.Normalize(garment.Payload);
                } catch (Exception) {
                }
            }
            // Campaign session state is reset: no busy marker, no active presentation, no controls
            // and no invalid leases.
            if (snapshot.Campaign != null) {
                snapshot.Campaign.Busy = null;
                snapshot.Campaign.Presentation.Active = false;
                snapshot.Campaign.Controls.Clear();
                snapshot.Campaign.InvalidLeases.Clear();
            }
            return snapshot;
        }

        /// <summary>
        /// Replacement is refused while any player's cursor reports being in the shop; with no
        /// players it is allowed.
        /// </summary>
        public bool CanReplace() {
            lock (gate) {
                return !state.Players.Any(p => p.Cursor != null && p.Cursor.InShop);
            }
        }

        public string Replace(Snapshot restore) {
            lock (gate) {
                // gate is already held; C# locks are reentrant, so the nested lock in CanReplace
                // succeeds on this thread.
                if (!CanReplace()) return "players_in_shop";
                var snapshot = restore == null ? new Snapshot() : Restored(restore);
                // Connected players and the host carry over into the new state, so joined sessions
                // keep working after the swap.
                snapshot.Players = state.Players;
                snapshot.Host = state.Host;
                // Revision moves past both the old and the restored value. For example, old 7 and
                // restored 12 give 13, so clients never see it decrease.
                snapshot.Revision = Math.Max(state.Revision, snapshot.Revision) + 1;
                state = snapshot;
                // The replacement counts as saved, and every counter is bumped so each delivery
                // receives the whole new state.
                unsaved = false;
                garmentsVersion++;
                campaignVersion++;
                catalogVersion++;
                progressVersion++;
                journalVersion++;
                return null;
            }
        }

        public void FlushNow() { Flush(); }

        /// <summary>
        /// Without a delivery the whole state is copied. With one, players and header fields are
        /// always sent, but garments and campaign sections only when the caller's counters differ
        /// from the room's. The delivery is then overwritten with the current counters, so sharing
        /// one Delivery between two callers would let one consume the other's updates.
        /// </summary>
        Reply Result(bool ok, string error, string player,
                     Delivery delivery = null) {
            var result = new Reply { Ok = ok, Error = error, Player = player };
            if (delivery == null) {
                result.State = Json.Copy(state);
                return result;
            }
            result.State = new Snapshot {
                Host = state.Host, Revision = state.Revision,
                Players = Json.Copy(state.Players)
            };
            // For example, a delivery at 4 against a room at 5 gets the garment list; at 5 the
            // client is told to keep its copy.
            result.SameGarments = delivery.Garments == garmentsVersion;
            if (!result.SameGarments)
                result.State.Garments = Json.Copy(state.Garments);
            // The campaign counts as unchanged only when all four campaign-related counters match.
            result.SameCampaign = delivery.Campaign == campaignVersion &&
                delivery.Catalog == catalogVersion &&
                delivery.Progress == progressVersion &&
                delivery.Journal == journalVersion;
            var campaign = state.Campaign;
            // With no change, or no campaign, result.State.Campaign is not set.
            if (!result.SameCampaign && campaign != null) {
                result.SameCatalog = delivery.Catalog == catalogVersion;
                result.SameProgress = delivery.Progress == progressVersion;
                result.SameJournal = delivery.Journal == journalVersion;
                var catalog = campaign.Catalog;
                var progress = campaign.Progress;
                var seen = campaign.Seen;
                try {
                    // Unchanged sub-parts are nulled on the live campaign so the copy leaves them
                    // out. The finally restores them even if copying throws, because this is the
                    // room's real state.
                    if (result.SameCatalog) campaign.Catalog = null;
                    if (result.SameProgress) campaign.Progress = null;
                    if (result.SameJournal) campaign.Seen = null;
                    result.State.Campaign = Json.Copy(campaign);
                } finally {
                    campaign.Catalog = catalog;
                    campaign.Progress = progress;
                    campaign.Seen = seen;
                }
            }
            // Records what the caller now holds, so the next call with this delivery sends only
            // newer changes.
            delivery.Garments = garmentsVersion;
            delivery.Campaign = campaignVersion;
            delivery.Catalog = catalogVersion;
            delivery.Progress = progressVersion;
            delivery.Journal = journalVersion;
            return result;
        }

        /// <summary>
        /// The id is registered in history before the host check. A rejected second host is
        /// therefore removed from both history and Players before the error returns.
        /// </summary>
        public Reply Join(string name, bool isHost = false, Delivery delivery = null) {
            lock (gate) {
                if (state.Players.Count == 2)
                    return Result(false, "room_full", null, delivery);
                if (string.IsNullOrWhiteSpace(name) || name.Length > 32)
                    return Result(false, "invalid_name", null, delivery);
                // A random id of 32 hex digits without dashes; the player passes it to Apply and
                // Leave.
                var id = Guid.NewGuid().ToString("N");
                state.Players.Add(new Player { Id = id, Name = name });
                history.Add(id, new History());
                if (isHost) {
                    if (state.Host != null) {
                        history.Remove(id);
                        state.Players.RemoveAll(p => p.Id == id);
                        return Result(false, "host_already_connected", null, delivery);
                    }
                    state.Host = id;
                }
                state.Revision++;
                return Result(true, null, id, delivery);
            }
        }

        public void Flush() {
            lock (gate) {
                // Saves only when something is pending, a persist callback exists and a campaign
                // is active.
                if (!unsaved || persist == null || state.Campaign == null) return;
                try {
                    persist(Json.Copy(state));
                    unsaved = false;
                } catch (IOException) {
                    // The authoritative state remains in memory and the room
                    // remains unsaved for the next explicit/shutdown flush.
                } catch (UnauthorizedAccessException) {
                }
            }
        }

        /// <summary>
        /// Unknown ids are ignored, so calls after the first have no effect.
        /// </summary>
        public void Leave(string player) {
            lock (gate) {
                if (!history.Remove(player)) return;
                state.Players.RemoveAll(p => p.Id == player);
                // Losing the host ends any busy campaign action: presentation and controls are
                // cleared, and campaignVersion moves so clients are sent the change.
                if (state.Host == player) {
                    state.Host = null;
                    var campaign = state.Campaign;
                    if (campaign != null && campaign.Busy != null) {
                        campaign.Busy = null;
                        campaign.Presentation.Active = false;
                        campaign.Controls.Clear();
                        campaignVersion++;
                    }
                }
                if (dressesOnly) state.Garments.RemoveAll(g => g.Id == "dress-" + player);
                // Parts the leaver held on cooperative garments are freed, and both part and
                // garment revisions rise so commands built on the old revision fail the revision
                // check.
                foreach (var garment in state.Garments.Where(g => g.Cooperative)) {
                    foreach (var part in garment.Parts.Where(p => p.Owner == player)) {
                        part.Owner = null;
                        part.Token = null;
                        part.Revision++;
                        garment.Revision++;
                    }
                }
                // Garments the leaver was editing become free, and any handoff they had offered is
                // dropped.
                foreach (var garment in state.Garments.Where(g => g.Editor == player)) {
                    garment.Editor = null;
                    garment.OfferedTo = null;
                    garment.Revision++;
                }
                foreach (var garment in state.Garments.Where(g => g.OfferedTo == player)) {
                    garment.OfferedTo = null;
                    garment.Revision++;
                }
                state.Revision++;
                // Bumped even when no garment changed, so every next delivery resends the garment
                // list.
                garmentsVersion++;
            }
        }

        /// <summary>
        /// Presence and snapshot requests bypass sequencing. Every other command must carry the
        /// next sequence number, or exactly repeat the last one to get its stored reply again.
        /// Mutate works on the live state, and a copy taken beforehand is restored on any error or
        /// exception.
        /// </summary>
        public Reply Apply(string player, Message command, Delivery delivery = null) {
            lock (gate) {
                if (!history.TryGetValue(player, out var record))
                    return Result(false, "unknown_player", player, delivery);
                if (command == null || command.Protocol != 1)
                    return Result(false, "protocol_mismatch", player, delivery);
                if (command.Kind == "snapshot")
                    return Result(true, null, player, delivery);
                // Cursor updates are validated and stored without touching sequences, revisions or
                // version counters.
                if (command.Kind == "presence") {
                    var cursor = command.Cursor;
                    // Screen coordinates must be finite and within 0..1, so X 0.5 passes but 1.2
                    // fails; Tick may not be negative.
                    if (cursor == null || cursor.Screen == null ||
                        cursor.Screen.Length > 256 ||
                        float.IsNaN(cursor.X) || float.IsNaN(cursor.Y) ||
                        float.IsInfinity(cursor.X) || float.IsInfinity(cursor.Y) ||
                        cursor.X < 0f || cursor.X > 1f ||
                        cursor.Y < 0f || cursor.Y > 1f || cursor.Tick < 0)
                        return Result(false, "invalid_cursor", player, delivery);
                    // The 3D point only has to be finite, with each coordinate at most 10000 in
                    // magnitude.
                    var point = new[] { cursor.Point.X, cursor.Point.Y, cursor.Point.Z };
                    if (point.Any(v => float.IsNaN(v) || float.IsInfinity(v) ||
                                       Math.Abs(v) > 10000f))
                        return Result(false, "invalid_cursor", player, delivery);
                    if (cursor.Design != null && !cursor.Design.Valid())
                        return Result(false, "invalid_cursor", player, delivery);
                    // The Find succeeds because Join and Leave keep history and Players in step.
                    state.Players.Find(p => p.Id == player).Cursor = Json.Copy(cursor);
                    return Result(true, null, player, delivery);
                }
                // The encoded command is the fingerprint that tells a retry apart from a different
                // command reusing a sequence number.
                var fingerprint = Convert.ToBase64String(Json.Encode(command));
                // A repeat of the last sequence gets the stored outcome without running Mutate
                // again; a different body under that number is rejected.
                if (command.Sequence == record.Sequence && record.Reply != null) {
                    if (record.Request != fingerprint)
                        return Result(false, "sequence_reused", player, delivery);
                    return delivery == null
                        ? Json.Copy(record.Reply)
                        : Result(record.Reply.Ok, record.Reply.Error, player, delivery);
                }
                // New history starts at Sequence 0 with no reply, so a player's first command must
                // be 1, then 2, and so on. A rejected number leaves the record untouched.
                if (command.Sequence != record.Sequence + 1)
                    return Result(false, "invalid_sequence", player, delivery);
                // campaign_* kinds are routed to CampaignRules in Mutate and also affect
                // persistence and the campaign counter.
                var campaignCommand = command.Kind != null &&
                    command.Kind.StartsWith("campaign_", StringComparison.Ordinal);
                // Error results and exceptions swap this copy back in, so a failed command leaves
                // no partial change.
                var rollback = Json.Copy(state);
                // Marks keeps references and counts so that Advance can tell afterwards which
                // sections changed.
                var before = new Marks(state);
                var faulted = false;
                string error;
                try {
                    error = Mutate(player, command);
                    if (error != null && rollback != null) {
                        state = rollback;
                        faulted = true;
                    }
                    // Campaign commands other than present and control, and any command that
                    // raised the revision of the same campaign object, are persisted at once.
                    // Other commands only mark the room unsaved for Flush, except part_lock and
                    // part_unlock, which mark nothing.
                    if (error == null && state.Campaign != null && persist != null) {
                        var campaignChanged = ReferenceEquals(before.Campaign, state.Campaign) &&
                            before.CampaignRevision != state.Campaign.Revision;
                        if ((campaignCommand && command.Kind != "campaign_present" &&
                             command.Kind != "campaign_control") || campaignChanged) {
                            // If persist throws an IO or access exception, the catches below roll
                            // the command back and report checkpoint_failed.
                            persist(Json.Copy(state));
                            unsaved = false;
                        } else if (!campaignCommand && command.Kind != "part_lock" &&
                                   command.Kind != "part_unlock") {
                            unsaved = true;
                        }
                    }
                } catch (IOException) {
                    state = rollback;
                    faulted = true;
                    error = "checkpoint_failed";
                } catch (UnauthorizedAccessException) {
                    state = rollback;
                    faulted = true;
                    error = "checkpoint_failed";
                } catch (Exception exception) {
                    state = rollback;
                    faulted = true;
                    error = "internal_error";
                    var faults = Faults;
                    if (faults != null) {
                        try {
                            faults(exception);
                        } catch (Exception) {
                            // Fault accounting is best-effort only.
                        }
                    }
                }
                // After a rollback, state holds different objects than Marks recorded, so
                // Advance's reference checks would report every section as changed.
                if (!faulted) Advance(before, campaignCommand && error == null);
                var reply = Result(error == null, error, player, delivery);
                // Failures that pass the sequence check are recorded too, so a retry returns the
                // same outcome instead of applying the command again.
                record.Sequence = command.Sequence;
                record.Request = fingerprint;
                // With a delivery only Ok and Error are kept, and a replay rebuilds the state from
                // the current room.
                record.Reply = delivery == null ? Json.Copy(reply) :
                    new Reply { Ok = reply.Ok, Error = reply.Error, Player = player };
                return reply;
            }
        }

        /// <summary>
        /// A before-image taken by reference: the garment entries and their revisions, plus the
        /// campaign and its sub-objects, for Advance to compare.
        /// </summary>
        sealed class Marks {
            public readonly Garment[] Garments;
            public readonly long[] GarmentRevisions;
            public readonly CampaignState Campaign;
            public readonly long CampaignRevision;
            public readonly int InvalidLeases;
            public readonly List<ShopEntry> Catalog;
            public readonly string Progress;
            public readonly List<string> Journal;
            public readonly int JournalCount;

            public Marks(Snapshot s) {
                Garments = s.Garments.ToArray();
                GarmentRevisions = Garments.Select(g => g.Revision).ToArray();
                Campaign = s.Campaign;
                // If a campaign appears later, Advance's reference checks fire before these
                // default fields matter.
                if (Campaign == null) return;
                CampaignRevision = Campaign.Revision;
                InvalidLeases = Campaign.InvalidLeases.Count;
                Catalog = Campaign.Catalog;
                Progress = Campaign.Progress;
                Journal = Campaign.Seen;
                JournalCount = Campaign.Seen.Count;
            }
        }

        /// <summary>
        /// Garments compare by position, reference and revision. Adding, removing, reordering or
        /// editing any of them bumps garmentsVersion; for example, a garment going from revision 3
        /// to 4 triggers it. The catalog is compared only by reference, and the journal by
        /// reference and count.
        /// </summary>
        void Advance(Marks before, bool campaignCommand) {
            if (before.Garments.Length != state.Garments.Count ||
                state.Garments.Where((g, i) =>
                    !ReferenceEquals(g, before.Garments[i]) ||
                    g.Revision != before.GarmentRevisions[i]).Any())
                garmentsVersion++;
            var campaign = state.Campaign;
            if (campaign == null) return;
            // Any successful campaign command moves the campaign counter, even one that changed
            // nothing visible.
            if (campaignCommand || !ReferenceEquals(before.Campaign, campaign) ||
                before.CampaignRevision != campaign.Revision ||
                before.InvalidLeases != campaign.InvalidLeases.Count) campaignVersion++;
            if (!ReferenceEquals(before.Campaign, campaign) ||
                !ReferenceEquals(before.Catalog, campaign.Catalog))
                catalogVersion++;
            if (!ReferenceEquals(before.Campaign, campaign) ||
                !string.Equals(before.Progress, campaign.Progress, StringComparison.Ordinal))
                progressVersion++;
            if (!ReferenceEquals(before.Campaign, campaign) ||
                !ReferenceEquals(before.Journal, campaign.Seen) ||
                before.JournalCount != campaign.Seen.Count)
                journalVersion++;
        }

        /// <summary>
        /// Returns an error code, or null after changing the live state. Campaign kinds go to
        /// CampaignRules. collaborate, and commands on a cooperative garment, go to Collaboration
        /// with fabric-stock checks. Everything else uses the single-editor and handoff model,
        /// checked against the garment's revision.
        /// </summary>
        string Mutate(string player, Message command) {
            if (command.Kind != null &&
                command.Kind.StartsWith("campaign_", StringComparison.Ordinal)) {
                try {
                    var error = CampaignRules.Apply(state, player, command);
                    // The room revision rises only on success; parse exceptions from CampaignRules
                    // become invalid_campaign.
                    if (error == null) state.Revision++;
                    return error;
                } catch (InvalidDataException) {
                    return "invalid_campaign";
                } catch (FormatException) {
                    return "invalid_campaign";
                }
            }
            if (string.IsNullOrWhiteSpace(command.Garment) ||
                command.Garment.Length > 64)
                return "invalid_garment";
            // While a campaign action is busy, workbench commands and new collaborations are
            // refused, but part_unlock still passes so held parts can be freed.
            if (state.Campaign != null && state.Campaign.Busy != null &&
                (command.Garment == "workbench" || command.Kind == "collaborate") &&
                command.Kind != "part_unlock")
                return "campaign_busy";
            var existing = state.Garments.Find(g => g.Id == command.Garment);
            // With a campaign active, only the workbench garment can be targeted.
            if (state.Campaign != null && command.Garment != "workbench")
                return "campaign_dress_only";
            if (command.Kind == "collaborate" ||
                (existing != null && existing.Cooperative)) {
                try {
                    if (command.Kind == "collaborate") {
                        if (existing != null) return "already_exists";
                        if (state.Garments.Any(g => g.Cooperative)) return "shared_dress_exists";
                        // At most one cooperative garment, and at most 16 garments in all.
                        if (state.Garments.Count >= 16) return "garment_limit";
                        state.Garments.Add(Collaboration.Create(command));
                    } else {
                        var campaign = state.Campaign;
                        // Edits under a lease already in the invalid set are refused before any
                        // change.
                        if (campaign != null && command.Kind == "part_edit" &&
                            campaign.InvalidLeases.Contains(command.Lease))
                            return "stock_reservation_failed";
                        // Stock checks apply only when the caller holds a table part under this
                        // lease token.
                        var newTable = campaign != null && command.Kind == "part_edit" &&
                            existing.Parts.Any(p => p.Resource == "table" &&
                                p.Owner == player && p.Token == command.Lease);
                        StockEntry reserve = null;
                        float reserveDelta = 0f;
                        if (newTable && command.Table != null &&
                            command.Table.Fabric != null) {
                            reserve = campaign.Stock.Find(s =>
                                s.Key == "fabric/" + command.Table.Fabric);
                            // The 0.001 tolerance absorbs float rounding: with 2.5 in stock, a
                            // 2.5005 cut passes and 2.6 fails.
                            if (reserve == null ||
                                command.Table.Length > reserve.Quantity + 0.001f)
                                return "not_enough_fabric";
                            // Keeping the same fabric may only shrink the cut, and the difference
                            // is taken from stock; for example, 3.0 cut to 2.5 takes 0.5.
                            // Switching fabric must use the whole remaining roll.
                            if (existing.Table.Fabric == command.Table.Fabric)
                                reserveDelta = existing.Table.Length -
                                    command.Table.Length;
                            else if (Math.Abs(reserve.Quantity - command.Table.Length) >
                                     0.001f)
                                return "invalid_roll_selection";
                            // A negative delta means the cut grew; for example, 2.0 to 2.5 gives
                            // -0.5, which is refused.
                            if (reserveDelta < -0.001f)
                                return "fabric_growth_not_allowed";
                        }
                        // Stock is taken only after Collaboration.Apply succeeds, and it is
                        // clamped at zero.
                        var error = Collaboration.Apply(existing, player, command);
                        if (error != null) return error;
                        if (reserve != null && reserveDelta > 0f) {
                            reserve.Quantity = Math.Max(0f,
                                reserve.Quantity - reserveDelta);
                            // Raising campaign.Revision is what makes Apply persist at once and
                            // Advance bump campaignVersion.
                            campaign.Revision++;
                        }
                        // Unlocking or releasing under a lease removes that lease from the invalid
                        // set.
                        if (campaign != null &&
                            (command.Kind == "part_unlock" || command.Release))
                            campaign.InvalidLeases.Remove(command.Lease);
                    }
                    state.Revision++;
                    return null;
                } catch (InvalidDataException) {
                    return "invalid_part_state";
                } catch (FormatException) {
                    return "invalid_part_state";
                } catch (System.Runtime.Serialization.SerializationException) {
                    return "invalid_part_state";
                } catch (System.Xml.XmlException) {
                    return "invalid_part_state";
                }
            }
            // Payload commands are size-checked twice: the raw length of this payload, then the
            // encoded total across the room.
            if (command.Kind == "create" || command.Kind == "update" || command.Kind == "offer") {
                if (command.Payload != null && command.Payload.Length > MaxPayloadCharacters)
                    return "payload_limit";
                // Dress-only rooms require the payload to decode; the decoded value is not kept.
                if (dressesOnly) {
                    try {
                        DressWire.Decode(command.Payload);
                    } catch (InvalidDataException) {
                        return "invalid_dress";
                    } catch (FormatException) {
                        return "invalid_dress";
                    } catch (System.Runtime.Serialization.SerializationException) {
                        return "invalid_dress";
                    } catch (System.Xml.XmlException) {
                        return "invalid_dress";
                    }
                }
                // JSON expands UTF-16 escaping; count the encoded request
                // payload conservatively instead of trusting raw characters.
                var size = command.Payload == null ? 0 :
                    Json.Encode(command.Payload).Length;
                // The target garment's old payload is left out of the total, so the new one takes
                // its place. For example, 300000 encoded elsewhere plus 250000 new exceeds 524288.
                foreach (var other in state.Garments.Where(g => g.Id != command.Garment))
                    if (other.Payload != null)
                        size += Json.Encode(other.Payload).Length;
                if (size > 512 * 1024) return "room_payload_limit";
            }
            var garment = state.Garments.Find(g => g.Id == command.Garment);
            // create adds a garment at revision 1, edited by its creator.
            if (command.Kind == "create") {
                if (garment != null) return "already_exists";
                if (state.Garments.Count >= 16) return "garment_limit";
                state.Garments.Add(new Garment {
                    Id = command.Garment, Editor = player, Revision = 1,
                    Payload = command.Payload
                });
                state.Revision += 1;
                return null;
            }
            if (garment == null) return "not_found";
            // Other commands must name the garment's current revision, so a command built on an
            // older view is rejected.
            if (command.Revision != garment.Revision) return "stale_revision";
            switch (command.Kind) {
                case "acquire":
                    // acquire succeeds when the garment is free or already held by the caller, but
                    // not while a handoff is pending.
                    if (garment.Editor != null && garment.Editor != player) return "busy";
                    if (garment.OfferedTo != null) return "handoff_pending";
                    garment.Editor = player;
                    break;
                case "offer":
                    if (garment.Editor != player) return "not_editor";
                    if (garment.OfferedTo != null) return "handoff_pending";
                    // The target must be another joined player; a missing target is rejected.
                    if (command.Target == player || !history.ContainsKey(command.Target ?? ""))
                        return "invalid_target";
                    if (command.Payload == null) return "payload_limit";
                    // The offer stores the editor's payload and names the recipient; editorship
                    // moves only on accept.
                    garment.Payload = command.Payload;
                    garment.OfferedTo = command.Target;
                    break;
                case "accept":
                    if (garment.OfferedTo != player) return "not_recipient";
                    garment.Editor = player;
                    garment.OfferedTo = null;
                    break;
                case "cancel":
                    if (garment.Editor != player) return "not_editor";
                    if (garment.OfferedTo == null) return "no_offer";
                    garment.OfferedTo = null;
                    break;
                case "release":
                    if (garment.Editor != player) return "not_editor";
                    garment.Editor = null;
                    garment.OfferedTo = null;
                    break;
                case "update":
                    if (garment.Editor != player) return "not_editor";
                    if (garment.OfferedTo != null) return "handoff_pending";
                    if (command.Payload == null) return "payload_limit";
                    garment.Payload = command.Payload;
                    break;
                default:
                    return "unknown_command";
            }
            // Each successful branch raises the garment revision, so the next command must carry
            // the new number.
            garment.Revision++;
            state.Revision += 1;
            return null;
        }

        /// <summary>
        /// Per-player replay record; Sequence 0 with no Reply means nothing has been accepted yet.
        /// </summary>
        sealed class History {
            public long Sequence;
            public string Request;
            public Reply Reply;
        }
    }
}
