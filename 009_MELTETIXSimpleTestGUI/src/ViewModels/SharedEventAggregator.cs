/*
 * Two parameterless events signal the start and end of a test; publishing with no subscribers does
 * nothing.
 */
using System;

namespace MELTETIX.SimpleTestGUI.ViewModels
{
    // SharedEventAggregator.cs
    public class SharedEventAggregator
    {
        public event Action TestStarted;
        public event Action TestFinished;

        public void PublishTestStarted() => TestStarted?.Invoke();
        public void PublishTestFinished() => TestFinished?.Invoke();
    }
}
