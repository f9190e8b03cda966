/*
 * Carries a result in one of three shapes: a code on success, an error on failure, or a cancel
 * flag. No factory sets Verifier.
 */
namespace LsaInstaller.Services
{
    internal sealed class LoopbackResult
    {
        public string Code;
        public string Verifier;
        public string Error;
        public bool IsCanceled;

        public static LoopbackResult Succeeded(string code) => new LoopbackResult { Code = code };
        public static LoopbackResult Failed(string error) => new LoopbackResult { Error = error };
        public static LoopbackResult Canceled() => new LoopbackResult { IsCanceled = true };
    }
}
