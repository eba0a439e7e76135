using System.Security.Cryptography;

namespace Utility.Services.TinyUrl;

/// <summary>
/// Default base-62 generator producing short URL-safe identifiers (alphabet: 0-9A-Za-z).
/// </summary>
public sealed class Base62ShortCodeGenerator : IShortCodeGenerator
{
    /// <summary>
    /// Sixty-two symbols, so a 7-character code gives 62^7, about 3.5 trillion, combinations.
    /// </summary>
    private const string Alphabet = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz";

    public string Generate(int length) => RandomNumberGenerator.GetString(Alphabet, length);

}
