/*
 * Legal types for CurrAcc records, numbered 0 to 5, covering companies, individuals and public
 * institutions.
 */
namespace teltaRia.Core.Objects
{
    public enum enumCurrAccLegalType
    {
        PrivateCompany = 0,
        Individual = 1,
        PublicInstitution = 2,
        ForeignCompany = 3,
        ForeignIndividual = 4,
        IndividualCompany = 5
    }
}
