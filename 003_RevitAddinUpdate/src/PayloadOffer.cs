/*
 * Carries one payload offer from a service, including its session token and served payload sha.
 */
using System;

namespace RevitAddin.Update;

public sealed record PayloadOffer(Uri Service, string SessionToken, string ServedPayloadSha256, string ClientUpdateUrl, bool WireSchemaMismatch);
