// Stand-in for Yarn Spinner for Unity's LineCancellationToken: the runner's request, handed to a
// presenter with its line, to move on from that line.
using System.Threading;

namespace Yarn.Unity;

public struct LineCancellationToken
{
    public CancellationToken NextLineToken;

    public bool IsNextLineRequested => NextLineToken.IsCancellationRequested;
}
