/*
 * Application entry point that allows one running instance per session. Velopack startup handling
 * and protocol registration run first. A second launch forwards its activation URI, or a plain
 * activation, to the running instance under a five-second timeout and then exits. The first launch
 * starts WinUI with a dispatcher-based synchronization context and creates App with the URI.
 */
using System;
using System.Threading;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Lorrevex.App.Auth;
using Velopack;

namespace Lorrevex.App;

public static class Program
{
    /// <summary>
    /// Held in a static field so the owned mutex stays referenced for the life of the process.
    /// </summary>
    private static Mutex? _singleInstanceMutex;

    [STAThread]
    public static void Main(string[] args)
    {
        VelopackApp.Build().Run();
        ProtocolActivationService.EnsureRegistered();

        // The Local\ prefix scopes the mutex to the current session; createdNew is false when
        // another instance already holds it.
        _singleInstanceMutex = new Mutex(true, @"Local\LorrevexWinAppSingleInstance", out var createdNew);
        var activationUri = ProtocolActivationService.TryGetActivationUri(args);

        if (!createdNew)
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            if (activationUri is not null)
                ProtocolActivationService.ForwardToRunningInstanceAsync(activationUri, cts.Token)
                    .GetAwaiter().GetResult();
            else
                ProtocolActivationService.ForwardToRunningInstanceAsync(cts.Token)
                    .GetAwaiter().GetResult();

            return;
        }

        WinRT.ComWrappersSupport.InitializeComWrappers();
        Microsoft.UI.Xaml.Application.Start(_ =>
        {
            var context = new DispatcherQueueSynchronizationContext(DispatcherQueue.GetForCurrentThread());
            // With this context installed, awaits in App code resume on the UI dispatcher thread.
            SynchronizationContext.SetSynchronizationContext(context);

            new App(activationUri);
        });
    }
}
