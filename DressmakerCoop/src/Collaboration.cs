/*
 * Keeps a cooperative garment's shared state (the encoded dress payload, seam topology, panel
 * layout and cutting table) consistent while several players edit it. Create checks an incoming
 * dress and lays out one lease part per panel, seam and accessory, plus decor, fit and table;
 * Apply then routes lock, edit and unlock commands. A player first locks parts and gets a fresh
 * token on them, and each later edit or unlock names that token, so only parts still owned under
 * it count. Edits decode the stored payload, overwrite only the held pieces, validate, re-encode
 * and bump revisions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace DressmakerCoop {
    /// <summary>
    /// Rules of the cooperative garment: players lock parts under a lease token and edit only what
    /// their lease holds. Every change bumps the revision of each part it touches and of the
    /// garment, because Room does not.
    /// </summary>
    public static class Collaboration {
        public static Garment Create(Message command) {
            // The size check runs before decoding, so an oversized payload is refused without
            // being parsed.
            if (command.Payload != null && command.Payload.Length > Room.MaxPayloadCharacters)
                throw new InvalidDataException("Dress payload is too large");
            var wire = DressWire.Decode(command.Payload);
            var topology = command.Topology;
            // Each topology entry matches one join by position; its A and B are panel indices or
            // -1, so with 3 panels only -1, 0, 1 and 2 pass.
            if (topology == null || topology.Count != wire.Joins.Count ||
                topology.Any(s => s == null || s.A < -1 || s.A >= wire.Panels.Count ||
                                  s.B < -1 || s.B >= wire.Panels.Count))
                throw new InvalidDataException("Seam topology does not match the joins");
            var layout = command.Layout;
            // Layout entry i must carry Index i, which lets edits later write
            // garment.Layout[entry.Index] by position.
            if (layout == null || layout.Count != wire.Panels.Count ||
                layout.Where((l, i) => l == null || l.Index != i).Any())
                throw new InvalidDataException("Layout does not match the panels");
            var garment = new Garment {
                Id = command.Garment, Cooperative = true, Revision = 1,
                Payload = command.Payload,
                Topology = Json.Copy(topology),
                Layout = Json.Copy(layout),
                Table = Json.Copy(command.Table ?? new CuttingTable())
            };
            // For 3 panels, 2 joins and 1 accessory this gives panel/0..2, seam/0..1, decor, fit
            // and table, and SyncAccessories adds accessory/0: nine parts in all, every one
            // unowned.
            var resources = wire.Panels.Select((p, i) => "panel/" + i)
                .Concat(wire.Joins.Select((j, i) => "seam/" + i))
                .Concat(new[] { "decor", "fit", "table" });
            garment.Parts.AddRange(resources.Select(r => new PartLease { Resource = r }));
            SyncAccessories(garment, wire.Accessories.Count);
            return garment;
        }

        public static string Apply(Garment garment, string player, Message command) {
            switch (command.Kind) {
                case "part_lock": return Lock(garment, player, command.Resources);
                case "part_edit": return Edit(garment, player, command);
                case "part_unlock":
                    // An unknown or stale token yields an empty lease, so the unlock succeeds and
                    // changes nothing, not even the garment revision.
                    Free(garment, Lease(garment, player, command.Lease));
                    return null;
                default: return "unknown_command";
            }
        }

        /// <summary>
        /// A seam also takes the panels it joins; decor and single accessories exclude each other
        /// between players. Parts this player already holds move to the new lease.
        /// </summary>
        static string Lock(Garment garment, string player, string[] resources) {
            if (resources == null || resources.Length == 0)
                throw new InvalidDataException("No parts requested");
            // Collects the requested parts plus the panels each seam joins; the set drops
            // duplicates when a panel is named both directly and through a seam.
            var wanted = new HashSet<string>();
            foreach (var resource in resources) {
                if (!garment.Parts.Any(p => p.Resource == resource))
                    throw new InvalidDataException("Unknown part " + resource);
                wanted.Add(resource);
                if (!resource.StartsWith("seam/", StringComparison.Ordinal)) continue;
                // The text after "seam/" is the join index, which matches the topology position
                // because Create required one topology entry per join.
                var seam = garment.Topology[int.Parse(resource.Substring(5))];
                if (seam.A >= 0) wanted.Add("panel/" + seam.A);
                if (seam.B >= 0) wanted.Add("panel/" + seam.B);
            }
            var parts = garment.Parts.Where(p => wanted.Contains(p.Resource)).ToList();
            var accessories = wanted.Any(r => r.StartsWith("accessory/", StringComparison.Ordinal));
            // Parts the caller already owns never conflict; beyond direct overlap, wanting decor
            // collides with any other player's accessory, and wanting an accessory collides with
            // another player's decor.
            if (garment.Parts.Any(p => p.Owner != null && p.Owner != player &&
                    (wanted.Contains(p.Resource) ||
                     wanted.Contains("decor") &&
                         p.Resource.StartsWith("accessory/", StringComparison.Ordinal) ||
                     accessories && p.Resource == "decor")))
                return "part_busy";
            // A new token per lock means parts this player held under an earlier token move here,
            // and the earlier lease no longer finds them.
            var token = Guid.NewGuid().ToString("N");
            foreach (var part in parts) {
                part.Owner = player;
                part.Token = token;
                part.Revision++;
            }
            garment.Revision++;
            return null;
        }

        /// <summary>
        /// The full form (Payload and Layout) is read as a patch of everything; either way only
        /// the resources the lease holds are taken from it.
        /// </summary>
        static string Edit(Garment garment, string player, Message command) {
            var lease = Lease(garment, player, command.Lease);
            // Releasing a lease that is already gone is not an error, but editing without one is.
            if (lease.Count == 0) return command.Release ? null : "lease_lost";
            var held = new HashSet<string>(lease.Select(p => p.Resource));
            var wire = DressWire.Decode(garment.Payload);
            var patch = command.Patch;
            var layout = command.LayoutPatch;
            // A full payload takes the place of any patch and layout patch sent alongside it; its
            // entries are indexed by position, so the held filter below picks the same pieces.
            if (command.Payload != null) {
                var full = DressWire.Decode(command.Payload);
                patch = new DressPatch {
                    Accessories = full.Accessories, Fit = true, Bust = full.Bust,
                    Waist = full.Waist, Hips = full.Hips, MannequinColor = full.MannequinColor
                };
                patch.Panels.AddRange(full.Panels.Select((p, i) => new IndexedPanel { Index = i, Panel = p }));
                patch.Joins.AddRange(full.Joins.Select((j, i) => new IndexedJoin { Index = i, Join = j }));
                patch.AccessoryEdits.AddRange(full.Accessories.Select((a, i) =>
                    new IndexedAccessory { Index = i, Accessory = a }));
                layout = command.Layout;
            }
            if (patch != null) {
                // An entry is kept only when its resource is held, and held only names existing
                // parts, so an out-of-range panel or seam index is dropped rather than written.
                foreach (var entry in patch.Panels.Where(e => held.Contains("panel/" + e.Index)))
                    wire.Panels[entry.Index] = entry.Panel;
                foreach (var entry in patch.Joins.Where(e => held.Contains("seam/" + e.Index)))
                    wire.Joins[entry.Index] = entry.Join;
                if (patch.Accessories != null && held.Contains("decor")) {
                    wire.Accessories = patch.Accessories;
                    SyncAccessories(garment, wire.Accessories.Count);
                }
                // Accessory edits need their own bounds check because the list may just have been
                // replaced by a shorter one; holding either decor or that accessory's part allows
                // the edit.
                foreach (var entry in patch.AccessoryEdits.Where(e =>
                             e.Index >= 0 && e.Index < wire.Accessories.Count &&
                             (held.Contains("decor") || held.Contains("accessory/" + e.Index))))
                    wire.Accessories[entry.Index] = entry.Accessory;
                if (patch.Fit && held.Contains("fit")) {
                    wire.Bust = patch.Bust;
                    wire.Waist = patch.Waist;
                    wire.Hips = patch.Hips;
                    wire.MannequinColor = patch.MannequinColor;
                }
            }
            if (layout != null)
                foreach (var entry in layout.Where(e => held.Contains("panel/" + e.Index)))
                    garment.Layout[entry.Index] = Json.Copy(entry);
            if (held.Contains("table") && command.Table != null)
                garment.Table = Json.Copy(command.Table);
            // No resource carries the sewing flag, so it follows the panels and joins.
            if (held.Any(r => r.StartsWith("panel/", StringComparison.Ordinal) ||
                              r.StartsWith("seam/", StringComparison.Ordinal)))
                wire.SewingComplete = wire.Joins.All(j => j.Stitched) &&
                    wire.Panels.All(p => p.Placed);
            // Validation runs after the merge, so the held pieces are checked together with the
            // untouched rest before encoding.
            DressWire.Validate(wire);
            var payload = DressWire.Encode(wire);
            // On this refusal garment.Payload and all revisions keep their old values.
            if (payload.Length > Room.MaxPayloadCharacters) return "payload_limit";
            garment.Payload = payload;
            // Every part in the lease is bumped, whether or not this edit changed it; with Release
            // set, Free bumps each part and the garment once more, so both rise by 2.
            foreach (var part in lease) part.Revision++;
            garment.Revision++;
            if (command.Release) Free(garment, lease);
            return null;
        }

        /// <summary>
        /// A lease is the set of parts matching both owner and token; another player's token
        /// matches nothing.
        /// </summary>
        static List<PartLease> Lease(Garment garment, string player, string token) {
            return garment.Parts.Where(p => p.Owner == player && p.Token == token).ToList();
        }

        static void Free(Garment garment, List<PartLease> lease) {
            foreach (var part in lease) {
                part.Owner = null;
                part.Token = null;
                part.Revision++;
            }
            // Freeing an empty lease leaves the garment revision alone.
            if (lease.Count > 0) garment.Revision++;
        }

        /// <summary>
        /// Keeps one accessory part per accessory: parts past the count go, missing ones are added
        /// free.
        /// </summary>
        static void SyncAccessories(Garment garment, int count) {
            // Substring(10) skips "accessory/"; if the count falls from 3 to 1, accessory/1 and
            // accessory/2 go, and raising it back to 3 adds them again unowned.
            garment.Parts.RemoveAll(p => p.Resource.StartsWith("accessory/", StringComparison.Ordinal) &&
                                         int.Parse(p.Resource.Substring(10)) >= count);
            for (var i = 0; i < count; i++)
                if (!garment.Parts.Any(p => p.Resource == "accessory/" + i))
                    garment.Parts.Add(new PartLease { Resource = "accessory/" + i });
        }
    }
}
