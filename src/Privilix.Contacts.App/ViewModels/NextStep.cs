namespace Privilix.Contacts.App.ViewModels;

/// <summary>The one thing the app thinks the user should do next, and the button that does it.</summary>
public sealed class NextStep
{
    public NextStep(string glyph, string title, string detail, string button, System.Windows.Input.ICommand command,
        string tone, object? parameter = null)
    {
        Glyph = glyph;
        Title = title;
        Detail = detail;
        Button = button;
        Command = command;
        Parameter = parameter;
        Tone = tone;
    }

    public string Glyph { get; }
    public string Title { get; }
    public string Detail { get; }
    public string Button { get; }
    public System.Windows.Input.ICommand Command { get; }
    public object? Parameter { get; }
    public string Tone { get; }

    /// <summary>The tone this step is coloured with; anything that is not "green" or "maroon" stays indigo.</summary>
    public Microsoft.UI.Xaml.Media.Brush Ink => Pick(Tone, soft: false);
    public Microsoft.UI.Xaml.Media.Brush Soft => Pick(Tone, soft: true);

    /// <summary>
    /// Any tone other than "green" or "maroon", an empty one included, falls back to indigo, so a
    /// misspelt tone still draws.
    /// </summary>
    private static Microsoft.UI.Xaml.Media.Brush Pick(string tone, bool soft) => tone switch
    {
        "green" => ViewModels.Ink.Res(soft ? "XgGreenSoftBrush" : "XgGreenBrush"),
        "maroon" => ViewModels.Ink.Res(soft ? "XgMaroonSoftBrush" : "XgMaroonBrush"),
        _ => ViewModels.Ink.Res(soft ? "XgIndigoSoftBrush" : "XgIndigoBrush"),
    };
}
