/*
 * Receives the text once input is finished, through FinishInput.
 */
namespace MESUtils
{
    public interface VerificationCallback
    {
        void FinishInput(string text);
    }
}
