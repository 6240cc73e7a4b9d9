/// <summary>
/// Holds a fixed ulong seed set by the constructor and a static cryptographic random number
/// generator.
/// </summary>
public sealed class SeedGenerator
{
    private ulong ImSeed;

    public SeedGenerator()
    {
        ImSeed = 1878767237947721713L;
    }

    private static System.Security.Cryptography.RandomNumberGenerator IRand =
        new System.Security.Cryptography.RNGCryptoServiceProvider();
}
