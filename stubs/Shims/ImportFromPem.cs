// Stands in for RSA.ImportFromPem (.NET 5), which net48 and Mono lack: BouncyCastle reads the PEM text and its RSA
// key is imported. Text that holds no RSA key is refused, as .NET refuses it.
using System;
using System.IO;
using System.Security.Cryptography;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;

internal static class ImportFromPemShim
{
    public static void ImportFromPem(this RSA rsa, ReadOnlySpan<char> input)
    {
        if (new PemReader(new StringReader(input.ToString())).ReadObject() is not RsaKeyParameters key)
            throw new ArgumentException("No supported key formats were found. Check that the input represents the contents of a PEM-encoded key file, not the path to such a file.");
        rsa.ImportParameters(DotNetUtilities.ToRSAParameters(key));
    }
}
