// Stand-in for Yarn Spinner for Unity's LineCancellationToken, the runner's handle on the line a
// presenter shows; here only the type that picks a presenter's RunOptionsAsync overload.
namespace Yarn.Unity;

public struct LineCancellationToken
{
}
