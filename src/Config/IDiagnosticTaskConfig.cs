/*
 * Read-only view of the diagnostic task settings, implemented by DiagnosticTaskConfig, so
 * consumers can read them but never reassign them.
 */
using Braroro.Elvovia.TC.Libs.Abstractions.Util;

namespace Braroro.Elvovia.TC.Omnia.TattileAdapter.Config
{
    public interface IDiagnosticTaskConfig
    {
        bool Enabled { get; }

        TimerOptions Timer { get; }

        string AlarmQueue { get; }

        string DiagnosticStatusQueue { get; }

        int MaxNumberOfTries { get; }

        int RecoveryTimerInterval { get; }

        int StoreTimerInterval { get; }
    }
}
