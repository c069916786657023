/*
 * Additional field value types, where List aliases _multiplechoice at 5 and Multi takes 6.
 */
namespace teltaRia.Core.Objects
{
    public enum AdditionalFielDataType
    {
            _bool = 0,
            _integer = 1,
             _double = 2,
             _string = 3,
             _datetime = 4,
            _multiplechoice = 5,
            List = 5,
            Multi = 6,

    }
}
