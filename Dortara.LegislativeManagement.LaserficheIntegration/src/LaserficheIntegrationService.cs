/*
 * Runs a Windows service whose background thread repeats a batch of integration steps on a timer
 * until the service stops. OnStart launches DoWork, which arms a one-shot timer whose Elapsed
 * handler only sets an event. DoWork then waits on either that event or the shutdown event. Each
 * tick runs DoProcessing and then re-arms the timer, so the interval counts from the end of one
 * batch and batches never overlap. OnStop signals shutdown and waits for the worker to finish its
 * current batch.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.ServiceProcess;
using System.Threading;
using System.Configuration;

namespace Dortara.LegislativeManagement.LaserficheIntegration
{
    public class LaserficheIntegrationService : ServiceBase
    {
        private readonly ManualResetEvent _shutDownEvent = new ManualResetEvent(false);
        private readonly ManualResetEvent _timerElapsedEvent = new ManualResetEvent(false);
        private Thread _workThread;
        private System.Timers.Timer _timer;

        private IContainer components;

        public LaserficheIntegrationService()
        {
            InitializeComponent();
        }

        protected override void OnStart(string[] args)
        {
            try
            {
                // The background flag lets the process end even while this thread is still
                // running.
                _workThread = new Thread(DoWork) { IsBackground = true };
                _workThread.Start();
            }
            catch (Exception error)
            {
                EventLog.WriteEntry("Application", error.ToString(), EventLogEntryType.Error);
            }
        }

        protected override void OnStop()
        {
            _shutDownEvent.Set();
            // Join holds the stop request until the loop ends, which can take as long as a batch
            // in progress.
            _workThread.Join();
        }

        public void DoWork()
        {
            // TimerInterval is in milliseconds; AutoReset false makes each Start raise a single
            // Elapsed.
            _timer = new System.Timers.Timer(Convert.ToDouble(ConfigurationManager.AppSettings["TimerInterval"])) { AutoReset = false };
            _timer.Elapsed += (_, __) => _timerElapsedEvent.Set();
            _timer.Start();
            var waitHandles = new WaitHandle[] { _shutDownEvent, _timerElapsedEvent };
            double initializeSettingsCounter = 0;//if it's the first time it will be zero
            // Gives the number of ticks in one day: with a 60000 ms interval this is 86,400,000 /
            // 60000 = 1440.
            var initializeSettingsTotalCount = 1000 * 60 * 60 * 24 / Convert.ToDouble(ConfigurationManager.AppSettings["TimerInterval"]);

            // WaitOne(0) polls the shutdown event without blocking; after WaitAny returns index 0,
            // the loop ends on this check.
            while (!_shutDownEvent.WaitOne(0))
            {
                int index = WaitHandle.WaitAny(waitHandles);


                switch (index)
                {
                    case 0:
                        break;
                    case 1:
                        DoProcessing(initializeSettingsCounter, initializeSettingsTotalCount);
                        // Resets once a day's worth of ticks has passed, also when a day does not
                        // divide evenly by the interval.
                        if (initializeSettingsCounter >= initializeSettingsTotalCount)
                        {
                            initializeSettingsCounter = 0;
                        }
                        else {
                            initializeSettingsCounter++;
                        }
                        // Reset must come before Start; otherwise the manual-reset event stays
                        // signaled and WaitAny returns at once, running batches back to back.
                        _timerElapsedEvent.Reset();
                        _timer.Start();
                        break;
                }
            }
        }

        public void DoProcessing(double initializeSettingsCounter, double initializeSettingsTotalCount)
        {
            // With 1440 ticks per day, the first tick (counter 0) initializes, and later the tick
            // at counter 1440 and the following one at the reset value 0 both do; if the day does
            // not divide evenly, only the counter-0 case ever matches.
            var initializeSettings = initializeSettingsCounter == initializeSettingsTotalCount || initializeSettingsCounter == 0;
            // A new instance is built on each tick; the four calls run in this order, and an
            // exception from any of them is caught neither here nor in DoWork.
            LaserficheLogic laserficheLogic = new LaserficheLogic(initializeSettings);
            laserficheLogic.SendTemplateFields();
            laserficheLogic.GetPartialFilesForDownload();
            laserficheLogic.GetCompile();
            laserficheLogic.AttachmentRequest();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new Container();
            ServiceName = "Service1";
        }
    }
}
