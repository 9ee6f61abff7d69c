// Stands in for the game's shop front (Assembly-CSharp): front desk, shop, tutorial, sketchbook, measuring, photo and ending scenes.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Framework;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Yarn.Unity;

public class FlashButton : MonoBehaviour
{
    [SerializeField] private Button _button;
}

public class FrontDesk : MonoBehaviour
{
    [SerializeField] private DialogueRunner dialogueRunner;
    [SerializeField] private DialoguePresenter dialoguePresenter;
    [SerializeField] private GameObject dialogueHolder;
    [SerializeField] private Button bellButton;
    [SerializeField] private Button fabricStoreButton;
    [SerializeField] private Button cuttingRoomButton;
    [SerializeField] private Button sewingDeskButton;
    [SerializeField] private Button mannequinButton;
    [SerializeField] private Button sketchBookButton;
    [SerializeField] private Button measuringButton;
    private Coroutine _presentationLoop;
    private bool _bellRung;
    private QuestDefinition _requestedQuest;
    private GossipReportDefinition _requestedGossipReport;
    private Queue<string> _progressChanges = new Queue<string>();
    bool presenting;

    public bool IsPresenting => presenting;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RingBell()
    {
        _bellRung = true;
        StartPresentationLoop();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void StartPresentationLoop()
    {
        if (_presentationLoop == null)
        {
            _presentationLoop = StartCoroutine(PresentationLoop());
        }
    }

    // The bell brings the campaign's next customer, who asks for a dress and, if the player agrees, becomes the
    // proposed commission.
    private IEnumerator PresentationLoop()
    {
        presenting = true;
        SetAllNavigationButtonsEnabled(false);
        while (_progressChanges.Count > 0)
        {
            _progressChanges.Dequeue();
            yield return null;
        }
        GameManager manager = GameManager.Instance;
        PlayerProgress progress = PlayerProgress.Current;
        _requestedQuest = !_bellRung || manager.ActiveCampaign == null ? null : manager.ActiveCampaign.quests.Find(q =>
            !progress.HasCompletedQuest(q) && !progress.activeCommissions.Exists(s => s.questDefinition == q));
        if (_requestedQuest != null)
        {
            CharacterDefinition customer = _requestedQuest.questGiverCharacter;
            yield return Say(customer, "Good day! Could you make me a dress?");
            DialogueOption[] options = { new DialogueOption { Text = "Gladly" }, new DialogueOption { Text = "Not today" } };
            Task<DialogueOption> answer = dialoguePresenter.RunOptionsAsync(options, default(LineCancellationToken));
            while (!answer.IsCompleted)
            {
                yield return null;
            }
            bool agreed = answer.Result == options[0];
            if (agreed)
            {
                manager.proposedQuest = _requestedQuest;
            }
            yield return Say(customer, agreed ? "Wonderful. Take my measurements when you are ready." : "Another time, then.");
        }
        dialoguePresenter.Hide();
        _bellRung = false;
        _requestedQuest = null;
        _requestedGossipReport = null;
        yield return null;
        SetAllNavigationButtonsEnabled(true);
        presenting = false;
        _presentationLoop = null;
    }

    private IEnumerator Say(CharacterDefinition character, string line)
    {
        dialoguePresenter.SetCharacter(character, null);
        dialoguePresenter.ShowCharacterEntrance(null);
        FadeInDialogueHolder();
        Task said = dialoguePresenter.RunLineAsync(line, default(LineCancellationToken));
        while (!said.IsCompleted)
        {
            yield return null;
        }
    }

    private void SetAllNavigationButtonsEnabled(bool enabled)
    {
        foreach (Button button in new[] { bellButton, fabricStoreButton, cuttingRoomButton, sewingDeskButton, mannequinButton, sketchBookButton, measuringButton })
        {
            if (button != null)
            {
                button.enabled = enabled;
            }
        }
    }

    private void FadeInDialogueHolder()
    {
        dialogueHolder.SetActive(true);
        CanvasGroup group = dialogueHolder.GetComponent<CanvasGroup>();
        if (group != null)
        {
            group.alpha = 1f;
        }
    }
}

public class ShopItemInfo : MonoBehaviour
{
    [SerializeField] private Fabric _fabric;
    [SerializeField] private AccessoryDefinition _accessory;
    [SerializeField] private int _length = 1;
    [SerializeField] private TMP_Text description;

