/*
 * Carries the outcome of one SNMP GET: the value, the protocol version that answered and any error
 * text. Status starts as Exception, so a result that is never filled in reads as failed, and
 * IsSuccess is derived from it.
 */
using System;
using Lextm.SharpSnmpLib;
using Lextm.SharpSnmpLib.Messaging;

namespace AlroDor.Core.Services
{
    public sealed class SnmpGetDiagnosticResult
    {
        public SnmpGetDiagnosticStatus Status { get; set; } = SnmpGetDiagnosticStatus.Exception;
        public string? Value { get; set; }
        public VersionCode? UsedVersion { get; set; }
        public string? ErrorMessage { get; set; }

        public bool IsSuccess => Status == SnmpGetDiagnosticStatus.Success;
    }
}
