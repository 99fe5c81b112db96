namespace Destek.Client.Windows.Views;

public enum ConflictChoice
{
    Overwrite,
    Rename,
    Skip
}
