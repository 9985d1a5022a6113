namespace Fiddler{
    using System;
    using System.Security.Cryptography.X509Certificates;

    /// <summary>
    /// Delegate for the event which allows the host to override the default CertificatePolicy hooks
    /// </summary>
    /// <param name="sExpectedCN">The expected hostname on the certificate</param>
    /// <param name="ServerCertificate">The X509Certificate returned by the server</param>
    /// <param name="ServerCertificateChain">The ValidatedChain of the X509 certificate returned by the server</param>
    /// <param name="sslPolicyErrors">SslPolicyErrors enum (representing the inability to check the cert revocation list)</param>
    /// <param name="bTreatCertificateAsValid">VAL output for delegate; Fiddler uses boolean value as return value for ServerCertificateValidationCallback</param>
    /// <returns>TRUE if the certificate is OK, and the caller (HTTPS client) should ignore CertificatePolicy warnings</returns>
    public delegate bool OverrideCertificatePolicyHandler(string sExpectedCN, X509Certificate ServerCertificate, 
        X509Chain ServerCertificateChain, System.Net.Security.SslPolicyErrors sslPolicyErrors, out bool bTreatCertificateAsValid);

}
