/*
 * The main window: the joints between Engine and the WPF thread that every job needs.
 */
using System.Windows;

namespace FendeTia;

internal sealed class MainWindow : Window
{
    private readonly Engine engine;

    public MainWindow(Engine engine)
    {
        this.engine = engine;
        Title = "dh头像框";
        Width = 1280;
        Height = 820;
        engine.PostToUiFunc = a => { Dispatcher.BeginInvoke(a); return true; };
        SourceInitialized += (s, e) => { engine.uiHandleCreated = true; engine.Start(); };
        ContentRendered += (s, e) =>
        {
            if (engine.uiVisible) return;
            engine.uiVisible = true;
            engine.StartProbes();
        };
        Closed += (s, e) => { engine.uiDisposed = true; engine.Shutdown(); };
    }
}
