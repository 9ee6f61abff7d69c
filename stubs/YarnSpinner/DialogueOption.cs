// Stand-in for Yarn Spinner for Unity's DialogueOption: one choice offered to the presenters, with its text.
namespace Yarn.Unity;

public class DialogueOption
{
    public string Text { get; set; }
}
