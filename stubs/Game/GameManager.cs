// Stands in for the game's GameManager (Assembly-CSharp): the shop's current scene, dress, gold and commissions.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Framework;
using UnityEngine;

public class GameManager : SingletonBehaviour<GameManager>
{
    public enum Scene
    {
        Shop,
        Lobby = Shop,
        Commission,
        LevelSelect,
        QuestInit,
        Measuring,
        Sizing = Measuring,
        Sketchbook,
        Cutting,
        CUTTING = Cutting,
        CuttingTable = Cutting,
        CuttingRoom = Cutting,
        Sewing,
        SEWING = Sewing,
        Mannequin,
        MANNEQUIN = Mannequin,
        SewAgain,
        Photo,
        PhotoMode = Photo,
        Thanks
    }

    public Dress activeDress;
    public Dress dressPrefab;
    public Camera mainCamera;
    public bool commissionSubmitted;
    [SerializeField] private CampaignDefinition activeCampaign;
    [SerializeField] private FrontDesk frontDesk;
    [SerializeField] private MeasuringScene measuring;
    [SerializeField] private PhotoScene photoScene;
    [SerializeField] private EndingScene endingScene;
    internal readonly Dictionary<Scene, GameObject> views = new Dictionary<Scene, GameObject>();
    internal QuestDefinition proposedQuest;
    private bool allowSceneChange = true;
    Scene currentScene;
    bool paused;

    public CampaignDefinition ActiveCampaign => activeCampaign;
    public Scene CurrentScene => currentScene;
    public bool IsPaused => paused;

    protected override void Awake()
    {
        base.Awake();
        if (PlayerProgress.Current == null)
        {
            PlayerProgress.Current = PlayerProgress.Load();
        }
    }

    void Start()
    {
        SetScene(currentScene, true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetScene(Scene scene, bool force)
    {
        currentScene = scene;
        foreach (KeyValuePair<Scene, GameObject> view in views)
        {
            view.Value.SetActive(view.Key == scene);
        }
    }

    public void SetSceneFrontDesk()
    {
        SetScene(Scene.Shop, false);
    }

    public void SetSceneMeasuring()
    {
        SetScene(Scene.Measuring, false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddGold(int amount)
    {
        PlayerProgress.Current.gold += amount;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModifyPrestige(float amount)
    {
        PlayerProgress.Current.prestige += amount;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModifyRelationship(CharacterDefinition character, float amount)
    {
        Dictionary<CharacterDefinition, float> relationships = PlayerProgress.Current.characterRelationships;
        relationships.TryGetValue(character, out float value);
        relationships[character] = value + amount;
    }

    public void CheckDressCompletion()
    {
        if (activeDress == null)
        {
            return;
        }
        bool complete = true;
        foreach (PanelJoinState join in activeDress.state.joinStates)
        {
            complete &= join.hasBeenStitched;
        }
        activeDress.state.sewingComplete = complete;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ClearDress()
    {
        if (activeDress != null)
        {
            Destroy(activeDress.gameObject);
        }
        activeDress = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SubmitCommission(QuestDefinition.QuestOutcome? forcedOutcome)
    {
        PlayerProgress progress = PlayerProgress.Current;
        QuestState quest = progress.currentQuestState;
        if (quest == null)
        {
            return;
        }
        quest.outcome = forcedOutcome ?? (activeDress != null && activeDress.DoesDressSatisfyCommission(quest.questDefinition)
            ? QuestDefinition.QuestOutcome.Success : QuestDefinition.QuestOutcome.Rework);
        if (activeDress != null)
        {
            quest.dress = activeDress.state;
        }
        // The handed-in dress leaves the workroom with its customer.
        ClearDress();
        progress.activeCommissions.Remove(quest);
        progress.completedQuests.Add(quest);
        progress.activeCommissionIndex = 0;
        commissionSubmitted = true;
        SetScene(Scene.Shop, false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayEndingSequence()
    {
        endingScene.Play();
    }

    private void RefreshUI()
    {
    }
}
