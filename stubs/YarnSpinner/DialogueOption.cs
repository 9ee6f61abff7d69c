// Stand-in for Yarn Spinner for Unity's DialogueOption: one choice offered to the presenters.
namespace Yarn.Unity;

public class DialogueOption
{
}
