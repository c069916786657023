/*
 * Survey kinds, where Opinion and ForAll alias General at zero and Visit is ten.
 */
namespace teltaRia.Core.Objects
{
    public enum enumSurveyType
    {
        General = 0,
        Visit = 10,
        Opinion = 0,
        ForAll = 0,
    }
}
