// Stand-in for System.Security.Cryptography.ECDsa, whose Create() Mono doesn't implement: P-256
// ECDSA with SHA-256 on BouncyCastle, with only the members LicenseToken.cs calls. Being in
// FastBar.Licensing, it is found before the System.Security.Cryptography import.
using System.Security.Cryptography;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities;
using BigInteger = Org.BouncyCastle.Math.BigInteger;

namespace FastBar.Licensing;

public sealed class ECDsa : IDisposable
{
    private static readonly ECDomainParameters P256 =
        new(Org.BouncyCastle.Asn1.X9.ECNamedCurveTable.GetByName("P-256"));
    private ECPrivateKeyParameters? _private;
    private ECPublicKeyParameters? _public;

    /// <summary>A new P-256 key pair.</summary>
    public static ECDsa Create()
    {
        var generator = new ECKeyPairGenerator();
        generator.Init(new ECKeyGenerationParameters(P256, new SecureRandom()));
        var pair = generator.GenerateKeyPair();
        return new ECDsa { _private = (ECPrivateKeyParameters)pair.Private, _public = (ECPublicKeyParameters)pair.Public };
    }

    public void ImportSubjectPublicKeyInfo(byte[] source, out int bytesRead)
    {
        try
        {
            var info = SubjectPublicKeyInfo.GetInstance(source);
            _public = (ECPublicKeyParameters)PublicKeyFactory.CreateKey(info);
            _private = null;
            bytesRead = info.GetEncoded().Length;
        }
        catch (Exception e) when (e is ArgumentException or InvalidCastException or System.IO.IOException)
        {
            throw new CryptographicException("Not a P-256 public key.", e);
        }
    }

    /// <summary>The signature as r‖s, 32 bytes each, as .NET writes it.</summary>
    public byte[] SignData(byte[] data, HashAlgorithmName hashAlgorithm)
    {
        // The nonce comes from the key and hash (RFC 6979), so a key signs the same data
        // identically each time, unlike .NET's ECDsa, whose signatures differ per call.
        var signer = new ECDsaSigner(new HMacDsaKCalculator(new Sha256Digest()));
        signer.Init(true, _private ?? throw new CryptographicException("No private key."));
        var rs = signer.GenerateSignature(Hash(data, hashAlgorithm));
        return Arrays.Concatenate(BigIntegers.AsUnsignedByteArray(32, rs[0]), BigIntegers.AsUnsignedByteArray(32, rs[1]));
    }

    public bool VerifyData(byte[] data, byte[] signature, HashAlgorithmName hashAlgorithm)
    {
        if (signature.Length != 64) return false;
        var signer = new ECDsaSigner();
        signer.Init(false, _public ?? throw new CryptographicException("No public key."));
        return signer.VerifySignature(Hash(data, hashAlgorithm),
            new BigInteger(1, signature, 0, 32), new BigInteger(1, signature, 32, 32));
    }

    /// <summary>
    /// Only SHA-256 works; any other algorithm throws, while .NET's ECDsa also accepts SHA-384 and
    /// SHA-512.
    /// </summary>
    private static byte[] Hash(byte[] data, HashAlgorithmName hashAlgorithm) =>
        hashAlgorithm == HashAlgorithmName.SHA256 ? SHA256.HashData(data)
        : throw new CryptographicException($"{hashAlgorithm.Name} isn't supported here.");

    public void Dispose() { _private = null; _public = null; }
}
