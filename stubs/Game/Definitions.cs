// Stands in for the game's asset types (Assembly-CSharp): fabrics, accessories, characters, quests and garment parts.
using System.Collections.Generic;
using Framework;
using UnityEngine;

public enum ColorType { }

public enum FabricType { }

public enum ItemTag { }

public enum CollarType { }

public enum SkirtType { }

public class TagWeight
{
    public ItemTag tag;
    public float weight;
}

public class Fabric : ScriptableEnum
{
    public int cost;
    public FabricType fabricType;
    public List<ColorType> colors = new List<ColorType>();
    public List<TagWeight> tagWeights = new List<TagWeight>();
}

public class AccessoryDefinition : ScriptableEnum
{
    public int cost;
    public AccessoryItem prefab;
}

public class MannequinDisplayColor : ScriptableEnum
{
    public static MannequinDisplayColor Beige;
}

public class GossipReportDefinition : ScriptableEnum
{
}

public class StoryFlag : ScriptableEnum
{
}

public class StoryVariable : ScriptableEnum
{
}

public class Measurements
{
    public float bust;
    public float waist;
    public float hips;
}

public class CharacterMeasurements
{
    public float bust;
    public float waist;
    public float hips;
}

public class CharacterDefinition : ScriptableEnum
{
    public Sprite sprite;
    public Sprite happySprite;
    public Sprite sadSprite;
    public Sprite[] specialPortraits = new Sprite[0];
    public Measurements measurements = new Measurements();
}

public class GarmentVariation
{
    public List<string> panels = new List<string>();
}

public class GarmentComponent : ScriptableEnum
{
    [SerializeField] internal string prettyName;
    public List<GarmentVariation> variations = new List<GarmentVariation>();
    public List<GarmentComponent> excludedComponents = new List<GarmentComponent>();

    public string PrettyName => prettyName;

    public GarmentVariation GetVariant(int index)
    {
        return variations[index < 0 ? 0 : index];
    }
}

public class BodiceDefinition : GarmentComponent
{
    public CollarType collarType;
    public SkirtType skirtType;
    public bool usesSleeves;
}

public class CollarDefinition : GarmentComponent
{
    public static CollarDefinition NoCollar;
    public CollarType collarType;
}

public class SkirtDefinition : GarmentComponent
{
    public SkirtType skirtType;
}

public class SleeveDefinition : GarmentComponent
{
    public static SleeveDefinition NoSleeves;
    public bool detached;
}

public abstract class QuestRequirement
{
    public virtual bool HasNumericScore => false;

    public abstract float GetCurrentScore(Dress dress, QuestDefinition quest);

    public abstract bool IsMet(Dress dress, QuestDefinition quest);

    public abstract string GetSketchbookDisplayString();
}

public class TagScoreRequirement : QuestRequirement
{
    public ItemTag tag;
    public float targetScore;

    public override bool HasNumericScore => true;

    public override float GetCurrentScore(Dress dress, QuestDefinition quest)
    {
        DressState state = dress.state;
        Dictionary<ItemTag, float> scores = Dress.GetTagScoresForSketchbook(state.panelStates.ConvertAll(p => p.fabric),
            state.bodiceDefinition, state.skirtDefinition, state.collarDefinition, state.sleeveDefinition);
        scores.TryGetValue(tag, out float score);
        return score;
    }

    public override bool IsMet(Dress dress, QuestDefinition quest)
    {
        return GetCurrentScore(dress, quest) >= targetScore;
    }

    public override string GetSketchbookDisplayString()
    {
        return tag + " " + targetScore;
    }
}

public class SpecificGarmentRequirement : QuestRequirement
{
    public GarmentComponent requiredGarment;

    public override float GetCurrentScore(Dress dress, QuestDefinition quest)
    {
        return IsMet(dress, quest) ? 1f : 0f;
    }

    public override bool IsMet(Dress dress, QuestDefinition quest)
    {
        DressState state = dress.state;
        return state.bodiceDefinition == requiredGarment || state.skirtDefinition == requiredGarment
            || state.collarDefinition == requiredGarment || state.sleeveDefinition == requiredGarment;
    }

    public override string GetSketchbookDisplayString()
    {
        return requiredGarment == null ? "" : requiredGarment.PrettyName;
    }
}

public class QuestDefinition : ScriptableEnum
{
    public enum QuestOutcome
    {
        Success,
        Rework
    }

    public static QuestDefinition FinalQuest;
    public static QuestDefinition RepeatingQuest;

    public CharacterDefinition questGiverCharacter;
    public bool giftQuest;
    public List<QuestRequirement> requirements = new List<QuestRequirement>();
    public List<ColorType> questColors = new List<ColorType>();
    public List<FabricType> questFabricTypes = new List<FabricType>();
    public List<ItemTag> questTags = new List<ItemTag>();

    public List<QuestRequirement> ActiveRequirements(PlayerProgress progress)
    {
        return requirements;
    }

    public List<ColorType> GetQuestColors()
    {
        return questColors;
    }

    public List<FabricType> GetQuestFabricTypes()
    {
        return questFabricTypes;
    }

    public List<ItemTag> GetQuestTags()
    {
        return questTags;
    }

    public bool IsGiftQuest()
    {
        return giftQuest;
    }
}

public class CampaignDefinition : ScriptableEnum
{
    public List<QuestDefinition> quests = new List<QuestDefinition>();
}
