namespace SoldeNia.WPF.Shared.TagBox;

// This enum belongs to the shared widget, not to any specific feature.
public enum TagPathValidationMode
{
    FileName,
    Directory
}
