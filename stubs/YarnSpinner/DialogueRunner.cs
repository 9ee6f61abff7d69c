// Stand-in for Yarn Spinner for Unity's DialogueRunner: whether a dialogue runs, and the
// requests to hurry up or end its current line, without a Yarn program behind it.
using System.Threading;
using UnityEngine;

namespace Yarn.Unity;

public class DialogueRunner : MonoBehaviour
{
    CancellationTokenSource hurryUp = new CancellationTokenSource();
    CancellationTokenSource nextLine = new CancellationTokenSource();

    public bool IsDialogueRunning { get; private set; }

    public void StartDialogue(string startNode)
    {
        IsDialogueRunning = true;
    }

    public void Stop()
    {
        IsDialogueRunning = false;
        RequestNextLine();
    }

    public void RequestHurryUpLine()
    {
        hurryUp.Cancel();
    }

    public void RequestNextLine()
    {
        hurryUp.Cancel();
        nextLine.Cancel();
    }
}
