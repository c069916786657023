/*
 * Contract that checks SMS verification using two code strings.
 */
namespace teltaRia.Core.Utils
{
    public interface IVerificationPage
    {
        void CheckSMSVerification(string smsCode,string smsCode2);
        
    }
}
