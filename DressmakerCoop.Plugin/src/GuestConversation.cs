using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace DressmakerCoop.Plugin;

/// <summary>
/// Draws a customer's dialogue panel on a guest's screen from the host's relayed state.
/// The panel is the FrontDesk's, so the customer stands where the customer always stands
/// instead of under an overlay. Shown only once the guest is back at the shop.
/// </summary>
internal static class GuestConversation
{
    private static long shownRevision = -1;
    private static string shownCharacter;
    private static string shownText;
    private static string lastSeen;
    private static bool arrived;
    private static bool entered;
    private static bool fading;
    private static float lineShownAt;
    private static float followAt;
    private static bool reported;
    private static float visitAt = -1f;

    internal static bool Showing { get; private set; }

    /// <summary>True when this panel is actually up for a guest&apos;s player.</summary>
    internal static bool Visible(DialoguePresenter presenter)
    {
        var text = Field<TMPro.TMP_Text>(presenter, "dialogueText");
        var portrait = Field<Image>(presenter, "characterSprite");
        var desk = AccessTools.Field(typeof(FrontDesk), "dialogueHolder").GetValue(CampaignActions.Desk()) as GameObject;
        var group = desk == null ? null : desk.GetComponent<CanvasGroup>();
        // Above half alpha counts as visible, so a holder partway through its fade-in already
        // counts.
        return text != null && text.gameObject.activeInHierarchy
            && portrait != null && portrait.gameObject.activeInHierarchy
            && (group == null || group.alpha > 0.5f);
    }

    /// <summary>Portrait index for a sprite.</summary>
    internal static int PortraitOf(CharacterDefinition character, Sprite sprite)
    {
        // -1 means there is no character or sprite. 0 means the default sprite, 1 happy, 2 sad,
        // and 10 and up a special portrait.
        if (character == null || sprite == null)
        {
            return -1;
        }
        if (sprite == character.happySprite)
        {
            return 1;
        }
        if (sprite == character.sadSprite)
        {
            return 2;
        }
        if (character.specialPortraits != null)
        {
            // The cap of 200 keeps the returned index at or below 209. For example, a sprite
            // matching specialPortraits[3] gives 13.
            for (var i = 0; i < character.specialPortraits.Length && i < 200; i++)
            {
                if (sprite == character.specialPortraits[i])
                {
                    return 10 + i;
                }
            }
        }
        return 0;
    }

    private static Sprite SpriteOf(CharacterDefinition character, int portrait)
    {
        if (portrait == 1 && character.happySprite != null)
        {
            return character.happySprite;
        }
        if (portrait == 2 && character.sadSprite != null)
        {
            return character.sadSprite;
        }
        // This is the inverse of PortraitOf. An index with no matching sprite, such as -1, an
        // out-of-range special, or a null happy or sad sprite, falls back to the default sprite.
        if (portrait >= 10 && character.specialPortraits != null && portrait - 10 < character.specialPortraits.Length)
        {
            return character.specialPortraits[portrait - 10];
        }
        return character.sprite;
    }

    private static T Field<T>(DialoguePresenter presenter, string name) where T : class
    {
        return AccessTools.Field(typeof(DialoguePresenter), name).GetValue(presenter) as T;
    }

