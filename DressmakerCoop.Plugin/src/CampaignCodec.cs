/*
 * Turns a co-op campaign's PlayerProgress into a prefixed, packed JSON checkpoint and rebuilds it,
 * and projects it into a CampaignState with a shop catalog and pooled stock. Only profiles created
 * by Fresh are tagged in a weak table, and every public entry point calls RequireCampaign first,
 * so personal profiles cannot pass through. Gold and owned stock are not in the encoded payload:
 * Capture carries them as separate fields and ApplyFinance writes them back. Merge and
 * WorkingDress link the progress object to the live GameManager dress and the Workbench.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using DressmakerCoop.Core;
using Framework;
using HarmonyLib;
using UnityEngine;

namespace DressmakerCoop.Plugin
{
    internal static class CampaignCodec
    {
        /// <summary>
        /// Prefix that Encode writes and Decode checks with an ordinal StartsWith, so strings
        /// without it are rejected before any unpacking.
        /// </summary>
        private const string Scope = "fresh-coop-v1:";
        /// <summary>
        /// Membership marks a profile as a campaign profile; the value object is never read.
        /// ConditionalWeakTable matches keys by reference and does not keep them alive.
        /// </summary>
        private static readonly ConditionalWeakTable<PlayerProgress, object> CampaignProfiles = new ConditionalWeakTable<PlayerProgress, object>();
        /// <summary>
        /// Builds a blank profile with every tutorial flag set and registers it in
        /// CampaignProfiles, which is the only way a profile passes RequireCampaign.
        /// </summary>
        internal static PlayerProgress Fresh()
        {
            var progress = new PlayerProgress();
            progress.playerName = "Co-op boutique";
            TutorialsComplete(progress);
            CampaignProfiles.Add(progress, new object());
            return progress;
        }
        /// <summary>
        /// Guard shared by all entry points; it also throws on null, so callers need no separate
        /// null check.
        /// </summary>
        internal static void RequireCampaign(PlayerProgress profile)
        {
            object ignored;
            if (profile == null || !CampaignProfiles.TryGetValue(profile, out ignored)) throw new InvalidOperationException("Personal profiles cannot be encoded or shared as co-op campaigns");
        }
        /// <summary>
        /// Copies only the listed quest fields into a new QuestState; any other field keeps its
        /// default in the encoded payload.
        /// </summary>
        private static QuestState SharedQuest(QuestState q)
        {
            return new QuestState
            {
                questDefinition = q.questDefinition,
                outcome = q.outcome,
                dress = q.dress,
                sketchbookPlacements = q.sketchbookPlacements,
                sketchbookColorFills = q.sketchbookColorFills,
                dressRecipient = q.dressRecipient,
                previewBodice = q.previewBodice,
                previewCollar = q.previewCollar,
                previewSleeve = q.previewSleeve,
                previewSkirt = q.previewSkirt,
                previewBodiceVariant = q.previewBodiceVariant,
                previewCollarVariant = q.previewCollarVariant,
                previewSleeveVariant = q.previewSleeveVariant,
                previewSkirtVariant = q.previewSkirtVariant,
            };
        }

        /// <summary>
        /// Copies the shared campaign fields into a CampaignData. Gold, owned fabric pieces and
        /// owned accessories are left out because Capture carries them separately.
        /// </summary>
        internal static string Encode(PlayerProgress value)
        {
            RequireCampaign(value);
            var data = new CampaignData
            {
                activeCommissionIndex = value.activeCommissionIndex,
                prestige = value.prestige,
                unlockedPatterns = value.unlockedPatterns,
                unlockedFabrics = value.unlockedFabrics,
                unlockedAccessories = value.unlockedAccessories,
                newFabrics = value.newFabrics,
                newAccessories = value.newAccessories,
                shownGossipReports = value.shownGossipReports,
                characterRelationships = value.characterRelationships,
                characterMeasurementsCm = value.characterMeasurementsCm,
                storyFlags = value.storyFlags,
                numericVariables = value.numericVariables,
                activeCommissions = value.activeCommissions.Select(SharedQuest).ToList(),
                completedQuests = value.completedQuests.Select(SharedQuest).ToList(),
                orphanedCutouts = value.orphanedCutouts,
            };
            var serializer = new JSONSerializer();
            // Serialization is opened here and closed in the finally below, so it ends even when
            // Serialize or Pack throws. Object-reference serialization and logging are turned off.
            serializer.BeginSerialization(new JSONSerializer.Config { SerializeObjectReferences = false }, JSONSerializer.LogLevel.None);
            try { return Scope + PackedText.Pack(serializer.Serialize(data).GetJSONString(false)); }
            finally { serializer.EndSerialization(); }
        }
        /// <summary>
        /// Reverses Encode. It checks the prefix, unpacks and deserializes the JSON, checks the
        /// schema version, and then copies the fields onto a Fresh profile.
        /// </summary>
        internal static PlayerProgress Decode(string packed)
        {
            if (packed == null || !packed.StartsWith(Scope, StringComparison.Ordinal)) throw new InvalidOperationException("This is not a dedicated co-op campaign checkpoint");
            var deserializer = new JSONDeserializer(); deserializer.BeginDeserialization();
            try
            {
                var data = deserializer.Deserialize<CampaignData>(new JSONObject(PackedText.Unpack(packed.Substring(Scope.Length))));
                // A null result or any version other than 1 is rejected, so payloads from another
                // schema fail here instead of loading partly.
                if (data == null || data.version != 1) throw new InvalidOperationException("Unsupported co-op campaign schema");
                // Fresh registers the rebuilt profile, so it passes RequireCampaign in later calls
                // such as ApplyFinance and Merge.
                var value = Fresh();
                value.activeCommissionIndex = data.activeCommissionIndex;
                value.prestige = data.prestige;
                value.unlockedPatterns = data.unlockedPatterns;
                value.unlockedFabrics = data.unlockedFabrics;
                value.unlockedAccessories = data.unlockedAccessories;
                value.newFabrics = data.newFabrics;
                value.newAccessories = data.newAccessories;
                value.shownGossipReports = data.shownGossipReports;
                value.characterRelationships = data.characterRelationships;
                value.characterMeasurementsCm = data.characterMeasurementsCm;
                value.storyFlags = data.storyFlags;
                value.numericVariables = data.numericVariables;
                value.activeCommissions = data.activeCommissions;
                value.completedQuests = data.completedQuests;
                value.orphanedCutouts = data.orphanedCutouts;
                // Stock starts empty and is filled only from CampaignState by ApplyFinance.
                value.ownedFabricPieces.Clear(); value.ownedAccessories.Clear();
                return value;
            }
            finally { deserializer.EndDeserialization(); }
        }
        /// <summary>
        /// Encodes the progress and adds gold, the completed count and the current commission.
        /// Quest GUIDs are lowercased to match the lowercased stock and catalog keys.
        /// </summary>
        internal static CampaignState Capture(string id, PlayerProgress progress)
        {
            RequireCampaign(progress);
            // Only when this profile is the live one: the active dress state is written onto the
            // current quest state before any data is read from progress.
            if (ReferenceEquals(PlayerProgress.Current, progress) && GameManager.HasInstance && GameManager.Instance.activeDress != null && progress.currentQuestState != null)
                progress.currentQuestState.dress = GameManager.Instance.activeDress.state;
            var campaign = new CampaignState
            {
                Id = id,
                Progress = Encode(progress),
                Gold = progress.gold,
                Completed = progress.completedQuests.Count,
                ActiveQuest = progress.CurrentQuestDefinition == null ? null : progress.CurrentQuestDefinition.GUID.ToLowerInvariant(),
                ActiveName = progress.CurrentQuestDefinition == null ? "No active commission" : progress.CurrentQuestDefinition.name
            };

            if (ReferenceEquals(PlayerProgress.Current, progress) && GameManager.HasInstance)
            {
                // proposedQuest is read by reflection from the GameManager instance. When the
                // profile is not current, ProposedQuest is not set here.
                var proposed = (QuestDefinition)AccessTools.Field(typeof(GameManager), "proposedQuest").GetValue(GameManager.Instance);
                campaign.ProposedQuest = proposed == null ? null : proposed.GUID.ToLowerInvariant();
            }

            // Distinct stops an asset listed twice from adding two catalog rows with the same key.
            foreach (var fabric in progress.unlockedFabrics.Distinct()) campaign.Catalog.Add(Entry(fabric, "fabric"));
            foreach (var accessory in progress.unlockedAccessories.Distinct()) campaign.Catalog.Add(Entry(accessory, "accessory"));
            // Pieces of the same fabric are pooled into one entry. For example, pieces of length 2
            // and 1.5 give a Quantity of 3.5. Pieces with no fabric are skipped.
            foreach (var g in progress.ownedFabricPieces.Where(p=>p.fabric!=null).GroupBy(p=>p.fabric.GUID.ToLowerInvariant()))
                campaign.Stock.Add(new StockEntry{Key="fabric/"+g.Key,Quantity=g.Sum(p=>p.length)});
            foreach (var item in progress.ownedAccessories) campaign.Stock.Add(new StockEntry{Key="accessory/"+item.Key.GUID.ToLowerInvariant(),Quantity=item.Value});
            return campaign;
        }
        /// <summary>
        /// Key has the form "kind/guid" with a lowercased GUID. Cost is read from a field named
        /// "cost" on the asset's runtime type, so a type without that field fails here.
        /// </summary>
        private static ShopEntry Entry(ScriptableEnum asset,string kind)
        {
            var guid=asset.GUID.ToLowerInvariant();
            return new ShopEntry{Key=kind+"/"+guid,Kind=kind,Asset=guid,Name=asset.name,Cost=(int)AccessTools.Field(asset.GetType(),"cost").GetValue(asset)};
        }
        /// <summary>
        /// Writes the shared gold and stock back onto the profile. Each quantity is the shared
        /// value plus any local delta from optimistic, floored at 0. Entries missing from the
        /// shared stock are zeroed afterwards.
        /// </summary>
        internal static void ApplyFinance(PlayerProgress progress,CampaignState campaign,IDictionary<string,float> optimistic,Workbench work)
        {
            RequireCampaign(progress);
            progress.gold=campaign.Gold;
            foreach(var item in campaign.Stock)
            {
                float delta;optimistic.TryGetValue(item.Key,out delta);
                // A key with no delta uses 0. For example, a Quantity of 2 with a delta of -3
                // gives max(0, -1) = 0.
                var quantity=Math.Max(0,item.Quantity+delta);
                // The text after the first '/' is taken as the GUID. Any key that does not start
                // with "fabric/" goes to the accessory branch.
                var i=item.Key.IndexOf('/');var guid=item.Key.Substring(i+1);
                if(item.Key.StartsWith("fabric/",StringComparison.Ordinal))
                {
                    var asset=ScriptableEnum.GetValueFromGUID(guid) as Fabric;
                    if(asset==null)throw new InvalidOperationException("Missing shared fabric "+guid);
                    var owned=progress.ownedFabricPieces.Where(p=>p.fabric==asset).ToList();
                    // While this workbench owns the table and that table holds this fabric, the
                    // local pieces are left untouched.
                    if(work.Current!=null&&work.Own("table")&&work.Current.Table.Fabric==guid)continue;
                    // Otherwise the total is moved onto the first piece. For example, a quantity
                    // of 5 with other pieces of 1.5 sets the first to 3.5, so the pieces sum to 5;
                    // if the other pieces exceed the quantity, the first is clamped to 0.
                    if(owned.Count==0)progress.ownedFabricPieces.Add(new FabricPiece{fabric=asset,length=quantity});
                    else owned[0].length=Math.Max(0,quantity-owned.Skip(1).Sum(p=>p.length));
                }
                else
                {
                    var asset=ScriptableEnum.GetValueFromGUID(guid) as AccessoryDefinition;
                    if(asset==null)throw new InvalidOperationException("Missing shared accessory "+guid);
                    progress.ownedAccessories[asset]=quantity;
                }
            }
            // Accessories are set to 0 rather than removed; ToArray lets the dictionary be written
            // while looping over its keys.
            foreach(var asset in progress.ownedAccessories.Keys.ToArray()) if(!campaign.Stock.Any(s=>s.Key=="accessory/"+asset.GUID.ToLowerInvariant()))progress.ownedAccessories[asset]=0;
            // Fabrics missing from the shared stock are zeroed in the same way, except the one on
            // an owned table. Pieces without a fabric are skipped.
            foreach(var piece in progress.ownedFabricPieces)
            {
                var guid=piece.fabric==null?null:piece.fabric.GUID.ToLowerInvariant();
                if(guid!=null&&!campaign.Stock.Any(s=>s.Key=="fabric/"+guid))
                {
                    if(work.Current!=null&&work.Own("table")&&work.Current.Table.Fabric==guid)continue;
                    piece.length=0;
                }
            }
        }
        /// <summary>
        /// Copies every public instance field except the stock and gold by reflection.
        /// Reference-type fields are assigned as references, so both profiles then point to the
        /// same lists and dictionaries.
        /// </summary>
        internal static void Merge(PlayerProgress source,PlayerProgress destination,Dress model)
        {
            RequireCampaign(source);RequireCampaign(destination);
            foreach(var field in typeof(PlayerProgress).GetFields(BindingFlags.Instance|BindingFlags.Public))
            {
                if(field.Name!="ownedFabricPieces"&&field.Name!="ownedAccessories"&&field.Name!="gold")field.SetValue(destination,field.GetValue(source));
            }
            // After the copy, the destination's current quest takes the given model's dress state,
            // replacing the state that came from source.
            if(destination.currentQuestState!=null&&model!=null)destination.currentQuestState.dress=model.state;
        }
        /// <summary>
        /// Requires a campaign profile that is current and an active workbench profile. Returns
        /// null when there is no live dress or it has no bodice.
        /// </summary>
        internal static Garment WorkingDress(Workbench work)
        {
            RequireCampaign(PlayerProgress.Current);
            if(!work.Profile.Active)throw new InvalidOperationException("A personal working dress cannot enter the campaign payload");
            if(!GameManager.HasInstance||GameManager.Instance.activeDress==null||GameManager.Instance.activeDress.state.bodiceDefinition==null)return null;
            var model=GameManager.Instance.activeDress;
            // Each seam is stored as the indices of its two panels in PanelPieces; IndexOf gives
            // -1 for a panel not in that list.
            return new Garment{Id="workbench",Payload=DressCodec.Capture(model.state),Layout=work.CaptureLayout(true),Table=work.CaptureTable(),
                Topology=model.panelJoins.Select(j=>new SeamTopology{A=model.PanelPieces.IndexOf(j.panel),B=model.PanelPieces.IndexOf(j.connectedPanel)}).ToList()};
        }
        /// <summary>
        /// Sets every public bool field whose name starts with "hasShow" to true; fields of other
        /// types are never touched.
        /// </summary>
        internal static void TutorialsComplete(PlayerProgress progress)
        {
            foreach(var field in typeof(PlayerProgress).GetFields(BindingFlags.Instance|BindingFlags.Public))
            {
                if(field.FieldType==typeof(bool)&&field.Name.StartsWith("hasShow",StringComparison.Ordinal))field.SetValue(progress,true);
            }
        }

        /// <summary>
        /// Serialized shape of the payload that Encode writes and Decode reads.
        /// </summary>
        public sealed class CampaignData
        {
            /// <summary>
            /// Defaults to 1 on every new instance, and Decode accepts no other value.
            /// </summary>
            public int version=1;
            public int activeCommissionIndex;
            public float prestige;
            public List<GarmentComponent> unlockedPatterns;
            public List<Fabric> unlockedFabrics;
            public List<Fabric> newFabrics;
            public List<AccessoryDefinition> unlockedAccessories;
            public List<AccessoryDefinition> newAccessories;
            public List<GossipReportDefinition> shownGossipReports;
            public Dictionary<CharacterDefinition,float> characterRelationships;
            public Dictionary<CharacterDefinition,CharacterMeasurements> characterMeasurementsCm;
            public Dictionary<StoryFlag,bool> storyFlags;
            public Dictionary<StoryVariable,float> numericVariables;
            public List<QuestState> activeCommissions;
            public List<QuestState> completedQuests;
            public List<DressState> orphanedCutouts;
        }
    }
}
