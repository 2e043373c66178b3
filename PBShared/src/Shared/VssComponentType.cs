namespace Melretro.Pointbackup.Shared
{
    /// <summary>
    /// What a writer component holds, as recorded in the backup set metadata.
    /// </summary>
    public enum VssComponentType
    {
        Database,
        ThirdPartySQL
    }
}
