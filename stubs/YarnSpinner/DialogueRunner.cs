// Stand-in for Yarn Spinner for Unity's DialogueRunner. No Yarn program runs here (the game
// stand-in's presenters are handed their lines directly), so no dialogue is ever running and
// there is no line for the hurry-up and next-line requests to act on.
using UnityEngine;

namespace Yarn.Unity;

public class DialogueRunner : MonoBehaviour
{
    public bool IsDialogueRunning { get; private set; }

    public void Stop()
    {
        IsDialogueRunning = false;
    }

    public void RequestHurryUpLine()
    {
    }

    public void RequestNextLine()
    {
    }
}
