using System;
using System.Runtime.Serialization;
using System.Collections.Generic;

namespace DressmakerCoop
{
	// ---------- snapshot ----------
	// The host's authoritative campaign state.

	[DataContract]
	public sealed class ShopEntry
	{
		[DataMember] public string Key; // available-dress key, e.g. denimDress
		[DataMember] public string Asset;
		[DataMember] public string Kind;
		[DataMember] public string Name;
		[DataMember] public int Cost;
	}

	[DataContract]
	public sealed class StockEntry
	{
		// Stock as the host holds it: the key the game uses for the material, and the
		// units available.
		[DataMember] public string Key;
		[DataMember] public float Quantity;
	}

	/// <summary>
	/// A garment design in the host's own vocabulary.
	/// </summary>
	[DataContract]
	public sealed class DesignSpec
	{
		[DataMember] public string Bodice;       // e.g. "denimTop"
		[DataMember] public string Skirt;        // "" for a dress
		[DataMember] public string Collar;
		[DataMember] public string Sleeves;
		[DataMember] public int BodiceVariant;
		[DataMember] public int SkirtVariant;
		[DataMember] public int CollarVariant;
		[DataMember] public int SleeveVariant;
		[DataMember] public float Bust;
		[DataMember] public float Waist;
		[DataMember] public float Hips;
	}

	/// <summary>
	/// A companion's wish, sent to the host to be validated and applied.
	/// </summary>
	[DataContract]
	public sealed class CampaignIntent
	{
		[DataMember] public string Id;     // correlation id the companion waits on
		[DataMember] public string Player;
		[DataMember] public string Action;
		[DataMember] public string Asset;
		[DataMember] public int Index;
		/// <summary>
		/// The host can compare this against CampaignState.Epoch to detect a wish built against an
		/// older list, whose Index may point elsewhere.
		/// </summary>
		[DataMember] public int Epoch;     // list generation the wish was made against
		[DataMember] public long PresentationRevision;
		[DataMember] public DesignSpec Design;
		[DataMember] public bool Awaiting;
	}

	[DataContract]
	public sealed class CampaignReceipt
	{
		[DataMember] public string Id;
		[DataMember] public string Error; // null on success
	}

	[DataContract]
	public sealed class CampaignPresentation
	{
		// Host-authored dialogue shared with the other players.
		[DataMember] public long Revision;
		[DataMember] public string Speaker;
		[DataMember] public string Text;
		[DataMember] public bool Active;
		[DataMember] public string Character;
		/// <summary>
		/// -1 stands for no portrait, as opposed to index 0.
		/// </summary>
		[DataMember] public int Portrait = -1;
		[DataMember] public bool Shown;
		[DataMember] public bool Modal;
		[DataMember] public List<string> Options = new List<string>();
	}

	[DataContract]
	public sealed class ExternalLink
	{
		[DataMember] public string Id;
		[DataMember] public string Code;
		[DataMember] public long Credited;
	}

	[DataContract]
	public sealed class CampaignState
	{
		[DataMember] public string Id;
		[DataMember] public string Progress;
		[DataMember] public string ActiveQuest;
		[DataMember] public string ActiveName;
		[DataMember] public string Busy;
		[DataMember] public string ProposedQuest;
		[DataMember] public int Gold;
		[DataMember] public int Completed;
		[DataMember] public int Epoch;
		[DataMember] public long Revision;
		[DataMember] public long ProgressRevision;
		// HostEpoch names a copy of the campaign; ForkRevision is the revision it was
		// forked from its predecessor at.
		[DataMember] public int HostEpoch;
		[DataMember] public long ForkRevision;
		[DataMember] public int Finished;
		[DataMember] public List<ExternalLink> Links;
		[DataMember] public List<ShopEntry> Catalog = new List<ShopEntry>();
		[DataMember] public List<StockEntry> Stock = new List<StockEntry>();
		[DataMember] public List<CampaignIntent> Queue = new List<CampaignIntent>();
		[DataMember] public List<string> Seen = new List<string>();
		[DataMember] public List<CampaignReceipt> Receipts = new List<CampaignReceipt>();
		[DataMember] public List<string> InvalidLeases = new List<string>();
		[DataMember] public List<CampaignIntent> Controls = new List<CampaignIntent>();
		[DataMember] public CampaignPresentation Presentation = new CampaignPresentation();
	}

	// Two copies of one campaign, possibly both played while apart. Within one
	// HostEpoch the counters decide. Across epochs the newer copy wins only when the
	// older one has not moved past the fork point; otherwise the copies diverged.
	public static class CampaignCopies
	{
		/// <summary>
		/// ProgressRevision ranks first; Revision breaks ties. For example, (3, 10) is ahead of (2,
		/// 50), and (3, 11) is ahead of (3, 10).
		/// </summary>
		private static bool Ahead(CampaignState a, CampaignState b)
		{
			return a.ProgressRevision > b.ProgressRevision
				|| a.ProgressRevision == b.ProgressRevision && a.Revision > b.Revision;
		}

		public static CopyRelation Compare(CampaignState first, CampaignState second)
		{
			// Epochs differ. The higher epoch is the child. If the parent's Revision is past the
			// child's ForkRevision, the parent was played after the fork.
			if (first.HostEpoch != second.HostEpoch) {
				bool firstNewer = first.HostEpoch > second.HostEpoch;
				var child = firstNewer ? first : second;
				var parent = firstNewer ? second : first;
				// For example, a child forked at 40 beats a parent at 40, but a parent at 41 makes
				// the copies diverged.
				return parent.Revision > child.ForkRevision
					? CopyRelation.Diverged
					: (firstNewer ? CopyRelation.FirstNewer : CopyRelation.SecondNewer);
			}
			// Same epoch. Neither copy being ahead, including equal counters, counts as Same.
			if (Ahead(first, second)) return CopyRelation.FirstNewer;
			if (Ahead(second, first)) return CopyRelation.SecondNewer;
			return CopyRelation.Same;
		}

		/// <summary>
		/// Call this before playing a copy apart. It records the fork point that Compare later
		/// checks the older copy against.
		/// </summary>
		public static void Fork(CampaignState copy)
		{
			copy.HostEpoch++;
			copy.ForkRevision = copy.Revision;
		}

		public static Snapshot Choose(Snapshot mine, DateTime mineWritten,
				Snapshot theirs, DateTime theirsWritten, out bool diverged)
		{
			diverged = false;
			switch (Compare(mine.Campaign, theirs.Campaign)) {
				case CopyRelation.FirstNewer: return mine;
				case CopyRelation.SecondNewer: return theirs;
				case CopyRelation.Diverged:
					diverged = true;
					// The copy written last is returned.
					return mineWritten >= theirsWritten ? mine : theirs;
				// Same is the only case left here, so keeping mine changes nothing.
				default: return mine;
			}
		}
	}
}
