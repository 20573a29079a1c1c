namespace SelraNix.ML.AST.WdPFolders.Base
{
    /// <summary>
    /// What clients of the public folder training component call beside Init and UnInit.
    /// </summary>
    public interface IPublicFolderTraining
    {
        bool ScanNow();
        bool TestConfig();
    }
}
