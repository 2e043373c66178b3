namespace Melretro.Pointbackup.Shared
{
    /// <summary>
    /// Where a backup request came from: the management console or the service's command line.
    /// </summary>
    public enum RequestSource
    {
        Console,
        CommandLine
    }
}
