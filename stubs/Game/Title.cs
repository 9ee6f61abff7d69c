// Stands in for the game's title screen and save-slot selector (Assembly-CSharp).
using System;
using Framework;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// A clicked slot becomes current, then its progress loads and the shop opens, after a screen wipe
/// if present.
/// </summary>
public class TitleScreen : MonoBehaviour
{
    [SerializeField] private GameObject saveSlotSelector;

    public void Play()
    {
        saveSlotSelector.SetActive(true);
    }
}

public class SaveSlotButton : MonoBehaviour
{
    [SerializeField] private SaveSlotPopup popup;
    [SerializeField] private int slot;

    public void Click()
    {
        popup.SlotClicked(slot);
    }
}

public class SaveSlotPopup : MonoBehaviour
{
    public void Cancel()
    {
        gameObject.SetActive(false);
    }

    public void SlotClicked(int slot)
    {
        PlayerProgress.CurrentSlot = slot;
        Action load = () =>
        {
            PlayerProgress.Current = PlayerProgress.Load();
            SceneManager.LoadScene(StandInScenes.Shop);
        };
        if (SingletonBehaviour<ScreenWipe>.HasInstance)
        {
            SingletonBehaviour<ScreenWipe>.Instance.WipeOut(load);
        }
        else
        {
            load();
        }
    }
}
