using System.Security.Cryptography;

namespace RaldaVio;

/// <summary>One key the verifier accepts. More than one at a time is how keys are rotated: add the new one, wait until every
/// client has the update, then remove the old one.</summary>
public sealed record SigningKey(string Kid, string PublicKeySpkiBase64);
