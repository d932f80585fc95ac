/*
 * Enumerates name, length and three time fields, numbered zero to four.
 */
namespace Mirotix.Platform
{
    public enum CompareBy
    {
        Name = 0,
        Length = 1,
        CreationTime = 2,
        ModifiedTime = 3,
        AccessedTime = 4,
    }
}
