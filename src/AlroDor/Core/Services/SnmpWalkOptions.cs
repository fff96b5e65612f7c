/*
 * Options for an SNMP walk: the repetition count for bulk requests, the execution mode, and an
 * optional progress sink for diagnostic messages. CreateGetNextFallback copies these settings into
 * a new instance forced to GetNext mode.
 */
using System;

namespace AlroDor.Core.Services
{
    public sealed class SnmpWalkOptions
    {
        public const int DefaultBulkMaxRepetitions = 10;
        /// <summary>
        /// The property setter below doesn't apply these bounds; it stores whatever value it is
        /// given.
        /// </summary>
        public const int MinBulkMaxRepetitions = 1;
        public const int MaxBulkMaxRepetitions = 50;

        public int BulkMaxRepetitions { get; set; } = DefaultBulkMaxRepetitions;
        /// <summary>
        /// When left unset, this holds the enum's default (zero) value.
        /// </summary>
        public SnmpWalkExecutionMode ExecutionMode { get; set; }
        public IProgress<string>? DiagnosticProgress { get; set; }

        /// <summary>
        /// Returns a fresh instance on every access, so changing one caller's defaults doesn't
        /// affect another.
        /// </summary>
        public static SnmpWalkOptions Default => new SnmpWalkOptions();

        public SnmpWalkOptions CreateGetNextFallback()
        {
            return new SnmpWalkOptions
            {
                ExecutionMode = SnmpWalkExecutionMode.GetNext,
                BulkMaxRepetitions = BulkMaxRepetitions,
                DiagnosticProgress = DiagnosticProgress
            };
        }
    }
}
