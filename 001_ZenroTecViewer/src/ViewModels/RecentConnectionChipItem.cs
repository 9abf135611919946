/*
 * Immutable data for one recent-connection chip: a display name, an access code, and the command
 * and parameter to invoke for it, all fixed at construction.
 */
using System.Windows.Input;

namespace ZenroTec.Viewer.ViewModels;

public sealed class RecentConnectionChipItem
{
    public RecentConnectionChipItem(string name, string accessCode, ICommand connectCommand, object commandParameter)
    {
        Name             = name;
        AccessCode       = accessCode;
        ConnectCommand   = connectCommand;
        CommandParameter = commandParameter;
    }

    public string   Name             { get; }
    public string   AccessCode       { get; }
    public ICommand ConnectCommand   { get; }
    public object   CommandParameter { get; }
}
