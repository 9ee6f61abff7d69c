// Stand-in for Yarn Spinner for Unity's LineCancellationToken: the runner's requests to hurry up
// or leave the line a presenter shows.
using System.Threading;

namespace Yarn.Unity;

public struct LineCancellationToken
{
    public CancellationToken NextLineToken;
    public CancellationToken HurryUpToken;

    public bool IsNextLineRequested => NextLineToken.IsCancellationRequested;
    public bool IsHurryUpRequested => HurryUpToken.IsCancellationRequested;
}