    internal static void Tick(CoopPlugin plugin, CampaignSession campaign)
    {
        // Say once what the host is showing, so a desync with the ownership cannot hide.
        var presentation = campaign.Current == null ? null : campaign.Current.Presentation;
        var desk = Framework.SingletonBehaviour<GameManager>.HasInstance ? CampaignActions.Desk() : null;
        var presenter = desk == null
            ? null : (DialoguePresenter)AccessTools.Field(typeof(FrontDesk), "dialoguePresenter").GetValue(desk);
        var seen = presentation == null
            ? "none" : presentation.Active + "/" + presentation.Modal + "/" + (presentation.Character ?? "-")
                + "/" + (campaign.Current.Busy ?? "-");
        // Logged only when the summary changes, which gives one line per host state rather than
        // one per frame.
        if (seen != lastSeen)
        {
            lastSeen = seen;
            plugin.LogInfo("Host conversation: active/screen/character/busy = " + seen
                + " here=" + GameManager.Instance.CurrentScene + " inShop=" + campaign.Active);
        }

        // Hosts never draw this panel. A modal screen on the host also keeps it closed here.
        var show = !campaign.IsHost && campaign.Active && desk != null && presenter != null
            && presentation != null && presentation.Active && !presentation.Modal
            && presentation.Character != null;
        if (!show)
        {
            // Close, unlike Hide, also forgets the arrival and the visit timer, so the next
            // customer starts the walk and the report over.
            Close(presenter);
            return;
        }

        // The customer stands at the counter, which is where FrontDesk lives. Bring the
        // guest there first, as a Navigate and not a forced scene, so the shop sees them
        // walk to the door. The panel waits for them to arrive rather than floating over
        // the dressing room.
        // How long this customer has been waiting here, and what the guest flow saw. A
        // customer who never arrives is the place the host sees the guest stopped before;
        // reporting it is what tells the two apart.
        if (visitAt < 0f) visitAt = UnityEngine.Time.realtimeSinceStartup;
        if (GameManager.Instance.CurrentScene != GameManager.Scene.Shop)
        {
            // Navigation is only driven before the first arrival. Once arrived is set, leaving the
            // shop just hides the panel and does not pull the player back.
            if (!arrived && plugin.Work.Idle && !plugin.Work.InputFrozen
                && UnityEngine.Time.realtimeSinceStartup >= followAt)
            {
                // Retries at most every half second while the player stays idle outside the shop.
                followAt = UnityEngine.Time.realtimeSinceStartup + 0.5f;
                plugin.Work.Profile.Navigate(GameManager.Scene.Shop);
            }
            // Checked again in case Navigate has already put the player in the shop this frame.
            if (GameManager.Instance.CurrentScene != GameManager.Scene.Shop)
            {
                // Logged at most once per visit, and only after three seconds outside the shop.
                // Close clears the flag and the timer for the next customer.
                if (!arrived && !reported && UnityEngine.Time.realtimeSinceStartup - visitAt > 3f)
                {
                    reported = true;
                    plugin.LogInfo("A customer is at the counter but this player is still in "
                        + GameManager.Instance.CurrentScene + " (idle=" + plugin.Work.Idle
                        + ", input paused=" + plugin.Work.InputFrozen + ")");
                }
                // The per-line state is reset while the player is outside the shop. The panel is
                // rebuilt from scratch on the way back in.
                Hide(presenter);
                return;
            }
        }
        // Set only after the shop scene is confirmed. Close is the only place that clears it.
        arrived = true;

        Showing = true;
        // Keep the navigation buttons off while the customer is at the counter, unless
        // the desk is already locked.
        if (!CampaignSession.DeskLocked())
        {
            // The buttons are switched off on every tick while showing. They are left as they are
            // when the desk is already locked.
            AccessTools.Method(typeof(FrontDesk), "SetAllNavigationButtonsEnabled").Invoke(desk, new object[] { false });
        }
        // A panel the guest never used is still switched off, and its parents may be too.
        var portrait = Field<Image>(presenter, "characterSprite");
        if (portrait != null && !portrait.gameObject.activeInHierarchy)
        {
            // The IsChildOf check guarantees that walking up parents reaches desk.transform. The
            // loop switches on every ancestor below the desk but not the desk itself.
            if (portrait.transform.IsChildOf(desk.transform))
            {
                for (var t = portrait.transform; t != desk.transform; t = t.parent)
                {
                    t.gameObject.SetActive(true);
                }
            }
            else
            {
                portrait.gameObject.SetActive(true);
            }
        }
        var holder = AccessTools.Field(typeof(FrontDesk), "dialogueHolder").GetValue(desk) as GameObject;
        if (holder != null)
        {
            if (!holder.activeSelf)
            {
                holder.SetActive(true);
            }
            var group = holder.GetComponent<CanvasGroup>();
            // fading stops FadeInDialogueHolder from being started again every frame while alpha
            // climbs. Hide clears it so the next showing can fade in.
            if (group != null && group.alpha < 0.99f && !fading)
            {
                fading = true;
                AccessTools.Method(typeof(FrontDesk), "FadeInDialogueHolder").Invoke(desk, null);
            }
        }

        // A new character clears entered so that this customer's entrance plays once.
        if (presentation.Character != shownCharacter)
        {
            shownCharacter = presentation.Character;
            entered = false;
            var character = Framework.ScriptableEnum.GetValueFromGUID(presentation.Character) as CharacterDefinition;
            if (character != null)
            {
                presenter.SetCharacter(character, null);
            }
        }
        var shown = AccessTools.Field(typeof(DialoguePresenter), "currentCharacter").GetValue(presenter) as CharacterDefinition;
        if (shown != null && portrait != null)
        {
            var sprite = SpriteOf(shown, presentation.Portrait);
            if (sprite != null && portrait.sprite != sprite)
            {
                portrait.sprite = sprite;
            }
            // The entrance runs once per arrival; a hidden portrait is made transparent
            // so that it can run again.
            if (presentation.Shown && !entered)
            {
                entered = true;
                presenter.ShowCharacterEntrance(null);
            }
            else if (!presentation.Shown && portrait.color.a > 0f)
            {
                var transparent = portrait.color;
                transparent.a = 0f;
                portrait.color = transparent;
                entered = false;
            }
        }
        var panel = Field<GameObject>(presenter, "dialogueHolder");
        if (panel != null && !panel.activeSelf)
        {
            panel.SetActive(true);
        }
        // Revision is compared as well as text, so a repeated identical line still rebuilds the
        // choices and resets the click delay.
        if (presentation.Revision != shownRevision || presentation.Text != shownText)
        {
            shownRevision = presentation.Revision;
            shownText = presentation.Text;
            lineShownAt = UnityEngine.Time.realtimeSinceStartup;
            var text = Field<TMPro.TMP_Text>(presenter, "dialogueText");
            var speaker = Field<TMPro.TMP_Text>(presenter, "nameText");
            if (text != null)
            {
                text.text = presentation.Text ?? "";
            }
            if (speaker != null)
            {
                speaker.text = presentation.Speaker ?? "";
            }
            ShowChoices(presenter, campaign, presentation.Options, presentation.Revision);
        }

        // Advance on a left click on a line of text that has no choices; options are
        // offered as buttons.
        var mouse = Mouse.current;
        // The quarter-second delay keeps the click that ended the previous line from also
        // advancing this one.
        if (presentation.Options.Count == 0 && mouse != null && mouse.leftButton.wasPressedThisFrame
            && !plugin.PointerOverOverlay && UnityEngine.Time.realtimeSinceStartup - lineShownAt > 0.25f)
        {
            CampaignActions.Control(campaign, "continue", 0);
        }
    }

