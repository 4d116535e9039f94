/*
 * Delays a bound action until Trigger calls stop for the interval (0.12 s by default): each
 * Trigger restarts the UI timer, which runs the action once when it elapses, while Flush runs it
 * at once and Cancel drops the pending run.
 */
namespace BrabeVik
{
    using System;
    using Eto.Forms;

    public sealed class ZDebouncer
    {
        public const double DefaultIntervalSeconds = 0.12;

        private readonly UITimer _timer;
        private Action? _action;

        public ZDebouncer(double intervalSeconds = DefaultIntervalSeconds)
        {
            _timer = new UITimer { Interval = intervalSeconds };
            _timer.Elapsed += (_, _) =>
            {
                _timer.Stop();
                _action?.Invoke();
            };
        }

        public void Bind(Action action) => _action = action;

        public void Trigger()
        {
            _timer.Stop();
            _timer.Start();
        }

        public void Cancel() => _timer.Stop();

        public void Flush()
        {
            _timer.Stop();
            _action?.Invoke();
        }
    }
}
