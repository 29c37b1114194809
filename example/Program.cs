/*
 * Builds a binary formatter from the library's binder and surrogate selector, writes a Document
 * into a memory stream, rewinds the stream and reads the document back, then prints each field.
 * The document holds a Type, an RSA key with only Exponent and Modulus set, a culture, and an
 * instance of a class without [Serializable].
 */
using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using RalneTo;
using RalneTo.Extensions;

var formatter = BinaryFormatterFactory.NewBinaryFormatter()
    .WithSerializationBinder(() => LormeFenSerializationBinder.CreateWithDefaultRebindings(null))
    .WithSurrogateSelector(() => LormeFenSurrogateSelector.CreateWithDefaultSurrogates(true, true, Console.WriteLine))
    .Create();

var written = new Document
{
    Kind = typeof(Document),
    Key = new RSAParameters { Exponent = new byte[] { 1, 0, 1 }, Modulus = new byte[] { 0xC3, 0x5F } },
    Culture = CultureInfo.InvariantCulture,
    Cache = new Cache()
};

using var stream = new MemoryStream();
formatter.SerializeNoWarn(stream, written);
// Serialize leaves the position at the end of what it wrote, so reading from there would find no
// data.
stream.Position = 0;
var read = formatter.DeserializeNoWarn<Document>(stream);

Console.WriteLine($"Kind: {read.Kind}");
Console.WriteLine($"Key: exponent {Convert.ToHexString(read.Key.Exponent)}, modulus {Convert.ToHexString(read.Key.Modulus)}");
Console.WriteLine($"Culture: {read.Culture.DisplayName} (the current culture)");
Console.WriteLine($"Cache: {read.Cache} (written without its members)");

/// <summary>
/// An object of the application's own.
/// </summary>
[Serializable]
internal sealed class Document
{
    public Type Kind;
    public RSAParameters Key;
    public CultureInfo Culture;
    public Cache Cache;
}

/// <summary>
/// A class without [Serializable].
/// </summary>
internal sealed class Cache
{
}
