/*
 * While open, the window switches on REST client debug logging and collects each reported call.
 * The constructor sets the static flag and callback on RestClientBase. AddLoggingItem stamps each
 * call with the local time of day and queues it to the view model. Closing the window clears both
 * static settings.
 */
using System;
using ObnoNix;
using ValbeRia;
using ValbeRia.Logging;
using ValbeRia.Rest;

namespace Galsavan;

public partial class RestClientDebugWindow
{
    public RestClientDebugWindowViewModel ViewModel => Singletons.ViewModels.RestClientDebugWindow;
    public RestClientDebugWindow()
        => Log.Method(() =>
        {
            RestClientBase.EnableDebugLogging = true;
            // The callback is a single static slot, so opening a second window replaces the first
            // window's handler.
            RestClientBase.DebugLoggingCall = AddLoggingItem;
            InitializeComponent();
        });

    public void AddLoggingItem(string client, string excutionTimeMs, string method, string baseUrl, Uri uri,
        string requestBody)
        // Calls come from worker threads too; the bound list changes on the UI thread only.
        => Dispatcher.BeginInvoke(ViewModel.AddItem, new Models.Debug.RestClientDebugCallItem
        {
            TimeStamp = DateTime.Now.TimeOfDay,
            Client = client,
            ExecutionTimeMs = excutionTimeMs,
            Method = method,
            BaseUrl = baseUrl,
            FullUri = uri,
            RequestBody = requestBody
        });

    private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
    {
        // Both are reset so clients stop calling into this closed window's dispatcher.
        RestClientBase.EnableDebugLogging = false;
        RestClientBase.DebugLoggingCall = null;
    }
}
