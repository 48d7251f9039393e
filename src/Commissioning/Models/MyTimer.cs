/*
 * A repeating UI-thread timer that runs a callback every timespan while the app reports tracking.
 * Stop ends the running loop, and a later Start begins a new one.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Threading;

namespace Commissioning.Models
{
    public class MyTimer
    {
        private readonly TimeSpan timespan;
        private readonly Action callback;
        private CancellationTokenSource cancellation;
        /// <summary>
        /// The dispatcher is read from Application.Current when the object is built, so an
        /// application must exist by then.
        /// </summary>
        private readonly Microsoft.Maui.Dispatching.IDispatcher dispatcher = Microsoft.Maui.Controls.Application.Current.Dispatcher;

        public MyTimer(TimeSpan timespan, Action callback)
        {
            this.timespan = timespan;
            this.callback = callback;            
            this.cancellation = new CancellationTokenSource();
        }

        public void Start()
        {
            CancellationTokenSource cts = this.cancellation;
            // StartTimer repeats the lambda until it returns false. Ticks while tracking is off
            // are skipped, but the loop keeps running.
            dispatcher.StartTimer(timespan, () =>
            {
                if(cts.IsCancellationRequested)
                {
                    return false;
                }
                else
                {
                    if(TeltaBex.App.Instance.Api.isTracking)
                    {
                        callback.Invoke();
                    }                    
                    return true;
                }                                
            });            
        }

        public void Stop()
        {                        
            // Stop swaps in a new source and cancels the old one. The captured loop ends at its
            // next tick, and any later Start uses the new source.
            Interlocked.Exchange(ref this.cancellation, new CancellationTokenSource()).Cancel();            
        }
    }
}
