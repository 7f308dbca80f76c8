using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

public static class CertificateValidator
{
    /// <summary>
    /// Loads the certificate file; false, with the reason in error, when there is no path, no file,
    /// a wrong password, no private key, or the date is outside its validity.
    /// </summary>
    public static bool IsCertificateValid(string path, string password, out string error)
    {
        error = "";
        if (string.IsNullOrEmpty(path))
        {
            error = "No certificate path is set.";
            return false;
        }
        if (!File.Exists(path))
        {
            error = "Certificate file not found: " + path;
            return false;
        }
        try
        {
            using (var certificate = string.IsNullOrEmpty(password) ? new X509Certificate2(path) : new X509Certificate2(path, password))
            {
                if (!certificate.HasPrivateKey)
                {
                    error = "The certificate has no private key.";
                }
                else if (DateTime.Now < certificate.NotBefore || DateTime.Now > certificate.NotAfter)
                {
                    error = string.Format("The certificate is valid only from {0} to {1}.", certificate.NotBefore, certificate.NotAfter);
                }
            }
        }
        catch (CryptographicException e)
        {
            error = "The certificate can't be loaded (wrong password or file): " + e.Message;
        }
        return error == "";
    }
}
