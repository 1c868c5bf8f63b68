// Stand-in for the maker's own signature checker library, which no registry serves. It does the
// real Authenticode check through Mono.Security; trust in the signing root is left to the host.
using Mono.Security.Authenticode;

namespace VBR.Infrastructure.SignatureChecker
{
    public static class SignatureChecker
    {
        // AuthenticodeDeformatter.Reason: 0 is a trusted, valid signature; 6 is a valid signature
        // whose root is not in Mono's trust store. Any other value (1: no signature or no such
        // file, 2: the hash does not match the file, ...) is refused.
        public static bool IsCylenoSignatureExistsAndCorrect(string path)
        {
            var deformatter = new AuthenticodeDeformatter(path);
            int reason = deformatter.Reason;
            return (reason == 0 || reason == 6)
                && deformatter.SigningCertificate != null
                && deformatter.SigningCertificate.SubjectName == "CN=Cyleno";
        }
    }
}
