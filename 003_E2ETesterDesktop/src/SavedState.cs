/*
 * Records that pair an environment's base URL with its identities and database connection
 * profiles.
 */
using System.Collections.Generic;
using E2ETester.Core;

namespace E2ETester.Desktop;

/// <summary>
/// When only alias, kind and secret are given, the defaults produce an Authorization header with a
/// Bearer prefix, empty sign-in settings and both flags off.
/// </summary>
public sealed record SavedIdentity(
    string Alias,
    AuthKind Kind,
    string Secret,
    string HeaderName = "Authorization",
    string Prefix = "Bearer",
    string Authority = "",
    string ClientId = "",
    string Scope = "",
    string RedirectUri = "",
    string ExpectedSubject = "",
    bool AutomaticRefresh = false,
    bool AllowLocalHttp = false);

/// <summary>
/// Record equality compares these lists by reference, so two environments holding equal but
/// separate lists are unequal.
/// </summary>
public sealed record SavedEnvironment(
    string Name,
    string BaseUrl,
    List<SavedIdentity> Identities,
    List<DatabaseConnectionProfile> Databases);
