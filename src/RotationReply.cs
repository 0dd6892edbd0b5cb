/*
 * Holds a rotation status and an optional previous-credential expiry.
 */
namespace IxvaNo.Rmm.Agent;
public sealed record RotationReply(RotationApiStatus Status,DateTimeOffset? PreviousValidUntil=null);