    private static void ShowChoices(DialoguePresenter presenter, CampaignSession campaign,
        List<string> options, long revision)
    {
        // Old buttons are cleared first, so choices from the previous line never remain next to
        // the new ones.
        AccessTools.Method(typeof(DialoguePresenter), "ClearChoices").Invoke(presenter, null);
        if (options.Count == 0)
        {
            return;
        }
        var holder = Field<Transform>(presenter, "choiceContainer");
        var prefab = Field<Button>(presenter, "choiceButtonPrefab");
        var active = Field<List<Button>>(presenter, "activeChoiceButtons");
        if (holder == null || prefab == null || active == null)
        {
            return;
        }
        holder.gameObject.SetActive(true);
        for (var i = 0; i < options.Count; i++)
        {
            // The loop counter is copied so each listener sends its own option index and not the
            // final value of i.
            var index = i;
            var button = UnityEngine.Object.Instantiate(prefab, holder);
            var label = button.GetComponentInChildren<TMPro.TMP_Text>();
            if (label != null)
            {
                label.text = options[i];
            }
            button.onClick.RemoveAllListeners();
            button.onClick.AddListener(() =>
            {
                // The revision is captured when the button is made. A click on a button from an
                // older line sends nothing once the host has moved on.
                if (campaign.Current != null && campaign.Current.Presentation.Revision == revision)
                {
                    CampaignActions.Control(campaign, "option", index);
                }
            });
            active.Add(button);
        }
    }

    private static void Hide(DialoguePresenter presenter)
    {
        // presenter.Hide runs only if this class had the panel up, so a hidden state is not forced
        // on a panel it never showed.
        if (Showing && presenter != null)
        {
            presenter.Hide();
        }
        Showing = false;
        entered = false;
        fading = false;
        shownCharacter = null;
        shownText = null;
        shownRevision = -1;
    }

    private static void Close(DialoguePresenter presenter)
    {
        Hide(presenter);
        arrived = false;
        followAt = 0;
        // -1 marks that no visit is being timed. The next Tick that shows a customer restarts the
        // clock.
        visitAt = -1;
        reported = false;
    }
}
