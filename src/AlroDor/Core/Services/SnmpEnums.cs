namespace AlroDor.Core.Services
{
    /// <summary>
    /// SNMP version asked of SnmpDeviceClient; anything but V2 is sent as v1.
    /// </summary>
    public enum SnmpQueryVersion
    {
        V1,
        V2
    }

    /// <summary>
    /// How an enterprise profile matched: the full sysObjectID, or only its enterprise number.
    /// </summary>
    public enum SnmpEnterpriseProfileMatchKind
    {
        SysObjectIdExact,
        EnterpriseNumber
    }

    /// <summary>
    /// Outcome of one diagnostic SNMP GET.
    /// </summary>
    public enum SnmpGetDiagnosticStatus
    {
        Success,
        Exception,
        Timeout,
        EmptyValue,
        NoSuchObject,
        NoSuchInstance,
        EndOfMibView
    }

    /// <summary>
    /// How a walk runs: the library's GETNEXT walk (Default), or a direct GETNEXT or GETBULK loop.
    /// Default must stay 0, since SnmpWalkOptions leaves ExecutionMode unset.
    /// </summary>
    public enum SnmpWalkExecutionMode
    {
        Default = 0,
        GetNext = 1,
        GetBulk = 2,
        NextThenBulk = 3
    }
}
