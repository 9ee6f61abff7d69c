// Stands in for the game's asset files (Assembly-CSharp): the few fabrics, patterns, characters and quests a shop
// starts with. The player (the Launcher) loads them once at start, so ScriptableEnum.GetValueFromGUID finds them;
// until then there are none, and tests bring their own.
using System.Collections.Generic;
using Framework;

public static class StandInContent
{
    public static Fabric[] Fabrics = new Fabric[0];
    public static AccessoryDefinition[] Accessories = new AccessoryDefinition[0];
    public static GarmentComponent[] Patterns = new GarmentComponent[0];
    public static QuestDefinition[] GiftQuests = new QuestDefinition[0];
    public static CampaignDefinition Campaign;

    public static void Load()
    {
        if (Campaign != null)
        {
            return;
        }
        Fabrics = new[] { Asset(new Fabric { cost = 2 }, "standin-linen", "Linen"), Asset(new Fabric { cost = 5 }, "standin-silk", "Silk") };
        Accessories = new[] { Asset(new AccessoryDefinition { cost = 1 }, "standin-ribbon", "Ribbon") };
        Patterns = new[] { Part(new BodiceDefinition(), "standin-bodice", "Plain bodice", "Bodice front", "Bodice back"),
            Part(new SkirtDefinition(), "standin-skirt", "Plain skirt", "Skirt") };
        var customer = Asset(new CharacterDefinition { measurements = new Measurements { bust = 90f, waist = 70f, hips = 96f } }, "standin-rose", "Mme Rose");
        Campaign = Asset(new CampaignDefinition(), "standin-campaign", "Campaign");
        Campaign.quests.Add(Asset(new QuestDefinition { questGiverCharacter = customer }, "standin-gown", "A gown for Mme Rose"));
        GiftQuests = new[] { Asset(new QuestDefinition { questGiverCharacter = customer, giftQuest = true }, "standin-gift-rose", "A gift for Mme Rose") };
        QuestDefinition.RepeatingQuest = Asset(new QuestDefinition(), "standin-off-the-rack", "Off the rack");
        MannequinDisplayColor.Beige = Asset(new MannequinDisplayColor(), "standin-beige", "Beige");
    }

    static T Asset<T>(T asset, string guid, string name) where T : ScriptableEnum
    {
        asset.GUID = guid;
        asset.name = name;
        return asset;
    }

    static GarmentComponent Part(GarmentComponent part, string guid, string name, params string[] panels)
    {
        part.variations.Add(new GarmentVariation { panels = new List<string>(panels) });
        part.prettyName = name;
        return Asset(part, guid, name);
    }
}
