/*
 * Numbers three directory actions in order: ChDir 0, MkDir 1, RmDir 2.
 */
namespace ProteusCommand.MiniAppCommands
{
    public enum DirActions
    {
        ChDir = 0,
        MkDir,
        RmDir
    }
}
