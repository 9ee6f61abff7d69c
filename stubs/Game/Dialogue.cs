// Stands in for the game's dialogue and reveal screens and its input reader (Assembly-CSharp).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Yarn.Unity;

public static class InputReader
{
    public static bool LeftMouse
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get { return Mouse.current != null && Mouse.current.leftButton.isPressed; }
    }

    public static bool LeftMouseDown
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get { return Mouse.current != null && Mouse.current.leftButton.wasPressedThisFrame; }
    }

    public static bool LeftMouseUp
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get { return false; }
    }

    public static bool SewButton
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get { return Mouse.current != null && Mouse.current.leftButton.isPressed; }
    }

    public static bool LeftKey
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get { return false; }
    }

    public static bool RightKey
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get { return false; }
    }

    public static bool UpKey
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get { return false; }
    }

    public static bool DownKey
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get { return false; }
    }

    public static bool UpKeyDown
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get { return false; }
    }

    public static bool DownKeyDown
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get { return false; }
    }

    public static Vector2 MouseWheelDelta => Vector2.zero;

    public static bool PointerOverUI => EventSystem.current != null && EventSystem.current.IsPointerOverGameObject();
}

public class DialoguePresenter : MonoBehaviour
{
    [SerializeField] private GameObject dialogueHolder;
    [SerializeField] private TMP_Text dialogueText;
    [SerializeField] private TMP_Text nameText;
    [SerializeField] private Image characterSprite;
    [SerializeField] private Transform choiceContainer;
    [SerializeField] private Button choiceButtonPrefab;
    private List<Button> activeChoiceButtons = new List<Button>();
    private CharacterDefinition currentCharacter;
    TaskCompletionSource<bool> frame;

    public void SetCharacter(CharacterDefinition character, QuestDefinition.QuestOutcome? outcome)
    {
        currentCharacter = character;
        nameText.text = character == null ? "" : character.name;
        characterSprite.sprite = character == null ? null
            : outcome == QuestDefinition.QuestOutcome.Success ? character.happySprite
            : outcome == QuestDefinition.QuestOutcome.Rework ? character.sadSprite : character.sprite;
    }

    public void ShowCharacterEntrance(Action onComplete)
    {
        characterSprite.gameObject.SetActive(true);
        onComplete?.Invoke();
    }

    public void Hide()
    {
        dialogueHolder.SetActive(false);
    }

    private void ClearChoices()
    {
        foreach (Button button in activeChoiceButtons)
        {
            if (button != null)
            {
                Destroy(button.gameObject);
            }
        }
        activeChoiceButtons.Clear();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public async Task RunLineAsync(string line, LineCancellationToken token)
    {
        dialogueHolder.SetActive(true);
        dialogueText.text = line;
        int shownAt = Time.frameCount;
        // A click moves the line on, but not the click that brought it up.
        while (!(InputReader.LeftMouse && Time.frameCount > shownAt + 1) && !token.IsNextLineRequested)
        {
            await NextFrame();
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public async Task<DialogueOption> RunOptionsAsync(DialogueOption[] options, LineCancellationToken token)
    {
        ClearChoices();
        var chosen = new TaskCompletionSource<DialogueOption>();
        for (int i = 0; i < options.Length; i++)
        {
            DialogueOption option = options[i];
            Button button = Instantiate(choiceButtonPrefab, choiceContainer);
            button.GetComponentInChildren<TMP_Text>().text = option.Text;
            button.onClick.AddListener(() => chosen.TrySetResult(option));
            activeChoiceButtons.Add(button);
        }
        DialogueOption result = await chosen.Task;
        ClearChoices();
        return result;
    }

    Task NextFrame()
    {
        frame = frame ?? new TaskCompletionSource<bool>();
        return frame.Task;
    }

    void Update()
    {
        TaskCompletionSource<bool> waiting = frame;
        frame = null;
        waiting?.SetResult(true);
    }
}

public class GossipReportPresenter : MonoBehaviour
{
    [SerializeField] private TMP_Text text;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Task RunLineAsync(string line, LineCancellationToken token)
    {
        text.text = line;
        return Task.CompletedTask;
    }
}

public class GossipReport : MonoBehaviour
{
    [SerializeField] private DialogueRunner dialogueRunner;
    [SerializeField] private DialoguePresenter dialoguePresenter;
    [SerializeField] private Button continueButton;
    [SerializeField] private Button nextPageButton;
    [SerializeField] private Button prevPageButton;
    [SerializeField] private GossipReportDefinition definition;
    bool revealed;

    public GossipReportDefinition Definition => definition;

    private IEnumerator RevealRoutine()
    {
        revealed = false;
        float end = Time.time + 1f;
        while (Time.time < end && !InputReader.LeftMouseDown)
        {
            yield return null;
        }
        revealed = true;
    }
}

public class KnighthoodScene : MonoBehaviour
{
    [SerializeField] private GameObject closeButton;
    [SerializeField] private Button _turnOverButton;
    [SerializeField] private Button envelopeButton;
    private bool _viewingFrontPage;
    bool open;

    public bool IsOpen => open;

    private IEnumerator RevealRoutine()
    {
        open = true;
        _viewingFrontPage = true;
        float end = Time.time + 1f;
        while (Time.time < end && !InputReader.LeftMouseDown)
        {
            yield return null;
        }
    }
}