    public void Show(Fabric fabric, AccessoryDefinition accessory)
    {
        _fabric = fabric;
        _accessory = accessory;
        ScriptableEnum item = fabric != null ? fabric : accessory;
        description.text = item.name + ": " + (fabric != null ? fabric.cost : accessory.cost) + " coins";
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Buy()
    {
        PlayerProgress progress = PlayerProgress.Current;
        if (_fabric != null)
        {
            progress.gold -= _fabric.cost * _length;
            progress.ownedFabricPieces.Add(new FabricPiece { fabric = _fabric, length = _length });
        }
        else if (_accessory != null)
        {
            progress.gold -= _accessory.cost * _length;
            progress.AddAccessoryItem(_accessory, _length);
        }
    }
}

public class Shop : SingletonBehaviour<Shop>
{
    [SerializeField] private ShopItemInfo itemInfo;
    [SerializeField] private GameObject storeWindow;

    public void Open()
    {
        storeWindow.SetActive(true);
    }

    public void Close()
    {
        storeWindow.SetActive(false);
    }

    public void RefreshInventory()
    {
    }
}

public class TutorialManager : SingletonBehaviour<TutorialManager>
{
    [SerializeField] private FlashButton sketchbookButtonFlash;
    [SerializeField] private FlashButton shopButtonFlash;
    [SerializeField] private FlashButton cuttingTableButtonFlash;
    [SerializeField] private FlashButton mannequinButtonFlash;
    [SerializeField] private FlashButton sewingButtonFlash;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartTutorial()
    {
        EnableAllButtons(false);
    }

    public void EnableAllButtons(bool enabled)
    {
        foreach (FlashButton flash in new[] { sketchbookButtonFlash, shopButtonFlash, cuttingTableButtonFlash, mannequinButtonFlash, sewingButtonFlash })
        {
            Button button = flash == null ? null : flash.GetComponent<Button>();
            if (button != null)
            {
                button.interactable = enabled;
            }
        }
    }
}

public class Sketchbook : SingletonBehaviour<Sketchbook>
{
    [SerializeField] private TMP_Text bodiceName;
    private BodiceDefinition _selectedBodice;
    private CollarDefinition _selectedCollar;
    private SleeveDefinition _selectedSleeve;
    private SkirtDefinition _selectedSkirt;
    private int _selectedBodiceVariant;
    private int _selectedCollarVariant;
    private int _selectedSleeveVariant;
    private int _selectedSkirtVariant;
    public Action OnItemCycled;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CreateNewNonCommissionedQuest()
    {
        PlayerProgress progress = PlayerProgress.Current;
        progress.activeCommissions.Add(new QuestState { questDefinition = QuestDefinition.RepeatingQuest });
        progress.SwitchActiveCommission(progress.activeCommissions.Count - 1);
    }

    // A pattern picked in the book becomes the selected part of its kind.
    public void Choose(GarmentComponent part)
    {
        if (part is BodiceDefinition bodice)
        {
            _selectedBodice = bodice;
            _selectedBodiceVariant = 0;
            bodiceName.text = bodice.PrettyName;
        }
        else if (part is SkirtDefinition skirt)
        {
            _selectedSkirt = skirt;
            _selectedSkirtVariant = 0;
        }
        CheckCollarsAndSleeves();
        OnItemCycled?.Invoke();
    }

    private void CheckCollarsAndSleeves()
    {
        if (_selectedBodice != null && !_selectedBodice.usesSleeves)
        {
            _selectedSleeve = null;
            _selectedSleeveVariant = 0;
        }
    }

    private void SavePreviewToQuestState()
    {
        QuestState quest = PlayerProgress.Current.currentQuestState;
        if (quest == null)
        {
            return;
        }
        quest.previewBodice = _selectedBodice;
        quest.previewBodiceVariant = _selectedBodiceVariant;
        quest.previewCollar = _selectedCollar;
        quest.previewCollarVariant = _selectedCollarVariant;
        quest.previewSleeve = _selectedSleeve;
        quest.previewSleeveVariant = _selectedSleeveVariant;
        quest.previewSkirt = _selectedSkirt;
        quest.previewSkirtVariant = _selectedSkirtVariant;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SpawnPatterns(Measurements measurements)
    {
        GameManager manager = GameManager.Instance;
        manager.ClearDress();
        var state = new DressState
        {
            bodiceDefinition = _selectedBodice,
            bodiceVariant = _selectedBodiceVariant,
            collarDefinition = _selectedCollar,
            collarVariant = _selectedCollarVariant,
            sleeveDefinition = _selectedSleeve,
            sleeveVariant = _selectedSleeveVariant,
            skirtDefinition = _selectedSkirt,
            skirtVariant = _selectedSkirtVariant,
            measurements = measurements
        };
        manager.activeDress = Instantiate(manager.dressPrefab);
        manager.activeDress.Initialize(state, false, null);
        manager.StartCoroutine(manager.activeDress.LoadDresStateAsync());
    }

    private void OnDraftButtonClicked(bool confirm)
    {
        GameManager.Instance.SetSceneMeasuring();
    }
}

public class MeasurePaper : MonoBehaviour
{
    private float _bustCm;
    private float _waistCm;
    private float _hipsCm;
    private bool _bodyBustHasMeasurement;
    private bool _bodyWaistHasMeasurement;
    private bool _bodyHipsHasMeasurement;

