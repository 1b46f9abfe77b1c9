using System;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Windows;
using ZalvoVel.Threading;

namespace Galsavan
{
    /// <summary>
    /// Keeps the program to one instance per Windows user. A second start sends its message to
    /// the first through a named pipe; the first raises MessageReceived on its window's thread,
    /// or brings its window to the front for an empty message.
    /// </summary>
    public sealed class SingleInstance
    {
        private readonly string _Name;
        private readonly Mutex _Mutex;
        private Window _Window;

        public event EventHandler<string> MessageReceived;

        public bool IsFirstInstance { get; }

        /// <param name="waitForPrevious">On a restart, waits up to 30 s for the previous instance to end.</param>
        public SingleInstance(string name, bool waitForPrevious)
        {
            _Name = name + "-" + Environment.UserName;
            _Mutex = new Mutex(false, @"Local\" + _Name);
            try
            {
                IsFirstInstance = _Mutex.WaitOne(waitForPrevious ? TimeSpan.FromSeconds(30) : TimeSpan.Zero);
            }
            catch (AbandonedMutexException)
            {
                IsFirstInstance = true;
            }
        }

        public void RegisterWindow(Window window)
        {
            _Window = window;
            ThreadFactory.StartThread(Listen, App.HandleException);
        }

        public bool Send(string message)
        {
            try
            {
                using NamedPipeClientStream client = new NamedPipeClientStream(".", _Name, PipeDirection.Out);
                client.Connect(5000);
                using StreamWriter writer = new StreamWriter(client);
                writer.Write(message ?? "");
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private void Listen()
        {
            while (true)
            {
                using NamedPipeServerStream server = new NamedPipeServerStream(_Name, PipeDirection.In);
                server.WaitForConnection();
                string message = new StreamReader(server).ReadToEnd();
                _Window.Dispatcher.Invoke(() =>
                {
                    if (message.Length > 0)
                    {
                        MessageReceived?.Invoke(this, message);
                        return;
                    }
                    (_Window as MainWindow)?.ActivateWindow();
                });
            }
        }
    }
}
