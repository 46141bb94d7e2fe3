// Stand-in for the runtime suite's UI presentation mode (Foundation.Core).
namespace Foundation.Core;

/// <summary>How the app presents itself: a normal window, or tray/background only.</summary>
public enum UiPresentationMode
{
    Windowed,
    TrayOrBackground,
}
