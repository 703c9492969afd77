/*
 * Signals that the user declined an untrusted server certificate; only the parameterless
 * constructor is public, and it carries a fixed message.
 */
using System;

namespace WelraVex.VCS
{
    public class CertificateRejectedException : Exception
    {
        public CertificateRejectedException() : base("User rejected server certificate") { }

        private CertificateRejectedException(string message) : base(message) { }

        private CertificateRejectedException(string message, Exception innerException) : base(message, innerException) { }
    }
}
