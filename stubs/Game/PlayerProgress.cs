// Stands in for the game's player progress, options and save files (Assembly-CSharp). A new profile starts with
// 100 coins and the loaded stand-in content's patterns, fabrics and accessories unlocked.
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class FileSystem
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static string GetAbsolutePath(string path)
    {
        return Path.GetFullPath(Path.Combine(Application.persistentDataPath, path ?? ""));
    }
}

public class PlayerOptions
{
    public static PlayerOptions Current = new PlayerOptions();

    public bool sewingAssist;
}

public class PlayerProgress
{
    public static PlayerProgress Current;
    internal static int CurrentSlot;

    public string playerName = "";
    public int gold = 100;
    public float prestige;
    public int activeCommissionIndex;
    public List<QuestState> activeCommissions = new List<QuestState>();
    public List<QuestState> completedQuests = new List<QuestState>();
    public List<GarmentComponent> unlockedPatterns = new List<GarmentComponent>(StandInContent.Patterns);
    public List<Fabric> unlockedFabrics = new List<Fabric>(StandInContent.Fabrics);
    public List<Fabric> newFabrics = new List<Fabric>();
    public List<AccessoryDefinition> unlockedAccessories = new List<AccessoryDefinition>(StandInContent.Accessories);
    public List<AccessoryDefinition> newAccessories = new List<AccessoryDefinition>();
    public List<GossipReportDefinition> shownGossipReports = new List<GossipReportDefinition>();
    public List<FabricPiece> ownedFabricPieces = new List<FabricPiece>();
    public Dictionary<AccessoryDefinition, float> ownedAccessories = new Dictionary<AccessoryDefinition, float>();
    public Dictionary<CharacterDefinition, float> characterRelationships = new Dictionary<CharacterDefinition, float>();
    public Dictionary<CharacterDefinition, CharacterMeasurements> characterMeasurementsCm = new Dictionary<CharacterDefinition, CharacterMeasurements>();
    public Dictionary<StoryFlag, bool> storyFlags = new Dictionary<StoryFlag, bool>();
    public Dictionary<StoryVariable, float> numericVariables = new Dictionary<StoryVariable, float>();
    public List<DressState> orphanedCutouts = new List<DressState>();

    public QuestState currentQuestState => activeCommissionIndex >= 0 && activeCommissionIndex < activeCommissions.Count
        ? activeCommissions[activeCommissionIndex] : null;

    public QuestDefinition CurrentQuestDefinition => currentQuestState?.questDefinition;

    static string SlotPath => FileSystem.GetAbsolutePath(CurrentSlot == 0 ? "player.json" : "player" + CurrentSlot + ".json");

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void Reset()
    {
        Current = new PlayerProgress();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static PlayerProgress Load()
    {
        string path = SlotPath;
        if (!File.Exists(path))
        {
            return new PlayerProgress();
        }
        var deserializer = new JSONDeserializer();
        deserializer.BeginDeserialization();
        try
        {
            return deserializer.Deserialize<PlayerProgress>(new JSONObject(File.ReadAllText(path)));
        }
        finally
        {
            deserializer.EndDeserialization();
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void Save(PlayerProgress progress)
    {
        var serializer = new JSONSerializer();
        serializer.BeginSerialization(new JSONSerializer.Config { SerializeObjectReferences = false }, JSONSerializer.LogLevel.None);
        try
        {
            string path = SlotPath;
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, serializer.Serialize(progress ?? Current).GetJSONString(true));
        }
        finally
        {
            serializer.EndSerialization();
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void AutoSave()
    {
        Save(null);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void DeleteSlot(int slot)
    {
        int current = CurrentSlot;
        CurrentSlot = slot;
        string path = SlotPath;
        CurrentSlot = current;
        File.Delete(path);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SwitchActiveCommission(int index)
    {
        activeCommissionIndex = index;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateCharacterMeasurements(CharacterDefinition character, float bust, float waist, float hips)
    {
        characterMeasurementsCm[character] = new CharacterMeasurements { bust = bust, waist = waist, hips = hips };
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ConsumeAccessory(AccessoryDefinition accessory, float amount)
    {
        ownedAccessories.TryGetValue(accessory, out float owned);
        ownedAccessories[accessory] = owned - amount;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddAccessoryItem(AccessoryDefinition accessory, float amount)
    {
        ownedAccessories.TryGetValue(accessory, out float owned);
        ownedAccessories[accessory] = owned + amount;
    }

    public bool HasCompletedQuest(QuestDefinition quest)
    {
        return quest != null && completedQuests.Exists(q => q.questDefinition == quest);
    }
}
