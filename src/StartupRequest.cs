/*
 * Pairs a startup nonce with an optional expected agent ID.
 */
namespace IxvaNo.Rmm.Agent;

public sealed record StartupRequest(Guid Nonce, Guid? ExpectedAgentId);
