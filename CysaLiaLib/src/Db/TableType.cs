/*
 * Names four table kinds numbered 0 to 3, then Unknow at 4.
 */
namespace CysaLiaLib.Db
{
    public enum TableType
    {
        LocalResource = 0,
        LocalProject,
        CloudResource,
        CloudProject,
        Unknow
    }
}
