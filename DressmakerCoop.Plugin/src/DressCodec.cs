/*
 * Converts a DressState to a wire model and string and back. Capture goes through Wire, which
 * rejects incomplete states, maps assets to lowercase GUIDs and vectors to wire structs, and runs
 * DressWire.Validate on the result. Restore decodes a payload, resolves GUIDs back to assets and
 * requires the panel list to match the total panel count of the chosen part variants before
 * rebuilding panels, joins and accessories. Panel and join lists travel in order, so they are
 * matched by position.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Framework;

namespace DressmakerCoop.Plugin
{
    public static partial class DressCodec
    {
        /// <summary>
        /// Lowercase GUIDs make identifiers independent of case.
        /// </summary>
        private static string Id(ScriptableEnum asset) =>
            asset == null ? null : asset.GUID.ToLowerInvariant();

        /// <summary>
        /// Plain component copies between Unity types and wire types.
        /// </summary>
        private static WireVector V(UnityEngine.Vector3 v) => new WireVector { X = v.x, Y = v.y, Z = v.z };
        private static UnityEngine.Vector3 V(WireVector v) => new UnityEngine.Vector3(v.X, v.Y, v.Z);
        private static WireRotation Q(UnityEngine.Quaternion q) => new WireRotation { X = q.x, Y = q.y, Z = q.z, W = q.w };
        private static UnityEngine.Quaternion Q(WireRotation q) => new UnityEngine.Quaternion(q.X, q.Y, q.Z, q.W);

        public static string Capture(DressState s)
        {
            return DressWire.Encode(Wire(s));
        }

        public static WireDress Wire(DressState s)
        {
            // Measurements, panel and join lists are required. Accessories may be null and then
            // encode as an empty list.
            if (s == null || s.measurements == null || s.panelStates == null || s.joinStates == null)
            {
                throw new InvalidDataException("Dress not ready");
            }

            var w = new WireDress
            {
                Bodice = Id(s.bodiceDefinition), Skirt = Id(s.skirtDefinition),
                Collar = Id(s.collarDefinition), Sleeves = Id(s.sleeveDefinition),
                BodiceVariant = s.bodiceVariant, SkirtVariant = s.skirtVariant,
                CollarVariant = s.collarVariant, SleeveVariant = s.sleeveVariant,
                MannequinColor = Id(s.mannequinDisplayColor == null ? MannequinDisplayColor.Beige : s.mannequinDisplayColor),
                Bust = s.measurements.bust, Waist = s.measurements.waist, Hips = s.measurements.hips,
                SewingComplete = s.sewingComplete, Finished = s.finished,
            };
            // Panels are written in the DressState order, which Restore relies on.
            foreach (var p in s.panelStates)
            {
                w.Panels.Add(new WirePanel
                {
                    Cut = p.hasBeenCut, Placed = p.placedOnMannequin, Stitched = p.hasBeenStitched,
                    CutoutActive = p.cutoutActive, GrainQuality = p.grainQuality,
                    Position = V(p.cutPos), Rotation = Q(p.cutRotation), Fabric = Id(p.fabric),
                });
            }
            foreach (var j in s.joinStates)
            {
                w.Joins.Add(new WireJoin { Stitched = j.hasBeenStitched, Accuracy = j.accuracy });
            }
            if (s.accessoryStates != null)
            {
                foreach (var a in s.accessoryStates)
                {
                    var acc = new WireAccessory
                    {
                        Definition = Id(a.definition), Placed = a.placed,
                        Position = V(a.placedPos), Rotation = Q(a.placedRot),
                        Scale = a.scale <= 0 ? 1 : a.scale,
                        SurfaceNormal = V(a.surfaceNormal), NormalOffset = a.normalOffset,
                        BeadCount = a.beadCount, HeightOffset = a.heightOffset, FlushPath = a.flushPath,
                        WidthOffset = a.widthOffset, TiltAngleOffset = a.tiltAngleOffset,
                        PivotOffset = a.pivotOffset,
                        Nodes = a.nodes == null ? null : new List<WireNode>(),
                    };
                    if (a.nodes != null)
                    {
                        foreach (var n in a.nodes)
                        {
                            acc.Nodes.Add(new WireNode { Point = V(n.Item1), Normal = V(n.Item2) });
                        }
                    }
                    w.Accessories.Add(acc);
                }
            }

            // Capture therefore encodes only models on which Validate has already run.
            DressWire.Validate(w);
            return w;
        }

        /// <summary>
        /// A missing part contributes no panels. A variant index past the variations list throws
        /// instead of reading out of range.
        /// </summary>
        private static int Panels(GarmentComponent asset, int variant)
        {
            if (asset == null) return 0;
            if (asset.variations == null || variant >= asset.variations.Count)
            {
                throw new InvalidDataException("Variant unavailable");
            }
            return asset.GetVariant(variant).panels.Count;
        }

        public static DressState Restore(string payload)
        {
            // Bodice, skirt and mannequin color are resolved with true and collar and sleeve with
            // false, matching the parts that Wire may leave empty.
            var w = DressWire.Decode(payload);
            var s = new DressState
            {
                bodiceDefinition = Asset<BodiceDefinition>(w.Bodice, true),
                skirtDefinition = Asset<SkirtDefinition>(w.Skirt, true),
                collarDefinition = Asset<CollarDefinition>(w.Collar, false),
                sleeveDefinition = Asset<SleeveDefinition>(w.Sleeves, false),
                mannequinDisplayColor = Asset<MannequinDisplayColor>(w.MannequinColor, true),
                bodiceVariant = w.BodiceVariant, skirtVariant = w.SkirtVariant,
                collarVariant = w.CollarVariant, sleeveVariant = w.SleeveVariant,
                measurements = new Measurements { bust = w.Bust, waist = w.Waist, hips = w.Hips },
                sewingComplete = w.SewingComplete, finished = w.Finished,
                panelStates = new List<PanelState>(), joinStates = new List<PanelJoinState>(),
                accessoryStates = new List<AccessoryItemState>(),
            };
            // For example, a bodice variant with 4 panels, a skirt variant with 6, no collar and
            // sleeves with 2 require exactly 12 wire panels.
            var count = Panels(s.bodiceDefinition, s.bodiceVariant) + Panels(s.skirtDefinition, s.skirtVariant)
                + Panels(s.collarDefinition, s.collarVariant) + Panels(s.sleeveDefinition, s.sleeveVariant);
            if (count != w.Panels.Count)
            {
                throw new InvalidDataException("Pattern panel count mismatch: " + count + " vs " + w.Panels.Count);
            }
            foreach (var p in w.Panels)
            {
                s.panelStates.Add(new PanelState
                {
                    hasBeenCut = p.Cut, placedOnMannequin = p.Placed, hasBeenStitched = p.Stitched,
                    cutoutActive = p.CutoutActive, grainQuality = p.GrainQuality,
                    cutPos = V(p.Position), cutRotation = Q(p.Rotation), fabric = Asset<Fabric>(p.Fabric, p.Cut),
                });
            }
            foreach (var j in w.Joins)
            {
                s.joinStates.Add(new PanelJoinState { hasBeenStitched = j.Stitched, accuracy = j.Accuracy });
            }
            foreach (var wa in w.Accessories)
            {
                var d = Asset<AccessoryDefinition>(wa.Definition, true);
                // An accessory whose definition has no prefab throws, rejecting the whole payload.
                if (d.prefab == null)
                {
                    throw new InvalidDataException("Accessory prefab unavailable");
                }
                var a = new AccessoryItemState
                {
                    definition = d,
                    placed = wa.Placed, placedPos = V(wa.Position), placedRot = Q(wa.Rotation),
                    scale = wa.Scale, surfaceNormal = V(wa.SurfaceNormal), normalOffset = wa.NormalOffset,
                    beadCount = wa.BeadCount, heightOffset = wa.HeightOffset, flushPath = wa.FlushPath,
                    widthOffset = wa.WidthOffset, tiltAngleOffset = wa.TiltAngleOffset,
                    pivotOffset = wa.PivotOffset,
                    nodes = wa.Nodes == null ? null : new List<(UnityEngine.Vector3, UnityEngine.Vector3)>(),
                };
                if (wa.Nodes != null)
                {
                    foreach (var n in wa.Nodes)
                    {
                        a.nodes.Add((V(n.Point), V(n.Normal)));
                    }
                }
                s.accessoryStates.Add(a);
            }

            return s;
        }
    }
}
