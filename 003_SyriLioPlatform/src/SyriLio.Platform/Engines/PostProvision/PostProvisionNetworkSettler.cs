/*
 * Records carrying a network settle's per-attempt progress and its final outcome, each pairing
 * satisfaction with a separate flag for whether a destructive reset is authorized.
 */
namespace SyriLio.Platform.Engines.PostProvision;

public sealed record PostProvisionNetworkSettleProgress(int Attempt, int Percent, TimeSpan Elapsed, TimeSpan Budget, bool Satisfied, PostProvisionOwnerNetworkSatisfaction Satisfaction, bool DestructiveResetAuthorized, string Detail);
public sealed record PostProvisionNetworkSettleResult(bool Satisfied, PostProvisionOwnerNetworkSatisfaction Satisfaction, bool DestructiveResetAuthorized, int Attempts, TimeSpan Elapsed, string FinalProofDetail);
