/*
 * Supplies the compiled-in update trust for each supported package id, pairing the manifest and
 * content addresses, the embedded public key and its identifier with an installed sequence number.
 */
using Brirerex.EventTransport;
using System.IO;

namespace Brirerex.LauncherUpdates;

public sealed record CompiledLauncherUpdateProfile(LauncherUpdateTrust Trust, long InstalledSequence);

public static class LauncherUpdateEmbeddedPolicy
{
    /// <summary>
    /// The same key and key identifier go into the trust for both supported packages.
    /// </summary>
    private const string PublicKey = "MIIBojANBgkqhkiG9w0BAQEFAAOCAY8AMIIBigKCAYEAteJz0C6V+WljfxVHjPYw0rkpMJYgcf3mAQcyI+fhawqkAo2BFHHhQtIw79oCPyTDLOaD826yi1+TI1bI0geAwINrj7+oYy6aVOaSXUOMtY6NrRJhVKdemCFMBYqhhVIoHEQZ9TAl/u9UnTh4JCWDtfwLe3yyxhZ/aUzKqz1fBMioQ63iEVOg7fzItR06O2wJqG3Cgf3QHNa9JcM4Xgc71/l77+Ch/K6OzllV20wxsR2hhZaiQWfvMQX/jotirHehBINDTblxvFnfNgDy1q9TIzc0OB9gV2krydAYRJUXwrMxRvot2Y95PB70zm7SR+UqOxdy1vIUBTJorwDh86JEUL8lt6pYvbN2cai7ehI10jSq3rukeZJ0NRdG96r61f/QfLWvzx2X3tnQWznizCXupILNsAuUwvoP61FoqDrNwNmb7e8HjKTt3q3vOUujpkJDv9+oAB7EGF5Bu7bSWkoVZ/wmg048XbS9ylHH78SCsfMjWHRcTY2dITPjX7mXLYxdAgMBAAE=";
    private const string KeyId = "91b05db02da6831ced679d7d916f015581aafc971ba0f258fcdf0c2b3ae23791";

    /// <summary>
    /// Only event-player and event-operator resolve, with installed sequences 9 and 2; any other id
    /// throws UpdatePackageUnconfigured, so the result is never null.
    /// </summary>
    public static CompiledLauncherUpdateProfile Resolve(string packageId) => packageId switch
    {
        "event-player" or "event-operator" => new(new(
            new($"https://203.0.113.10:7000/launcher-updates/{packageId}/test/current.json"),
            new("https://203.0.113.10:7000/launcher-updates/content/"), PublicKey, KeyId, packageId, "test"),
            packageId == "event-player" ? 9 : 2),
        _ => throw new InvalidDataException("UpdatePackageUnconfigured")
    };
}