    public void SetBustMeasurement(float cm)
    {
        _bustCm = cm;
        _bodyBustHasMeasurement = true;
    }

    public void SetWaistMeasurement(float cm)
    {
        _waistCm = cm;
        _bodyWaistHasMeasurement = true;
    }

    public void SetHipsMeasurement(float cm)
    {
        _hipsCm = cm;
        _bodyHipsHasMeasurement = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ConfirmBodyMeasurement()
    {
        PlayerProgress progress = PlayerProgress.Current;
        QuestDefinition quest = GameManager.Instance.proposedQuest;
        if (quest == null)
        {
            return;
        }
        if (quest.questGiverCharacter != null)
        {
            progress.UpdateCharacterMeasurements(quest.questGiverCharacter, _bustCm, _waistCm, _hipsCm);
        }
        progress.activeCommissions.Add(new QuestState { questDefinition = quest });
        progress.SwitchActiveCommission(progress.activeCommissions.Count - 1);
    }
}

public class PersonMeasurer : MonoBehaviour
{
    [SerializeField] private MeasurePaper paper;

    // The tape goes round the customer who proposed the commission.
    public void Measure()
    {
        QuestDefinition quest = GameManager.Instance.proposedQuest;
        if (quest == null || quest.questGiverCharacter == null)
        {
            return;
        }
        Measurements body = quest.questGiverCharacter.measurements;
        paper.SetBustMeasurement(body.bust);
        paper.SetWaistMeasurement(body.waist);
        paper.SetHipsMeasurement(body.hips);
    }
}

public class Gear : MonoBehaviour
{
    public enum BodyPart
    {
        Bust,
        Waist,
        Hips
    }

    [SerializeField] private BodyPart bodyPart;
    private float _value;
    private bool _isDragging;

    private void ApplyValue(float value)
    {
        _value = Mathf.Clamp01(value);
    }
}

public class MeasuringScene : MonoBehaviour
{
    [SerializeField] private PersonMeasurer personMeasurer;
    [SerializeField] private Gear[] gears = new Gear[0];
    [SerializeField] private bool isMannequinScene;

    public PersonMeasurer ActiveMeasurer => personMeasurer;
    public bool IsMannequinScene => isMannequinScene;
}

public class PhotoScene : MonoBehaviour
{
    public Mannequin mannequin;
    [SerializeField] private GameObject giftPicker;
    private Dress _displayDress;
    bool activeDressMode;

    public void SetActiveDressMode(bool active)
    {
        activeDressMode = active;
    }

    public void ClearDisplayDress()
    {
        if (_displayDress != null)
        {
            Destroy(_displayDress.gameObject);
        }
        _displayDress = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ContinueWorking()
    {
        GameManager.Instance.activeDress.state.finished = false;
        GameManager.Instance.SetScene(GameManager.Scene.Mannequin, false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SubmitCommission()
    {
        GameManager.Instance.SubmitCommission(null);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SellDress()
    {
        ConfirmSell();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ConfirmSell()
    {
        GameManager.Instance.SubmitCommission(null);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GiftDress()
    {
        giftPicker.SetActive(true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnGiftCharacterSelected(QuestDefinition quest)
    {
        PlayerProgress progress = PlayerProgress.Current;
        QuestState state = progress.currentQuestState;
        if (state != null)
        {
            state.dressRecipient = quest.questGiverCharacter;
        }
        GameManager.Instance.SubmitCommission(null);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ImportDress()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CapturePhoto()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Save()
    {
        PlayerProgress.Save(null);
    }
}

public class EndingScene : MonoBehaviour
{
    class EndingSequence
    {
        public bool playing;

        public void Stop()
        {
            playing = false;
        }
    }

    private EndingSequence _endingSequence = new EndingSequence();
    private bool _isPlayingSequence;
    private Dress displayDress;

    public void Play()
    {
        _isPlayingSequence = true;
        _endingSequence.playing = true;
        gameObject.SetActive(true);
    }

    private void ClearDisplayDress()
    {
        if (displayDress != null)
        {
            Destroy(displayDress.gameObject);
        }
        displayDress = null;
    }
}

public class ScreenWipe : SingletonBehaviour<ScreenWipe>
{
    public void WipeOut(Action onCovered)
    {
        onCovered?.Invoke();
    }
}

public class PrestigeProgressDisplay : MonoBehaviour
{
    [SerializeField] private Button clickCatcher;
}

public class RelationshipProgressDisplay : MonoBehaviour
{
    [SerializeField] private Button clickCatcher;
}

public class UnlockFanfare : MonoBehaviour
{
    [SerializeField] private Button addToSketchbookButton;
    [SerializeField] private Button continueButton;
}
