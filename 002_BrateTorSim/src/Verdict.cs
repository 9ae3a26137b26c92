namespace BrateTor.Sim;

/// <summary>
/// What sim-side validation said about a requested action. The verdict and the cost travel together on
/// the wire, because the client needs to present them together: it never reports one without the other.
/// </summary>
public readonly record struct Verdict(RejectReason? Rejected, long Cost)
{
    public bool Ok => Rejected is null;

    public static Verdict Accept(long cost) => new(null, cost);
    /// <summary>
    /// Cost defaults to zero, so a rejection need not price the action.
    /// </summary>
    public static Verdict Reject(RejectReason reason, long cost = 0) => new(reason, cost);
}
