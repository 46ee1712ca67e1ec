namespace CyreTro.Org
{
    /// <summary>
    /// What a JFileSystemChooser picks; ChooserModeFile and ChooserModeFolder are the names the
    /// settings screens use.
    /// </summary>
    public enum JFileSystemChooserMode
    {
        OPENFILE,
        OPENFOLDER,
        SAVEFOLDER,
        ChooserModeFile = OPENFILE,
        ChooserModeFolder = OPENFOLDER
    }
}
