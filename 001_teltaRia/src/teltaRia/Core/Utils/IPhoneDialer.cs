/*
 * Contract for dialing a number and reading the phone IMEI.
 */
namespace teltaRia.Core.Utils
{
    public interface IPhoneDialer
    {
        bool Dial(string number);
        string GetPhoneIMEI();
    }
}
