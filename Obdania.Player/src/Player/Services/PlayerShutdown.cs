using System;
using System.Collections.Generic;

namespace Obdania.Player.Services
{
    /// <summary>
    /// The ordered close sequence, as a class. This class owns the ORDER of the steps
    /// and nothing about what the steps do.
    /// </summary>
    public sealed class PlayerShutdown
    {
        private readonly Action _end;
        private readonly List<Action> _steps = new();

        /// <param name="end">
        /// Leaves the dispatcher's Run(). Always called exactly once, even when a step
        /// fails.
        /// </param>
        /// <exception cref="ArgumentNullException"><paramref name="end"/> is null.</exception>
        public PlayerShutdown(Action end)
            => _end = end ?? throw new ArgumentNullException(nameof(end));

        /// <summary>Whether <see cref="Run"/> had already been called.</summary>
        public bool HasRun { get; private set; }

        /// <summary>
        /// Appends a step.
        /// </summary>
        public void Add(Action step) => _steps.Add(step);

        /// <summary>
        /// Runs every step in order, then leaves. A second call does nothing.
        /// </summary>
        public void Run()
        {
            // Checked before any step runs, so a re-entrant call from a step also does nothing.
            if (HasRun) return;
            HasRun = true;

            try
            {
                foreach (var step in _steps)
                {
                    try
                    {
                        step();
                    }
                    catch (Exception ex)
                    {
                        // Named and continued: being dismissed must not wait on any one
                        // step's bad day.
                        StepFailed?.Invoke(ex);
                    }
                }
            }
            finally
            {
                // In finally so that even a throwing StepFailed handler cannot keep the dispatcher
                // running.
                _end();
            }
        }

        /// <summary>Raised for a step that throws, if anyone listens.</summary>
        public event Action<Exception>? StepFailed;
    }
}
