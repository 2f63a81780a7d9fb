/*
 * Alias and auth kind; header defaults to Authorization, secret empty.
 */
namespace E2ETester.Core;

public sealed record IdentitySession(string Alias, AuthKind Kind, string Secret = "", string HeaderName = "Authorization", string Prefix = "", VerifiedIdentity? Verified = null);
