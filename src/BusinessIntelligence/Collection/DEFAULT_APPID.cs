/*
 * Lists two default application IDs with explicit codes; zero names neither.
 */
namespace BusinessIntelligence.Collection
{
    public enum DEFAULT_APPID
    {
        MyBRIVERIA = 3,
        General = 5,
    }
}
