/*
 * Ways to show backup content: the content tree, or search results as a tree or a grid.
 */
namespace Melretro.Pointbackup.Application.ManagementModels
{
    public enum BackupContentViewType
    {
        BackupContentTree = 0,
        SearchResultsTree = 1,
        SearchResultsGrid = 2
    }
}
