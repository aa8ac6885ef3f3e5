/*
 * Starts the tray application. It allows a single running instance, creates the controller once
 * WPF starts, disposes it on exit and logs unhandled exceptions instead of crashing.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Forms = System.Windows.Forms;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace WordPeek;

static class Program
{
    [STAThread]
    static void Main()
    {
        // Single instance.
        using var instance = new Mutex(true, @"WordPeek-Windows-SingleInstance", out bool created);
        // The named mutex is owned until Main returns, so a second launch only shows the notice
        // and exits.
        if (!created)
        {
            System.Windows.MessageBox.Show("WordPeek 가 이미 실행 중이에요. 작업 표시줄 오른쪽의 트레이 아이콘을 클릭하면 설정 창이 열려요.",
                "WordPeek", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        Forms.Application.EnableVisualStyles();
        // With explicit shutdown, the app keeps running with no windows open, and only a Shutdown
        // call ends it.
        var app = new System.Windows.Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        AppController? controller = null;
        app.Startup += (_, _) =>
        {
            // The context is captured here because the dispatcher's SynchronizationContext is in
            // place only once Run has started.
            Ui.Context = SynchronizationContext.Current;
            try { controller = new AppController(); }
            catch (Exception ex)
            {
                Log.Write("시작 실패: " + ex);
                System.Windows.MessageBox.Show("WordPeek 를 시작하지 못했어요.\n\n" + ex.Message, "WordPeek",
                    MessageBoxButton.OK, MessageBoxImage.Error);
                app.Shutdown();
            }
        };
        app.Exit += (_, _) => controller?.Dispose();
        app.DispatcherUnhandledException += (_, e) =>
        {
            Log.Write("처리되지 않은 오류: " + e.Exception);
            // Marking it handled keeps the dispatcher, and the app, running after the error is
            // logged.
            e.Handled = true;
        };
        TaskScheduler.UnobservedTaskException += (_, e) => { Log.Write("작업 오류: " + e.Exception); e.SetObserved(); };
        app.Run();
    }
}
