/*
 * Numbers object kinds from Root -1 to Null 6; Project is 0, the default.
 */
namespace CysaLiaLib.Entity
{
    public enum BIMObjectType
    {
        Root = -1,
        Project = 0,
        List = 1,
        Card = 2,
        Directory = 3,
        File = 4,
        NoSync = 5,
        Null = 6
    }
}
