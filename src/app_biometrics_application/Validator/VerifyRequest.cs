/*
 * Plain holder for a token, a UID and an operation name.
 */
namespace app_biometrics_application.Validator
{
    internal class VerifyRequest
    {
        public string Token { get; set; }
        public string UID { get; set; }
        public string Operation { get; set; } = "verifity";
    }
}
