/*
 * Pairs a display label with an optional integer value; ToString returns the label.
 */
namespace ZenroTec.Agent.ViewModels;

public sealed class ComboIntItem
{
    public ComboIntItem(string label, int? value)
    {
        Label = label;
        Value = value;
    }

    public string Label { get; }

    public int? Value { get; }

    public override string ToString() => Label;
}
