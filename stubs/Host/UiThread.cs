// Part of the phone stand-in: the one UI thread, MAUI's dispatcher and timers on it.
using System.Collections.Concurrent;
using Microsoft.Maui.Dispatching;

namespace TeltaBex.Host;

/// <summary>The phone's UI thread: posted work runs one item at a time, in order.</summary>
public sealed class UiThread : SynchronizationContext, IDispatcher, IDispatcherProvider
{
    private readonly BlockingCollection<Action> mQueue = new();
    private readonly Thread mThread;

    public UiThread()
    {
        mThread = new Thread(Loop) { IsBackground = true, Name = "UI" };
        mThread.Start();
    }

    /// <summary>What the app let escape on the UI thread; a phone would crash on it.</summary>
    public ConcurrentQueue<Exception> Crashes { get; } = new();

    public bool IsCurrent => Thread.CurrentThread == mThread;

    private void Loop()
    {
        SetSynchronizationContext(this);
        foreach (var lAction in mQueue.GetConsumingEnumerable())
        {
            try
            {
                lAction();
            }
            catch (Exception lEx)
            {
                Crashes.Enqueue(lEx);
                Console.WriteLine("crash: " + lEx);
            }
        }
    }

    public override void Post(SendOrPostCallback d, object state) => mQueue.Add(() => d(state));

    /// <summary>
    /// Unlike the base Send, which runs the callback on the calling thread, this runs it on the UI
    /// thread, waits, and rethrows what it threw.
    /// </summary>
    public override void Send(SendOrPostCallback d, object state) => Invoke(() => d(state));

    /// <summary>Runs the work on the UI thread and waits for it.</summary>
    public T Invoke<T>(Func<T> work)
    {
        if (IsCurrent) return work();
        var lDone = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        mQueue.Add(() =>
        {
            try { lDone.SetResult(work()); }
            catch (Exception lEx) { lDone.SetException(lEx); }
        });
        return lDone.Task.GetAwaiter().GetResult();
    }

    public void Invoke(Action work) => Invoke(() => { work(); return true; });

    /// <summary>
    /// Hands back this same context instead of a copy, so work posted through a copy still joins
    /// the one UI queue; the base SynchronizationContext.CreateCopy returns a new plain context,
    /// whose Post runs work on the thread pool.
    /// </summary>
    public override SynchronizationContext CreateCopy() => this;

    #region IDispatcher

    public bool IsDispatchRequired => !IsCurrent;

    public bool Dispatch(Action action)
    {
        mQueue.Add(action);
        return true;
    }

    public bool DispatchDelayed(TimeSpan delay, Action action)
    {
        Task.Delay(delay).ContinueWith(_ => Dispatch(action));
        return true;
    }

    public IDispatcherTimer CreateTimer() => new UiTimer(this);

    public IDispatcher GetForCurrentThread() => this;

    #endregion

    private sealed class UiTimer : IDispatcherTimer
    {
        private readonly UiThread mUi;
        private Timer mTimer;

        public UiTimer(UiThread ui)
        {
            mUi = ui;
        }

        public TimeSpan Interval { get; set; }
        public bool IsRepeating { get; set; } = true;
        public bool IsRunning => mTimer != null;
        public event EventHandler Tick;

        public void Start()
        {
            Stop();
            mTimer = new Timer(_ => mUi.Dispatch(() =>
            {
                if (!IsRunning) return;
                if (!IsRepeating) Stop();
                Tick?.Invoke(this, EventArgs.Empty);
            }), null, Interval, IsRepeating ? Interval : Timeout.InfiniteTimeSpan);
        }

        public void Stop()
        {
            mTimer?.Dispose();
            mTimer = null;
        }
    }
}
