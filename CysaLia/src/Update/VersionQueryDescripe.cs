namespace CysaLia.Update
{
    /// <summary>
    /// The JSON held in VersionInfo.description: the text that describes the new version.
    /// </summary>
    public class VersionQueryDescripe
    {
        public string desc;
    }
}
