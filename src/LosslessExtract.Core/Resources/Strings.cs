namespace LosslessExtract.Core.Resources;

/// <summary>
/// The app's English user-interface texts that callers read by name (the file-conflict prompt).
/// </summary>
public static class Strings
{
    public const string Dialog_FileConflict_Title = "File Already Exists";
    public const string Dialog_FileConflict_Content = "A file with this name already exists in the output folder:";
    public const string Dialog_FileConflict_Rename = "Keep Both";
    public const string Dialog_FileConflict_Overwrite = "Overwrite";
    public const string Cancel = "Cancel";
}
