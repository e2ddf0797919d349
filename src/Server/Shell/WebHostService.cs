/*
 * Runs the server as a Windows service by passing service start and stop commands to a
 * WebHostController. A single token source links the two, so a stop can cancel a start that is
 * still in progress.
 */
using System;
using System.Runtime.Versioning;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Host.WindowsService;
using Oblatix.ManicTime.Shared.Logging;

namespace Server.Shell
{
    [SupportedOSPlatform("windows")]
    public class WebHostService : ServiceBase
    {
        public WebHostService(WebHostController webHostController)
        {
            _webHostController = webHostController;
            ServiceName = WindowsServiceHelper.ServiceName;
        }

        protected override void OnStart(string[] args)
        {
            // Startup runs on a thread pool task so OnStart returns at once; its failures are only
            // logged.
            Task.Run(() =>
            {
                try
                {
                    _webHostController.Start(_cancellationTokenSource.Token);
                }
                catch (Exception ex)
                {
                    LogError(ex);
                }
            });
        }

        protected override void OnStop()
        {
            try
            {
                // Cancellation comes first so the startup task sees it before teardown begins.
                _cancellationTokenSource.Cancel();
                _webHostController.Stop("Windows service stop command received");
            }
            catch (Exception ex)
            {
                LogError(ex);
            }
        }

        private void LogError(Exception ex)
        {
            // Errors thrown by logging itself are swallowed, so neither the startup task nor
            // OnStop can throw out of the handler.
            try
            {
                ApplicationLog.WriteError(ex);
            }
            catch (Exception)
            {
            }
        }

        private readonly WebHostController _webHostController;
        private readonly CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();
    }
}
