/*
 * Record pairing an identity reference and claim with expected JSON.
 */
namespace E2ETester.Core;

public sealed record IdentityClaimCondition(string IdentityRef, string Claim, string ExpectedJson, string Description = "");
