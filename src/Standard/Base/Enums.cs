/*
 * Object kinds that change, lock and assignment notifications refer to.
 */
namespace valmetra.Standard.Base.Enums
{
    public enum ObjectType
    {
        ADRESSE,
        PROJEKT,
        AUFGABE
    }
}
